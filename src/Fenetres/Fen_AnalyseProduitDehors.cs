/*
 * Lists delivery-note lines whose delivered quantity minus returned quantity is not zero. Only
 * lines for products not marked as consumed and on notes not on hold are kept, optionally narrowed
 * to one recipient and by words matched in the reference or label. Remplit reads these lines
 * sorted by reference and date, then builds a new table: for each product, a header row carries
 * the subtotal and TOTAL = true, followed by that product's detail rows with reference and label
 * blanked. The TOTAL flag drives both the grid styling and the bold print lines.
 */
using System.Linq;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fen_AnalyseProduitDehors.cs – Analyse produits non retournés.
///
/// Les articles qui ont encore des quantités non revenues sur les bons de livraison.
/// </summary>
public class Fen_AnalyseProduitDehors : FenListe
{
    private readonly ChampCombo CB_Destinataire;
    private readonly TextBox _produit;

    private Fen_AnalyseProduitDehors() : base("Analyse des produits non retournés", 1060, 680, 48)
    {
        CB_Destinataire = new ChampCombo { Libelle = "Destinataire", LargeurLibelle = 80, Location = new Point(10, 10), Size = new Size(380, 26) };
        CB_Destinataire.Remplit(Bdd.Requete("SELECT CAST(CODE AS BIGINT) AS CODE, NOM FROM DESTINATAIRE ORDER BY " + Bdd.Alpha("NOM")), "NOM", "CODE", "Tous les destinataires");
        _produit = new TextBox { Location = new Point(404, 10), Size = new Size(360, 26), Font = Theme.Police, PlaceholderText = "Filtrer les produits (référence, libellé)" };
        CroixEffacer.Ajoute(_produit);
        Filtres.Controls.Add(CB_Destinataire);
        Filtres.Controls.Add(_produit);
        // Changing the recipient or the product text reloads the grid.
        CB_Destinataire.SelectionLigne += (s, e) => Relance();
        _produit.TextChanged += (s, e) => Relance();
        Colonne("REFERENCE", "Référence", 130, null, false);
        Colonne("LIBPROD", "Libellé", 0, null, false);
        Colonne("DATEBL", "Date du BL", 90, "dd/MM/yyyy");
        Colonne("NUMEROPIECE", "BL", 90);
        Colonne("NOM", "Destinataire", 220);
        Colonne("SOLDE", "Dehors", 90, "#,##0.##", center: true);
        // Header rows, those with TOTAL true, get the title font and background on every cell.
        Liste.CellFormatting += (s, e) => { if (e.RowIndex >= 0 && Liste.Rows[e.RowIndex].DataBoundItem is DataRowView groupe && groupe["TOTAL"] is bool total && total) { e.CellStyle.Font = Theme.PoliceTitre; e.CellStyle.BackColor = Look.FondTitre; } };
    }

    /// <summary>Met en gras les lignes de regroupement.</summary>
    protected override bool LigneEnGras(DataGridViewRow r)
        => r.DataBoundItem is DataRowView groupe && groupe["TOTAL"] is bool total && total;

    protected override string SousTitreImpression()
        => CB_Destinataire.ValeurId == 0 ? "Tous les destinataires" : "Destinataire : " + CB_Destinataire.Combo.Text;

    /// <summary>Remplit la grille des produits encore dehors sur les BL hors attente, regroupés par produit.</summary>
    protected override void Remplit()
    {
        var p = new List<(string, object)>();
        string sup = "";
        // A ValeurId of 0 is the "Tous les destinataires" entry, so no recipient condition is
        // added.
        if (CB_Destinataire.ValeurId != 0) { sup += " AND B.CODE = @C"; p.Add(new("@C", CB_Destinataire.ValeurId)); }
        // Condition adds its own parameters to p and returns an empty string when there is nothing
        // to filter on.
        string rech = RechercheMots.Condition(_produit.Text, p, "M", new[] { "L.REFERENCE", "L.LIBPROD" });
        if (rech != "") sup += " AND " + rech;
        DataTable src = Bdd.Requete("SELECT L.REFERENCE, L.LIBPROD, B.DATEBL, B.NUMEROPIECE, B.NOM, "
            + "COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) AS SOLDE FROM LIGNEBL L JOIN BL B ON B.NUMBL = L.NUMBL "
            + "JOIN PRODUIT P ON P.REFERENCE = L.REFERENCE WHERE COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) <> 0 "
            + "AND COALESCE(P.CONSOMME, 0) = 0 AND COALESCE(B.ENATTENTE, 0) = 0" + sup + " ORDER BY L.REFERENCE, B.DATEBL", p.ToArray());
        // Clone copies the columns without the rows; AllowDBNull is needed because header rows
        // leave the date, note number and other fields empty.
        var tab = src.Clone();
        foreach (DataColumn c in tab.Columns) { c.AllowDBNull = true; c.ReadOnly = false; }
        tab.Columns.Add("TOTAL", typeof(bool));
        decimal total = 0;
        // Because the query is sorted by reference, each group is one contiguous block, and groups
        // keep the query order.
        foreach (var groupe in src.Rows.Cast<DataRow>().GroupBy(r => Txt(r["REFERENCE"])))
        {
            // For example, two lines with balances 3 and 4 give a header showing 7 as "Total
            // dehors".
            decimal sousTotal = groupe.Sum(r => Dec(r["SOLDE"]));
            total += sousTotal;
            DataRow thead = tab.NewRow();
            thead["REFERENCE"] = groupe.Key; thead["LIBPROD"] = Txt(groupe.First()["LIBPROD"]);
            thead["NOM"] = "Total dehors"; thead["SOLDE"] = sousTotal; thead["TOTAL"] = true;
            tab.Rows.Add(thead);
            foreach (DataRow detail in groupe)
            {
                DataRow ligne = tab.NewRow();
                // TOTAL is the last column of the cloned table, so appending false to the detail
                // values lines up with the column order.
                ligne.ItemArray = detail.ItemArray.Concat(new object[] { false }).ToArray();
                ligne["REFERENCE"] = ""; ligne["LIBPROD"] = "";
                tab.Rows.Add(ligne);
            }
        }
        Liste.DataSource = tab;
        // The count covers only note lines from the query, not the added header rows.
        Total.Text = src.Rows.Count + " ligne(s) de BL     Total dehors : " + total.ToString("#,##0.##", Fr);
    }

    public static void Affiche(IWin32Window parent)
    {
        if (!FenPiece.ControleParametrage(zonePoste: true)) return;
        using var fen = new Fen_AnalyseProduitDehors();
        fen.ShowDialog(parent);
    }
}
