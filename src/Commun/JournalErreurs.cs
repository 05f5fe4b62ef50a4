namespace ZalriTix.Commun;

/// <summary>Erreurs inattendues : notées dans ERREURS.LOG (répertoire du dossier, sinon celui des dossiers) puis montrées.</summary>
public static class JournalErreurs
{
    public static void Affiche(Exception ex, string contexte)
    {
        try
        {
            var rep = Globales.RepDossier != "" ? Globales.RepDossier : Parametres.RepDossiers;
            Directory.CreateDirectory(rep);
            File.AppendAllText(Path.Combine(rep, "ERREURS.LOG"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + contexte + Environment.NewLine + ex + Environment.NewLine);
        }
        catch (Exception) { }
        Outils.Erreur(contexte + " :" + Environment.NewLine + Environment.NewLine + ex.Message);
    }
}
