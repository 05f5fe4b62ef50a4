using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Polices et couleurs communes des fenêtres : texte sombre sur fond blanc, gris pour les
/// libellés, bordeaux pour ce qui doit ressortir (jauges, boutons principaux).
/// </summary>
public static partial class Theme
{
    /// <summary>Police des champs, des listes et des libellés.</summary>
    public static readonly Font Police = new("Segoe UI", 9f);

    /// <summary>Police des titres : bandeaux, en-têtes de colonnes, lignes de total.</summary>
    public static readonly Font PoliceTitre = new("Segoe UI", 9f, FontStyle.Bold);

    public static readonly Color Texte = Color.FromArgb(33, 41, 52);
    public static readonly Color Gris = Color.FromArgb(107, 119, 133);
    public static readonly Color GrisClair = Color.FromArgb(230, 235, 241);
    public static readonly Color Bordeaux = Color.FromArgb(128, 24, 48);

    /// <summary>
    /// Bouton carré à image seule, sans relief. Sans image chargée, le bouton garde son texte
    /// (ou "..." s'il n'en a pas), comme les autres boutons à icône.
    /// </summary>
    public static void StyleBoutonImage(Button b, string image)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = Look.Cadre;
        b.BackColor = Color.White;
        b.Image = ImagesCampinGest.Charge(image);
        if (b.Image == null && b.Text == "") b.Text = "...";
        b.ImageAlign = ContentAlignment.MiddleCenter;
        b.Cursor = Cursors.Hand;
    }
}

/// <summary>
/// Couleurs des niveaux de stock : rupture (stock nul ou négatif), stock sous le minimum, et le
/// bleu des codes et des valeurs correctes.
/// </summary>
public static class Indicateurs
{
    public static readonly Color FondZero = Color.FromArgb(253, 228, 228);
    public static readonly Color TexteZero = Color.FromArgb(176, 24, 32);
    public static readonly Color FondBas = Color.FromArgb(255, 243, 205);
    public static readonly Color TexteBas = Color.FromArgb(138, 90, 0);
    public static readonly Color TexteOk = Color.FromArgb(21, 88, 160);
}

/// <summary>
/// L'habillage des fenêtres : fond gris bleuté, bandeaux de titre clairs à texte bleu nuit,
/// cartes blanches cernées d'un filet.
/// </summary>
public static class Look
{
    public static readonly Color Fond = Color.FromArgb(241, 244, 249);
    public static readonly Color FondTitre = Color.FromArgb(227, 236, 247);
    public static readonly Color TexteTitre = Color.FromArgb(31, 63, 96);
    public static readonly Color Cadre = Color.FromArgb(201, 213, 226);
    public static readonly Color BarreEtat = Color.FromArgb(232, 238, 245);

    /// <summary>
    /// Une carte : la couleur du cadre en fond et 1 pixel de marge intérieure. Le panneau blanc
    /// que l'appelant y docke en Fill laisse ainsi voir un filet d'un pixel tout autour.
    /// </summary>
    public static void Carte(Panel p)
    {
        p.BackColor = Cadre;
        p.Padding = new Padding(1);
    }
}
