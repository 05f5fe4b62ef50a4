using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>
/// Sauvegarde automatique d'un dossier client/serveur, faite à la fermeture du programme par le poste qui l'a
/// réglée (PARAMDOSSIER : SAUVEREP répertoire, SAUVEJOURS intervalle, SAUVEPOSTE ce poste, SAUVEDATE dernière
/// sauvegarde, SAUVEENCOURS sauvegarde commencée par un poste et pas encore finie).
/// </summary>
public static class SauvegardeAuto
{
    /// <summary>Une sauvegarde commencée depuis plus longtemps est tenue pour abandonnée.</summary>
    private static readonly TimeSpan DureeEnCours = TimeSpan.FromHours(2);

    private static string Poste => Environment.MachineName;

    /// <summary>La sauvegarde automatique ne vaut que pour les dossiers client/serveur.</summary>
    public static bool Concerne => Globales.ModeFonctionnement == "CS";

    /// <summary>Le réglage du dossier (première ligne de PARAMDOSSIER), null s'il n'y en a pas encore.</summary>
    public static DataRow Parametre()
        => Bdd.Requete("SELECT FIRST 1 * FROM PARAMDOSSIER ORDER BY IDPARAMDOSSIER").Rows.Cast<DataRow>().FirstOrDefault();

    /// <summary>Répertoire de la sauvegarde automatique quand elle est faite par ce poste ; "" sinon.</summary>
    public static string Dossier() => Dossier(Parametre());

    /// <summary>Le même, pris dans le réglage p déjà lu (Parametre()).</summary>
    public static string Dossier(DataRow p)
    {
        if (p == null || !string.Equals(Convert.ToString(p["SAUVEPOSTE"]).Trim(), Poste, StringComparison.OrdinalIgnoreCase)) return "";
        return Convert.ToString(p["SAUVEREP"]).Trim();
    }

    /// <summary>Note le répertoire et l'intervalle (jours) de la sauvegarde automatique, faite par ce poste
    /// (répertoire vide : plus de sauvegarde automatique).</summary>
    public static void Regle(string repertoire, int jours)
    {
        var valeurs = new Dictionary<string, object> { ["SAUVEREP"] = repertoire.Trim(), ["SAUVEJOURS"] = Math.Max(1, jours), ["SAUVEPOSTE"] = Poste };
        var p = Parametre();
        if (p == null) Bdd.Ajoute("PARAMDOSSIER", valeurs);
        else Bdd.Modifie("PARAMDOSSIER", valeurs, "IDPARAMDOSSIER", p["IDPARAMDOSSIER"]);
    }

    /// <summary>La sauvegarde est due : jamais faite, ou la dernière date d'au moins SAUVEJOURS jours.</summary>
    private static bool Due(DataRow p)
    {
        var jours = Math.Max(1, p["SAUVEJOURS"] is DBNull ? 1 : Convert.ToInt32(p["SAUVEJOURS"]));
        return p["SAUVEDATE"] is not DateTime derniere || (DateTime.Today - derniere.Date).Days >= jours;
    }

    /// <summary>À la fermeture : sauvegarde dans le répertoire si elle est due et qu'aucun autre poste n'est en
    /// train de la faire. En cas d'échec, propose de choisir un autre répertoire.</summary>
    public static void Fermeture(Form fenetre)
    {
        var p = Parametre();
        var repertoire = Dossier(p);
        if (p == null || repertoire == "" || !Due(p)) return;
        if (p["SAUVEENCOURS"] is DateTime debut && DateTime.Now - debut < DureeEnCours) return;
        var id = p["IDPARAMDOSSIER"];
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = @D WHERE IDPARAMDOSSIER = @I", ("@D", DateTime.Now), ("@I", id));
        fenetre.Cursor = Cursors.WaitCursor;
        try
        {
            FEN_Sauvegarde.Sauve(Path.Combine(repertoire, FEN_Sauvegarde.NomFichier()));
            Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D, SAUVEENCOURS = NULL WHERE IDPARAMDOSSIER = @I", ("@D", DateTime.Now), ("@I", id));
        }
        catch (Exception ex)
        {
            Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = NULL WHERE IDPARAMDOSSIER = @I", ("@I", id));
            fenetre.Cursor = Cursors.Default;
            if (Outils.OuiNon("La sauvegarde automatique dans « " + repertoire + " » a échoué :" + Environment.NewLine + ex.Message +
                Environment.NewLine + Environment.NewLine + "Voulez-vous choisir un autre répertoire de sauvegarde ?"))
                using (var f = new FEN_SauvegardeAuto(true)) f.ShowDialog(fenetre);
        }
        finally
        {
            fenetre.Cursor = Cursors.Default;
        }
    }
}
