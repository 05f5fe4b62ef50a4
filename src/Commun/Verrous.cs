using System;
using System.Globalization;

namespace ZalriTix.Commun;

/// <summary>
/// Verrous des pièces ouvertes (table VERROU) : une pièce ouverte sur un poste ne s'ouvre pas
/// sur un autre. Le poste est le nom de la machine ; la passerelle des téléphones lit la même
/// table avant de toucher une pièce.
/// </summary>
public static class Verrous
{
    private static string Poste => Environment.MachineName;

    private static string Cle(long id) => id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Prend le verrou de la pièce. Faux si un autre poste le tient, dont le nom est rendu dans
    /// tenuPar. Un verrou déjà tenu par ce poste est repris.
    /// </summary>
    public static bool Bloque(string fichier, long id, out string tenuPar)
    {
        tenuPar = BloquePar(fichier, id);
        if (tenuPar != "") return false;
        // Libre ou déjà tenu ici : une mise à jour le reprend, sinon l'insertion le prend.
        if (Bdd.Execute("UPDATE VERROU SET PECLEUNIK = @U, DATEHEURE = @D WHERE FICHIER = @F AND IDENREG = @I AND POSTE = @P",
                ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now), ("@F", fichier), ("@I", Cle(id)), ("@P", Poste)) > 0)
            return true;
        try
        {
            Bdd.Execute("INSERT INTO VERROU (FICHIER, IDENREG, POSTE, PECLEUNIK, DATEHEURE) VALUES (@F, @I, @P, @U, @D)",
                ("@F", fichier), ("@I", Cle(id)), ("@P", Poste), ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now));
        }
        catch (Exception)
        {
            // Un autre poste l'a pris au même instant : c'est lui qui le tient.
            tenuPar = BloquePar(fichier, id);
            if (tenuPar == "") throw;
            return false;
        }
        return true;
    }

    /// <summary>Rend le verrou de la pièce, s'il est tenu par ce poste.</summary>
    public static void Debloque(string fichier, long id)
        => Bdd.Execute("DELETE FROM VERROU WHERE FICHIER = @F AND IDENREG = @I AND POSTE = @P", ("@F", fichier), ("@I", Cle(id)), ("@P", Poste));

    /// <summary>Le poste qui tient la pièce ; "" si elle est libre ou tenue par ce poste.</summary>
    public static string BloquePar(string fichier, long id)
    {
        object poste = Bdd.Valeur("SELECT POSTE FROM VERROU WHERE FICHIER = @F AND IDENREG = @I", ("@F", fichier), ("@I", Cle(id)));
        string nom = poste is null or DBNull ? "" : Convert.ToString(poste, CultureInfo.InvariantCulture).Trim();
        return nom.Equals(Poste, StringComparison.OrdinalIgnoreCase) ? "" : nom;
    }
}
