using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PasserellePwa;

/// <summary>
/// Démarrage de la passerelle : écoute les téléphones (WebSocket, chemin quelconque) et ouvre une
/// SessionAppareil par connexion. Réglages (ligne de commande « --NOM=valeur » ou variable d'environnement) :
/// PASSERELLE_PORT (3107), PASSERELLE_ECOUTE (adresse d'écoute, 0.0.0.0), PASSERELLE_SERVICE_LOCAL (port du
/// service local, 3105), PASSERELLE_BASES (bases des dossiers servis, séparées par « ; »), ZALRITIX_FB_MDP (mot
/// de passe SYSDBA, masterkey), PASSERELLE_APPLE (plages d'adresses du relais privé d'Apple, « a.b.c.d/n » séparées
/// par « ; », aucune par défaut).
/// </summary>
public static class Programme
{
    public static async Task Main(string[] args)
    {
        var app = await LanceAsync(args);
        await app.WaitForShutdownAsync();
    }

    /// <summary>Passerelle démarrée ; app.Urls donne l'adresse réellement écoutée.</summary>
    public static async Task<WebApplication> LanceAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var reglages = builder.Configuration;
        string Reglage(string nom, string defaut) { var v = reglages[nom]; return string.IsNullOrWhiteSpace(v) ? defaut : v.Trim(); }

        var port = int.Parse(Reglage("PASSERELLE_PORT", "3107"));
        var ecoute = IPAddress.Parse(Reglage("PASSERELLE_ECOUTE", "0.0.0.0"));
        ServeurLocal.PortService = int.Parse(Reglage("PASSERELLE_SERVICE_LOCAL", "3105"));
        ServeurLocal.Bases = Reglage("PASSERELLE_BASES", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        ServeurLocal.MotDePasse = Reglage("ZALRITIX_FB_MDP", "masterkey");
        var apple = Reglage("PASSERELLE_APPLE", "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(IPNetwork.Parse).ToArray();
        builder.WebHost.ConfigureKestrel(k => k.Listen(ecoute, port));

        var app = builder.Build();
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            var lieu = Lieu(ctx.Connection.RemoteIpAddress, apple);
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            try
            {
                using var s = new SessionAppareil(ws, lieu);
                await s.DerouleAsync();
            }
            catch (Exception ex) { Journal.Ecrit("Connexion interrompue : " + ex.GetType().Name + " : " + ex.Message); }
            await FermeAsync(ws);
        });
        await app.StartAsync();
        Journal.Ecrit("Passerelle à l'écoute sur " + string.Join(", ", app.Urls) + " ; service local sur le port " + ServeurLocal.PortService +
            " ; " + ServeurLocal.Bases.Length + " dossier(s).");
        return app;
    }

    /// <summary>« BUREAU » pour cette machine ou le réseau privé du bureau, « APPLE » pour le relais privé d'un
    /// iPhone, "" ailleurs.</summary>
    public static string Lieu(IPAddress adresse, IPNetwork[] apple)
    {
        if (adresse == null) return "";
        if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
        if (IPAddress.IsLoopback(adresse)) return "BUREAU";
        if (adresse.AddressFamily == AddressFamily.InterNetwork)
        {
            var o = adresse.GetAddressBytes();
            if (o[0] == 10 || (o[0] == 172 && o[1] >= 16 && o[1] <= 31) || (o[0] == 192 && o[1] == 168) || (o[0] == 169 && o[1] == 254)) return "BUREAU";
        }
        else if (adresse.IsIPv6LinkLocal || adresse.IsIPv6UniqueLocal) return "BUREAU";
        return apple.Any(r => r.Contains(adresse)) ? "APPLE" : "";
    }

    /// <summary>Fermeture propre de la WebSocket (2 s au plus), sinon coupure.</summary>
    private static async Task FermeAsync(WebSocket ws)
    {
        try
        {
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
            {
                using var delai = new CancellationTokenSource(2000);
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", delai.Token);
            }
        }
        catch (Exception) { ws.Abort(); }
    }
}
