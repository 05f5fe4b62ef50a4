using System.Security.Cryptography;

namespace ZalriTix.Commun;

/// <summary>
/// Appareils appairés au dossier (table TELEPHONE) : codes d'appairage donnés par le bureau, retrait d'un
/// appareil. L'appairage lui-même se fait sur le PC serveur (service local) : il remplit CODETEL et CLE de la
/// ligne du code et efface le code.
/// </summary>
public static class Telephones
{
    /// <summary>Durée de validité d'un code d'appairage.</summary>
    public const int MinutesCode = 5;

    /// <summary>Lettres et chiffres sans ambiguïté à la lecture (ni I, O, 0, 1).</summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Nouveau code d'appairage, à usage unique et valable 5 minutes (« ABCD-EFGH ») ; rend la ligne
    /// TELEPHONE qui le porte et le code.</summary>
    public static (long id, string code) CreeCode()
    {
        // Les codes expirés sans appareil ne servent plus.
        Bdd.Execute("DELETE FROM TELEPHONE WHERE COALESCE(CODETEL, '') = '' AND (DATECODE IS NULL OR DATECODE < @LIMITE)",
            ("@LIMITE", DateTime.Now.AddMinutes(-MinutesCode)));
        var octets = new byte[8];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(octets);
        var code = new string(octets.Select(o => Alphabet[o % Alphabet.Length]).ToArray()).Insert(4, "-");
        var id = Bdd.AjouteId("TELEPHONE", new Dictionary<string, object> { ["CODEAPPAIRAGE"] = code, ["DATECODE"] = DateTime.Now }, "IDTELEPHONE");
        return (id, code);
    }

    /// <summary>Appareils appairés (IDTELEPHONE, NOM, DATEAPPAIRAGE), les plus récents d'abord.</summary>
    public static DataTable Liste() => Bdd.Requete(
        "SELECT IDTELEPHONE, NOM, DATEAPPAIRAGE FROM TELEPHONE WHERE COALESCE(CODETEL, '') <> '' ORDER BY DATEAPPAIRAGE DESC");

    /// <summary>Retire un appareil : sa clé disparaît, le PC serveur ne le reconnaît plus.</summary>
    public static void Retire(long id) => Bdd.Execute("DELETE FROM TELEPHONE WHERE IDTELEPHONE = @I", ("@I", id));

    /// <summary>« Accès à distance » du dossier (PARAMTEL.DISTANCE).</summary>
    public static bool Distance
    {
        get => Convert.ToInt32(Bdd.Valeur("SELECT FIRST 1 COALESCE(DISTANCE, 0) FROM PARAMTEL") ?? 0) == 1;
        set
        {
            if (Bdd.Execute("UPDATE PARAMTEL SET DISTANCE = @D", ("@D", value ? 1 : 0)) == 0)
                Bdd.Ajoute("PARAMTEL", new Dictionary<string, object> { ["DISTANCE"] = value ? 1 : 0 });
        }
    }
}
