using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

public enum CadrageH { Gauche, Centre, Droite }
public enum CadrageV { Haut, Centre, Bas }

/// <summary>
/// Bloc d'état à placement absolu : des textes et des images posés en millimètres depuis le coin
/// haut gauche d'un bloc de taille fixe (en-tête de la facture A4).
/// </summary>
public sealed class BlocEtat
{
    public static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly float _hauteur, _largeur;
    private readonly List<Action<LayersDescriptor>> _zones = new();

    public BlocEtat(float hauteurMm, float largeurMm) { _hauteur = hauteurMm; _largeur = largeurMm; }

    /// <summary>Zone de (x, y) à (x + l, y + h) en mm, décalée verticalement de dy mm.</summary>
    private static IContainer Zone(LayersDescriptor couches, float x, float y, float l, float h) =>
        couches.Layer().Unconstrained().TranslateX(x, Unit.Millimetre).TranslateY(y, Unit.Millimetre)
            .Width(l, Unit.Millimetre).Height(h, Unit.Millimetre);

    /// <summary>Texte sur une ligne de la zone, centré verticalement ; ce qui dépasse est coupé.</summary>
    public BlocEtat Texte(float x, float y, float l, float h, string texte, float taille, bool gras = false,
        CadrageH cadrage = CadrageH.Gauche, float dy = 0)
    {
        _zones.Add(c => TexteDans(Zone(c, x, y + dy, l, h), texte, taille, gras, cadrage, CadrageV.Centre));
        return this;
    }

    /// <summary>Image ajustée à la zone ; sans image, la zone reste vide.</summary>
    public BlocEtat Image(float x, float y, float l, float h, byte[]? image)
    {
        if (image != null && image.Length > 0)
            _zones.Add(c => Zone(c, x, y, l, h).AlignLeft().AlignMiddle().Image(image).FitArea());
        return this;
    }

    public void Compose(IContainer c)
    {
        c.Height(_hauteur, Unit.Millimetre).Width(_largeur, Unit.Millimetre).Layers(couches =>
        {
            couches.PrimaryLayer();
            foreach (var z in _zones) z(couches);
        });
    }

    /// <summary>
    /// Texte cadré dans la case (1 mm de marge à gauche et à droite). maxLignes : 0 sans limite,
    /// sinon les lignes en trop sont remplacées par « … ». police : Arial par défaut de la page.
    /// </summary>
    public static void TexteDans(IContainer c, string? texte, float taille, bool gras, CadrageH cadrageH,
        CadrageV cadrageV, int maxLignes = 0, string? police = null, string? couleur = null)
    {
        var zone = c.PaddingHorizontal(1, Unit.Millimetre);
        zone = cadrageH switch { CadrageH.Centre => zone.AlignCenter(), CadrageH.Droite => zone.AlignRight(), _ => zone.AlignLeft() };
        if (cadrageV == CadrageV.Centre) zone = zone.AlignMiddle();
        else if (cadrageV == CadrageV.Bas) zone = zone.AlignBottom();
        zone.Text(t =>
        {
            if (police != null) t.DefaultTextStyle(s => s.FontFamily(police));
            var span = t.Span(texte ?? "").FontSize(taille);
            if (gras) span.Bold();
            if (couleur != null) span.FontColor(couleur);
            if (maxLignes > 0) span.ClampLines(maxLignes, "…");
        });
    }

    /// <summary>Quantité : trois décimales au plus, aucune si elle est entière (1 234,5).</summary>
    public static string Nombre(decimal v) => v.ToString("#,##0.###", Fr);
    /// <summary>Montant à deux décimales (1 234,50).</summary>
    public static string Montant(decimal v) => v.ToString("#,##0.00", Fr);
    public static string Euro(decimal v) => Montant(v) + " €";
}
