using System.Diagnostics;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>
/// Sortie des états : le document est rendu en PDF dans un fichier temporaire, ouvert ensuite avec
/// la visionneuse du système, d'où l'utilisateur l'imprime.
/// </summary>
public static class Impression
{
    /// <summary>Rend l'état en PDF et l'ouvre.</summary>
    public static void Apercu(IWin32Window parent, IDocument etat, string titre)
    {
        // Les caractères interdits dans un nom de fichier deviennent des tirets ; l'heure (à la
        // milliseconde) évite d'écraser un aperçu encore ouvert.
        var nom = string.Concat(titre.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c));
        var chemin = Path.Combine(Path.GetTempPath(), $"{nom} {DateTime.Now:yyyy-MM-dd HH-mm-ss-fff}.pdf");
        etat.GeneratePdf(chemin);
        // Sans visionneuse associée aux PDF, le fichier existe déjà : seul son chemin est donné.
        try { Process.Start(new ProcessStartInfo(chemin) { UseShellExecute = true }); }
        catch (Exception) { Outils.Info("L'état a été enregistré : " + chemin); }
    }
}
