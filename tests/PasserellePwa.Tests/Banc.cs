/*
 * Builds the end-to-end bench: a fresh Firebird database is created and seeded, then the local
 * service and the gateway are started on OS-assigned loopback ports, and one Banc is shared by
 * every test of the "Passerelle" collection. Tests reach the database through Sql, Valeur, Id and
 * Nombre, each of which opens its own unpooled connection. Appaire pairs a device over the
 * service's line protocol and returns its identifier and key. Telephone then uses these to open a
 * WebSocket session whose key is derived per connection, and every later request carries an
 * increasing counter that the reply must echo. InitializeAsync must run before any helper, because
 * Base and Adresse are only set there.
 */
extern alias servicelocal;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using ZalriTix.Commun;

namespace PasserellePwa.Tests;

/// <summary>Le banc : une base de dossier neuve sur le Firebird privé (127.0.0.1:3100), le service local
/// (remplaçant) et la passerelle sur des ports libres du bouclage.</summary>
public sealed class Banc : IAsyncLifetime
{
    public const string Dossier = "Essai passerelle";
    /// <summary>
    /// Taken from the environment only when the variable is non-empty, otherwise the built-in
    /// default is used; the same value is passed to both the service and the gateway so all three
    /// open the same database.
    /// </summary>
    public static readonly string MotDePasse = Environment.GetEnvironmentVariable("ZALRITIX_FB_MDP") is { Length: > 0 } m ? m : "masterkey";
    public string Base { get; private set; } = "";
    public Uri Adresse { get; private set; } = null!;
    /// <summary>
    /// Valid only after InitializeAsync, since the service is started with port 0 and the real port
    /// is read back from it.
    /// </summary>
    public int PortService => _service.Port;
    private string _rep = "";
    private servicelocal::ServiceLocal.Service _service = null!;
    private WebApplication _passerelle = null!;
    /// <summary>Collaborateurs du jeu d'essai.</summary>
    public long Dupont, Martin, Durand;

