using System.Runtime.InteropServices;

namespace ZalriTix.Commun;

/// <summary>
/// NativeLibrary de .NET 5+, absente de .NET Framework 4.8 : les deux membres qu'appelle SecretsDll,
/// par dlopen / dlsym (Mono sous Linux). Un fichier absent ou illisible lève DllNotFoundException.
/// </summary>
internal static class NativeLibrary
{
    private const int RTLD_NOW = 2;

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlopen(string fichier, int mode);

    [DllImport("libdl.so.2")]
    private static extern IntPtr dlsym(IntPtr bibliotheque, string nom);

    public static IntPtr Load(string fichier)
    {
        if (!File.Exists(fichier)) throw new DllNotFoundException(fichier);
        var bibliotheque = dlopen(fichier, RTLD_NOW);
        if (bibliotheque == IntPtr.Zero) throw new DllNotFoundException(fichier);
        return bibliotheque;
    }

    public static bool TryGetExport(IntPtr bibliotheque, string nom, out IntPtr adresse)
    {
        adresse = dlsym(bibliotheque, nom);
        return adresse != IntPtr.Zero;
    }
}
