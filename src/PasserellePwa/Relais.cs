using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PasserellePwa;

/// <summary>Messages texte sur la WebSocket d'un téléphone.</summary>
public static class Relais
{
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    /// <summary>Le message texte suivant ; null si la connexion est fermée, si le message dépasse maxCaracteres
    /// ou s'il n'est pas de l'UTF-8.</summary>
    public static async Task<string> LitTexteAsync(WebSocket ws, int maxCaracteres)
    {
        var tampon = new byte[16 * 1024];
        using var recu = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await ws.ReceiveAsync(new ArraySegment<byte>(tampon), CancellationToken.None); }
            catch (Exception) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            recu.Write(tampon, 0, r.Count);
            // Un caractère UTF-16 s'écrit en 3 octets UTF-8 au plus.
            if (recu.Length > (long)maxCaracteres * 3) return null;
            if (r.EndOfMessage) break;
        }
        string texte;
        try { texte = Utf8.GetString(recu.GetBuffer(), 0, (int)recu.Length); }
        catch (DecoderFallbackException) { return null; }
        return texte.Length > maxCaracteres ? null : texte;
    }

    /// <summary>Envoie un message texte ; une connexion déjà coupée est ignorée (la lecture suivante renvoie null).</summary>
    public static async Task EnvoieAsync(WebSocket ws, string texte)
    {
        try { await ws.SendAsync(new ArraySegment<byte>(Utf8.GetBytes(texte)), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (WebSocketException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }
}
