using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZalriTix.Tests;

/// <summary>Accès distant : appairage de ce PC, code d'appairage rejoint par le relais, dossier ouvert par les
/// tunnels, retrait d'un appareil. Le service local et le relais (remplaçants net10 de stubs/) tournent en
/// processus enfants sur la boucle locale ; le relais du programme est pointé sur celui du test.</summary>
public sealed class AccesDistantTests : IDisposable
{
    private const string IdRelais = "RELAISTEST";
    private readonly List<Process> _enfants = new();
    private readonly string _serveur;
    private readonly string _hoteService;

    public AccesDistantTests()
    {
        var hasard = new Random();
        // Adresses de boucle locale à part : 3105 est fixé par le programme, et rien n'y répond sur _hoteService
        // tant que le test n'y lance pas le service.
        _serveur = "127." + hasard.Next(20, 250) + "." + hasard.Next(1, 250) + "." + hasard.Next(2, 250);
        _hoteService = "127." + hasard.Next(20, 250) + "." + hasard.Next(1, 250) + "." + hasard.Next(2, 250);
        _nom = BaseDeTest.Nouvelle("CS");
        _base = Dossiers.BaseLocale(_nom);
    }

    private readonly string _nom, _base;

    public void Dispose()
    {
        AccesDistant.Arrete();
        Bdd.FermeLecture();
        foreach (var p in _enfants) { try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { } }
    }

