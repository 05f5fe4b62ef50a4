using ZXing;
using ZXing.Common;
using ZXing.Rendering;

namespace ZalriTix.Commun;

/// <summary>Code-barres Code 128 dessiné en image (étiquettes, fiche produit).</summary>
public static class CodeBarre128
{
    /// <summary>
    /// Image du code aux dimensions demandées, en pixels ; avec une police, le texte du code est
    /// écrit sous les barres. Null pour un code vide ou que le Code 128 ne sait pas coder
    /// (caractère non ASCII, par exemple « é »).
    /// </summary>
    public static Bitmap? Dessine(string code, int largeurPx, int hauteurPx, Font? police = null)
    {
        if (string.IsNullOrEmpty(code) || largeurPx <= 0 || hauteurPx <= 0) return null;
        var w = new BarcodeWriter
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = largeurPx, Height = hauteurPx, PureBarcode = police == null },
            Renderer = new BitmapRenderer { TextFont = police ?? new Font(FontFamily.GenericSansSerif, 10) }
        };
        try { return w.Write(code); }
        catch (ArgumentException) { return null; }
    }
}
