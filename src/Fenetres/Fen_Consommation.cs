/*
 * For one product and one year, totals stock movements per month as entries and exits, optionally
 * within a single zone. The product comes from a scan or typed code handled by Cherche, or from a
 * reference passed to Affiche and applied on Load. Prend stores the reference, shows its label and
 * refills the grid. Remplit always produces twelve month rows, even for months without movements,
 * and puts the year's totals in the status line.
 */
using System.Linq;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fen_Consommation.cs – Suivi des entrées/sorties d'un article par mois.
/// </summary>
public class Fen_Consommation : FenListe
{
    private readonly TextBox SAI_ChampCB;
    private readonly Label LibProduit;
    private readonly ChampCombo Liste_ZSCONSOMMATION;
    private readonly NumericUpDown Sai_Annee;
    /// <summary>
    /// Stays empty until a product is chosen; Remplit then shows an empty grid asking for a
    /// product.
    /// </summary>
    private string _reference = "";

    private Fen_Consommation(string reference) : base("Analyse des entrées et sorties de stock (consommation)", 820, 660, 84)
    {
        SAI_ChampCB = new TextBox { Location = new Point(10, 10), Size = new Size(300, 26), Font = Theme.Police, PlaceholderText = "▥ Scannez un produit (ou sa référence + Entrée)" };
        // Suppressing the key stops Enter from reaching the text box once the lookup has been
        // launched.
        SAI_ChampCB.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(Cherche); } };
        LibProduit = new Label { Location = new Point(324, 12), Size = new Size(440, 24), Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre, UseMnemonic = false, AutoEllipsis = true };
        Liste_ZSCONSOMMATION = ComboZones("Zone", 10, 48, 300, "Toutes les zones");
        // The zone filter starts on the workstation's zone.
        Liste_ZSCONSOMMATION.Valeur = ZonePoste.Nom;
        Filtres.Controls.Add(new Label { Text = "Année", Location = new Point(324, 52), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        // The year is limited to 2000–2100 and starts on the current year.
        Sai_Annee = new NumericUpDown { Location = new Point(372, 48), Size = new Size(80, 26), Minimum = 2000, Maximum = 2100, Value = DateTime.Today.Year, Font = Theme.Police };
        Filtres.Controls.AddRange(new Control[] { SAI_ChampCB, LibProduit, Liste_ZSCONSOMMATION, Sai_Annee });
        Liste_ZSCONSOMMATION.SelectionLigne += (s, e) => Relance();
        Sai_Annee.ValueChanged += (s, e) => Relance();
        Colonne("MOIS", "Mois", 0, null, false);
        Colonne("ENTREES", "Entrées", 130, "#,##0.##", center: true);
        Colonne("SORTIES", "Sorties", 130, "#,##0.##", center: true);
        // The three-part format shows an explicit sign on non-zero balances and a plain 0
        // otherwise.
        Colonne("SOLDE", "Solde", 130, "+#,##0.##;-#,##0.##;0", center: true);
        // A reference given by the caller is applied only once the window loads.
        Load += (s, e) => { if (reference != "") Prend(reference); };
        Shown += (s, e) => SAI_ChampCB.Focus();
    }

    /// <summary>Cherche le produit scanné ou saisi.</summary>
    private void Cherche()
    {
        // The field is cleared straight away, even if the lookup fails, so the next scan starts
        // empty.
        string code = SAI_ChampCB.Text.Trim(); SAI_ChampCB.Text = "";
        if (code == "") return;
        // The lookup tries the barcode, then the custom barcode, then a case-insensitive
        // reference; the first non-null result wins.
        string reference = (Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODE = @C", ("@C", code))
            ?? Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODEPERSO = @C", ("@C", code))
            ?? Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@C)", ("@C", code))) as string;
        if (reference == null) { Outils.Info("Cet article n'a pas été trouvé."); return; }
        Prend(reference);
    }

    /// <summary>Le produit cible des lectures d'analyse.</summary>
    private void Prend(string reference)
    {
        _reference = reference;
        LibProduit.Text = reference.Trim() + "  ·  " + Txt(Bdd.Valeur("SELECT LIBPROD FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));
        Remplit();
    }

    protected override string SousTitreImpression() => LibProduit.Text + "     Zone : " + (Liste_ZSCONSOMMATION.ValeurTexte == "" ? "toutes" : Liste_ZSCONSOMMATION.ValeurTexte) + "     Année " + Sai_Annee.Value;

    /// <summary>Remplit la grille des mouvements de l'article cible, par mois.</summary>
    protected override void Remplit()
    {
        var tab = new DataTable();
        tab.Columns.Add("MOIS", typeof(string));
        tab.Columns.Add("ENTREES", typeof(decimal)); tab.Columns.Add("SORTIES", typeof(decimal)); tab.Columns.Add("SOLDE", typeof(decimal));
        if (_reference == "") { Liste.DataSource = tab; Total.Text = "Choisissez un produit."; return; }
        int annee = (int)Sai_Annee.Value;
        // The date parameters cover 1 January to 31 December of the chosen year.
        var p = new List<(string, object)> { new("@R", _reference), new("@D", new DateTime(annee, 1, 1)), new("@F", new DateTime(annee, 12, 31)) };
        string zone = "";
        if (Liste_ZSCONSOMMATION.ValeurTexte != "") { zone = " AND NOMZONE = @Z"; p.Add(new("@Z", Liste_ZSCONSOMMATION.ValeurTexte)); }
        // Positive quantities add to entries and negative ones add their absolute value to exits;
        // for example +10, −3 and −2 in March give 10 in, 5 out and a balance of +5.
        DataTable mvts = Bdd.Requete("SELECT EXTRACT(MONTH FROM DATEMVT) AS MOIS, "
            + "SUM(CASE WHEN QUANTITE > 0 THEN QUANTITE ELSE 0 END) AS E, SUM(CASE WHEN QUANTITE < 0 THEN -QUANTITE ELSE 0 END) AS S "
            + "FROM MVTSTOCK WHERE REFERENCE = @R AND DATEMVT BETWEEN @D AND @F" + zone + " GROUP BY EXTRACT(MONTH FROM DATEMVT)", p.ToArray());
        decimal totE = 0, totS = 0;
        for (int mois = 1; mois <= 12; mois++)
        {
            // Months missing from the query result get zeros.
            DataRow? ligne = mvts.Rows.Cast<DataRow>().FirstOrDefault(x => Convert.ToInt32(x["MOIS"]) == mois);
            decimal e = ligne == null ? 0 : Dec(ligne["E"]), s = ligne == null ? 0 : Dec(ligne["S"]);
            totE += e; totS += s;
            // Month names come from the French culture held in Fr.
            tab.Rows.Add(Fr.DateTimeFormat.GetMonthName(mois), e, s, e - s);
        }
        Liste.DataSource = tab;
        Total.Text = "Année " + annee + " :  entrées " + totE.ToString("#,##0.##", Fr) + "   sorties " + totS.ToString("#,##0.##", Fr);
    }

    public static void Affiche(IWin32Window parent, string reference = "")
    {
        if (!FenPiece.ControleParametrage(zonePoste: true)) return;
        using var fen = new Fen_Consommation(reference ?? "");
        fen.ShowDialog(parent);
    }
}
