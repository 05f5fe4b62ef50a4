namespace ZalriTix.Commun;

/// <summary>
/// Dossiers (sociétés) de ce poste : un répertoire par dossier sous Parametres.RepDossiers, avec
/// DOSSIER.INI ([DOSSIER] MODE, SERVEUR, PORT, BASE). En monoposte la base est dans le répertoire
/// du dossier ; en client/serveur elle est sur le PC serveur.
/// </summary>
public static class Dossiers
{
    private static string Ini(string nom) => Path.Combine(Rep(nom), "DOSSIER.INI");
    private static string IniGeneral => Path.Combine(Parametres.RepDossiers, "DOSSIERS.INI");

    public static string Rep(string nom) => Path.Combine(Parametres.RepDossiers, nom.Trim());

    public static bool Existe(string nom) => nom.Trim() != "" && File.Exists(Ini(nom));

    /// <summary>Noms des dossiers de ce poste, dans l'ordre alphabétique.</summary>
    public static List<string> Liste() => !Directory.Exists(Parametres.RepDossiers) ? new List<string>()
        : Directory.GetDirectories(Parametres.RepDossiers).Select(Path.GetFileName).Where(Existe).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Base locale d'un dossier (monoposte, ou client/serveur dont ce PC est le serveur).</summary>
    public static string BaseLocale(string nom) => Path.Combine(Rep(nom), nom.Trim() + ".FDB");

    /// <summary>Chemin de la base d'un dossier sur le PC serveur, quand le serveur ne l'a pas donné.</summary>
    public static string BaseSurServeur(string nom) => BaseLocale(nom);

    public static string Mode(string nom) => Outils.IniLit("DOSSIER", "MODE", "MONO", Ini(nom));

    /// <summary>Crée le dossier. Sa base est créée ici (schéma complet) sauf pour un client d'un PC serveur distant
    /// (serveur = "" : la base est celle du serveur, EnregistreConnexionClientServeur la note).</summary>
    public static void Cree(string nom, string mode, string serveur = "")
    {
        Directory.CreateDirectory(Rep(nom));
        Outils.IniEcrit("DOSSIER", "MODE", mode, Ini(nom));
        if (mode == "CS" && serveur == "") return;
        if (mode == "CS")
        {
            Outils.IniEcrit("DOSSIER", "SERVEUR", serveur, Ini(nom));
            Outils.IniEcrit("DOSSIER", "PORT", Parametres.PortLocal.ToString(), Ini(nom));
            Outils.IniEcrit("DOSSIER", "BASE", BaseLocale(nom), Ini(nom));
            Outils.IniEcrit("DOSSIER", "SERVEURICI", "1", Ini(nom));
        }
        Bdd.CreeBase(Bdd.Chaine(Parametres.ServeurLocal, Parametres.PortLocal, BaseLocale(nom)));
    }

    /// <summary>Note dans le dossier la connexion au PC serveur prise dans Globales.</summary>
    public static void EnregistreConnexionClientServeur(string nom)
    {
        Outils.IniEcrit("DOSSIER", "SERVEUR", Globales.gsAdresseServeur, Ini(nom));
        Outils.IniEcrit("DOSSIER", "PORT", Globales.gnPort.ToString(), Ini(nom));
        Outils.IniEcrit("DOSSIER", "BASE", Globales.gsCheminBaseServeur, Ini(nom));
    }

    /// <summary>Dossier client/serveur dont la base est sur ce PC.</summary>
    public static bool ServeurSurCePC(string nom) => Outils.IniLit("DOSSIER", "SERVEURICI", "0", Ini(nom)) == "1";

    /// <summary>Charge le dossier dans Globales (sans ouvrir la base).</summary>
    public static void Charge(string nom)
    {
        Globales.gsNomBase = nom.Trim();
        Globales.RepDossier = Rep(nom);
        Globales.ModeFonctionnement = Mode(nom);
        Globales.gsAdresseServeur = Outils.IniLit("DOSSIER", "SERVEUR", "", Ini(nom));
        Globales.gnPort = int.TryParse(Outils.IniLit("DOSSIER", "PORT", "3100", Ini(nom)), out var p) ? p : 3100;
        Globales.gsCheminBaseServeur = Outils.IniLit("DOSSIER", "BASE", "", Ini(nom));
    }

    /// <summary>Dossier ouvert sans le demander au démarrage ("" : aucun).</summary>
    public static string DossierAuto
    {
        get => Outils.IniLit("DOSSIERS", "AUTO", "", IniGeneral);
        set => Outils.IniEcrit("DOSSIERS", "AUTO", value ?? "", IniGeneral);
    }
}
