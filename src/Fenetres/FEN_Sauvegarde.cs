using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Sauvegarde de la base du dossier dans un fichier choisi (services Firebird, format gbak), et rappel de
/// sauvegarde : SAUVEGARDE.INI du dossier, [SAUVEGARDE] DATE (yyyyMMdd, dernière sauvegarde) et JOURSAUVEGARDE
/// (intervalle du rappel fait à la fermeture du programme).
/// </summary>
public class FEN_Sauvegarde : FenetreTitre
{
    private static readonly string RC = Environment.NewLine;
    private static string FichierIni => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");

    private readonly ChampSaisie SAI_Fichier, SAI_Jours;
    private readonly Label LIB_Derniere;

    public FEN_Sauvegarde() : base("Sauvegarde des données", 620, 270)
    {
        Libelle("Sauvegarde de la base du dossier « " + Globales.gsNomBase + " »", 23, 50, 570, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        SAI_Fichier = new ChampSaisie { Name = "SAI_Fichier", Location = new Point(23, 82), Size = new Size(530, 31), Libelle = "Fichier :", LargeurLibelle = 80, LectureSeule = true };
        Controls.Add(SAI_Fichier);
        var sel = new Button { Name = "BTN_SEL", Location = new Point(557, 78), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(sel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(sel);
        SAI_Jours = new ChampSaisie { Name = "SAI_Jours", Location = new Point(23, 125), Size = new Size(330, 31), Libelle = "Rappel tous les (jours) :", LargeurLibelle = 260 };
        Controls.Add(SAI_Jours);
        LIB_Derniere = Libelle("", 23, 170, 570, 20, ContentAlignment.TopLeft, null);

        var jours = (int)Outils.Val(Outils.IniLit("SAUVEGARDE", "JOURSAUVEGARDE", "", FichierIni));
        SAI_Jours.Valeur = (jours == 0 ? 7 : jours).ToString();
        var derniere = Outils.IniLit("SAUVEGARDE", "DATE", "", FichierIni);
        LIB_Derniere.Text = DateTime.TryParseExact(derniere, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? "Dernière sauvegarde : le " + d.ToString("dd/MM/yyyy") : "Aucune sauvegarde n'a encore été faite depuis ce poste.";
        SAI_Fichier.Valeur = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), NomFichier());

        var ok = BoutonAction("Sauvegarder", "IA_ok_gris_24.png", 190, 210, 130, 45);
        var annuler = BoutonAction("Fermer", "IA_annuler_gris_24.png", 326, 210, 106, 45);
        sel.Click += (s, e) => Choisit();
        ok.Click += (s, e) => Lance();
        annuler.Click += (s, e) => Close();
        CancelButton = annuler;
    }

    private void Choisit()
    {
        using var f = new SaveFileDialog
        {
            Title = "Fichier de sauvegarde", Filter = "Sauvegarde Firebird (*.fbk)|*.fbk|Tous les fichiers (*.*)|*.*",
            FileName = Path.GetFileName(SAI_Fichier.Valeur), InitialDirectory = Path.GetDirectoryName(SAI_Fichier.Valeur), OverwritePrompt = true,
        };
        if (f.ShowDialog(this) == DialogResult.OK && f.FileName != "") SAI_Fichier.Valeur = f.FileName;
    }

    private void Lance()
    {
        var fichier = SAI_Fichier.Valeur.Trim();
        var dossier = fichier == "" ? "" : Path.GetDirectoryName(fichier);
        if (dossier == "" || !Directory.Exists(dossier)) { Outils.Info("Choisissez le fichier de sauvegarde dans un répertoire existant."); return; }
        Outils.IniEcrit("SAUVEGARDE", "JOURSAUVEGARDE", ((int)Outils.Val(SAI_Jours.Valeur)).ToString(), FichierIni);
        Cursor = Cursors.WaitCursor;
        try
        {
            Sauve(fichier);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            Outils.Erreur("La sauvegarde a échoué :" + RC + RC + ex.Message);
            return;
        }
        Cursor = Cursors.Default;
        Outils.Info("La sauvegarde est terminée :" + RC + RC + fichier);
        Close();
    }

    /// <summary>Nom proposé pour une sauvegarde du dossier ouvert : base, date et heure.</summary>
    public static string NomFichier() => Globales.gsNomBase + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".FBK";

    /// <summary>Sauvegarde la base du dossier ouvert dans le fichier (remplacé s'il existe) et note la date dans
    /// SAUVEGARDE.INI. Base sur ce PC : par le service de sauvegarde de Firebird ; base d'un autre PC serveur : le
    /// serveur l'envoie et le fichier s'écrit ici.</summary>
    public static void Sauve(string fichier)
    {
        var chaine = Bdd.ChaineConnexion();
        if (File.Exists(fichier)) File.Delete(fichier);
        if (Globales.ModeFonctionnement != "CS" || Dossiers.ServeurSurCePC(Globales.gsNomBase))
        {
            // Verbose : Execute attend la fin du travail du serveur (sinon il rend la main dès le lancement).
            var sauvegarde = new FbBackup { ConnectionString = chaine, Verbose = true };
            sauvegarde.BackupFiles.Add(new FbBackupFile(fichier));
            sauvegarde.Execute();
        }
        else
        {
            using var sortie = File.Create(fichier);
            new FbStreamingBackup { ConnectionString = chaine, OutputStream = sortie }.Execute();
        }
        Outils.IniEcrit("SAUVEGARDE", "DATE", DateTime.Today.ToString("yyyyMMdd"), FichierIni);
    }
}