    /// <summary>Lance un remplaçant (dotnet stubs/X/bin/…/X.dll) et rend la ligne qu'il écrit quand il écoute.</summary>
    private string Lance(string projet, params string[] reglages)
    {
        var rep = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(rep, "stubs"))) rep = Path.GetDirectoryName(rep.TrimEnd('/'));
        var dll = new[] { "Release", "Debug" }.Select(c => Path.Combine(rep, "stubs", projet, "bin", c, "net10.0", projet + ".dll"))
            .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).First();
        var p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", reglages.Select(r => "\"--" + r + "\"")))
        { UseShellExecute = false, RedirectStandardOutput = true });
        _enfants.Add(p);
        var ligne = p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(projet + " n'a pas démarré.");
        new System.Threading.Thread(() => p.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        return ligne;
    }

    private static int Nombre(string ligne, string motif) => int.Parse(Regex.Match(ligne, motif).Groups[1].Value);

    /// <summary>Service local du dossier de ce test (côté relais sur un port libre) et relais Internet devant lui.</summary>
    private void LanceServiceEtRelais()
    {
        var service = Lance("ServiceLocal", "SERVICELOCAL_PORT=0", "SERVICELOCAL_PORT_RELAIS=0", "SERVICELOCAL_DOSSIER=" + _nom,
            "SERVICELOCAL_BASE=" + _base, "SERVICELOCAL_RELAIS=" + IdRelais, "SERVICELOCAL_ADRESSE=" + _serveur);
        var relais = Lance("Relais", "RELAIS_PORT=0", "RELAIS_ID=" + IdRelais,
            "RELAIS_APPAIRAGE=127.0.0.1:" + Nombre(service, @"côté relais (\d+)"), "RELAIS_LICENCE=127.0.0.1:" + Nombre(service, @"port (\d+)"),
            "RELAIS_FIREBIRD=127.0.0.1:" + Parametres.PortLocal);
        Environment.SetEnvironmentVariable("ZALRITIX_RELAIS", "127.0.0.1");
        Environment.SetEnvironmentVariable("ZALRITIX_RELAIS_PORT", Nombre(relais, @"port (\d+)").ToString());
    }

    /// <summary>« Autoriser ce PC » sur un dossier client/serveur dont le PC serveur répond sur 3105.</summary>
    private (string idTel, byte[] cle, string idRelais) AppaireCePC()
    {
        Lance("ServiceLocal", "SERVICELOCAL_ECOUTE=" + _hoteService, "SERVICELOCAL_DOSSIER=" + _nom, "SERVICELOCAL_BASE=" + _base,
            "SERVICELOCAL_RELAIS=" + IdRelais);
        // Une première connexion, sans limite serrée : sur une machine chargée, la première connexion du processus
        // (compilation de Mono) peut dépasser les 5 s que le programme accorde.
        using (var essai = new System.Net.Sockets.TcpClient()) essai.ConnectAsync(_hoteService, 3105).Wait(60000);
        // La base reste ouverte par le Firebird de ce PC ; le PC serveur du dossier est l'adresse du service.
        Globales.gsAdresseServeur = _hoteService;
        Telephones.Distance = true;
        Assert.Contains("autorisé à se connecter à distance", AccesDistant.AppaireCePC());
        return AccesDistant.Identite(_nom) ?? throw new Xunit.Sdk.XunitException("ACCESDISTANT.dat illisible");
    }

    [Fact]
    public void AutoriserCePC_EnregistreUneIdentiteQueLeServeurConnait()
    {
        var (idTel, cle, idRelais) = AppaireCePC();
        Assert.Equal(IdRelais, idRelais);
        var appareil = Bdd.LitRecherchePremier("TELEPHONE", "CODETEL", idTel);
        Assert.NotNull(appareil);
        Assert.Equal(Convert.ToString(appareil["CLE"]), Convert.ToHexString(cle));
        Assert.Equal("PC " + Environment.MachineName, Convert.ToString(appareil["NOM"]));
    }

    [Fact]
    public void RetirerUnAppareil_LePCServeurNeLeConnaitPlus()
    {
        var (idTel, _, _) = AppaireCePC();
        var id = Convert.ToInt64(Bdd.LitRecherchePremier("TELEPHONE", "CODETEL", idTel)["IDTELEPHONE"]);
        Telephones.Retire(id);
        Assert.Equal(0, Telephones.Liste().Rows.Count);
        // À l'ouverture au bureau, le PC serveur ne donne plus d'identifiant de relais à ce PC.
        AccesDistant.Choisit(_nom, _hoteService, 3100);
        Assert.Equal("", AccesDistant.Identite(_nom)?.idRelais);
        Assert.False(AccesDistant.Actif);
    }

    [Fact]
    public void RejoindreAvecUnCode_PuisOuvrirLeDossierParLeRelais()
    {
        Telephones.Distance = true;
        var (_, code) = Telephones.CreeCode();
        LanceServiceEtRelais();

        var nom = AccesDistant.RejointAvecCode(code.ToLowerInvariant().Replace("-", " "));
        Assert.Equal("CS", Dossiers.Mode(nom));
        Assert.NotNull(AccesDistant.Identite(nom));

        // 3105 ne répond pas à l'adresse du PC serveur : le dossier s'ouvre par les tunnels du relais.
        Demarrage.OuvreDossier(nom);
        Assert.True(AccesDistant.Actif);
        Assert.Equal(_serveur, Globales.gsAdresseServeur);
        Assert.DoesNotContain(_serveur, Bdd.ChaineConnexion());
        Assert.Equal("Testeur", Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE")).Trim());
    }

    [Fact]
    public void RejoindreAvecUnCode_RefusDuCodeFauxExpireOuDejaPris()
    {
        Telephones.Distance = true;
        var (id, code) = Telephones.CreeCode();
        LanceServiceEtRelais();

        Assert.Throws<InvalidOperationException>(() => AccesDistant.RejointAvecCode("ZZZZ-ZZZZ"));
        Bdd.Execute("UPDATE TELEPHONE SET DATECODE = @D WHERE IDTELEPHONE = @I", ("@D", DateTime.Now.AddMinutes(-6)), ("@I", id));
        Assert.Throws<InvalidOperationException>(() => AccesDistant.RejointAvecCode(code));

        var (_, neuf) = Telephones.CreeCode();
        AccesDistant.RejointAvecCode(neuf);
        Assert.Throws<InvalidOperationException>(() => AccesDistant.RejointAvecCode(neuf));

        // Sans « Accès à distance » coché, le PC serveur refuse tout appareil venu par le relais.
        Telephones.Distance = false;
        var (_, hors) = Telephones.CreeCode();
        Assert.Contains("pas ouvert à l'accès à distance", Assert.Throws<InvalidOperationException>(() => AccesDistant.RejointAvecCode(hors)).Message);
    }

    [Fact]
    public void OuvrirParLeRelais_AutreRelais_ResteEnDirect()
    {
        Telephones.Distance = true;
        var (_, code) = Telephones.CreeCode();
        LanceServiceEtRelais();
        var nom = AccesDistant.RejointAvecCode(code);
        var (idTel, cle, _) = AccesDistant.Identite(nom).Value;
        Assert.Throws<IOException>(() => TunnelTelephone.OuvreDepuisTelephone("AUTRE", idTel, cle, 'F'));
        // Relais injoignable : l'ouverture prévient et ne redirige rien.
        Environment.SetEnvironmentVariable("ZALRITIX_RELAIS_PORT", "1");
        AccesDistant.Choisit(nom, _serveur, 3100);
        Assert.False(AccesDistant.Actif);
        Assert.Equal((_serveur, 3100), AccesDistant.Cible(_serveur, 3100));
    }
}
