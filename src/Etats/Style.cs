/*
 * Shared page setup, colours, table cell styles and number formats for the PDF documents.
 * Documents call PageA4 when defining a page and Pied for its footer, and pass CelluleTitre or
 * Cellule to table cells so every table looks the same.
 */
using System.Drawing;
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>
/// Charte graphique commune des états (A4, palette sobre, logo à gauche)
/// </summary>
internal static class Style
{
    public const string Police = "Segoe UI";
    public const string Titre = "#1F3F60";
    public const string FondTitre = "#E3ECF5";
    public const string Trait = "#D3DCE6";
    public const string Gris = "#6B7785";

    /// <summary>
    /// French culture used for every date and number format in the documents: comma as decimal
    /// separator and a space-like group separator.
    /// </summary>
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Page A4</summary>
    public static void PageA4(PageDescriptor page, bool paysage = false)
    {
        // Portrait is the default. Landscape only swaps the width and height of A4.
        page.Size(paysage ? PageSizes.A4.Landscape() : PageSizes.A4);
        page.Margin(12, Unit.Millimetre);
        page.PageColor(Colors.White);
        // Base text style for the whole page. Individual texts override only the size, weight or
        // colour they need.
        page.DefaultTextStyle(x => x.FontFamily(Police).FontSize(9).FontColor("#222222"));
    }

    /// <summary>Pied de page : coordonnées à gauche, pagination à droite</summary>
    public static void Pied(IContainer c, EnteteSociete s)
    {
        c.BorderTop(0.5f).BorderColor(Trait).PaddingTop(4).Row(r =>
        {
            r.RelativeItem().Text(s.Coordonnees).FontSize(7).FontColor(Gris);
            // The fixed 60-unit column on the right holds the page counter, and the company
            // details take the remaining width.
            r.ConstantItem(60).AlignRight().AlignBottom().Text(t =>
            {
                t.DefaultTextStyle(x => x.FontSize(7).FontColor(Gris));
                t.Span("Page ");
                // Prints "Page X / Y", with both numbers filled in by QuestPDF at render time.
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }

    /// <summary>En-tête de tableau</summary>
    public static IContainer CelluleTitre(IContainer c) => c.Background(FondTitre).PaddingVertical(4).PaddingHorizontal(4);

    /// <summary>Cellule de tableau avec filet bas</summary>
    public static IContainer Cellule(IContainer c) => c.BorderBottom(0.5f).BorderColor(Trait).PaddingVertical(3).PaddingHorizontal(4);

    /// <summary>
    /// Shows up to two decimals and drops trailing zeros, so 3 gives "3" and 1234.5 gives "1
    /// 234,5".
    /// </summary>
    public static string N(decimal v) => v.ToString("#,##0.##", Fr);
    /// <summary>
    /// Money formatting is delegated to Globales.Montant.
    /// </summary>
    public static string Euro(decimal v) => Globales.Montant(v);
}
