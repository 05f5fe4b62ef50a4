// REMPLAÇANT (stubs/) du relais Internet de l'accès distant, que le programme joint à l'adresse de
// Parametres.Relais (ZALRITIX_RELAIS, ZALRITIX_RELAIS_PORT). Écrit d'après ses appelants (AccesDistant.cs,
// TunnelTelephone.cs). Relais simple : il sert un seul PC serveur, dont il connaît les ports par ses réglages,
// et ne fait que joindre des connexions ; il ne garde aucune clé et ne vérifie pas les preuves des tunnels.
// Une ligne reçue, puis :
//   APPAIRE <empreinte du code> → « OK <idRelais> », et la connexion est jointe au service local du PC serveur
//       (son port côté relais) : la suite (TELRALOR-TEL-APPAIRE…) est entre l'appareil et le PC serveur ;
//   TUNNEL <idRelais> <idTel> <cible> <aléa> <preuve> → « OK » et la connexion est jointe au port du PC serveur
//       pour la cible (L : service local, F : Firebird, D : documents), ou ABSENT (autre relais, cible sans port,
//       PC serveur injoignable) ;
//   autre chose → REFUS.
// Réglages (« --NOM=valeur » ou variable d'environnement) : RELAIS_PORT (port d'écoute, 3443), RELAIS_ECOUTE
// (127.0.0.1), RELAIS_ID (identifiant du PC serveur servi ; celui donné à SERVICELOCAL_RELAIS),
// RELAIS_APPAIRAGE (hôte:port du service local côté relais, SERVICELOCAL_PORT_RELAIS), RELAIS_LICENCE
// (127.0.0.1:3105), RELAIS_FIREBIRD (127.0.0.1:3100), RELAIS_DOCUMENTS (aucun).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Relais;

public sealed class Relais : IDisposable
{
    private readonly TcpListener _ecoute;
    private readonly string _id, _appairage, _licence, _firebird, _documents;

    public int Port => ((IPEndPoint)_ecoute.LocalEndpoint).Port;

    public static void Main(string[] args)
    {
        using var relais = new Relais(args);
        Console.WriteLine("Relais (remplaçant) : port " + relais.Port + ", PC serveur « " + relais._id + " ».");
        Thread.Sleep(Timeout.Infinite);
    }

    public Relais(string[] args)
    {
        string Reglage(string nom, string defaut)
        {
            foreach (var a in args)
                if (a.StartsWith("--" + nom + "=", StringComparison.OrdinalIgnoreCase)) return a[(nom.Length + 3)..];
            var v = Environment.GetEnvironmentVariable(nom);
            return string.IsNullOrWhiteSpace(v) ? defaut : v.Trim();
        }
        _id = Reglage("RELAIS_ID", "");
        _appairage = Reglage("RELAIS_APPAIRAGE", "");
        _licence = Reglage("RELAIS_LICENCE", "127.0.0.1:3105");
        _firebird = Reglage("RELAIS_FIREBIRD", "127.0.0.1:3100");
        _documents = Reglage("RELAIS_DOCUMENTS", "");
        _ecoute = new TcpListener(IPAddress.Parse(Reglage("RELAIS_ECOUTE", "127.0.0.1")), int.Parse(Reglage("RELAIS_PORT", "3443")));
        _ecoute.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _ecoute.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Sert(client));
            }
        });
    }

    public void Dispose() => _ecoute.Stop();

    private async Task Sert(TcpClient client)
    {
        using (client)
            try
            {
                client.NoDelay = true;
                var flux = client.GetStream();
                var m = (LitLigne(flux) ?? "").Trim().Split(' ');
                string reponse, vers;
                if (m[0] == "APPAIRE" && m.Length == 2 && Hexa(m[1], 64) && _id != "")
                    (reponse, vers) = ("OK " + _id, _appairage);
                else if (m[0] == "TUNNEL" && m.Length == 6 && m[1] == _id && _id != "" && Hexa(m[2], 32) && m[3].Length == 1)
                    (reponse, vers) = ("OK", m[3] switch { "L" => _licence, "F" => _firebird, "D" => _documents, _ => "" });
                else { Ecrit(flux, m[0] == "TUNNEL" ? "ABSENT" : "REFUS"); return; }
                using var serveur = Joint(vers);
                if (serveur == null) { Ecrit(flux, "ABSENT"); return; }
                Ecrit(flux, reponse);
                Console.WriteLine("Relais : " + m[0] + (m[0] == "TUNNEL" ? " " + m[3] + " de " + m[2][..8] : "") + " joint.");
                var s = serveur.GetStream();
                // Un côté qui ferme ferme l'autre.
                await Task.WhenAny(s.CopyToAsync(flux), flux.CopyToAsync(s));
            }
            catch (Exception ex) { Console.WriteLine("Relais : " + ex.GetType().Name + " : " + ex.Message); }
    }

    /// <summary>Connexion au PC serveur (« hôte:port ») ; null si le port n'est pas réglé ou ne répond pas.</summary>
    private static TcpClient Joint(string adresse)
    {
        var i = adresse.LastIndexOf(':');
        if (i <= 0 || !int.TryParse(adresse[(i + 1)..], out var port)) return null;
        var c = new TcpClient { NoDelay = true };
        try { if (c.ConnectAsync(adresse[..i], port).Wait(5000)) return c; } catch (Exception) { }
        c.Dispose();
        return null;
    }

    private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(Uri.IsHexDigit);

    private static void Ecrit(Stream flux, string ligne)
    {
        var octets = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(octets, 0, octets.Length);
    }

    /// <summary>La première ligne, lue octet par octet pour ne rien prendre de ce qui suit ; null à la fin du flux.</summary>
    private static string LitLigne(Stream flux)
    {
        var octets = new MemoryStream();
        while (true)
        {
            var b = flux.ReadByte();
            if (b < 0) return octets.Length == 0 ? null : Encoding.UTF8.GetString(octets.ToArray());
            if (b == '\n') return Encoding.UTF8.GetString(octets.ToArray()).TrimEnd('\r');
            if (octets.Length > 4096) return null;
            octets.WriteByte((byte)b);
        }
    }
}
