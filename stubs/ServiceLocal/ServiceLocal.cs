// REMPLAÇANT (stubs/) du service local du PC serveur, celui que le programme appelle sur le port 3105 (service
// de licence « SoftyGestStockLicence » dans AccesDistant.cs). Écrit d'après ses appelants (AccesDistant.cs,
// SessionAppareil.cs), il sert un seul dossier, pris dans ses réglages. Une ligne reçue, une réponse :
//   TELRALOR-TEL-APPAIRE <aléa> <aléaServeur> <nom> <preuve> → Chiffre(cléAppairage, cléHex \n dossier \n adresse),
//       NONDISTANT (arrivée par le relais sans « Accès à distance » coché) ou REFUS ;
//   TELRALOR-TEL-MDP <idTel> <aléa> → Chiffre(CleConnexion(clé, aléa), étiquette \n motDePasse \n base \n dossier \n idRelais)
//       ou INCONNU ; l'étiquette de licence n'est jamais une licence valable (le programme reste en DEMO) ;
//   TELRALOR-POSTES → les postes connectés au dossier (« clé TAB libellé »), puis FIN.
// Réglages (« --NOM=valeur » ou variable d'environnement) : SERVICELOCAL_PORT (3105), SERVICELOCAL_ECOUTE
// (0.0.0.0 : toutes les interfaces, il sert les autres postes du réseau), SERVICELOCAL_PORT_RELAIS (port où le
// relais Internet amène les connexions de l'extérieur ; aucun),
// SERVICELOCAL_DOSSIER (nom du dossier), SERVICELOCAL_BASE (chemin de sa base sur le Firebird local, port 3100),
// SERVICELOCAL_MDP (mot de passe SYSDBA ; à défaut ZALRITIX_FB_MDP, puis masterkey), SERVICELOCAL_RELAIS
// (identifiant du relais de ce PC ; vide), SERVICELOCAL_ADRESSE (adresse du PC serveur donnée aux PC appairés ;
// nom de la machine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using ZalriTix.Commun;

namespace ServiceLocal;

public sealed class Service : IDisposable
{
    /// <summary>Étiquette de licence envoyée avec le mot de passe : jamais une licence valable.</summary>
    private const string EtiquetteLicence = "DEMO";
    /// <summary>Durée de validité d'un code d'appairage.</summary>
    private static readonly TimeSpan ValiditeCode = TimeSpan.FromMinutes(5);

    private readonly string _dossier, _base, _motDePasse, _idRelais, _adresse;
    private readonly List<TcpListener> _ecoutes = new();

    /// <summary>Port où le service écoute (utile avec SERVICELOCAL_PORT=0).</summary>
    public int Port => ((IPEndPoint)_ecoutes[0].LocalEndpoint).Port;
    /// <summary>Port du côté relais, 0 sans.</summary>
    public int PortRelais => _ecoutes.Count > 1 ? ((IPEndPoint)_ecoutes[1].LocalEndpoint).Port : 0;

    public static void Main(string[] args)
    {
        using var service = new Service(args);
        Console.WriteLine("Service local (remplaçant) : dossier « " + service._dossier + " », port " + service.Port +
            (service.PortRelais != 0 ? ", côté relais " + service.PortRelais : "") + ".");
        Thread.Sleep(Timeout.Infinite);
    }

