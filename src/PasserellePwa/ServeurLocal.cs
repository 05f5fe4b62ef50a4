using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa;

/// <summary>Ce que la passerelle demande au PC serveur sur lequel elle tourne : les appareils appairés des
/// dossiers (table TELEPHONE de chaque base) et le service local (port 3105, une ligne par demande).</summary>
public static class ServeurLocal
{
    /// <summary>Port du service local, sur cette machine.</summary>
    public static int PortService { get; set; } = 3105;
    /// <summary>Bases des dossiers servis (chemins sur le serveur Firebird de cette machine).</summary>
    public static string[] Bases { get; set; } = Array.Empty<string>();
    public static string MotDePasse { get; set; } = "masterkey";

    /// <summary>Clé de l'appareil et case « Accès à distance » de son dossier (PARAMTEL.DISTANCE) ; clé null si
    /// aucun dossier ne connaît l'appareil.</summary>
    public static (byte[] cle, bool distance) CleAppareil(string idTel)
    {
        foreach (var chemin in Bases)
            try
            {
                using var cnx = Connexion(chemin);
                using var cmd = new FbCommand("SELECT FIRST 1 CLE FROM TELEPHONE WHERE CODETEL = @T AND CLE IS NOT NULL", cnx);
                cmd.Parameters.AddWithValue("@T", idTel);
                if (cmd.ExecuteScalar() is not string hexa || hexa.Trim() == "") continue;
                using var dist = new FbCommand("SELECT FIRST 1 COALESCE(DISTANCE, 0) FROM PARAMTEL", cnx);
                return (Convert.FromHexString(hexa.Trim()), Convert.ToInt32(dist.ExecuteScalar() ?? 0) == 1);
            }
            catch (Exception ex) { Journal.Ecrit("Base " + chemin + " illisible : " + ex.Message); }
        return (null, false);
    }

    /// <summary>Retire l'appareil des dossiers qui le connaissent ; false si aucun.</summary>
    public static bool RetireAppareil(string idTel)
    {
        var retire = false;
        foreach (var chemin in Bases)
            try
            {
                using var cnx = Connexion(chemin);
                using var cmd = new FbCommand("DELETE FROM TELEPHONE WHERE CODETEL = @T", cnx);
                cmd.Parameters.AddWithValue("@T", idTel);
                retire |= cmd.ExecuteNonQuery() > 0;
            }
            catch (Exception ex) { Journal.Ecrit("Base " + chemin + " illisible : " + ex.Message); }
        return retire;
    }

    /// <summary>Clé d'accès à distance (contrat de maintenance) : elle fait partie de la licence, que seul le
    /// service de licence de l'éditeur peut valider ; aucune n'est valable ici, l'accès hors du bureau reste refusé.</summary>
    public static bool CleAccesValable() => false;

    /// <summary>Une ligne envoyée au service local, sa réponse d'une ligne ; "" sans réponse.</summary>
    public static string Demande(string ligne)
    {
        try
        {
            using var client = Client();
            using var flux = client.GetStream();
            Ecrit(flux, ligne);
            return LitLigne(flux) ?? "";
        }
        catch (Exception) { return ""; }
    }

    /// <summary>Les lignes de la réponse jusqu'à la ligne de fin (exclue) ; null sans réponse complète.</summary>
    public static List<string> DemandeLignes(string ligne, string fin)
    {
        try
        {
            using var client = Client();
            using var flux = client.GetStream();
            Ecrit(flux, ligne);
            var lignes = new List<string>();
            while (true)
            {
                var l = LitLigne(flux);
                if (l == null) return null;
                if (l == fin) return lignes;
                lignes.Add(l);
            }
        }
        catch (Exception) { return null; }
    }

    private static FbConnection Connexion(string chemin)
    {
        var cnx = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = "localhost", Port = 3100, Database = chemin, UserID = "SYSDBA", Password = MotDePasse,
            Charset = "UTF8", Dialect = 3, Pooling = false, ConnectionTimeout = 10, ApplicationName = "PASSERELLE-PWA",
        }.ToString());
        cnx.Open();
        return cnx;
    }

    private static TcpClient Client()
    {
        var client = new TcpClient();
        if (!client.ConnectAsync("127.0.0.1", PortService).Wait(5000)) { client.Dispose(); throw new IOException("Le service local ne répond pas."); }
        client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
        return client;
    }

    private static void Ecrit(Stream flux, string ligne)
    {
        var octets = Encoding.UTF8.GetBytes(ligne + "\n");
        flux.Write(octets, 0, octets.Length);
    }

    /// <summary>Une ligne sans sa fin (\n ou \r\n) ; null à la fin du flux sans rien lu.</summary>
    private static string LitLigne(Stream flux)
    {
        var octets = new MemoryStream();
        while (true)
        {
            var b = flux.ReadByte();
            if (b < 0) { if (octets.Length == 0) return null; break; }
            if (b == '\n') break;
            octets.WriteByte((byte)b);
        }
        return Encoding.UTF8.GetString(octets.ToArray()).TrimEnd('\r');
    }
}
