using System.Net.Sockets;

namespace ZalriTix.Commun;

/// <summary>
/// Licence du dossier et postes connectés (licences flottantes). La licence s'enregistre auprès du service de
/// licence du PC serveur (port 3105) ; la demande et l'activation passent par TelralorCrypt (SecretsDll). Sans
/// ce module, ou si le service refuse, le logiciel reste en version DEMO.
/// </summary>
public static class Licence
{
    /// <summary>Opérations de TelralorLicence : préparer la demande d'un numéro, lire l'activation rendue.</summary>
    private const int OperationDemande = 1, OperationActivation = 2;
    private const int PortService = 3105;
    /// <summary>Début du nom de programme des téléphones (ApplicationName de la passerelle).</summary>
    private const string PrefixeTelephones = "LORLEMEX";

    /// <summary>L'activation, gardée avec le dossier (elle suit la base, sur le PC qui la possède).</summary>
    public static string FichierLicence => Path.Combine(Globales.RepDossier, "LICENCE.DAT");

    /// <summary>Enregistre le numéro de licence acheté ; "" si la licence est activée, sinon la raison du refus.</summary>
    public static string Enregistre(string numero)
    {
        numero = (numero ?? "").Trim();
        if (numero == "") return "Saisissez le numéro de licence qui vous a été communiqué lors de l'achat.";
        var demande = SecretsDll.Licence(OperationDemande, Encoding.UTF8.GetBytes(numero + "\n" + Globales.gsNomBase));
        if (demande == null)
            return "Le module de licence (TelralorCrypt.dll) est absent de cette installation : le numéro ne peut pas être vérifié." +
                   Environment.NewLine + "Le logiciel reste en version DEMO.";
        string reponse;
        try { reponse = DemandeService("TELRALOR-LICENCE " + Convert.ToHexString(demande)).FirstOrDefault() ?? ""; }
        catch (Exception ex)
        {
            return "Le service de licence (SoftyGestStockLicence) ne répond pas sur " + Parametres.Serveur + " : " + ex.Message +
                   Environment.NewLine + "Le logiciel reste en version DEMO.";
        }
        var activation = reponse.Length > 0 && reponse.Length % 2 == 0 && reponse.All(Uri.IsHexDigit)
            ? SecretsDll.Licence(OperationActivation, Convert.FromHexString(reponse)) : null;
        if (activation == null || activation.Length == 0)
            return "Le service de licence a refusé ce numéro (" + reponse + ")." + Environment.NewLine + "Le logiciel reste en version DEMO.";
        File.WriteAllBytes(FichierLicence, activation);
        Globales.gbActivé = true;
        ActivationAuto.Signale();
        return "";
    }

    /// <summary>Retire la licence de ce dossier (elle pourra être enregistrée sur un autre PC).</summary>
    public static void Desenregistre()
    {
        if (File.Exists(FichierLicence)) File.Delete(FichierLicence);
        Globales.gbActivé = false;
    }

    /// <summary>Les attachements Firebird de la base du dossier : (hôte|utilisateur, programme, courant, début).</summary>
    private static List<(string hote, string programme, bool courant, DateTime? debut)> Attachements()
        => Bdd.Requete("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
                       "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS")
            .Rows.Cast<DataRow>()
            .Select(r => (Convert.ToString(r[0]), Convert.ToString(r[1]), Convert.ToInt32(r[2]) == 1, r[3] is DateTime d ? d : (DateTime?)null))
            .ToList();

    /// <summary>Postes et téléphones connectés à la base du dossier, nommés d'après TELEPHONE et POSTECONNECTE.</summary>
    public static List<PostesConnectes.Poste> Postes()
    {
        var fb = Attachements();
        var noms = new List<(string, string, string)>();
        // POSTECONNECTE may be missing from an old base: the phones alone are named then.
        foreach (var sql in new[] { "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK", "SELECT 'T', CODETEL, NOM FROM TELEPHONE" })
            try
            {
                noms = Bdd.Requete(sql).Rows.Cast<DataRow>()
                    .Select(r => (Convert.ToString(r[0]).Trim(), Convert.ToString(r[1]).Trim(), Convert.ToString(r[2]).Trim())).ToList();
                break;
            }
            catch (FirebirdSql.Data.FirebirdClient.FbException) { }
        return PostesConnectes.Liste(fb, noms, PrefixeTelephones);
    }

    /// <summary>En client/serveur, les postes du dossier et ceux que le service du PC serveur compte sur ses autres
    /// dossiers ; le dossier seul si le service ne répond pas.</summary>
    public static List<PostesConnectes.Poste> PostesTousDossiers()
    {
        var dossier = Postes();
        if (Globales.ModeFonctionnement != "CS") return dossier;
        try { return PostesConnectes.Fusion(dossier, DemandeService("TELRALOR-POSTES", "FIN").Select(PostesConnectes.Lit).Where(p => p != null)); }
        catch (Exception) { return dossier; }
    }

    /// <summary>Les autres postes et téléphones attachés au dossier (libellés), sans celui-ci.</summary>
    public static List<string> AutresPostesDuDossier()
        => Postes().Where(p => !p.CetAppareil).Select(p => p.Libelle).ToList();

    /// <summary>Inscrit le collaborateur connecté sur ce poste (POSTECONNECTE), pour la liste des postes connectés.</summary>
    public static void NotePoste()
    {
        try
        {
            var cle = PostesConnectes.CleCourante(Attachements(), PrefixeTelephones);
            if (cle == null) return;
            Bdd.Execute("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) VALUES (@P, @U, @D) MATCHING (POSTE)",
                ("@P", cle), ("@U", Globales.gnUtilisateur), ("@D", DateTime.Now));
        }
        catch (Exception) { }   // table absente ou attachement non trouvé : pas d'inscription
    }

    /// <summary>Une ligne au service du PC serveur ; sa réponse (une ligne, ou les lignes jusqu'à fin).</summary>
    private static List<string> DemandeService(string ligne, string fin = null)
    {
        using var client = new TcpClient();
        // Accès distant actif : le service est joint par la porte locale de son tunnel.
        var (hote, port) = AccesDistant.Cible(Parametres.Serveur, PortService);
        if (!client.ConnectAsync(hote, port).Wait(3000)) throw new IOException("délai dépassé.");
        client.ReceiveTimeout = 15000;
        using var flux = client.GetStream();
        TunnelTelephone.EcritLigne(flux, ligne);
        using var lecteur = new StreamReader(flux, new UTF8Encoding(false));
        var lignes = new List<string>();
        for (var l = lecteur.ReadLine(); l != null; l = lecteur.ReadLine())
        {
            if (fin == null) return new List<string> { l.Trim() };
            if (l.Trim() == fin) return lignes;
            lignes.Add(l);
        }
        if (fin != null) throw new IOException("réponse incomplète.");
        return lignes;
    }
}
