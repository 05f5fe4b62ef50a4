/*
 * Lays out labels as a QuestPDF document, either one page per label on a roll or as a grid on A4
 * sheets. The constructor expands each label into its copies, and Compose arranges them into
 * pages, rows and cells. Contenu draws each label's two text lines and its Code 128 barcode. Image
 * caches the PNG of each barcode code, so repeated labels are drawn only once.
 */
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZalriTix.Commun;

namespace ZalriTix.Etats
{
    /// <summary>Impression des étiquettes. Identité visuelle de l'élément : code-barres Code 128 plein cadre.</summary>
    public sealed class EtatEtiquettes : IDocument
    {
        private readonly FormatEtiquette _f;
        private readonly bool _rouleau;
        /// <summary>
        /// Flattened print order: a label with Copies = 3 appears three times, and Copies of 0 or
        /// less still gives one.
        /// </summary>
        private readonly List<Etiquette> _liste = new List<Etiquette>();
        /// <summary>
        /// Barcode PNG cache keyed by code; a null entry records a code that could not be drawn, so
        /// it is not retried.
        /// </summary>
        private readonly Dictionary<string, byte[]> _codes = new Dictionary<string, byte[]>();
        /// <summary>
        /// Number of empty cells skipped on the first sheet, so a partly used sheet can be reused.
        /// </summary>
        private readonly int _debut;

        public EtatEtiquettes(FormatEtiquette format, IEnumerable<Etiquette> etiquettes, bool rouleau, int premiere = 1)
        {
            _f = format; _rouleau = rouleau;
            // premiere = 5 gives _debut = 4, so printing starts in the fifth cell; values of 1 or
            // less give 0.
            _debut = rouleau ? 0 : Math.Max(0, premiere - 1);   // rouleau : toujours du début
            foreach (Etiquette e in etiquettes)
                for (int k = 0; k < Math.Max(1, e.Copies); k++) _liste.Add(e);
        }

        public DocumentMetadata GetMetadata() => new DocumentMetadata { Title = "Étiquettes", Creator = "SoftyGest Stock" };
        public DocumentSettings GetSettings() => DocumentSettings.Default;

        /// <summary>
        /// Returns null for blank codes without caching them; other codes are rendered at 900×260
        /// px and stored as PNG bytes, including a null result.
        /// </summary>
        private byte[] Image(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            if (_codes.TryGetValue(code, out var b)) return b;
            using (var police = new Font("Segoe UI", 20))
            using (var b128 = CodeBarre128.Dessine(code, 900, 260, police))
            {
                if (b128 == null) return _codes[code] = null;
                using (var ms = new MemoryStream())
                {
                    b128.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return _codes[code] = ms.ToArray();
                }
            }
        }

        public void Compose(IDocumentContainer document)
        {
            // Roll mode: each label gets its own page, sized to the label with a 1 mm margin.
            if (_rouleau)
            {
                foreach (var e in _liste)
                    document.Page(page =>
                    {
                        page.Size(_f.Largeur, _f.Hauteur, Unit.Millimetre);
                        page.Margin(1, Unit.Millimetre);
                        page.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(7));
                        page.Content().Element(c => Contenu(c, e));
                    });
                return;
            }
            // Sheet mode: par is the number of cells per sheet. The list is padded with _debut
            // nulls, so with a 3×8 format (par = 24), 4 skipped cells and 30 labels, the 34
            // entries fill sheet 0 with items 0–23 and sheet 1 with items 24–33.
            var par = _f.NbLargeur * _f.NbHauteur;
            var liste = Enumerable.Repeat((Etiquette)null, _debut).Concat(_liste).ToList();
            for (int feuille = 0; feuille * par < liste.Count; feuille++)
            {
                var page = liste.Skip(feuille * par).Take(par).ToList();
                document.Page(pg =>
                {
                    pg.Size(PageSizes.A4);
                    pg.MarginTop(_f.MargeH, Unit.Millimetre); pg.MarginBottom(_f.MargeB, Unit.Millimetre);
                    pg.MarginLeft(_f.MargeG, Unit.Millimetre); pg.MarginRight(_f.MargeD, Unit.Millimetre);
                    pg.DefaultTextStyle(x => x.FontFamily("Segoe UI").FontSize(7));
                    pg.Content().Column(col =>
                    {
                        col.Spacing(_f.EspaceV, Unit.Millimetre);
                        // Positions exactes : on remplit les lignes dans l'ordre, sans étirement.
                        for (int l = 0; l * _f.NbLargeur < page.Count; l++)
                        {
                            // Each row takes NbLargeur items, and the last row may be shorter.
                            // Rows have a fixed height and cells a fixed width, so labels land on
                            // the sheet's printed positions.
                            var ligne = page.Skip(l * _f.NbLargeur).Take(_f.NbLargeur).ToList();
                            col.Item().Height(_f.Hauteur, Unit.Millimetre).Row(r =>
                            {
                                r.Spacing(_f.EspaceH, Unit.Millimetre);
                                foreach (var e in ligne)
                                    r.ConstantItem(_f.Largeur, Unit.Millimetre).Element(c => { if (e != null) Contenu(c, e); });
                            });
                        }
                    });
                });
            }
        }

        /// <summary>
        /// Blank text lines are skipped, and each text line is cut to one line with an ellipsis.
        /// The barcode, when there is one, fills the remaining height, centred and scaled to fit.
        /// </summary>
        private void Contenu(IContainer c, Etiquette e)
        {
            c.Padding(1, Unit.Millimetre).Column(col =>
            {
                if (!string.IsNullOrWhiteSpace(e.Ligne1))
                    col.Item().Text(e.Ligne1).Bold().FontSize(7).ClampLines(1, "…");
                if (!string.IsNullOrWhiteSpace(e.Ligne2))
                    col.Item().Text(e.Ligne2).FontSize(6).ClampLines(1, "…");
                var img = Image(e.Code);
                if (img != null)
                    col.Item().ExtendVertical().AlignCenter().AlignMiddle()
                       .Image(img).FitArea();
            });
        }
    }
}
