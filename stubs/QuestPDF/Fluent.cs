// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : l'écriture « fluide » des documents, avec
// seulement les membres qu'appellent src/Etats. Ce n'est pas QuestPDF ; chaque appel pose un élément de Elements.cs.
using System;
using System.IO;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    /// <summary>Une suite de pages : format, marges, fond, style par défaut, en-tête, contenu et pied.</summary>
    public class PageDescriptor
    {
        internal float Largeur = PageSizes.A4.Width, Hauteur = PageSizes.A4.Height, MG, MH, MD, MB;
        internal string Couleur;
        internal TextStyle Style = new TextStyle();
        internal readonly Conteneur Entete = new Conteneur(), Corps = new Conteneur(), Pied = new Conteneur();

        public void Size(PageSize pageSize) { Largeur = pageSize.Width; Hauteur = pageSize.Height; }
        public void Size(float width, float height, Unit unit = Unit.Point) { Largeur = unit.Points(width); Hauteur = unit.Points(height); }
        public void Margin(float value, Unit unit = Unit.Point) => MG = MH = MD = MB = unit.Points(value);
        public void MarginTop(float value, Unit unit = Unit.Point) => MH = unit.Points(value);
        public void MarginBottom(float value, Unit unit = Unit.Point) => MB = unit.Points(value);
        public void MarginLeft(float value, Unit unit = Unit.Point) => MG = unit.Points(value);
        public void MarginRight(float value, Unit unit = Unit.Point) => MD = unit.Points(value);
        public void PageColor(string color) => Couleur = color;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(new TextStyle());
        public IContainer Header() => Entete;
        public IContainer Content() => Corps;
        public IContainer Footer() => Pied;
    }

    public static class TextStyleExtensions
    {
        private static TextStyle Avec(TextStyle s, Action<TextStyle> modif) { var c = s.Copie(); modif(c); return c; }
        public static TextStyle FontFamily(this TextStyle style, string value) => Avec(style, s => s.Famille = value);
        public static TextStyle FontSize(this TextStyle style, float value) => Avec(style, s => s.Taille = value);
        public static TextStyle FontColor(this TextStyle style, string value) => Avec(style, s => s.Couleur = value);
    }

    public class ColumnDescriptor
    {
        internal readonly Colonne Colonne = new Colonne();
        public void Spacing(float value, Unit unit = Unit.Point) => Colonne.Espace = unit.Points(value);
        public IContainer Item() { var c = new Conteneur(); Colonne.Elements.Add(c); return c; }
    }

    public class RowDescriptor
    {
        internal readonly Ligne Ligne = new Ligne();
        public void Spacing(float value, Unit unit = Unit.Point) => Ligne.Espace = unit.Points(value);
        public IContainer RelativeItem(float size = 1) { var c = new Conteneur(); Ligne.Elements.Add((c, null, size)); return c; }
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) { var c = new Conteneur(); Ligne.Elements.Add((c, unit.Points(size), 0)); return c; }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal Tableau Tableau;
        public void RelativeColumn(float size = 1) => Tableau.Poids.Add(size);
    }

    public class TableCellDescriptor
    {
        internal Tableau Tableau;
        public IContainer Cell() { var c = new Conteneur(); Tableau.CellulesEntete.Add(c); return c; }
    }

    public class TableDescriptor
    {
        internal readonly Tableau Tableau = new Tableau();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor { Tableau = Tableau });
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor { Tableau = Tableau });
        public IContainer Cell() { var c = new Conteneur(); Tableau.Cellules.Add(c); return c; }
    }

    public class LayersDescriptor
    {
        internal readonly Couches Couches = new Couches();
        /// <summary>
        /// This stub does not check that exactly one primary layer is declared, whereas QuestPDF
        /// throws when there is none or more than one.
        /// </summary>
        public IContainer PrimaryLayer() { var c = new Conteneur(); Couches.Liste.Add((c, true)); return c; }
        public IContainer Layer() { var c = new Conteneur(); Couches.Liste.Add((c, false)); return c; }
    }

    public class DecorationDescriptor
    {
        internal readonly Decoration Decoration = new Decoration();
        public IContainer Content() => Decoration.Contenu;
        public IContainer After() => Decoration.Apres;
    }

    /// <summary>Un morceau de texte ; ses réglages le changent sur place.</summary>
    public class TextSpanDescriptor
    {
        internal Texte Bloc;
        internal Morceau Morceau;
        public TextSpanDescriptor FontSize(float value) { Morceau.Style.Taille = value; return this; }
        public TextSpanDescriptor FontColor(string value) { Morceau.Style.Couleur = value; return this; }
        public TextSpanDescriptor Bold() { Morceau.Style.Gras = true; return this; }
        public TextSpanDescriptor Italic() { Morceau.Style.Italique = true; return this; }
        /// <summary>Au plus <paramref name="maxLines"/> lignes ; la dernière finit par <paramref name="ellipsis"/> quand le texte est coupé.</summary>
        public TextSpanDescriptor ClampLines(int maxLines, string ellipsis = "…") { Bloc.MaxLignes = maxLines; Bloc.Ellipse = ellipsis ?? ""; return this; }
    }

    public class TextDescriptor
    {
        internal readonly Texte Bloc = new Texte();
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Bloc.Defaut = handler(new TextStyle());
        public TextSpanDescriptor Span(string text) => Ajoute(text, Special.Aucun);
        public TextSpanDescriptor CurrentPageNumber() => Ajoute("", Special.PageCourante);
        public TextSpanDescriptor TotalPages() => Ajoute("", Special.TotalPages);

        internal TextSpanDescriptor Ajoute(string texte, Special special)
        {
            var m = new Morceau { Texte = texte ?? "", Special = special };
            Bloc.Morceaux.Add(m);
            return new TextSpanDescriptor { Bloc = Bloc, Morceau = m };
        }
    }

    /// <summary>
    /// FitArea returns the descriptor and changes nothing in this stub, whereas in QuestPDF it sets
    /// how the image is scaled into its space.
    /// </summary>
    public class ImageDescriptor
    {
        /// <summary>L'image tient dans la place offerte, proportions gardées (le seul ajustement que font les états).</summary>
        public ImageDescriptor FitArea() => this;
    }

    public static class ContainerExtensions
    {
        /// <summary>Pose un élément dans la case et le rend.</summary>
        private static T Pose<T>(IContainer container, T element) where T : Element
        {
            ((Conteneur)container).Enfant = element;
            return element;
        }

        /// <summary>Case décoratrice : appelée deux fois de suite (BorderTop().BorderLeft()), la même case est complétée.</summary>
        private static T Case<T>(IContainer container) where T : Conteneur, new() =>
            container is T deja && deja.EstVide ? deja : Pose(container, new T());

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);
        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        private static IContainer Marge(IContainer c, float g, float h, float d, float b, Unit u)
        {
            var m = Case<Marge>(c);
            m.G += u.Points(g); m.Hh += u.Points(h); m.D += u.Points(d); m.B += u.Points(b);
            return m;
        }
        public static IContainer Padding(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, value, value, value, value, unit);
        public static IContainer PaddingTop(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, 0, value, 0, 0, unit);
        public static IContainer PaddingBottom(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, 0, 0, 0, value, unit);
        public static IContainer PaddingRight(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, 0, 0, value, 0, unit);
        public static IContainer PaddingVertical(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, 0, value, 0, value, unit);
        public static IContainer PaddingHorizontal(this IContainer c, float value, Unit unit = Unit.Point) => Marge(c, value, 0, value, 0, unit);

        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point) { var d = Case<Dimension>(c); d.H = unit.Points(value); return d; }
        public static IContainer Width(this IContainer c, float value, Unit unit = Unit.Point) { var d = Case<Dimension>(c); d.L = unit.Points(value); return d; }

        private static IContainer Bord(IContainer c, float? g, float? h, float? d, float? b)
        {
            var x = Case<Bordure>(c);
            x.G = g ?? x.G; x.Hh = h ?? x.Hh; x.D = d ?? x.D; x.B = b ?? x.B;
            return x;
        }
        public static IContainer Border(this IContainer c, float value) => Bord(c, value, value, value, value);
        public static IContainer BorderTop(this IContainer c, float value) => Bord(c, null, value, null, null);
        public static IContainer BorderBottom(this IContainer c, float value) => Bord(c, null, null, null, value);
        public static IContainer BorderLeft(this IContainer c, float value) => Bord(c, value, null, null, null);
        public static IContainer BorderRight(this IContainer c, float value) => Bord(c, null, null, value, null);
        /// <summary>Recolore les filets qui viennent d'être posés.</summary>
        public static IContainer BorderColor(this IContainer c, string color)
        {
            if (c is Bordure b) b.Couleur = color;
            return c;
        }

        public static IContainer Background(this IContainer c, string color) { var f = Pose(c, new Fond()); f.Couleur = color; return f; }

        private static IContainer Aligne(IContainer c, Position? horizontal, Position? vertical)
        {
            var a = Case<Alignement>(c);
            a.Horizontal = horizontal ?? a.Horizontal; a.Vertical = vertical ?? a.Vertical;
            return a;
        }
        public static IContainer AlignLeft(this IContainer c) => Aligne(c, Position.Debut, null);
        public static IContainer AlignCenter(this IContainer c) => Aligne(c, Position.Milieu, null);
        public static IContainer AlignRight(this IContainer c) => Aligne(c, Position.Fin, null);
        public static IContainer AlignMiddle(this IContainer c) => Aligne(c, null, Position.Milieu);
        public static IContainer AlignBottom(this IContainer c) => Aligne(c, null, Position.Fin);

        public static IContainer Extend(this IContainer c) => Pose(c, new Etendue { Largeur = true, Hauteur = true });
        public static IContainer ExtendVertical(this IContainer c) => Pose(c, new Etendue { Hauteur = true });
        public static IContainer Unconstrained(this IContainer c) => Pose(c, new SansContrainte());

        public static IContainer TranslateX(this IContainer c, float value, Unit unit = Unit.Point) { var t = Case<Translation>(c); t.X += unit.Points(value); return t; }
        public static IContainer TranslateY(this IContainer c, float value, Unit unit = Unit.Point) { var t = Case<Translation>(c); t.Y += unit.Points(value); return t; }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler) { var d = new ColumnDescriptor(); handler(d); Pose(c, d.Colonne); }
        public static void Row(this IContainer c, Action<RowDescriptor> handler) { var d = new RowDescriptor(); handler(d); Pose(c, d.Ligne); }
        public static void Table(this IContainer c, Action<TableDescriptor> handler) { var d = new TableDescriptor(); handler(d); Pose(c, d.Tableau); }
        public static void Layers(this IContainer c, Action<LayersDescriptor> handler) { var d = new LayersDescriptor(); handler(d); Pose(c, d.Couches); }
        public static void Decoration(this IContainer c, Action<DecorationDescriptor> handler) { var d = new DecorationDescriptor(); handler(d); Pose(c, d.Decoration); }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var d = new TextDescriptor();
            Pose(c, d.Bloc);
            return d.Ajoute(text, Special.Aucun);
        }
        public static void Text(this IContainer c, Action<TextDescriptor> content) { var d = new TextDescriptor(); content(d); Pose(c, d.Bloc); }

        public static ImageDescriptor Image(this IContainer c, byte[] imageData) { Pose(c, new ImageElement { Octets = imageData }); return new ImageDescriptor(); }
    }

    public static class GenerateExtensions
    {
        /// <summary>Écrit le document mis en page, en PDF.</summary>
        public static void GeneratePdf(this IDocument document, string filePath) => File.WriteAllBytes(filePath, Rendu.Genere(document));
    }
}
