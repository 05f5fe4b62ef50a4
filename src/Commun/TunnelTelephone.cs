using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalriTix.Commun;

/// <summary>
/// Tunnels de l'accès distant à travers le relais Internet (Parametres.Relais, Parametres.PortRelais).
///
/// Format d'un tunnel, sur une connexion TCP au relais :
/// - l'appareil écrit une ligne « TUNNEL idRelais idTel cible aléa preuve » : cible L (service local, 3105),
///   F (Firebird) ou D (documents) ; preuve = HMAC-SHA256(CleConnexion(clé, aléa), "TUNNEL\n" + cible) en
///   hexadécimal, que le côté PC serveur du relais peut vérifier avec la clé de l'appareil ;
/// - le relais répond une ligne : « OK » quand il a joint le port du PC serveur pour cette cible, sinon un mot
///   (ABSENT : PC serveur inconnu ou injoignable ; REFUS) puis ferme ;
/// - après « OK », les octets passent tels quels dans les deux sens jusqu'à la fermeture d'un côté. Ce qui
///   passe est déjà protégé par son propre protocole (lignes chiffrées du service local, Firebird).
/// Les lignes sont en UTF-8 et finissent par « \n ».
/// </summary>
public static class TunnelTelephone
{
    /// <summary>Le texte a exactement la longueur donnée et n'a que des chiffres hexadécimaux.</summary>
    public static bool Hexa(string texte, int longueur) => texte != null && texte.Length == longueur && texte.All(Uri.IsHexDigit);

    public static void EcritLigne(Stream flux, string texte)
    {
        var octets = Encoding.UTF8.GetBytes(texte + "\n");
        flux.Write(octets, 0, octets.Length);
        flux.Flush();
    }

    /// <summary>Une ligne sans sa fin ; "" à la fin du flux (jamais null).</summary>
    public static string LitLigne(Stream flux)
    {
        var octets = new MemoryStream();
        int b;
        while ((b = flux.ReadByte()) >= 0 && b != '\n') octets.WriteByte((byte)b);
        return Encoding.UTF8.GetString(octets.ToArray()).TrimEnd('\r');
    }

    /// <summary>Ouvre un tunnel vers la cible du PC serveur à travers le relais. Rend la connexion (à libérer),
    /// son flux, puis l'appareil et la cible, que Relie reprend pour nommer ses fils.</summary>
    public static (TcpClient client, Stream flux, string idTel, char cible) OuvreDepuisTelephone(string idRelais, string idTel, byte[] cle, char cible)
    {
        var client = new TcpClient();
        try
        {
            if (!client.ConnectAsync(Parametres.Relais, Parametres.PortRelais).Wait(10000))
                throw new IOException("Le relais Internet ne répond pas.");
            client.NoDelay = true;
            client.ReceiveTimeout = 20000;
            var flux = client.GetStream();
            var alea = ProtocoleTelephone.NouvelAlea();
            var preuve = ProtocoleTelephone.Preuve(ProtocoleTelephone.CleConnexion(cle, alea), alea, "TUNNEL\n" + cible);
            EcritLigne(flux, "TUNNEL " + idRelais + " " + idTel + " " + cible + " " + alea + " " + preuve);
            var reponse = LitLigne(flux).Trim();
            if (reponse != "OK")
                throw new IOException("Le relais n'a pas joint le PC serveur (" + (reponse == "" ? "connexion fermée" : reponse) + ").");
            // Une fois le tunnel ouvert, ses lectures attendent autant que le programme le veut.
            client.ReceiveTimeout = 0;
            return (client, flux, idTel, cible);
        }
        catch (Exception)
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Deux sockets reliées l'une à l'autre sur la boucle locale.</summary>
    public static (Socket, Socket) PaireLocale()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        try
        {
            var connectee = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            connectee.Connect((IPEndPoint)ecoute.LocalEndpoint);
            var acceptee = ecoute.AcceptSocket();
            acceptee.NoDelay = connectee.NoDelay = true;
            return (acceptee, connectee);
        }
        finally { ecoute.Stop(); }
    }

    /// <summary>Fait passer les octets entre le tunnel et le flux local dans les deux sens ; rend la main quand
    /// un côté ferme, après avoir fermé les deux.</summary>
    public static void Relie(Stream tunnel, Stream local, string idTel, char cible)
    {
        void Copie(Stream de, Stream vers)
        {
            var tampon = new byte[16384];
            try
            {
                int n;
                while ((n = de.Read(tampon, 0, tampon.Length)) > 0) { vers.Write(tampon, 0, n); vers.Flush(); }
            }
            catch (Exception) { }
            // Un côté fermé ferme l'autre : l'autre copie s'arrête aussi.
            try { tunnel.Dispose(); } catch (Exception) { }
            try { local.Dispose(); } catch (Exception) { }
        }
        var montant = new Thread(() => Copie(local, tunnel))
        { IsBackground = true, Name = "Tunnel " + cible + " " + (idTel ?? "").Substring(0, Math.Min(8, (idTel ?? "").Length)) };
        montant.Start();
        Copie(tunnel, local);
        montant.Join();
    }
}
