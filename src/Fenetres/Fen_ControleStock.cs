using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Vérification de la cohérence des stocks : le stock de chaque produit (PRODUIT.QSTOCK) doit
/// être la somme de ses mouvements ; les écarts sont listés, et corrigés après confirmation.
/// </summary>
public class Fen_ControleStock : FenListe
{
    /// <summary>Somme des mouvements du produit P.</summary>
    private const string SommeMouvements = "COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE), 0)";

    /// <summary>Vrai dès que des stocks ont été corrigés.</summary>
    public bool Modifie { get; private set; }

    private Fen_ControleStock() : base("Vérification de la cohérence des stocks", 900, 600, 48)
    {
        Filtres.Controls.Add(new Label { Text = "Produits dont le stock ne correspond pas à la somme de leurs mouvements de stock.",
            Location = new Point(10, 15), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        Colonne("REFERENCE", "Référence", 140);
        Colonne("LIBPROD", "Libellé", 0);
        Colonne("QSTOCK", "Stock du produit", 120, "#,##0.##", droite: true);
        Colonne("CALCULE", "Somme des mouvements", 150, "#,##0.##", droite: true);
        Colonne("ECART", "Écart", 90, "+#,##0.##;-#,##0.##;0", droite: true);
        BoutonBas("Corriger les stocks", 150, () => { if (Recalcule() > 0) { Modifie = true; Relance(); } }, true);
    }

    /// <summary>Produits dont le stock diffère de la somme de leurs mouvements.</summary>
    internal static DataTable Ecarts() => Bdd.Requete("SELECT * FROM (SELECT P.REFERENCE, P.LIBPROD, COALESCE(P.QSTOCK, 0) AS QSTOCK, " +
        SommeMouvements + " AS CALCULE FROM PRODUIT P) X WHERE X.QSTOCK <> X.CALCULE ORDER BY " + Bdd.Alpha("X.REFERENCE"));

    protected override void Remplit()
    {
        var t = Ecarts();
        t.Columns.Add("ECART", typeof(decimal), "CALCULE - QSTOCK");
        Liste.DataSource = t;
        Total.Text = t.Rows.Count == 0 ? "Les stocks sont cohérents avec les mouvements de stock." : t.Rows.Count + " produit(s) à corriger";
    }

    /// <summary>Met le stock de chaque produit à la somme de ses mouvements ; renvoie le nombre de produits corrigés.</summary>
    private static int Recalcule()
    {
        Bdd.TransactionDebut();
        try
        {
            int n = Bdd.Execute("UPDATE PRODUIT P SET P.QSTOCK = " + SommeMouvements + " WHERE COALESCE(P.QSTOCK, 0) <> " + SommeMouvements +
                " OR P.QSTOCK IS NULL");
            Bdd.TransactionFin();
            return n;
        }
        catch
        {
            Bdd.TransactionAnnule();
            throw;
        }
    }

    /// <summary>Ouvre la vérification (droit A_CALCULSTOCK) ; vrai si des stocks ont été corrigés.</summary>
    public static bool Affiche(IWin32Window parent)
    {
        if (!Droits.Autorise("A_CALCULSTOCK")) return false;
        using var f = new Fen_ControleStock();
        f.ShowDialog(parent);
        return f.Modifie;
    }

    /// <summary>Recalcul des stocks de tous les produits, toutes zones, sur les mouvements, après confirmation.</summary>
    public static bool RecalculeAvecConfirmation()
    {
        if (!Droits.Autorise("A_CALCULSTOCK")) return false;
        if (!Outils.OuiNon("Le stock de chaque produit va être recalculé sur ses mouvements de stock (toutes zones)." +
                Environment.NewLine + Environment.NewLine + "Ce traitement peut être long. Voulez-vous le lancer ?")) return false;
        Cursor.Current = Cursors.WaitCursor;
        int n;
        try { n = Recalcule(); }
        finally { Cursor.Current = Cursors.Default; }
        Outils.Info(n == 0 ? "Les stocks étaient déjà cohérents : aucun produit n'a été modifié." : "Le stock de " + n + " produit(s) a été recalculé.");
        return n > 0;
    }
}
