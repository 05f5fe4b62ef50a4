using FirebirdSql.Data.Services;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Restauration d'une sauvegarde (fichier gbak) à la place de la base du dossier, puis réouverture du dossier.
/// Monoposte, ou PC serveur sans autre poste connecté (vérifié par le menu).
/// </summary>
public class FEN_Restaure : FenetreTitre
{
    private static readonly string RC = Environment.NewLine;

    private readonly ChampSaisie SAI_Fichier;

    public FEN_Restaure() : base("Restauration d'une sauvegarde", 620, 250)
    {
        Libelle("Quelle sauvegarde faut-il restaurer dans le dossier « " + Globales.gsNomBase + " » ?", 23, 50, 570, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        SAI_Fichier = new ChampSaisie { Name = "SAI_Fichier", Location = new Point(23, 82), Size = new Size(530, 31), Libelle = "Fichier :", LargeurLibelle = 80, LectureSeule = true };
        Controls.Add(SAI_Fichier);
        var sel = new Button { Name = "BTN_SEL", Location = new Point(557, 78), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(sel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(sel);
        Libelle("ATTENTION : toutes les données actuelles du dossier seront remplacées par celles de la sauvegarde.", 23, 130, 570, 40,
            ContentAlignment.TopLeft, Theme.PoliceTitre).ForeColor = Theme.Bordeaux;

        var ok = BoutonAction("Restaurer", "IA_ok_gris_24.png", 190, 190, 130, 45);
        var annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 326, 190, 106, 45);
        sel.Click += (s, e) => Choisit();
        ok.Click += (s, e) => Lance();
        annuler.Click += (s, e) => Close();
        CancelButton = annuler;
    }

    private void Choisit()
    {
        using var f = new OpenFileDialog
        {
            Title = "Sauvegarde à restaurer", Filter = "Sauvegarde Firebird (*.fbk)|*.fbk|Tous les fichiers (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (f.ShowDialog(this) == DialogResult.OK && f.FileName != "") SAI_Fichier.Valeur = f.FileName;
    }

    private void Lance()
    {
        var fichier = SAI_Fichier.Valeur.Trim();
        if (fichier == "" || !File.Exists(fichier)) { Outils.Info("Choisissez le fichier de sauvegarde à restaurer."); return; }
        if (!Outils.OuiNon("Toutes les données actuelles du dossier « " + Globales.gsNomBase + " » vont être remplacées par celles de la sauvegarde." +
            RC + RC + "Etes-vous certain de vouloir restaurer ?")) return;
        Cursor = Cursors.WaitCursor;
        try
        {
            Restaure(fichier);
        }
        catch (Exception ex)
        {
            Cursor = Cursors.Default;
            Outils.Erreur("La restauration a échoué :" + RC + RC + ex.Message);
            return;
        }
        Cursor = Cursors.Default;
        Outils.Info("La restauration est terminée : le dossier « " + Globales.gsNomBase + " » a été rouvert.");
        Close();
    }

    /// <summary>Remplace la base du dossier ouvert par la sauvegarde, puis rouvre le dossier. La connexion du
    /// programme est fermée d'abord : Firebird ne remplace qu'une base sans attachement.</summary>
    public static void Restaure(string fichier)
    {
        Bdd.FermeLecture();
        try
        {
            // Verbose : Execute attend la fin du travail du serveur (sinon il rend la main dès le lancement).
            var restauration = new FbRestore { ConnectionString = Bdd.ChaineConnexion(), Options = FbRestoreFlags.Replace, Verbose = true };
            restauration.BackupFiles.Add(new FbBackupFile(fichier));
            restauration.Execute();
        }
        finally
        {
            Demarrage.OuvreDossier(Globales.gsNomBase);
        }
    }
}
