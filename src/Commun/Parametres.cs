namespace ZalriTix.Commun;

/// <summary>
/// Réglages de ce poste, lus dans l'environnement : ZALRITIX_DOSSIERS (répertoire des dossiers),
/// ZALRITIX_FB_MDP (mot de passe SYSDBA du serveur Firebird), ZALRITIX_FB_PORT (port du serveur
/// Firebird de ce PC, 3100 par défaut), ZALRITIX_RELAIS et ZALRITIX_RELAIS_PORT (relais Internet de l'accès
/// distant).
/// </summary>
public static class Parametres
{
    private static string Env(string nom, string defaut)
    {
        var v = Environment.GetEnvironmentVariable(nom);
        return string.IsNullOrWhiteSpace(v) ? defaut : v.Trim();
    }

    public static string RepDossiers => Env("ZALRITIX_DOSSIERS",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SoftyGest Stock"));

    public static string MotDePasseFirebird => Env("ZALRITIX_FB_MDP", "masterkey");

    /// <summary>Serveur Firebird de ce PC (bases locales du monoposte).</summary>
    public static string ServeurLocal => "127.0.0.1";
    public static int PortLocal => int.TryParse(Env("ZALRITIX_FB_PORT", "3100"), out var p) ? p : 3100;

    /// <summary>Adresse du PC serveur du dossier ouvert (ce PC en monoposte).</summary>
    public static string Serveur => Globales.gsAdresseServeur.Trim() != "" ? Globales.gsAdresseServeur.Trim() : ServeurLocal;

    /// <summary>Relais Internet de l'accès distant (AccesDistant, TunnelTelephone).</summary>
    public static string Relais => Env("ZALRITIX_RELAIS", "203.0.113.10");
    public static int PortRelais => int.TryParse(Env("ZALRITIX_RELAIS_PORT", "443"), out var p) ? p : 443;
}
