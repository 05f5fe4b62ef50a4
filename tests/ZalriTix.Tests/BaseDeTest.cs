namespace ZalriTix.Tests;

/// <summary>Dossier neuf pour un test : créé et ouvert comme le fait le programme, sous un répertoire
/// temporaire, avec un collaborateur connecté. Les messages à l'utilisateur sont coupés.</summary>
public static class BaseDeTest
{
    private static readonly string Racine = Path.Combine(Path.GetTempPath(), "zalritix-tests-" + Environment.UserName);

    public static string Nouvelle(string mode = "MONO")
    {
        Environment.SetEnvironmentVariable("ZALRITIX_DOSSIERS", Racine);
        Outils.Silencieux = true;
        Outils.ReponseOuiNon = true;
        Outils.ReponseChoix = 0;
        Globales.gbActivé = false;
        var nom = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        Dossiers.Cree(nom, mode, mode == "CS" ? "127.0.0.1" : "");
        Demarrage.OuvreDossier(nom);
        var id = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Testeur" }, "PECLEUNIK");
        Demarrage.Connecte(id, "Testeur");
        return nom;
    }
}
