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
        var raison = Licence.Enregistre("ABCD-1234-EFGH");
        Assert.Contains("DEMO", raison);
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
}
