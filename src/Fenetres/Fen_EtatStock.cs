using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// État des stocks et valorisation au PMP : par zone (somme des mouvements de la zone) ou toutes
/// zones (stock du produit), par famille, avec un sous-total par famille et le total général.
/// </summary>
public class Fen_EtatStock : FenListe
{
    private const string LigneTotal = "TOTAL";
    private readonly ChampCombo _zone;
    private readonly ChampCombo _famille;
    private readonly CheckBox _stockZero;

    private Fen_EtatStock() : base("Etat des stocks et valorisation", 1040, 680, 48)
    {
        _zone = ComboZones("Zone", 10, 11, 280, "Toutes les zones");
        _famille = new ChampCombo { Libelle = "Famille", LargeurLibelle = 56, Location = new Point(304, 11), Size = new Size(300, 26) };
        _famille.Remplit(Bdd.Requete("SELECT FAMILLE FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")), "FAMILLE", "FAMILLE", "Toutes les familles");
        _stockZero = new CheckBox { Text = "Les produits à stock 0", Location = new Point(624, 14), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte };
        Filtres.Controls.AddRange(new Control[] { _zone, _famille, _stockZero });
        _zone.SelectionLigne += (_, _) => Relance();
        _famille.SelectionLigne += (_, _) => Relance();
        _stockZero.CheckedChanged += (_, _) => Relance();

        Colonne("FAMILLE", "Famille", 150);
        Colonne("REFERENCE", "Référence", 140);
        Colonne("LIBPROD", "Libellé", 0);
        Colonne("UNITE", "Unité", 60);
        Colonne("STOCK", "Stock", 90, "#,##0.##", droite: true);
        Colonne("PMP", "PMP", 90, "#,##0.00##", droite: true);
        Colonne("VALEUR", "Valeur", 120, Globales.FormatMontant, droite: true);
    }

    protected override string SousTitreImpression() =>
        "Zone : " + (_zone.ValeurTexte == "" ? "toutes" : _zone.ValeurTexte) + "     Famille : " + (_famille.ValeurTexte == "" ? "toutes" : _famille.ValeurTexte);

    protected override bool LigneEnGras(DataGridViewRow r) => Txt(r.Cells["REFERENCE"].Value) == LigneTotal;

    protected override void Remplit()
    {
        var t = Lit(_zone.ValeurTexte, _famille.ValeurTexte, _stockZero.Checked);
        // Un sous-total par famille, en gras, sous ses produits.
        var affiche = t.Clone();
        foreach (var groupe in t.Rows.Cast<DataRow>().GroupBy(r => Txt(r["FAMILLE"])))
        {
            foreach (DataRow r in groupe) affiche.ImportRow(r);
            affiche.Rows.Add(groupe.Key, LigneTotal, "Total de la famille " + (groupe.Key == "" ? "(sans famille)" : groupe.Key),
                DBNull.Value, DBNull.Value, DBNull.Value, groupe.Sum(r => Dec(r["VALEUR"])));
        }
        Liste.DataSource = affiche;
        Total.Text = t.Rows.Count + " produit(s)     Valeur du stock : " + Globales.Montant(t.Rows.Cast<DataRow>().Sum(r => Dec(r["VALEUR"])));
    }

    /// <summary>Stock et valeur au PMP de chaque produit, pour une zone (vide : toutes) et une famille (vide : toutes).</summary>
    internal static DataTable Lit(string zone, string famille, bool stockZero)
    {
        var p = new List<(string, object)>();
        string stock = "COALESCE(P.QSTOCK, 0)";
        if (zone != "")
        {
            stock = "COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @Z), 0)";
            p.Add(("@Z", zone));
        }
        string condition = "";
        if (famille != "") { condition = " WHERE UPPER(P.FAMILLE) = UPPER(@F)"; p.Add(("@F", famille)); }
        var t = Bdd.Requete("SELECT P.FAMILLE, P.REFERENCE, P.LIBPROD, P.UNITE, " + stock + " AS STOCK, COALESCE(P.PMP, 0) AS PMP, " +
            "CAST(0 AS NUMERIC(18, 2)) AS VALEUR FROM PRODUIT P" + condition +
            " ORDER BY " + Bdd.Alpha("P.FAMILLE") + ", " + Bdd.Alpha("P.REFERENCE"), p.ToArray());
        t.Columns["VALEUR"].ReadOnly = false;
        foreach (DataRow r in t.Rows.Cast<DataRow>().ToList())
        {
            if (!stockZero && Dec(r["STOCK"]) == 0) { t.Rows.Remove(r); continue; }
            r["VALEUR"] = Math.Round(Dec(r["STOCK"]) * Dec(r["PMP"]), 2);
        }
        return t;
    }

    /// <summary>Ouvre l'état des stocks (droit A_ETATSTOCK).</summary>
    public static void Affiche(IWin32Window parent)
    {
        if (!Droits.Autorise("A_ETATSTOCK")) return;
        using var f = new Fen_EtatStock();
        f.ShowDialog(parent);
    }
}
