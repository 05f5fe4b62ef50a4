using System.Security.Cryptography;
using ZalriTix.Fenetres;

namespace ZalriTix.Commun;

/// <summary>
/// Démarrage du programme : choix du dossier (ou dossier automatique), ouverture de sa base,
/// connexion du collaborateur, puis la fenêtre principale. /changedossier : relance demandée par
/// la fenêtre principale pour choisir un autre dossier.
/// </summary>
public static class Demarrage
{
    [STAThread]
    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool changeDossier = args.Any(a => a.Equals("/changedossier", StringComparison.OrdinalIgnoreCase));

        string nom = changeDossier ? "" : Dossiers.DossierAuto;
        if (nom != "" && Dossiers.Existe(nom)) Globales.DossierStocké = nom;
        else nom = Fen_ChoixDossier.Choisit();
        if (nom == "") return;
        try
        {
            OuvreDossier(nom);
        }
        catch (Exception ex)
        {
            JournalErreurs.Affiche(ex, "Le dossier « " + nom + " » n'a pas pu être ouvert");
            return;
        }
        try
        {
            if (!ConnexionAuto())
                using (var login = new Fen_Login(false))
                    if (login.ShowDialog() != DialogResult.OK) return;
            // Client/serveur : le collaborateur connecté est noté pour la liste des postes connectés.
            if (Globales.ModeFonctionnement == "CS")
                Licence.NotePoste();
            Application.Run(new Fen_Demarrage());
        }
        finally
        {
            Bdd.FermeLecture();
            AccesDistant.Arrete();
        }
    }

    /// <summary>Charge le dossier dans Globales et ouvre sa base.</summary>
    public static void OuvreDossier(string nom)
    {
        Bdd.FermeLecture();
        Dossiers.Charge(nom);
        // Client/serveur : en direct, ou par le relais Internet si le PC serveur n'est pas joignable.
        if (Globales.ModeFonctionnement == "CS") AccesDistant.Choisit(nom, Globales.gsAdresseServeur, Globales.gnPort);
        else AccesDistant.Arrete();
        Bdd.Valeur("SELECT 1 FROM RDB$DATABASE");
        Globales.LitDevise();
    }

    /// <summary>Connexion automatique notée dans LOGINAUTO.ini (PECLEUNIK du collaborateur ; vide ou 0 : aucune).</summary>
    private static bool ConnexionAuto()
    {
        var id = (long)Outils.Val(Outils.IniLit("LOGINAUTO", "LOGINAUTO", "", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")));
        if (id == 0) return false;
        var personne = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", id);
        if (personne == null) return false;
        Connecte(id, Convert.ToString(personne["NOMPRENOM"]).Trim());
        return true;
    }

    public static void Connecte(long id, string nom)
    {
        Globales.gnUtilisateur = id;
        Globales.gsGPWPersonne = nom;
    }

    /// <summary>Empreinte d'un mot de passe gardée dans PERSONNE.LOGIN (SHA-256 en base 64 : 44 caractères),
    /// celle que les téléphones calculent aussi.</summary>
    public static string EmpreinteMotDePasse(string motDePasse)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(motDePasse ?? "")));
    }
}
