/*
 * Covers the help menu's backup and restore, the automatic backup at closing, licence registration
 * without its module, and the list of posts attached to a folder. It also covers the import of an
 * old version's CSV export and startup on a client/server folder, including a change of folder.
 * Most tests call the static entry points directly. Two tests run the whole startup: one inside
 * this process through Demarrage.Main with an Idle handler, the other as a separate mono process
 * driven with xdotool on the test display.
 */
using System.Diagnostics;
using System.Threading;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Le menu « ? » : sauvegarde et restauration, rappel de sauvegarde, licence, postes connectés, reprise
/// d'une ancienne version ; le démarrage d'un dossier client/serveur et le changement de dossier.</summary>
public class MenuAideTests
{
    /// <summary>
    /// Each test gets a new test database, and its name is kept for the tests that reopen it.
    /// </summary>
    private readonly string _nom = BaseDeTest.Nouvelle();

    /// <summary>
    /// The file where backups record their date.
    /// </summary>
    private static string Ini => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");

    [Fact]
    public void UneSauvegardeRestaureeRendLesDonneesDuMomentDeLaSauvegarde()
    {
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Atelier" });
        var fichier = Path.Combine(Globales.RepDossier, "essai.fbk");
        // Backing up writes a non-empty file and records today's date as yyyyMMdd in
        // SAUVEGARDE.INI.
        FEN_Sauvegarde.Sauve(fichier);
        Assert.True(new FileInfo(fichier).Length > 0);
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), Outils.IniLit("SAUVEGARDE", "DATE", "", Ini));

        // Data changed after the backup must be lost by the restore.
        Bdd.Execute("DELETE FROM ZONESTOCKAGE");
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Après" });
        FEN_Restaure.Restaure(fichier);
        // Trim drops any padding the column keeps.
        Assert.Equal(new[] { "Atelier" }, Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0]).Trim()));
    }

    [Fact]
    public void LEnregistrementEstRefuseSansModuleDeLicenceEtLeLogicielResteEnDemo()
    {
        // Without the licence module, the secrets calls return null and an empty string.
        Assert.Null(SecretsDll.Licence(1, new byte[] { 1, 2, 3 }));
        Assert.Equal("", SecretsDll.Lit("cle"));
        using (var fenetre = new Fen_Enregistrement())
        {
            fenetre.Show();
            ((ChampSaisie)fenetre.Controls["SAI_Numero"]).Valeur = "ABCD-1234-EFGH";
            ((System.Windows.Forms.Button)fenetre.AcceptButton).PerformClick();
            // The refusal reason names the missing module, and the state stays in demo.
            Assert.Contains("TelralorCrypt", fenetre.Controls["LIB_Raison"].Text);
            Assert.Contains("DEMO", fenetre.Controls["LIB_Etat"].Text);
        }
        Assert.False(Globales.gbActivé);
        // A refused registration neither activates the software nor writes a licence file.
        Assert.False(File.Exists(Licence.FichierLicence));
    }

    [Fact]
    public void UnSecondAttachementCompteCommeUnAutrePoste()
    {
        // With only this test's own connection open, no other post is listed.
        Assert.Empty(Licence.AutresPostesDuDossier());
        Bdd.Execute("INSERT INTO TELEPHONE (CODETEL, NOM) VALUES (@C, @N)", ("@C", "A1B2C3D4"), ("@N", "Portable atelier"));
        // A second connection whose ApplicationName ends with the TELEPHONE row's code, in lower
        // case, is taken for that phone.
        var chaine = new FbConnectionStringBuilder(Bdd.ChaineConnexion()) { ApplicationName = "LORLEMEX-ANDROID-a1b2c3d4" }.ToString();
        using (var telephone = new FbConnection(chaine))
        {
            telephone.Open();
            // The phone is shown under its TELEPHONE name, and Postes counts it alongside this
            // post.
            Assert.Equal(new[] { "Téléphone Portable atelier" }, Licence.AutresPostesDuDossier());
            Assert.Equal(2, Licence.Postes().Count);
        }
        // Closing the connection removes it from the list.
        Assert.Empty(Licence.AutresPostesDuDossier());
    }

    [Fact]
    public void UnDossierClientServeurCreeSurCePCSOuvreParLeNomDuPC()
    {
        // A unique folder name keeps repeated runs from colliding.
        var nom = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        Dossiers.Cree(nom, "CS", Environment.MachineName);     // comme « Créer un dossier », client/serveur
        Demarrage.OuvreDossier(nom);
        // Opened through this PC's name, the folder lists exactly one post as this device.
        Assert.Single(Licence.Postes(), p => p.CetAppareil);
    }

    /// <summary>Le démarrage ouvrira ce dossier (déjà ouvert) et y connectera son collaborateur, sans message.</summary>
    private static void OuvertureAutomatique(string nom)
    {
        // Stores in LOGINAUTO.ini the collaborator to log in automatically, along with TOAST=1.
        var ini = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Globales.gnUtilisateur.ToString(), ini);
        Outils.IniEcrit("LOGINAUTO", "TOAST", "1", ini);
        // DossierAuto makes startup open this folder without asking.
        Dossiers.DossierAuto = nom;
    }

    [Fact]
    public void LeDemarrageNommeLeCollaborateurDansLesPostesConnectes()
    {
        // A fresh client/server folder, opened automatically with the test collaborator.
        OuvertureAutomatique(BaseDeTest.Nouvelle("CS"));
        string poste = null;
        void Inactif(object s, EventArgs e)
        {
            // Waits until the main window is both open and visible.
            if (System.Windows.Forms.Application.OpenForms.OfType<Fen_Demarrage>().LastOrDefault() is not { Visible: true } f) return;
            // The handler is unhooked first so it acts only once.
            System.Windows.Forms.Application.Idle -= Inactif;
            poste = Licence.Postes().Single(p => p.CetAppareil).Libelle;
            // Closing the main window ends the message loop and lets Main return.
            f.Close();
        }
        // Le Application.Exit d'une reprise d'ancienne version laisse une demande de sortie en attente : elle
        // est traitée ici, sinon la fenêtre principale se fermerait aussitôt ouverte.
        System.Windows.Forms.Application.DoEvents();
        System.Windows.Forms.Application.Idle += Inactif;
        try { Demarrage.Main(new string[0]); }
        finally
        {
            System.Windows.Forms.Application.Idle -= Inactif;
            // Both values are cleared so later tests do not open this folder at startup.
            Dossiers.DossierAuto = Globales.DossierStocké = "";
        }
        // The post's label ends with the name of the connected collaborator.
        Assert.EndsWith(": Testeur", poste);
    }

    /// <summary>xdotool sur l'écran des tests (Xvfb) ; sa sortie.</summary>
    private static string Xdotool(string arguments)
    {
        var p = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        // Output is read fully before waiting for the process to exit.
        var sortie = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return sortie;
    }

    /// <summary>La première fenêtre visible dont le titre contient ce texte et la largeur convient, attendue
    /// secondes au plus : (id, largeur, hauteur), ou null.</summary>
    private static (string id, int largeur, int hauteur)? Fenetre(string titre, Func<int, bool> largeur, int secondes = 60)
    {
        // Polls every half second until the deadline, and returns null if no window matched.
        for (var fin = DateTime.Now.AddSeconds(secondes); DateTime.Now < fin; Thread.Sleep(500))
            foreach (var id in Xdotool($"search --onlyvisible --name \"{titre}\"").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                // --shell prints KEY=VALUE lines, which are turned into a dictionary to read WIDTH
                // and HEIGHT.
                var g = Xdotool("getwindowgeometry --shell " + id).Split('\n').Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1]);
                // The width tells the main window (800 or more) from the question box (under 600),
                // even though both share a title.
                if (g.TryGetValue("WIDTH", out var l) && largeur(int.Parse(l))) return (id, int.Parse(l), int.Parse(g["HEIGHT"]));
            }
        return null;
    }

    [Fact]
    public void ChangerDeDossierRelanceLeProgrammeSurLeChoixDuDossier()
    {
        // The started program opens this test's folder by itself.
        OuvertureAutomatique(_nom);
        // Le programme lui-même, ouvert sur ce dossier, puis Fichier › Changer de dossier… › Oui à la souris.
        var programme = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(Demarrage).Assembly.Location + "\"") { UseShellExecute = false });
        try
        {
            var principale = Fenetre("SoftyGest", l => l >= 800) ?? throw new Exception("La fenêtre principale ne s'ouvre pas.");
            (string id, int largeur, int hauteur)? question = null;
            // Le menu est repris tant que la question ne vient pas (fenêtre encore en chargement).
            for (int essai = 0; essai < 5 && question == null; essai++)
            {
                Thread.Sleep(1000);
                // Clicks at window coordinates: first the menu at 40,15, then its item at 125,40.
                Xdotool($"mousemove --window {principale.id} 40 15 click 1");
                Thread.Sleep(1000);
                Xdotool($"mousemove --window {principale.id} 125 40 click 1");
                // Waits up to 5 seconds for the question before trying the menu again.
                question = Fenetre("SoftyGest", l => l < 600, 5);
            }
            if (question == null) throw new Exception("La question ne vient pas.");
            // Clicks 45 px left of the question's horizontal centre and 22 px above its bottom
            // edge, where the Oui button is expected.
            Xdotool($"mousemove --window {question.Value.id} {question.Value.largeur / 2 - 45} {question.Value.hauteur - 22} click 1");
            // The relaunched program shows the folder choice.
            Assert.NotNull(Fenetre("Choix du dossier", _ => true));
        }
        finally
        {
            Dossiers.DossierAuto = "";
            // Stops the program if it is still running; pkill then finds the relaunched copy by
            // its /changedossier command line.
            if (!programme.HasExited) programme.Kill();
            Process.Start("pkill", "-f \"ZalriTix.exe /changedossier\"").WaitForExit();
        }
    }

    [Fact]
    public void LaSauvegardeAutomatiqueSeFaitALaFermetureUneFoisParIntervalle()
    {
        BaseDeTest.Nouvelle("CS");
        // The automatic backup applies to a client/server folder.
        Assert.True(SauvegardeAuto.Concerne);
        var rep = Path.Combine(Globales.RepDossier, "auto");
        Directory.CreateDirectory(rep);
        using var fenetre = new System.Windows.Forms.Form();
        // Backups go to rep every 7 days.
        SauvegardeAuto.Regle(rep, 7);
        // On the first closing nothing has been backed up yet, so one .FBK is written, SAUVEDATE
        // is set and SAUVEENCOURS is left empty.
        SauvegardeAuto.Fermeture(fenetre);
        Assert.Single(Directory.GetFiles(rep, "*.FBK"));
        var premiere = (DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER");
        Assert.IsType<DBNull>(Bdd.Valeur("SELECT SAUVEENCOURS FROM PARAMDOSSIER"));

        // Not due yet, then due but started by another post a moment ago: nothing is done.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D", ("@D", DateTime.Today.AddDays(-6)));
        SauvegardeAuto.Fermeture(fenetre);
        // At 7 days a backup is due, but SAUVEENCOURS set just now marks one already under way.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D, SAUVEENCOURS = @E", ("@D", DateTime.Today.AddDays(-7)), ("@E", DateTime.Now));
        SauvegardeAuto.Fermeture(fenetre);
        // Neither call changed the date.
        Assert.Equal(DateTime.Today.AddDays(-7), Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER"));

        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = NULL");
        // With the marker cleared, the due backup runs and moves SAUVEDATE forward.
        SauvegardeAuto.Fermeture(fenetre);
        Assert.True((DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER") >= premiere);

        // Set by another post: its folder is not this PC's, so this PC does not back up.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEPOSTE = 'AUTREPC'");
        // A SAUVEPOSTE naming another PC gives an empty folder for this PC.
        Assert.Equal("", SauvegardeAuto.Dossier());
    }

    [Fact]
    public void LaRepriseDUneAncienneVersionImporteUnDossierCsv()
    {
        var rep = Path.Combine(Globales.RepDossier, "export");
        Directory.CreateDirectory(rep);
        // Every table to import gets an empty CSV, except those in TablesTelralorSeul.
        foreach (var table in ImportWinDev.TablesAImporter().Where(t => !ImportWinDev.TablesTelralorSeul.Contains(t)))
            File.WriteAllText(Path.Combine(rep, table + ".csv"), "");
        File.WriteAllText(Path.Combine(rep, "ZONESTOCKAGE.csv"), "NomZone\r\nAtelier\r\n", System.Text.Encoding.UTF8);
        // Headers differ in case from the column names. A quoted field keeps its semicolon, 12,5
        // uses a decimal comma, and P2's IdSsFamille is empty.
        File.WriteAllText(Path.Combine(rep, "PRODUIT.csv"), "Reference;LibProd;PrixAchatHT;IdSsFamille\r\nP1;\"Planche; chêne\";3;99999999999999999999\r\nP2;Vis;12,5;\r\n", System.Text.Encoding.UTF8);

        using (var fenetre = new Fen_ImportWinDev())
        {
            // Setting the folder and clicking OK runs the import while the window is shown.
            fenetre.Show();
            ((ChampSaisie)fenetre.Controls["SAI_Dossier"]).Valeur = rep;
            ((System.Windows.Forms.Button)fenetre.Controls["BTN_OK"]).PerformClick();
        }

        // Un code entier trop grand pour 64 bits est enregistré vide, sans arrêter la reprise.
        var produits = Bdd.Requete("SELECT REFERENCE, LIBPROD, PRIXACHATHT, IDSSFAMILLE FROM PRODUIT ORDER BY REFERENCE").Rows.Cast<DataRow>().ToList();
        Assert.Equal(new[] { "P1", "P2" }, produits.Select(r => Convert.ToString(r[0])));
        Assert.Equal(DBNull.Value, produits[0][3]);
        Assert.Equal("Planche; chêne", produits[0][1]);
        // 12,5, read with a decimal comma, becomes 12.5.
        Assert.Equal(12.5m, Convert.ToDecimal(produits[1][2]));
        Assert.Equal("Atelier", Convert.ToString(Bdd.Valeur("SELECT NOMZONE FROM ZONESTOCKAGE")));
        // The import leaves its report file in the source folder.
        Assert.True(File.Exists(Path.Combine(rep, ImportWinDev.NomCompteRendu)));
    }
}
