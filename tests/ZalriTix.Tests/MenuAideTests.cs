using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Le menu « ? » : sauvegarde et restauration, rappel de sauvegarde, licence, postes connectés, reprise
/// d'une ancienne version.</summary>
public class MenuAideTests
{
    private readonly string _nom = BaseDeTest.Nouvelle();

    private static string Ini => Path.Combine(Globales.RepDossier, "SAUVEGARDE.INI");

    [Fact]
    public void UneSauvegardeRestaureeRendLesDonneesDuMomentDeLaSauvegarde()
    {
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Atelier" });
        var fichier = Path.Combine(Globales.RepDossier, "essai.fbk");
        FEN_Sauvegarde.Sauve(fichier);
        Assert.True(new FileInfo(fichier).Length > 0);
        Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), Outils.IniLit("SAUVEGARDE", "DATE", "", Ini));

        Bdd.Execute("DELETE FROM ZONESTOCKAGE");
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Après" });
        FEN_Restaure.Restaure(fichier);
        Assert.Equal(new[] { "Atelier" }, Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE").Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0]).Trim()));
    }

    [Fact]
    public void LEnregistrementEstRefuseSansModuleDeLicenceEtLeLogicielResteEnDemo()
    {
        Assert.Null(SecretsDll.Licence(1, new byte[] { 1, 2, 3 }));
        Assert.Equal("", SecretsDll.Lit("cle"));
        using (var fenetre = new Fen_Enregistrement())
        {
            fenetre.Show();
            ((ChampSaisie)fenetre.Controls["SAI_Numero"]).Valeur = "ABCD-1234-EFGH";
            ((System.Windows.Forms.Button)fenetre.AcceptButton).PerformClick();
            Assert.Contains("TelralorCrypt", fenetre.Controls["LIB_Raison"].Text);
            Assert.Contains("DEMO", fenetre.Controls["LIB_Etat"].Text);
        }
        Assert.False(Globales.gbActivé);
        Assert.False(File.Exists(Licence.FichierLicence));
    }

    [Fact]
    public void UnSecondAttachementCompteCommeUnAutrePoste()
    {
        Assert.Empty(Licence.AutresPostesDuDossier());
        Bdd.Execute("INSERT INTO TELEPHONE (CODETEL, NOM) VALUES (@C, @N)", ("@C", "A1B2C3D4"), ("@N", "Portable atelier"));
        var chaine = new FbConnectionStringBuilder(Bdd.ChaineConnexion()) { ApplicationName = "LORLEMEX-ANDROID-a1b2c3d4" }.ToString();
        using (var telephone = new FbConnection(chaine))
        {
            telephone.Open();
            Assert.Equal(new[] { "Téléphone Portable atelier" }, Licence.AutresPostesDuDossier());
            Assert.Equal(2, Licence.Postes().Count);
        }
        Assert.Empty(Licence.AutresPostesDuDossier());
    }

    [Fact]
    public void UnDossierClientServeurCreeSurCePCSOuvreParLeNomDuPC()
    {
        var nom = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
        Dossiers.Cree(nom, "CS", Environment.MachineName);     // comme « Créer un dossier », client/serveur
        Demarrage.OuvreDossier(nom);
        Assert.Single(Licence.Postes(), p => p.CetAppareil);
    }

    [Fact]
    public void LeDemarrageNommeLeCollaborateurDansLesPostesConnectes()
    {
        var nom = BaseDeTest.Nouvelle("CS");
        var ini = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", Globales.gnUtilisateur.ToString(), ini);
        Outils.IniEcrit("LOGINAUTO", "TOAST", "1", ini);
        Dossiers.DossierAuto = nom;
        string poste = null;
        void Inactif(object s, EventArgs e)
        {
            if (System.Windows.Forms.Application.OpenForms.OfType<Fen_Demarrage>().LastOrDefault() is not { Visible: true } f) return;
            System.Windows.Forms.Application.Idle -= Inactif;
            poste = Licence.Postes().Single(p => p.CetAppareil).Libelle;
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
            Dossiers.DossierAuto = Globales.DossierStocké = "";
        }
        Assert.EndsWith(": Testeur", poste);
    }

    [Fact]
    public void LaSauvegardeAutomatiqueSeFaitALaFermetureUneFoisParIntervalle()
    {
        BaseDeTest.Nouvelle("CS");
        Assert.True(SauvegardeAuto.Concerne);
        var rep = Path.Combine(Globales.RepDossier, "auto");
        Directory.CreateDirectory(rep);
        using var fenetre = new System.Windows.Forms.Form();
        SauvegardeAuto.Regle(rep, 7);
        SauvegardeAuto.Fermeture(fenetre);
        Assert.Single(Directory.GetFiles(rep, "*.FBK"));
        var premiere = (DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER");
        Assert.IsType<DBNull>(Bdd.Valeur("SELECT SAUVEENCOURS FROM PARAMDOSSIER"));

        // Not due yet, then due but started by another post a moment ago: nothing is done.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D", ("@D", DateTime.Today.AddDays(-6)));
        SauvegardeAuto.Fermeture(fenetre);
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEDATE = @D, SAUVEENCOURS = @E", ("@D", DateTime.Today.AddDays(-7)), ("@E", DateTime.Now));
        SauvegardeAuto.Fermeture(fenetre);
        Assert.Equal(DateTime.Today.AddDays(-7), Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER"));

        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEENCOURS = NULL");
        SauvegardeAuto.Fermeture(fenetre);
        Assert.True((DateTime)Bdd.Valeur("SELECT SAUVEDATE FROM PARAMDOSSIER") >= premiere);

        // Set by another post: its folder is not this PC's, so this PC does not back up.
        Bdd.Execute("UPDATE PARAMDOSSIER SET SAUVEPOSTE = 'AUTREPC'");
        Assert.Equal("", SauvegardeAuto.Dossier());
    }

    [Fact]
    public void LaRepriseDUneAncienneVersionImporteUnDossierCsv()
    {
        var rep = Path.Combine(Globales.RepDossier, "export");
        Directory.CreateDirectory(rep);
        foreach (var table in ImportWinDev.TablesAImporter().Where(t => !ImportWinDev.TablesTelralorSeul.Contains(t)))
            File.WriteAllText(Path.Combine(rep, table + ".csv"), "");
        File.WriteAllText(Path.Combine(rep, "ZONESTOCKAGE.csv"), "NomZone\r\nAtelier\r\n", System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(rep, "PRODUIT.csv"), "Reference;LibProd;PrixAchatHT\r\nP1;\"Planche; chêne\";3\r\nP2;Vis;12,5\r\n", System.Text.Encoding.UTF8);

        using (var fenetre = new Fen_ImportWinDev())
        {
            fenetre.Show();
            ((ChampSaisie)fenetre.Controls["SAI_Dossier"]).Valeur = rep;
            ((System.Windows.Forms.Button)fenetre.Controls["BTN_OK"]).PerformClick();
        }

        var produits = Bdd.Requete("SELECT REFERENCE, LIBPROD, PRIXACHATHT FROM PRODUIT ORDER BY REFERENCE").Rows.Cast<DataRow>().ToList();
        Assert.Equal(new[] { "P1", "P2" }, produits.Select(r => Convert.ToString(r[0])));
        Assert.Equal("Planche; chêne", produits[0][1]);
        Assert.Equal(12.5m, Convert.ToDecimal(produits[1][2]));
        Assert.Equal("Atelier", Convert.ToString(Bdd.Valeur("SELECT NOMZONE FROM ZONESTOCKAGE")));
        Assert.True(File.Exists(Path.Combine(rep, ImportWinDev.NomCompteRendu)));
    }
}
