namespace ZalriTix.Commun;

/// <summary>État global de l'exécution : dossier ouvert, utilisateur connecté, licence, devise.</summary>
public static class Globales
{
    /// <summary>Licence enregistrée ; sinon le programme tourne en version DEMO.</summary>
    public static bool gbActivé;
    /// <summary>PECLEUNIK du collaborateur connecté.</summary>
    public static long gnUtilisateur;
    public static string gsGPWPersonne = "";
    /// <summary>Nom du dossier ouvert et son répertoire ("" : aucun dossier chargé).</summary>
    public static string gsNomBase = "";
    public static string RepDossier = "";
    /// <summary>"CS" en client/serveur, "MONO" en monoposte.</summary>
    public static string ModeFonctionnement = "MONO";
    public static string gsAdresseServeur = "";
    public static int gnPort = 3100;
    public static string gsCheminBaseServeur = "";
    /// <summary>Dossier ouvert automatiquement au démarrage ("" : choix à chaque démarrage).</summary>
    public static string DossierStocké = "";
    public static string NomDevise = "€";
    public static string FormatMontant = "#,##0.00 '€'";

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Devise affichée du dossier (SOCIETE.DEVISEAFFICHEE, € par défaut).</summary>
    public static void LitDevise()
    {
        var devise = Convert.ToString(Bdd.Valeur("SELECT FIRST 1 DEVISEAFFICHEE FROM SOCIETE") ?? "").Trim();
        NomDevise = devise == "" ? "€" : devise;
        FormatMontant = "#,##0.00 '" + NomDevise.Replace("'", "") + "'";
    }

    public static string Montant(decimal v) => v.ToString(FormatMontant, Fr);
}