    public Service(string[] args)
    {
        string Reglage(string nom, string defaut)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--" + nom + "=", StringComparison.OrdinalIgnoreCase)) return args[i][(nom.Length + 3)..];
                if (string.Equals(args[i], "--" + nom, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) return args[i + 1];
            }
            var v = Environment.GetEnvironmentVariable(nom);
            return string.IsNullOrWhiteSpace(v) ? defaut : v.Trim();
        }
        _dossier = Reglage("SERVICELOCAL_DOSSIER", "");
        _base = Reglage("SERVICELOCAL_BASE", "");
        _motDePasse = Reglage("SERVICELOCAL_MDP", Reglage("ZALRITIX_FB_MDP", "masterkey"));
        _idRelais = Reglage("SERVICELOCAL_RELAIS", "");
        _adresse = Reglage("SERVICELOCAL_ADRESSE", Environment.MachineName);
        var ecoute = IPAddress.Parse(Reglage("SERVICELOCAL_ECOUTE", "0.0.0.0"));
        Ecoute(ecoute, int.Parse(Reglage("SERVICELOCAL_PORT", "3105")), false);
        var portRelais = Reglage("SERVICELOCAL_PORT_RELAIS", "");
        if (portRelais != "") Ecoute(ecoute, int.Parse(portRelais), true);
    }

    private void Ecoute(IPAddress adresse, int port, bool viaRelais)
    {
        var ecoute = new TcpListener(adresse, port);
        ecoute.Start();
        _ecoutes.Add(ecoute);
        Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await ecoute.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Sert(client, viaRelais));
            }
        });
    }

    public void Dispose() { foreach (var e in _ecoutes) e.Stop(); }

    private void Sert(TcpClient client, bool viaRelais)
    {
        using (client)
            try
            {
                client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
                var flux = client.GetStream();
                string ligne;
                while ((ligne = LitLigne(flux)) != null)
                {
                    var reponse = Repond(ligne.Trim(), viaRelais);
                    var octets = Encoding.UTF8.GetBytes(string.Concat(reponse.Select(l => l + "\n")));
                    flux.Write(octets, 0, octets.Length);
                }
            }
            catch (Exception ex) { Console.WriteLine("Service local : " + ex.GetType().Name + " : " + ex.Message); }
    }

    private List<string> Repond(string ligne, bool viaRelais)
    {
        var m = ligne.Split(' ');
        switch (m[0])
        {
            case "TELRALOR-TEL-APPAIRE" when m.Length == 5: return new() { Appaire(m[1], m[2], m[3], m[4], viaRelais) };
            case "TELRALOR-TEL-MDP" when m.Length == 3: return new() { MotDePasse(m[1], m[2]) };
            case "TELRALOR-POSTES": return Postes().Append("FIN").ToList();
            default: return new() { "ERREUR" };
        }
    }

    /// <summary>Appairage : la preuve doit venir d'un code non utilisé du dossier, de moins de 5 minutes ; l'appareil
    /// est enregistré sous son aléa avec une clé neuve, et le code ne sert plus.</summary>
    private string Appaire(string alea, string aleaServeur, string nomReseau, string preuve, bool viaRelais)
    {
        if (!Hexa(alea) || !Hexa(aleaServeur)) return "REFUS";
        string nom;
        try { nom = ProtocoleTelephone.NomDepuisReseau(nomReseau); } catch (Exception) { return "REFUS"; }
        using var cnx = Connexion();
        if (viaRelais && !Distance(cnx)) return "NONDISTANT";
        var codes = new List<(long id, string code)>();
        using (var cmd = new FbCommand("SELECT IDTELEPHONE, CODEAPPAIRAGE FROM TELEPHONE WHERE COALESCE(CODETEL, '') = '' " +
            "AND COALESCE(CODEAPPAIRAGE, '') <> '' AND DATECODE >= @LIMITE", cnx))
        {
            cmd.Parameters.AddWithValue("@LIMITE", DateTime.Now - ValiditeCode);
            using var r = cmd.ExecuteReader();
            while (r.Read()) codes.Add((Convert.ToInt64(r[0]), r.GetString(1)));
        }
        foreach (var (id, code) in codes)
        {
            var cle = ProtocoleTelephone.CleAppairage(code, aleaServeur);
            if (!ProtocoleTelephone.Egal(ProtocoleTelephone.Preuve(cle, alea, nom), preuve)) continue;
            var cleAppareil = RandomNumberGenerator.GetBytes(32);
            using var maj = new FbCommand("UPDATE TELEPHONE SET CODETEL = @T, CLE = @K, NOM = @N, DATEAPPAIRAGE = @D, CODEAPPAIRAGE = NULL " +
                "WHERE IDTELEPHONE = @I AND COALESCE(CODETEL, '') = ''", cnx);
            maj.Parameters.AddWithValue("@T", alea.ToUpperInvariant()); maj.Parameters.AddWithValue("@K", Convert.ToHexString(cleAppareil));
            maj.Parameters.AddWithValue("@N", nom.Length > 80 ? nom[..80] : nom); maj.Parameters.AddWithValue("@D", DateTime.Now);
            maj.Parameters.AddWithValue("@I", id);
            // Un code pris entre-temps par un autre appareil ne sert pas deux fois.
            if (maj.ExecuteNonQuery() != 1) return "REFUS";
            Console.WriteLine("Service local : appareil « " + nom + " » appairé.");
            return ProtocoleTelephone.Chiffre(cle, Convert.ToHexString(cleAppareil) + "\n" + _dossier + "\n" + _adresse);
        }
        return "REFUS";
    }

    /// <summary>Accès à la base pour un appareil appairé ; l'identifiant du relais n'est donné que si l'accès à
    /// distance est coché pour le dossier.</summary>
    private string MotDePasse(string idTel, string alea)
    {
        if (!Hexa(idTel) || !Hexa(alea)) return "INCONNU";
        using var cnx = Connexion();
        using var cmd = new FbCommand("SELECT FIRST 1 CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE IS NOT NULL", cnx);
        cmd.Parameters.AddWithValue("@T", idTel.ToUpperInvariant());
        if (cmd.ExecuteScalar() is not string hexa || hexa.Trim() == "") return "INCONNU";
        var cle = ProtocoleTelephone.CleConnexion(Convert.FromHexString(hexa.Trim()), alea);
        return ProtocoleTelephone.Chiffre(cle, EtiquetteLicence + "\n" + _motDePasse + "\n" + _base + "\n" + _dossier + "\n" + (Distance(cnx) ? _idRelais : ""));
    }

    /// <summary>Postes et téléphones attachés à la base du dossier.</summary>
    private IEnumerable<string> Postes()
    {
        using var cnx = Connexion();
        var attachements = new List<(string, string, bool, DateTime?)>();
        using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, " +
            "IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS " +
            "WHERE MON$ATTACHMENT_ID <> CURRENT_CONNECTION", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) attachements.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), false, r.IsDBNull(3) ? null : r.GetDateTime(3)));
        var noms = new List<(string, string, string)>();
        using (var cmd = new FbCommand("SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C " +
            "LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) noms.Add((r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
        return PostesConnectes.Liste(attachements, noms, "LORLEMEX").Select(p => p.Ligne).ToList();
    }

    private static bool Distance(FbConnection cnx)
    {
        using var cmd = new FbCommand("SELECT FIRST 1 COALESCE(DISTANCE, 0) FROM PARAMTEL", cnx);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    private FbConnection Connexion()
    {
        var cnx = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = "localhost", Port = 3100, Database = _base, UserID = "SYSDBA", Password = _motDePasse,
            Charset = "UTF8", Dialect = 3, Pooling = false, ConnectionTimeout = 10, ApplicationName = "SERVICELOCAL",
        }.ToString());
        cnx.Open();
        return cnx;
    }

    private static bool Hexa(string s) => s.Length == 32 && s.All(Uri.IsHexDigit);

    /// <summary>Une ligne sans sa fin ; null à la fin du flux.</summary>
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
