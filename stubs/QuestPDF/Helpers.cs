// Stand-in de QuestPDF (la bibliothèque n'est pas servie ici) : formats de page et couleurs, d'après les appels
// de src/Etats. Ce n'est pas QuestPDF.
namespace QuestPDF.Helpers
{
    /// <summary>Dimensions d'une page, en points.</summary>
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
        /// <summary>La même page tournée d'un quart : largeur et hauteur échangées.</summary>
        public PageSize Landscape() => new PageSize(Height, Width);
    }

    public static class PageSizes
    {
        public static PageSize A4 => new PageSize(210 * 72f / 25.4f, 297 * 72f / 25.4f);
    }

    /// <summary>Couleurs nommées, en "#RRGGBB" comme les autres couleurs des états.</summary>
    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";
    }
}
