/*
 * Builds printable reports with QuestPDF and opens them in a preview window. EtatTable copies an
 * on-screen DataGridView or a DataTable into column definitions and pre-formatted text rows when
 * it is constructed. Its Compose method then lays these out as one A4 table, with a header, an
 * optional subtitle, a total line and a footer. ImpressionsStock asks the user to choose a print
 * mode, builds the document and hands it to Apercu, which shows a wait cursor and reports any
 * exception as an error message. FormatEtiquette loads label-sheet dimensions from the ETIQUETTE
 * table and works out how many labels fit down an A4 page.
 */
using ZalriTix.Commun;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Data;
using System.Drawing.Imaging;

namespace ZalriTix.Etats;

/// <summary>État générique construit depuis la table d'affichage : ce qui est à
/// l'écran est ce qui s'imprime (colonnes visibles, dans l'ordre affiché).</summary>
public sealed class EtatTable : IDocument
{
    /// <summary>
    /// Company header, read once per report; its name appears in the page header and it is passed
    /// to the footer.
    /// </summary>
    private readonly EnteteSociete _s = EnteteSociete.Lit();
    /// <summary>
    /// The weights become relative column widths, and droite right-aligns both the header cell and
    /// the data cells of that column.
    /// </summary>
    private readonly List<(string titre, float poids, bool droite)> _colonnes = [];
    /// <summary>
    /// Each row holds one already-formatted string per entry of _colonnes, in the same order, so
    /// Compose only prints text.
    /// </summary>
    private readonly List<(string[] v, bool gras)> _lignes = [];
    private readonly string _titre;
    private readonly string _sousTitre;
    private readonly string _total;

    /// <param name="gras">Optionnel : lignes à imprimer en gras.</param>
    public EtatTable(DataGridView table, string titre,
        string sousTitre = "", string total = "",
        Func<DataGridViewRow, bool>? gras = null)
    {
        _titre = titre;
        _sousTitre = sousTitre ?? "";
        _total = total ?? "";
        // Checkbox columns are dropped and the others are sorted by DisplayIndex, so the printout
        // follows the column order the user sees rather than the order of the Columns collection.
        var cols = table.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible && c is not DataGridViewCheckBoxColumn)
            .OrderBy(c => c.DisplayIndex).ToList();
        // The pixel width serves as the weight, with a floor of 30 so narrow columns stay
        // readable. A column counts as right-aligned if either its own style or its inherited
        // style is MiddleRight.
        foreach (DataGridViewColumn c in cols)
            _colonnes.Add((c.HeaderText, Math.Max(30, c.Width),
                c.DefaultCellStyle.Alignment == DataGridViewContentAlignment.MiddleRight
                || c.InheritedStyle?.Alignment == DataGridViewContentAlignment.MiddleRight));
        // The new-row placeholder and hidden rows are skipped, and FormattedValue is used so that
        // values print exactly as they are displayed.
        foreach (DataGridViewRow r in table.Rows)
            if (!r.IsNewRow && r.Visible)
                _lignes.Add((cols.Select(c => Convert.ToString(r.Cells[c.Index].FormattedValue, Style.Fr) ?? "").ToArray(),
                    gras?.Invoke(r) == true));
    }

    /// <summary>État depuis un DataTable.
    /// Colonnes : nom source, libellé, poids, format numérique (ou null), droite.</summary>
    public EtatTable(DataTable donnees, string titre, string sousTitre, string total,
        params (string champ, string titre, float poids, string? format, bool droite)[] colonnes)
    {
        _titre = titre; _sousTitre = sousTitre ?? ""; _total = total ?? "";
        foreach (var c in colonnes) _colonnes.Add((c.titre, c.poids, c.droite));
        foreach (DataRow r in donnees.Rows)
            _lignes.Add((colonnes.Select(c =>
            {
                // A format is applied with the French culture only to values that support one;
                // anything else, including DBNull, goes through Convert.ToString.
                if (r[c.champ] is IFormattable f && c.format != null) return f.ToString(c.format, Style.Fr);
                return Convert.ToString(r[c.champ], Style.Fr) ?? "";
            }).ToArray(), false));
    }

    public DocumentMetadata GetMetadata() => new() { Title = _titre, Creator = "SoftyGest Stock" };
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    /// <summary>
    /// Pages switch to landscape when the weights add up to more than 900: seven columns of weight
    /// 150 give 1050, which means landscape.
    /// </summary>
    public void Compose(IDocumentContainer document)
    {
        // Paysage pour les tables larges.
        bool paysage = _colonnes.Sum(c => c.poids) > 900;
        document.Page(page =>
        {
            Style.PageA4(page, paysage);
            page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(8).FontColor("#222222"));

            page.Header().Column(col =>
            {
                col.Item().Row(r =>
                {
                    r.RelativeItem().Text(_titre).FontSize(13).Bold().FontColor(Style.Titre);
                    // A fixed 70 mm block on the right puts the company name above the print date
                    // and time.
                    r.ConstantItem(70, Unit.Millimetre).AlignRight().Text(_s.Nom + "\n" + DateTime.Now.ToString("dd/MM/yyyy HH:mm", Style.Fr))
                        .FontSize(8).FontColor(Style.Gris);
                });
                if (_sousTitre != "") col.Item().Text(_sousTitre).FontColor(Style.Gris);
                col.Item().Height(6);
            });

            page.Content().Column(col =>
            {
                col.Item().Table(t =>
                {
                    // Widths are shared in proportion to the weights, so weights of 100 and 300
                    // give one quarter and three quarters of the page width.
                    t.ColumnsDefinition(cd => { foreach (var c in _colonnes) cd.RelativeColumn(c.poids); });
                    t.Header(h =>
                    {
                        foreach (var c in _colonnes)
                        {
                            var titreCell = h.Cell().Element(Style.CelluleTitre);
                            (c.droite ? titreCell.AlignRight() : titreCell).Text(c.titre)
                                .Bold().FontColor(Style.Titre);
                        }
                    });
                    // The table fills cells left to right and wraps to a new row, so every row
                    // must supply exactly _colonnes.Count values; both constructors build rows
                    // that way.
                    foreach ((var vals, var gras) in _lignes)
                        for (int i = 0; i < _colonnes.Count; i++)
                        {
                            var cell = t.Cell().Element(Style.Cellule);
                            if (gras) cell = cell.Background(Style.FondTitre);
                            var txt = (_colonnes[i].droite ? cell.AlignRight() : cell).Text(vals[i]);
                            if (gras) txt.Bold();
                        }
                });
                // The total is printed once, after the last row of the table.
                if (_total != "")
                    col.Item().PaddingTop(6).Text(_total).Bold().FontColor(Style.Titre);
            });

            page.Footer().Element(c => Style.Pied(c, _s));
        });
    }
}

