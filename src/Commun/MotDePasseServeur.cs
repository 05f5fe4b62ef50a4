using System.Security.Cryptography;

namespace ZalriTix.Commun;

/// <summary>Secrets de ce poste gardés sur le disque (ACCESDISTANT.dat) : protégés pour l'utilisateur de
/// Windows courant (DPAPI ; Mono le fait avec une clé de l'utilisateur sous ~/.config/.mono).</summary>
public static class MotDePasseServeur
{
    /// <summary>Protège (proteger) ou rend en clair des octets ; lève une exception si on ne peut pas les rendre.</summary>
    public static byte[] Dpapi(byte[] donnees, bool proteger) => proteger
        ? ProtectedData.Protect(donnees, null, DataProtectionScope.CurrentUser)
        : ProtectedData.Unprotect(donnees, null, DataProtectionScope.CurrentUser);
}
