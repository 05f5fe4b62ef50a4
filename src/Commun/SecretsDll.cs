/*
 * Loads a native library from the embedded Firebird plugins folder on first use and wraps two of
 * its exports as delegates, one for reading named secrets and one for licence operations. Each
 * Lazy loads the library and resolves its own export separately. A load or lookup failure becomes
 * a null delegate, which the public methods turn into null or "" instead of throwing.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ZalriTix.Commun;

// P/Invoke vers les exports TelralorSecret / TelralorLicence de TelralorCrypt.dll,
//     embarquée dans le dossier Firebird (chargée paresseusement).
public static class SecretsDll
{
    // int TelralorSecret(const char *nom, char *sortie, int taille)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FonctionSecret([MarshalAs(UnmanagedType.LPStr)] string nom, byte[] sortie, int taille);

    // int TelralorLicence(int operation, const BYTE* entree, int longueur, BYTE* sortie, int taille)
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int FonctionLicence(int operation, byte[] entree, int longueur, byte[] sortie, int taille);

    /// <summary>
    /// The factory runs at most once; a null result is cached too, so a failed load is not retried.
    /// </summary>
    private static readonly Lazy<FonctionSecret?> _secret = new(() =>
    {
        try
        {
            var bibliotheque = NativeLibrary.Load(Path.Combine(Bdd.DossierFirebirdEmbarque, "plugins", "TelralorCrypt.dll"));
            return NativeLibrary.TryGetExport(bibliotheque, "TelralorSecret", out var pointeur)
                ? Marshal.GetDelegateForFunctionPointer<FonctionSecret>(pointeur)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    });

    private static readonly Lazy<FonctionLicence?> _licence = new(() =>
    {
        try
        {
            var bibliotheque = NativeLibrary.Load(Path.Combine(Bdd.DossierFirebirdEmbarque, "plugins", "TelralorCrypt.dll"));
            return NativeLibrary.TryGetExport(bibliotheque, "TelralorLicence", out var pointeur)
                ? Marshal.GetDelegateForFunctionPointer<FonctionLicence>(pointeur)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    });

    // appel d'une opération TelralorLicence() ; null si indisponible
    public static byte[]? Licence(int operation, byte[]? entree)
    {
        try
        {
            var fonction = _licence.Value;
            if (fonction is null) return null;
            // A null input is sent as an empty array with length 0.
            entree ??= Array.Empty<byte>();
            // Output room is the input length plus 64 bytes, so a 100-byte input gets a 164-byte
            // buffer.
            var buffer = new byte[entree.Length + 64];
            var n = fonction(operation, entree, entree.Length, buffer, buffer.Length);
            // A negative return means failure; otherwise only the first n bytes are copied out,
            // and an n past the buffer throws, which ends as null.
            return n < 0 ? null : buffer.AsSpan(0, n).ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }

    // lit un secret clair ; "" si indisponible
    public static string Lit(string nom)
    {
        try
        {
            var fonction = _secret.Value;
            if (fonction is null) return "";
            var buffer = new byte[4096];
            var n = fonction(nom, buffer, buffer.Length);
            // Only a positive count is decoded as UTF-8; zero or negative gives "".
            return n > 0 ? Encoding.UTF8.GetString(buffer, 0, n) : "";
        }
        catch (Exception)
        {
            return "";
        }
    }
}