    public async Task InitializeAsync()
    {
        // A unique temporary folder per bench, from the first 8 hex characters of a new Guid, so
        // parallel runs do not share a database file.
        _rep = Path.Combine(Path.GetTempPath(), "passerelle-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_rep);
        Base = Path.Combine(_rep, "DOSSIER.FDB");
        // Page size 16384, forced writes on, and no overwrite, so creation fails if the file
        // somehow already exists.
        FbConnection.CreateDatabase(Chaine(), 16384, true, false);
        // Runs every schema statement on its own connection in the order ScriptBase.Tables gives;
        // later statements may depend on earlier tables.
        foreach (var (_, instructions) in ScriptBase.Tables)
            foreach (var sql in instructions) Sql(sql);

        // Minimal seed: one company row (read back by the tests as devise, mode and gestionChute),
        // the piece counters, two storage zones, and the PARAMTEL row.
        Sql("INSERT INTO SOCIETE (NOMSOCIETE, ADRESSE, CODEPOSTAL, VILLE, DEVISEAFFICHEE, CHOIXLOGINANDROID, GESTIONCHUTE) VALUES ('MENUISERIE ESSAI', '1 rue du Bois', '44000', 'NANTES', '€', 3, 1)");
        Sql("INSERT INTO NUMEROPIECE (NUMEROBL, NUMEROCDE) VALUES (1, 1)");
        Sql("INSERT INTO ZONESTOCKAGE (NOMZONE) VALUES ('ATELIER')");
        Sql("INSERT INTO ZONESTOCKAGE (NOMZONE) VALUES ('DÉPÔT')");
        Sql("INSERT INTO PARAMTEL (DISTANCE) VALUES (0)");
        // Durand is placed in this group, whose CA_BL is 0; the rights test relies on that to get
        // a refusal, while Dupont and Martin have no group.
        var lecture = Id("INSERT INTO GROUPWARE (NOMGROUPWARE, CA_BL) VALUES ('Lecture', 0) RETURNING IDGROUPWARE");
        Dupont = Id("INSERT INTO PERSONNE (NOMPRENOM, LOGIN) VALUES ('DUPONT Jean', 'EMPREINTE-DUPONT') RETURNING PECLEUNIK");
        Martin = Id("INSERT INTO PERSONNE (NOMPRENOM, CODEBARRE) VALUES ('MARTIN Paul', 'BADGE-MARTIN') RETURNING PECLEUNIK");
        Durand = Id("INSERT INTO PERSONNE (NOMPRENOM, LOGIN, IDGROUPWARE) VALUES ('DURAND Luc', 'EMPREINTE-DURAND', @G) RETURNING PECLEUNIK", ("@G", lecture));

        // Port 0 lets the OS choose a free port; the service gets the database path and password
        // directly, and the dossier name that pairing replies must echo.
        _service = new servicelocal::ServiceLocal.Service(new[]
        {
            "--SERVICELOCAL_PORT=0", "--SERVICELOCAL_DOSSIER=" + Dossier, "--SERVICELOCAL_BASE=" + Base,
            "--SERVICELOCAL_MDP=" + MotDePasse, "--SERVICELOCAL_ADRESSE=127.0.0.1", "--SERVICELOCAL_RELAIS=RELAIS-ESSAI",
        });
        // The gateway learns the service's port only here, so the service has to be running first.
        _passerelle = await Programme.LanceAsync(new[]
        {
            "--PASSERELLE_PORT=0", "--PASSERELLE_ECOUTE=127.0.0.1", "--PASSERELLE_SERVICE_LOCAL=" + _service.Port,
            "--PASSERELLE_BASES=" + Base, "--ZALRITIX_FB_MDP=" + MotDePasse,
        });
        // The gateway's first bound URL, with http turned into ws and a trailing slash, becomes
        // the WebSocket endpoint every Telephone connects to.
        Adresse = new Uri(_passerelle.Urls.First().Replace("http://", "ws://") + "/");
    }

    public async Task DisposeAsync()
    {
        // Stopped in reverse order of start so nothing still holds a connection when the database
        // is dropped.
        await _passerelle.StopAsync();
        _service.Dispose();
        // Clears any pooled connection, since the drop would fail while another one is still
        // attached to the file.
        FbConnection.ClearAllPools();
        // Cleanup failures are swallowed so teardown never hides a test's own failure.
        try { FbConnection.DropDatabase(Chaine()); } catch (FbException) { }
        try { Directory.Delete(_rep, true); } catch (IOException) { }
    }

    /// <summary>
    /// Pooling is off, so each helper call opens and then fully releases its connection.
    /// </summary>
    public string Chaine() => new FbConnectionStringBuilder
    {
        DataSource = "127.0.0.1", Port = 3100, Database = Base, UserID = "SYSDBA", Password = MotDePasse, Charset = "UTF8", Pooling = false,
    }.ToString();

    public int Sql(string sql, params (string, object)[] p)
    {
        using var cnx = new FbConnection(Chaine());
        cnx.Open();
        using var cmd = Commande(cnx, sql, p);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A database NULL becomes null, so Assert.Null can check that a row or a column is missing.
    /// </summary>
    public object? Valeur(string sql, params (string, object)[] p)
    {
        using var cnx = new FbConnection(Chaine());
        cnx.Open();
        using var cmd = Commande(cnx, sql, p);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    /// <summary>
    /// Convert.ToInt64(null) yields 0, so a query with no row gives 0 instead of throwing.
    /// </summary>
    public long Id(string sql, params (string, object)[] p) => Convert.ToInt64(Valeur(sql, p));
    /// <summary>
    /// A missing row or NULL reads as 0, which lets SUM over no movements compare as zero.
    /// </summary>
    public decimal Nombre(string sql, params (string, object)[] p) => Convert.ToDecimal(Valeur(sql, p) ?? 0m);

    private static FbCommand Commande(FbConnection cnx, string sql, (string, object)[] p)
    {
        var cmd = new FbCommand(sql, cnx);
        // Null arguments are sent as DBNull so they bind as SQL NULL.
        foreach (var (nom, valeur) in p) cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Un code d'appairage comme le bureau en crée un (TELEPHONE.CODEAPPAIRAGE / DATECODE).</summary>
    public string NouveauCode(DateTime? date = null)
    {
        // Next has an exclusive upper bound, so the code always has 8 digits, from 10000000 to
        // 99999998.
        var code = Random.Shared.Next(10_000_000, 99_999_999).ToString();
        Sql("INSERT INTO TELEPHONE (CODEAPPAIRAGE, DATECODE) VALUES (@C, @D)", ("@C", code), ("@D", date ?? DateTime.Now));
        return code;
    }

    /// <summary>Une ligne au service local, sa réponse.</summary>
    public string DemandeService(string ligne)
    {
        // A new TCP connection per request: one UTF-8 line is written, and the first line read
        // back is the reply, or an empty string if the service closes first.
        using var client = new TcpClient("127.0.0.1", PortService);
        using var flux = client.GetStream();
        var octets = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(octets);
        using var lecteur = new StreamReader(flux, Encoding.UTF8);
        return lecteur.ReadLine() ?? "";
    }

    /// <summary>Appairage d'un appareil comme le fait le programme (AccesDistant.AppaireCePC) : (identifiant, clé).</summary>
    public (string id, byte[] cle) Appaire(string nomAppareil)
    {
        // Follows the pairing exchange: a fresh pairing code is stored, the pairing key comes from
        // that code and the server random, and the proof covers the key, the device random and the
        // name as the service will decode it.
        var code = NouveauCode();
        var alea = ProtocoleTelephone.NouvelAlea();
        var aleaServeur = ProtocoleTelephone.NouvelAlea();
        var cle = ProtocoleTelephone.CleAppairage(code, aleaServeur);
        var nom = ProtocoleTelephone.NomVersReseau(nomAppareil);
        var preuve = ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nom));
        var reponse = DemandeService("TELRALOR-TEL-APPAIRE " + alea + " " + aleaServeur + " " + nom + " " + preuve);
        // The decrypted reply holds the device key in hex on its first line and the dossier name
        // on its second; the device random doubles as the identifier returned.
        var lignes = ProtocoleTelephone.Dechiffre(cle, reponse).Split('\n');
        Assert.Equal(Dossier, lignes[1]);
        return (alea, Convert.FromHexString(lignes[0]));
    }

    /// <summary>Un téléphone appairé, connecté et identifié (DUPONT par défaut).</summary>
    public async Task<Telephone> TelephoneConnecte(string nom = "Téléphone d'essai", string empreinte = "EMPREINTE-DUPONT", long? qui = null)
    {
        var (id, cle) = Appaire(nom);
        var t = new Telephone(Adresse);
        var ouverture = await t.OuvreAsync(id, cle);
        // Passing the JSON as the message makes a failed assertion show the gateway's reply.
        Assert.True(ouverture["ok"]!.GetValue<bool>(), ouverture.ToJsonString());
        // Without qui, Dupont logs in with his stored LOGIN value as the fingerprint.
        var login = await t.DemandeAsync("login", new JsonObject { ["id"] = qui ?? Dupont, ["empreinte"] = empreinte });
        Assert.True(login["ok"]!.GetValue<bool>(), login.ToJsonString());
        return t;
    }
}

/// <summary>
/// xUnit builds one Banc for every class in this collection and runs those classes one after
/// another, so tests see each other's rows and must not assume an empty database.
/// </summary>
[CollectionDefinition("Passerelle")]
public sealed class CollectionPasserelle : ICollectionFixture<Banc> { }

/// <summary>Un téléphone : la ligne d'ouverture, puis des demandes JSON chiffrées avec un compteur croissant.</summary>
public sealed class Telephone : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly Uri _adresse;
    /// <summary>
    /// Empty until OuvreAsync derives the session key; Lit and EnvoieChiffreAsync are meaningless
    /// before that.
    /// </summary>
    private byte[] _cle = Array.Empty<byte>();
    /// <summary>
    /// Public so that tests can resend an already used number; DemandeAsync increments it before
    /// each send.
    /// </summary>
    public long Compteur;

    public Telephone(Uri adresse) { _adresse = adresse; }

    /// <summary>Ouverture (BONJOUR ou ADIEU) ; la réponse d'ouverture déchiffrée pour BONJOUR, null sinon.</summary>
    public async Task<JsonObject?> OuvreAsync(string id, byte[] cleAppareil, string mot = "BONJOUR", bool lit = true)
    {
        await _ws.ConnectAsync(_adresse, CancellationToken.None);
        var alea = ProtocoleTelephone.NouvelAlea();
        // The session key is derived from the device key and a random value sent in clear on the
        // opening line, so every connection gets its own key.
        _cle = ProtocoleTelephone.CleConnexion(cleAppareil, alea);
        await EnvoieAsync(mot + " " + id + " " + alea);
        // ADIEU, or lit set to false, returns without reading, leaving the caller to read raw
        // replies such as "INCONNU" through LitAsync.
        if (mot != "BONJOUR" || !lit) return null;
        return Lit(await LitAsync());
    }

    public async Task<JsonObject> DemandeAsync(string op, JsonObject? d = null)
    {
        d ??= new JsonObject();
        d["op"] = op;
        // Pre-increment: the first request after opening carries 1, and the reply must carry the
        // same number or the test fails.
        d["n"] = ++Compteur;
        await EnvoieChiffreAsync(d);
        var r = Lit(await LitAsync());
        Assert.Equal(Compteur, r["n"]!.GetValue<long>());
        return r;
    }

    public Task EnvoieChiffreAsync(JsonObject d) => EnvoieAsync(ProtocoleTelephone.Chiffre(_cle, d.ToJsonString()));

    public Task EnvoieAsync(string texte)
        => _ws.SendAsync(Encoding.UTF8.GetBytes(texte), WebSocketMessageType.Text, true, CancellationToken.None);

    public JsonObject Lit(string? texte)
    {
        Assert.NotNull(texte);
        // Throws if the text is not valid for the session key or not a JSON object, which is why
        // raw replies are compared as plain strings.
        return (JsonObject)JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, texte!))!;
    }

    /// <summary>Le message suivant ; null quand la passerelle ferme la connexion.</summary>
    public async Task<string?> LitAsync()
    {
        // 64 KiB per receive; fragments are appended until EndOfMessage, so longer messages are
        // still read whole.
        var tampon = new byte[1 << 16];
        using var recu = new MemoryStream();
        using var delai = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            WebSocketReceiveResult r;
            // Only WebSocketException is turned into null; a cancellation after 30 seconds
            // propagates and fails the calling test.
            try { r = await _ws.ReceiveAsync(tampon, delai.Token); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            recu.Write(tampon, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(recu.ToArray());
        }
    }

    public void Dispose() => _ws.Dispose();
}
