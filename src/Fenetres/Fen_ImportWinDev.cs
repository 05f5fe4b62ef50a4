/*
 * Lets the user pick a folder of CSV files and replace all database content with them through
 * ImportWinDev.Importe. The folder reaches the read-only field only through the folder picker. The
 * OK button checks, in order, that the folder exists, that the database holds no product, that no
 * expected file is missing, that no other workstation is connected and that the user confirms. It
 * then locks the form and runs the import on the UI thread, with callbacks feeding the status
 * label and the gauge. Afterwards it offers to show the report and exits the application.
 */
using System.Diagnostics;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Reprise des données d'une ancienne version à partir des fichiers CSV qu'elle a exportés.
/// </summary>
public class Fen_ImportWinDev : FenetreTitre
{
    private static readonly string RC = Environment.NewLine;

    private readonly ChampSaisie SAI_Dossier;
    private readonly Button BTN_SEL, BTN_OK, BTN_Annuler;
    private readonly JaugeImport JAUGE;
    private readonly Label LIB_Etat;

    public Fen_ImportWinDev() : base("Reprise des données d'une ancienne version", 693, 330, false)
    {
        Libelle("Où se trouvent les fichiers CSV exportés de l'ancienne version ?", 23, 58, 600, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        // The field is read-only, so its value can only be set by BTN_SEL_Clic.
        SAI_Dossier = new ChampSaisie
        {
            Name = "SAI_Dossier", Location = new Point(23, 85), Size = new Size(607, 31),
            Libelle = "Dossier :", LargeurLibelle = 68, LectureSeule = true
        };
        Controls.Add(SAI_Dossier);

        BTN_SEL = new Button { Name = "BTN_SEL", Location = new Point(631, 81), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(BTN_SEL, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(BTN_SEL);

        Libelle("ATTENTION : toutes les données actuelles du logiciel seront effacées et remplacées par celles du dossier." + RC +
            "Le programme sera fermé à l'issue de l'import.", 23, 130, 640, 45, ContentAlignment.TopLeft, Theme.PoliceTitre).Name = "LIB_Attention";
        LIB_Etat = Libelle("", 23, 190, 645, 20, ContentAlignment.TopLeft, null);
        LIB_Etat.Name = "LIB_Etat";

        JAUGE = new JaugeImport { Name = "JAUGE", Bounds = new Rectangle(23, 215, 645, 10), BorneMin = 0 };
        Controls.Add(JAUGE);

        BTN_OK = BoutonAction("OK", "IA_ok_gris_24.png", 237, 265, 106, 45);
        BTN_OK.Name = "BTN_OK";
        BTN_Annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 349, 265, 106, 45);
        BTN_Annuler.Name = "BTN_Annuler";

        BTN_SEL.Click += (s, e) => BTN_SEL_Clic();
        BTN_OK.Click += (s, e) => BTN_OK_Clic();
        BTN_Annuler.Click += (s, e) => Close();
        CancelButton = BTN_Annuler;
    }

    private void BTN_SEL_Clic()
    {
        using var f = new FolderBrowserDialog
        {
            Description = "Sélectionnez le répertoire des fichiers CSV",
            UseDescriptionForTitle = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // A cancelled dialog or an empty path keeps the previously chosen folder.
        if (f.ShowDialog(this) == DialogResult.OK && f.SelectedPath != "") SAI_Dossier.Valeur = f.SelectedPath;
    }

    private void BTN_OK_Clic()
    {
        string sDossier = SAI_Dossier.Valeur.Trim();
        if (sDossier == "" || !Directory.Exists(sDossier))
        {
            Outils.Info("Vous n'avez pas sélectionné le répertoire des fichiers à importer.");
            return;
        }
        // The import is refused once the database holds any product.
        if (!ImportWinDev.BaseSansProduit(Bdd.ChaineConnexion()))
        {
            Outils.Info(ImportWinDev.MessageBaseNonVide);
            return;
        }
        List<string> manquants = ImportWinDev.FichiersManquants(sDossier);
        if (manquants.Count > 0)
        {
            Outils.Info("Ce répertoire ne contient pas tous les fichiers exportés de l'ancienne version." + RC + RC +
                "Fichiers absents : " + string.Join(", ", manquants.Take(15)) + (manquants.Count > 15 ? "..." : ""));
            return;
        }
        List<string> autres = Licence.AutresPostesDuDossier();
        if (autres.Count > 0)
        {
            // At most 10 connected workstations are shown.
            Outils.Info("D'autres postes sont connectés à ce dossier :" + RC + RC + string.Join(RC, autres.Take(10)) +
                RC + RC + "Fermez SoftyGest Stock sur ces postes (et sur les téléphones), puis relancez l'import.");
            return;
        }
        if (!Outils.OuiNon("Toutes les données actuelles du logiciel vont être effacées et remplacées par celles du répertoire." + RC + RC +
            "Etes vous certain de vouloir procéder à l'import ?")) return;

        // The buttons and the control box are disabled because the status callback calls DoEvents.
        // Without this, clicks or a close request could be handled while the import is still
        // running.
        BTN_OK.Enabled = BTN_SEL.Enabled = BTN_Annuler.Enabled = false;
        ControlBox = false;
        JAUGE.Visible = true;
        Cursor = Cursors.WaitCursor;
        // Importe runs on the UI thread. The status callback forces the label to repaint and pumps
        // messages so the window stays drawn. The progress callback sets the maximum before the
        // value.
        ImportWinDev.Resultat r = ImportWinDev.Importe(Bdd.ChaineConnexion(), sDossier,
            texte => { LIB_Etat.Text = texte; LIB_Etat.Update(); Application.DoEvents(); },
            (fait, total) => { JAUGE.BorneMax = total; JAUGE.Valeur = fait; });
        Cursor = Cursors.Default;

        // After a failure, BaseSansProduit is checked again. A retry is only offered while no
        // product has reached the database.
        string sVerdict = r.Reussi
            ? $"L'import est terminé : {r.TotalImportees} lignes importées, {r.TotalRejetees} refusées."
            : "L'import a été interrompu :" + RC + RC + r.Erreur + RC + RC +
              (ImportWinDev.BaseSansProduit(Bdd.ChaineConnexion())
                  ? "Vous pouvez relancer l'import (les données sont à nouveau effacées avant)."
                  : "Des produits ont déjà été importés : l'import ne peut plus être relancé sur cette base. Recommencez dans un nouveau dossier.");
        if (Outils.OuiNon(sVerdict + RC + RC + "Le compte rendu est enregistré dans :" + RC + r.FichierCompteRendu + RC + RC + "Voulez-vous l'afficher ?"))
        {
            // The report path is wrapped in quotes so paths containing spaces reach notepad as a
            // single argument.
            try { Process.Start(new ProcessStartInfo("notepad.exe", "\"" + r.FichierCompteRendu + "\"") { UseShellExecute = true }); }
            catch (Exception) { Outils.Info("Le compte rendu n'a pas pu être ouvert. Il se trouve ici :" + RC + r.FichierCompteRendu); }
        }
        Outils.Info("Le programme va maintenant être fermé.");
        // The application exits whether the import succeeded or failed.
        Application.Exit();
    }
}
