using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZalriTix.Commun;

/// <summary>
/// Protocole des appareils appairés (téléphones, PC distants) avec le PC serveur : appairage par code,
/// clés de connexion, messages chiffrés sur une ligne. Commun au programme de bureau (net48) et à la
/// passerelle (net10) ; l'application du téléphone fait les mêmes calculs avec la cryptographie du
/// navigateur (WebCrypto) : PBKDF2-SHA256, HMAC-SHA256, AES-CBC.
///
/// Formats :
/// - aléa : 16 octets au hasard, 32 chiffres hexadécimaux majuscules ;
/// - clé d'appairage : PBKDF2-SHA256(code normalisé, "TELRALOR-APPAIRAGE " + aléa serveur, 100 000 tours, 32 octets) ;
/// - empreinte du code : PBKDF2-SHA256(code normalisé, "TELRALOR-EMPREINTE", 100 000 tours, 32 octets), en hexadécimal ;
/// - preuve : HMAC-SHA256(clé, "PREUVE\n" + aléa + "\n" + nom), en hexadécimal ;
/// - clé de connexion : HMAC-SHA256(clé, "CONNEXION\n" + aléa) ;
/// - message : base64(iv 16 octets ‖ AES-256-CBC-PKCS7(texte UTF-8) ‖ HMAC-SHA256(iv ‖ chiffré)), avec
///   la clé AES = HMAC-SHA256(clé, "CHIFFRE") et la clé du MAC = HMAC-SHA256(clé, "MAC").
/// Le code normalisé : ses lettres et chiffres seuls, en majuscules.
/// </summary>
public static class ProtocoleTelephone
{
    private const int Tours = 100_000;
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>Nouvel aléa : 32 chiffres hexadécimaux majuscules (il sert aussi d'identifiant d'appareil).</summary>
    public static string NouvelAlea()
    {
        var octets = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(octets);
        return Convert.ToHexString(octets);
    }

    /// <summary>Clé partagée le temps d'un appairage, tirée du code donné par le bureau et de l'aléa du serveur.</summary>
    public static byte[] CleAppairage(string code, string aleaServeur)
        => Pbkdf2(Normalise(code), "TELRALOR-APPAIRAGE " + aleaServeur);

    /// <summary>Ce que le relais reçoit à la place du code, pour retrouver le PC serveur qui l'a donné.</summary>
    public static string EmpreinteCode(string code) => Convert.ToHexString(Pbkdf2(Normalise(code), "TELRALOR-EMPREINTE"));

    /// <summary>Un nom (d'appareil) en un seul mot pour une ligne du protocole : base64 « URL » sans remplissage,
    /// « . » pour un nom vide.</summary>
    public static string NomVersReseau(string nom)
    {
        if (string.IsNullOrEmpty(nom)) return ".";
        return Convert.ToBase64String(Utf8.GetBytes(nom)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>Le nom d'origine d'un mot écrit par NomVersReseau (lève une exception s'il est mal formé).</summary>
    public static string NomDepuisReseau(string mot)
    {
        if (mot == ".") return "";
        var b64 = mot.Replace('-', '+').Replace('_', '/');
        return Utf8.GetString(Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4)));
    }

    /// <summary>Preuve que l'appareil connaît la clé d'appairage (donc le code), liée à son aléa et à son nom.</summary>
    public static string Preuve(byte[] cle, string alea, string nom)
        => Convert.ToHexString(Hmac(cle, "PREUVE\n" + alea + "\n" + nom));

    /// <summary>Clé d'une connexion : la clé de l'appareil mêlée à l'aléa de cette connexion.</summary>
    public static byte[] CleConnexion(byte[] cle, string alea) => Hmac(cle, "CONNEXION\n" + alea);

    /// <summary>Texte chiffré et authentifié, en une ligne (base64).</summary>
    public static string Chiffre(byte[] cle, string texte)
    {
        var iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
        byte[] chiffre;
        using (var aes = Aes.Create())
        {
            aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            aes.Key = Hmac(cle, "CHIFFRE"); aes.IV = iv;
            using var enc = aes.CreateEncryptor();
            var clair = Utf8.GetBytes(texte ?? "");
            chiffre = enc.TransformFinalBlock(clair, 0, clair.Length);
        }
        var corps = iv.Concat(chiffre).ToArray();
        return Convert.ToBase64String(corps.Concat(Mac(cle, corps)).ToArray());
    }

    /// <summary>Texte d'une ligne écrite par Chiffre ; lève une exception si la clé n'est pas la bonne ou si la
    /// ligne a été modifiée.</summary>
    public static string Dechiffre(byte[] cle, string ligne)
    {
        var tout = Convert.FromBase64String((ligne ?? "").Trim());
        // iv, au moins un bloc, MAC
        if (tout.Length < 16 + 16 + 32 || (tout.Length - 16 - 32) % 16 != 0) throw new CryptographicException("Message incorrect.");
        var corps = new byte[tout.Length - 32];
        Array.Copy(tout, corps, corps.Length);
        var mac = new byte[32];
        Array.Copy(tout, corps.Length, mac, 0, 32);
        if (!Egal(Mac(cle, corps), mac)) throw new CryptographicException("Message incorrect.");
        using var aes = Aes.Create();
        aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        aes.Key = Hmac(cle, "CHIFFRE");
        var iv = new byte[16];
        Array.Copy(corps, iv, 16);
        aes.IV = iv;
        using var dec = aes.CreateDecryptor();
        return Utf8.GetString(dec.TransformFinalBlock(corps, 16, corps.Length - 16));
    }

    /// <summary>Comparaison en temps constant (empreintes, preuves).</summary>
    public static bool Egal(string a, string b)
    {
        if (a == null || b == null) return a == b;
        return Egal(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
    }

    private static bool Egal(byte[] a, byte[] b)
    {
        var difference = a.Length ^ b.Length;
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) difference |= a[i] ^ b[i];
        return difference == 0;
    }

    private static string Normalise(string code)
        => new string((code ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    private static byte[] Pbkdf2(string secret, string sel)
    {
#pragma warning disable SYSLIB0041, SYSLIB0060
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(sel), Tours, HashAlgorithmName.SHA256);
#pragma warning restore SYSLIB0041, SYSLIB0060
        return kdf.GetBytes(32);
    }

    private static byte[] Hmac(byte[] cle, string texte)
    {
        using var h = new HMACSHA256(cle);
        return h.ComputeHash(Encoding.UTF8.GetBytes(texte));
    }

    private static byte[] Mac(byte[] cle, byte[] donnees)
    {
        using var h = new HMACSHA256(Hmac(cle, "MAC"));
        return h.ComputeHash(donnees);
    }
}
