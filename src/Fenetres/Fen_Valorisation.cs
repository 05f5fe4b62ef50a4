/*
 * Lists the delivery-note lines still out, meaning quantity minus returns is non-zero, each valued
 * at the product's PMP. DuBL covers a single note; DuDestinataire covers every note of one
 * recipient that is not on hold. The two stored identifiers decide which SQL condition Remplit
 * uses, and the status line shows the sum of the line costs.
 */
namespace ZalriTix.Fenetres;

/// <summary>
/// Fen_Valorisation.cs – Suivi de la valorisation.
///
/// Les produits sortis sur un bon de livraison, ou sur les bons hors attente d'un destinataire, valorisés au PMP.
/// </summary>
public class Fen_Valorisation : FenListe
{
    /// <summary>
    /// The entry points set exactly one of these: a non-zero note number selects single-note mode,
    /// otherwise the recipient code is used.
    /// </summary>
    private readonly long _numBL, _code;

    private Fen_Valorisation(long numBL, long code, string titre) : base(titre, 980, 600, 48)
    {
        _numBL = numBL; _code = code;
        Filtres.Controls.Add(new Label { Text = "Si rien n'est listé : tous les produits sont revenus en stock, ou les prix d'achat / PMP ne sont pas gérés sur ces produits.", Location = new Point(10, 15), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        Colonne("NUMEROPIECE", "BL", 90);
        Colonne("DATEBL", "Date", 90, "dd/MM/yyyy");
        Colonne("REFERENCE", "Référence", 130);
        Colonne("LIBPROD", "Libellé", 0, null, false);
        Colonne("QEFFECTIVE", "Quantité", 80, "#,##0.##", center: true);
        Colonne("PMP", "PMP", 90, "#,##0.00##", center: true);
        Colonne("COUT", "Coût total", 110, Globales.FormatMontant, center: true);
    }

    protected override void Remplit()
    {
        // The parameter @N receives whichever identifier matches the chosen condition.
        string cond = _numBL != 0 ? "B.NUMBL = @N" : "B.CODE = @N AND COALESCE(B.ENATTENTE, 0) = 0";
        // Each line cost is rounded to two decimals in SQL; for example 3 × 1.2345 = 3.7035
        // becomes 3.70, and the total adds up these rounded values.
        DataTable tab = Bdd.Requete("SELECT B.NUMEROPIECE, B.DATEBL, L.REFERENCE, L.LIBPROD, "
            + "COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) AS QEFFECTIVE, COALESCE(P.PMP, 0) AS PMP, "
            + "ROUND((COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0)) * COALESCE(P.PMP, 0), 2) AS COUT FROM BL B JOIN LIGNEBL L ON L.NUMBL = B.NUMBL "
            + "JOIN PRODUIT P ON P.REFERENCE = L.REFERENCE WHERE " + cond + " AND COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) <> 0 "
            + "ORDER BY B.DATEBL, B.NUMBL, L.REFERENCE", ("@N", _numBL != 0 ? _numBL : _code));
        Liste.DataSource = tab;
        Total.Text = tab.Rows.Count + " ligne(s)     Coût total : " + tab.Rows.Cast<DataRow>().Sum(r => Dec(r["COUT"])).ToString(Globales.FormatMontant, Fr);
    }

    /// <summary>Ouvre le suivi d'un bon de livraison précis.</summary>
    public static void DuBL(IWin32Window parent, long numBL)
    {
        string numero = Txt(Bdd.Valeur("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", ("@N", numBL)));
        using var fen = new Fen_Valorisation(numBL, 0, "Suivi des coûts du bon de livraison " + numero + " (valorisation au PMP)");
        fen.ShowDialog(parent);
    }

    /// <summary>Ouvre le suivi des coûts d'un destinataire/client.</summary>
    public static void DuDestinataire(IWin32Window parent, long code)
    {
        string nom = Txt(Bdd.Valeur("SELECT NOM FROM DESTINATAIRE WHERE CODE = @C", ("@C", code)));
        // This count includes notes on hold, so a recipient whose only notes are on hold still
        // opens the window, which then lists no lines.
        int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM BL WHERE CODE = @C", ("@C", code)));
        if (nb == 0) { Outils.Info("Il n'y a eu aucun BL pour le destinataire sélectionné."); return; }
        using var fen = new Fen_Valorisation(0, code, "Suivi des coûts de " + nom + " (valorisation au PMP des bons de livraison)");
        fen.ShowDialog(parent);
    }
}
