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
        var w = new BarcodeWriter
        {
            Format = BarcodeFormat.CODE_128,
            Options = new EncodingOptions { Width = largeurPx, Height = hauteurPx, PureBarcode = police == null },
            Renderer = police == null ? new BitmapRenderer() : new BitmapRenderer { TextFont = police }
        };
        // ZXing refuse un code vide ou hors ASCII par une ArgumentException.
        try { return w.Write(code); }
        catch (ArgumentException) { return null; }
    }
}
