// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : rendu d'un document en PDF avec PDFsharp 6.2.4,
// et résolution des polices sur les fichiers installés (Liberation, DejaVu). Ce n'est pas QuestPDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements
{
    /// <summary>Les pages demandées par IDocument.Compose.</summary>
    internal sealed class ConteneurDocument : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new List<PageDescriptor>();
        public void Page(Action<PageDescriptor> handler) { var p = new PageDescriptor(); handler(p); Pages.Add(p); }
    }

    /// <summary>Contexte du dessin en cours (page, nombre de pages, style de la page) et outils de dessin.</summary>
    internal static class Rendu
    {
        /// <summary>Surface de la page en cours ; null pendant la passe qui compte les pages.</summary>
        [ThreadStatic] internal static XGraphics G;
        [ThreadStatic] internal static int Page, Total;
        [ThreadStatic] internal static TextStyle StylePage;
        [ThreadStatic] private static XGraphics _mesure;
        [ThreadStatic] private static Dictionary<(XFont, string), float> _largeurs;
        private static readonly Dictionary<(string, float, bool, bool), XFont> _polices = new Dictionary<(string, float, bool, bool), XFont>();

        internal static readonly TextStyle StyleBase = new TextStyle { Famille = "Arial", Taille = 12, Couleur = "#000000", Gras = false, Italique = false };

        static Rendu()
        {
            if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new Polices();
        }

        internal static byte[] Genere(IDocument document)
        {
            var meta = document.GetMetadata() ?? new DocumentMetadata();
            // The settings are fetched but not used in this stub, whereas QuestPDF applies them,
            // for example compression and image resolution.
            document.GetSettings();
            // Une première passe sans dessin compte les pages pour « Page n / N ».
            int total = Passe(document, null, 0);
            var pdf = new PdfDocument();
            // Only Title and Creator reach the PDF here, whereas QuestPDF also writes the other
            // metadata fields, such as Author, Subject and Keywords.
            pdf.Info.Title = meta.Title ?? "";
            pdf.Info.Creator = meta.Creator ?? "";
            Passe(document, pdf, total);
            using (var flux = new MemoryStream()) { pdf.Save(flux); return flux.ToArray(); }
        }

        private static int Passe(IDocument document, PdfDocument pdf, int total)
        {
            var doc = new ConteneurDocument();
            document.Compose(doc);
            Page = 0; Total = total;
            foreach (var pd in doc.Pages)
            {
                StylePage = pd.Style;
                float l = pd.Largeur - pd.MG - pd.MD, h = pd.Hauteur - pd.MH - pd.MB;
                while (true)
                {
                    Page++;
                    if (pdf != null)
                    {
                        var page = pdf.AddPage();
                        page.Width = XUnit.FromPoint(pd.Largeur); page.Height = XUnit.FromPoint(pd.Hauteur);
                        G = XGraphics.FromPdfPage(page);
                    }
                    try
                    {
                        if (pd.Couleur != null) Rectangle(0, 0, pd.Largeur, pd.Hauteur, pd.Couleur);
                        pd.Entete.Raz(); pd.Pied.Raz();
                        var e = pd.Entete.Mesure(l, h);
                        var p = pd.Pied.Mesure(l, h - e.H);
                        if (e.Genre != Genre.Complet || p.Genre != Genre.Complet)
                            throw new InvalidOperationException("L'en-tête ou le pied de page ne tient pas dans la page.");
                        float hc = h - e.H - p.H;
                        var c = pd.Corps.Mesure(l, hc);
                        // Ce qui ne tient pas sur une page vide ne tiendra sur aucune.
                        if (!c.Tient) throw new InvalidOperationException("Un élément du document est plus grand que la page.");
                        Decale(pd.MG, pd.MH, () => pd.Entete.Dessine(l, e.H));
                        Decale(pd.MG, pd.MH + e.H, () => pd.Corps.Dessine(l, hc));
                        Decale(pd.MG, pd.MH + h - p.H, () => pd.Pied.Dessine(l, p.H));
                        if (c.Genre == Genre.Complet) break;
                    }
                    finally { G?.Dispose(); G = null; }
                }
            }
            return Page;
        }

        internal static void Decale(float x, float y, Action dessin)
        {
            if (G == null) { dessin(); return; }
            var etat = G.Save();
            G.TranslateTransform(x, y);
            dessin();
            G.Restore(etat);
        }

        internal static void Coupe(float l, float h, Action dessin)
        {
            if (G == null) { dessin(); return; }
            var etat = G.Save();
            G.IntersectClip(new XRect(0, 0, l, h));
            dessin();
            G.Restore(etat);
        }

        internal static void Rectangle(float x, float y, float l, float h, string couleur)
        {
            if (G != null && l > 0 && h > 0) G.DrawRectangle(new XSolidBrush(Couleur(couleur)), x, y, l, h);
        }

        internal static void Image(XImage image, float l, float h) => G?.DrawImage(image, 0, 0, l, h);

        internal static void Ecrit(string s, XFont police, string couleur, float x, float ligneDeBase)
        {
            if (G != null && s != "") G.DrawString(s, police, new XSolidBrush(Couleur(couleur)), x, ligneDeBase, XStringFormats.BaseLineLeft);
        }

        internal static XFont Police(TextStyle s)
        {
            var cle = (s.Famille ?? "Arial", s.Taille ?? 12, s.Gras == true, s.Italique == true);
            lock (_polices)
            {
                if (!_polices.TryGetValue(cle, out var police))
                {
                    var style = (cle.Item3 ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (cle.Item4 ? XFontStyleEx.Italic : XFontStyleEx.Regular);
                    _polices[cle] = police = new XFont(cle.Item1, Math.Max(0.1f, cle.Item2), style);
                }
                return police;
            }
        }

        internal static float Largeur(string s, XFont police)
        {
            _largeurs ??= new Dictionary<(XFont, string), float>();
            if (_largeurs.TryGetValue((police, s), out var l)) return l;
            _mesure ??= XGraphics.CreateMeasureContext(new XSize(Element.Grand, Element.Grand), XGraphicsUnit.Point, XPageDirection.Downwards, new PdfSharp.Events.RenderEvents());
            return _largeurs[(police, s)] = (float)_mesure.MeasureString(s, police).Width;
        }

        internal static float Ascendant(XFont police) => (float)(police.Size * police.Metrics.Ascent / police.Metrics.UnitsPerEm);

        /// <summary>"#RRGGBB" ou "#AARRGGBB".</summary>
        internal static XColor Couleur(string c)
        {
            var hex = (c ?? "#000000").TrimStart('#');
            uint v = Convert.ToUInt32(hex, 16);
            if (hex.Length <= 6) v |= 0xFF000000;
            return XColor.FromArgb((int)(v >> 24), (int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF));
        }
    }

    /// <summary>
    /// Polices : "Segoe UI", "Arial" et les autres familles sans empattement vont à Liberation Sans (métriques d'Arial),
    /// les familles à empattement à Liberation Serif, les chasses fixes à Liberation Mono ; DejaVu à défaut.
    /// </summary>
    internal sealed class Polices : IFontResolver
    {
        private static readonly string[] Dossiers =
        {
            "/usr/share/fonts/truetype/liberation", "/usr/share/fonts/truetype/liberation2", "/usr/share/fonts/truetype/dejavu"
        };

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var f = (familyName ?? "").ToLowerInvariant();
            string famille = f.Contains("mono") || f.Contains("courier") || f.Contains("consolas") ? "Mono"
                : f.Contains("times") || f.Contains("serif") && !f.Contains("sans") || f.Contains("georgia") ? "Serif" : "Sans";
            string face = bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "Regular";
            return new FontResolverInfo(famille + "-" + face);
        }

        public byte[] GetFont(string faceName)
        {
            var (famille, face) = (faceName.Split('-')[0], faceName.Split('-')[1]);
            var dejaVu = "DejaVu" + (famille == "Mono" ? "SansMono" : famille)
                + (face == "Regular" ? "" : "-" + (famille == "Serif" ? face : face.Replace("Italic", "Oblique")));
            foreach (var nom in new[] { "Liberation" + famille + "-" + face, dejaVu })
                foreach (var d in Dossiers)
                {
                    var chemin = Path.Combine(d, nom + ".ttf");
                    if (File.Exists(chemin)) return File.ReadAllBytes(chemin);
                }
            throw new FileNotFoundException("Police introuvable (paquets fonts-liberation ou fonts-dejavu) : " + faceName);
        }
    }
}