/// <summary>Impressions de l'application.</summary>
public static class ImpressionsStock
{
    /// <summary>Bon de livraison ou bon de prêt (choix à l'impression).</summary>
    public static void BL(IWin32Window parent, long numBL)
    {
        // A negative result is treated as a cancel. Index 1, the second option, selects the
        // loan-note layout.
        int mode = Outils.Choix("Choix du mode d'impression",
                                "Bon de livraison", "Bon de prêt (quantités retournées, signature)");
        if (mode < 0) return;
        Apercu(parent, EtatPiece.BL(numBL, mode == 1), "Bon de livraison");
    }

    /// <summary>Bon de commande, avec ou sans colonne de prix (choix à l'impression).</summary>
    public static void Commande(IWin32Window parent, long numCommande)
    {
        // Here index 0, the first option, means the valued order, so the meaning of the index
        // differs from the one in BL.
        int mode = Outils.Choix("Choix d'un état", "Bon de commande valorisé (prix et total)",
                                                   "Bon de commande non valorisé");
        if (mode < 0) return;
        Apercu(parent, EtatPiece.Commandes(numCommande, mode == 0), "Bon de commande");
    }

    /// <summary>État de la table affichée à l'écran.</summary>
    public static void Table(IWin32Window parent, DataGridView table, string titre,
        string sousTitre = "", string total = "",
        Func<DataGridViewRow, bool>? gras = null)
    {
        // Uses the same row filter as the EtatTable constructor, so a table whose rows are all
        // hidden shows a message instead of printing an empty report.
        if (!table.Rows.Cast<DataGridViewRow>()
                .Any(r => !r.IsNewRow && r.Visible))
        { Outils.Info("La table est vide."); return; }
        var etat = new EtatTable(table, titre, sousTitre, total, gras);
        Apercu(parent, etat, titre);
    }

    public static void Apercu(IWin32Window parent, IDocument etat, string titre)
    {
        // The finally block restores the cursor even when preparing the preview throws.
        Cursor.Current = Cursors.WaitCursor;
        try { Impression.Apercu(parent, etat, titre); }
        catch (Exception ex) { Outils.Erreur("L'impression n'a pas pu être préparée." + Environment.NewLine + ex.Message); }
        finally { Cursor.Current = Cursors.Default; }
    }
}

/// <summary>Étiquette à imprimer : deux lignes de libellé + code-barres.</summary>
public sealed record Etiquette(string Ligne1, string Ligne2, string Code, int Copies = 1);

/// <summary>Format d'étiquettes planche : dimensions d'une planche A4 (mm).</summary>
public sealed class FormatEtiquette
{
    public string Nom = "";
    public float Largeur = 38, Hauteur = 21;
    public float MargeH = 10, MargeB = 10, MargeG = 5, MargeD = 5;
    public int NbLargeur = 5;        // étiquettes par bande
    public float EspaceH = 0, EspaceV = 0;

    /// <summary>Lecture depuis la table `ETIQUETTE`.</summary>
    public static FormatEtiquette? Lit(string nom)
    {
        var r = Bdd.LitRecherchePremier("ETIQUETTE", "NOMFORMAT", nom);
        // F turns a DBNull field into 0. It is declared before the null check but is only called
        // once a row has been found.
        float F(string c) => r[c] is DBNull ? 0 : Convert.ToSingle(r[c]);
        return r == null ? null : new FormatEtiquette
        {
            Nom = nom, Largeur = F("LARGEUR"), Hauteur = F("HAUTEUR"),
            NbLargeur = Math.Max(1, (int)F("NBLARGEUR")), EspaceH = F("ESPACEH"), EspaceV = F("ESPACEV"),
            MargeH = F("MARGEH"), MargeB = F("MARGEB"), MargeG = F("MARGEG"), MargeD = F("MARGED")
        };
    }

    /// <summary>Nombre d'étiquettes sur une planche A4 (297 mm de haut).</summary>
    public int NbHauteur => Math.Max(1, (int)Math.Floor((297 - MargeH - MargeB + EspaceV) / (Hauteur + EspaceV)));
}
