/*
 * Serves one device connected through a WebSocket. A handshake identifies the device and derives a
 * connection key, and every later message is decrypted, checked against a rising counter,
 * dispatched on its "op" field and answered encrypted with that same counter. Opening the session
 * asks the local server for database credentials, opens a Firebird connection and enforces the
 * floating-licence count. The session then holds the signed-in collaborator, that person's group
 * rights and the badges validated on this device, and the stock, delivery-note, supplier-order and
 * offcut operations all consult this state. Writes run inside one transaction that commits or
 * rolls back as a whole, and a static registry keeps a single session per device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa;

/// <summary>Une connexion PWA : le handshake, le déchiffrement, les droits, les postes connectés, le suivi
/// d'un collaborateur par badge (onglet Plus).</summary>
public sealed partial class SessionAppareil : IDisposable
{
    private readonly WebSocket _ws;
    private readonly string _lieu;
    /// <summary>
    /// Connection key built in DerouleAsync from the paired device key and the client's handshake
    /// token. EnvoieAsync encrypts every reply with it and the message loop decrypts every request
    /// with it, so nothing can be exchanged before it is set.
    /// </summary>
    private byte[] _cle;
    /// <summary>
    /// Opened by Ouvre only after the licence check passes. It stays null when opening fails, which
    /// makes DerouleAsync return before the message loop; Dispose closes it.
    /// </summary>
    private FbConnection _cnx;
    /// <summary>
    /// Highest request counter accepted so far. It starts at 0, so the first request must carry an
    /// "n" of at least 1.
    /// </summary>
    private long _dernier;
    /// <summary>
    /// Login and LoginBadge set this to a PECLEUNIK, while a failed login and "deconnecte" reset
    /// it; Traite refuses every business operation while it is 0.
    /// </summary>
    private long _collaborateur;                 // 0 = personne : pour un navigateur, on choisit d'abord
    /// <summary>
    /// Filled by Droits at each successful login and read by Droit; an empty object, as opposed to
    /// null, refuses every right.
    /// </summary>
    private JsonNode _droits;                    // null : aucun groupe affecté, tout est permis
    /// <summary>
    /// Set in Ouvre from the first line of the server's reply; when false, DemoAtteinte enforces
    /// row limits on the tables.
    /// </summary>
    private bool _active;                        // licence flottante active (sinon version démo)
    /// <summary>
    /// Parsed from the digits after the last underscore of the application string; it is only
    /// meaningful when _active is true.
    /// </summary>
    private int _ql;                             // nombre d'utilisateurs flottants (si licence active)
    /// <summary>
    /// Empty until the handshake is validated, so Dispose does not touch the registry for a session
    /// that never got that far. Once set, it is the uppercase key used in Actives.
    /// </summary>
    private string _idTel = "";                  // identifiant de l'appareil
    private string _nomCollaborateur = "";       // nom du collaborateur connecté
    /// <summary>
    /// BadgeValide adds an id here only after DroitDe has accepted that person's right. Qui
    /// requires membership when the company demands a badge scan, and nothing in the session ever
    /// removes an entry.
    /// </summary>
    private readonly HashSet<long> _badges = new();         // PECLEUNIK dont le badge a été validé sur CET appareil :
                                                            // requis quand le scan du badge est exigé pour valider

    private const string MessageDroit = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";

    /// <summary>
    /// French culture used for quantities, dates and the Alpha comparer.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Sorts names while ignoring both case and accents, so "Élise" and "elise" compare equal; the
    /// lists are re-sorted with it after SQL ordering.
    /// </summary>
    private static readonly StringComparer Alpha = StringComparer.Create(Fr, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
    /// <summary>Sessions ouvertes, par identifiant d'appareil : une nouvelle connexion du même appareil
    /// remplace l'ancienne.</summary>
    private static readonly ConcurrentDictionary<string, SessionAppareil> Actives = new();
    private const string ColonnesProduit =
        "P.REFERENCE, P.LIBPROD, P.UNITE, P.NOMFOURNISSEUR, P.FAMILLE, S.SOUSFAMILLE, P.GENCODE, P.GENCODEPERSO, " +
        "COALESCE(P.PMP, 0), COALESCE(P.PRIXACHATHT, 0), " +
        "(SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @ZONE), " +
        "COALESCE(P.QSTOCK, 0), COALESCE(P.STOCKMINI, 0), COALESCE(NULLIF(P.CONDITIONNEMENT, 0), 1), COALESCE(P.PLUSAUTILISER, 0), " +
        "COALESCE(P.NEUFCHUTE, 1), COALESCE(P.LONGUE, 0), COALESCE(P.LARGE, 0), COALESCE(P.EPAISSE, 0), P.MATIERE, P.COLORIS, P.EMPLACE " +
        "FROM PRODUIT P LEFT JOIN SOUSFAMILLE S ON S.IDSSFAMILLE = P.IDSSFAMILLE ";

    /// <summary>Colonnes de la fiche destinataire, dans l'ordre du formulaire.</summary>
    private static readonly string[] ChampsDestinataire =
        "NOM PRENOM ADRESSE CODEPOSTAL VILLE PAYS TELEPHONE MOBILE EMAIL WEB OBSERVATIONS".Split(' ');

    /// <summary>Relais de fermeture : une reconnexion attend la fermeture de la session remplacée.</summary>
    private readonly TaskCompletionSource _rendue = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// A null place becomes "", so the comparisons in Refus and in the log messages always have a
    /// string to work with.
    /// </summary>
    public SessionAppareil(WebSocket ws, string lieu) { _ws = ws; _lieu = lieu ?? ""; }

    /// <summary>
    /// May run several times, from the owner, from RemplaceAncienneAsync or from AdieuAsync, and
    /// each step tolerates a repeat. The key-value TryRemove deletes the registry entry only while
    /// it still points to this session, so a newer session that has already taken the slot is left
    /// in place.
    /// </summary>
    public void Dispose()
    {
        try { _cnx?.Dispose(); } catch { }
        _cnx = null;
        if (_idTel != "") Actives.TryRemove(new KeyValuePair<string, SessionAppareil>(_idTel, this));
        // Libère une session remplacée : la reconnexion attend ce signal.
        _rendue.TrySetResult();
    }

    /// <summary>Prend la place d'une session déjà ouverte pour le même appareil : l'ancienne est coupée et
    /// on attend sa fermeture (5 s au plus) avant de réessayer.</summary>
    private async Task RemplaceAncienneAsync()
    {
        // TryAdd succeeds as soon as no session is registered. Otherwise the old socket is aborted
        // and the loop waits for that session's Dispose signal, then disposes it, which frees the
        // slot before the next attempt.
        while (true)
        {
            if (Actives.TryAdd(_idTel, this)) return;
            // The entry may vanish between the failed TryAdd and this lookup; the loop then simply
            // tries to add again.
            if (!Actives.TryGetValue(_idTel, out var ancienne)) continue;
            if (ReferenceEquals(ancienne, this)) continue;
            Journal.Ecrit("Appareil " + Court(_idTel) + " : ancienne liaison coupée (l'appareil s'est reconnecté).");
            try { ancienne._ws.Abort(); } catch { }
            // Waits at most 5 s, so an old session that never reaches Dispose cannot block a
            // reconnection; Dispose is called afterwards in either case.
            await Task.WhenAny(ancienne._rendue.Task, Task.Delay(5000));
            ancienne.Dispose();
        }
    }

    /// <summary>
    /// Runs the whole life of one connection: handshake, device lookup, access check, replacement
    /// of an older session, opening, then the request loop until the browser closes or sends
    /// something invalid.
    /// </summary>
    public async Task DerouleAsync()
    {
        // The first frame is capped at 200 characters and must read "BONJOUR" or "ADIEU", then the
        // device id, then a token, each of the last two exactly 32 hex digits.
        var debut = await Relais.LitTexteAsync(_ws, 200);
        var morceaux = (debut ?? "").Split(' ');
        if (morceaux.Length != 3 || (morceaux[0] != "BONJOUR" && morceaux[0] != "ADIEU") || !Hexa(morceaux[1], 32) || !Hexa(morceaux[2], 32))
        {
            // Only the length of a malformed first frame is logged, never its content.
            Journal.Ecrit("Navigateur : début de connexion incorrect (" + (debut == null ? "connexion fermée" : debut.Length + " caractères") + ").");
            return;
        }
        // Uppercased so that the registry key and server lookups do not depend on the letter case
        // of the hex id.
        _idTel = morceaux[1].ToUpperInvariant();

        // Appareil connu : sa clé donne la clé de la connexion.
        var (cleAppareil, distance) = ServeurLocal.CleAppareil(_idTel);
        // An unpaired device gets a plain "INCONNU" reply, because no key exists yet to encrypt
        // anything.
        if (cleAppareil == null) { Journal.Ecrit("Appareil " + Court(_idTel) + " : inconnu (pas appairé à un dossier de ce PC)."); await Relais.EnvoieAsync(_ws, "INCONNU"); return; }
        // The per-connection key mixes the paired device key with the client's fresh token; the
        // ADIEU path uses the same key.
        _cle = ProtocoleTelephone.CleConnexion(cleAppareil, morceaux[2]);
        // Removal is handled before the remote-access check, so a device can be unpaired even from
        // outside the office.
        if (morceaux[0] == "ADIEU") { await AdieuAsync(); return; }
        // Accès à distance : refusé tant qu'il n'est pas autorisé.
        var refus = Refus(distance);
        // A refusal is sent encrypted, and the function returns without registering the session or
        // opening the database.
        if (refus != null)
        {
            Journal.Ecrit("Appareil " + Court(_idTel) + " : refusé hors du bureau (" + (_lieu == "" ? "lieu inconnu" : _lieu)
                + (distance ? ", clé d'accès distant non valable" : ", accès à distance pas coché") + ").");
            await EnvoieAsync(new JsonObject { ["ok"] = false, ["message"] = refus });
            return;
        }

        Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion (" + (_lieu == "BUREAU" ? "au bureau" : "accès à distance") + ").");
        // Une ancienne session encore ouverte pour cet appareil est remplacée.
        await RemplaceAncienneAsync();

        JsonObject reponse;
        // A MessageException text is shown to the user as is; any other failure is logged and sent
        // with a server-side prefix.
        try { reponse = Ouvre(cleAppareil); }
        catch (MessageException ex) { reponse = new JsonObject { ["ok"] = false, ["message"] = ex.Message }; }
        catch (Exception ex) { Journal.Ecrit("Appareil " + Court(_idTel) + " : connexion impossible : " + ex.Message); reponse = new JsonObject { ["ok"] = false, ["message"] = "Connexion impossible sur le PC serveur :\n\n" + ex.Message }; }
        await EnvoieAsync(reponse);
        // A null connection means Ouvre failed; its error reply has already been sent, so the
        // session ends without entering the loop.
        if (_cnx == null) return;

        while (true)
        {
            // Requests may be up to 12 MiB, for example to carry large payloads.
            var recu = await Relais.LitTexteAsync(_ws, 12 * 1024 * 1024);
            if (recu == null) break;                                  // le navigateur a fermé : licence rendue
            JsonObject demande;
            // A frame that does not decrypt or parse as a JSON object ends the session without any
            // reply.
            try { demande = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, recu)) as JsonObject; } catch { break; }
            // Compteur croissant : anti-rejeu à l'intérieur de la session.
            var compteur = demande?["n"]?.GetValue<long>() ?? 0;
            // The counter must strictly increase. After n = 5 is accepted, a replayed 5 or an
            // older 3 ends the session, and a request without "n" reads as 0, which always fails.
            if (compteur <= _dernier) break;
            _dernier = compteur;

            JsonObject sortie;
            // Errors inside one request produce an error reply, and the loop carries on with the
            // next request.
            try { sortie = Traite(demande); }
            catch (MessageException ex) { sortie = new JsonObject { ["ok"] = false, ["message"] = ex.Message }; }
            catch (Exception ex)
            {
                Journal.Ecrit("Appareil " + Court(_idTel) + " : erreur (" + Op(demande) + ") " + ex.GetType().Name + " : " + ex.Message);
                sortie = new JsonObject { ["ok"] = false, ["message"] = "Erreur sur le PC serveur : " + ex.Message };
            }
            // The request counter is echoed so the client can match each reply, including error
            // replies, to its request.
            sortie["n"] = compteur;
            await EnvoieAsync(sortie);
        }
        Journal.Ecrit("Appareil " + Court(_idTel) + " : déconnexion (licence rendue).");
    }

    /// <summary>« Supprimer cet appareil » : retire la clé du dossier courant, coupe la session s'il y en a une.</summary>
    private async Task AdieuAsync()
    {
        // Expects one encrypted frame of at most 1000 characters whose op is "adieu"; anything
        // else ends silently.
        var recu = await Relais.LitTexteAsync(_ws, 1000);
        JsonObject demande;
        try { demande = JsonNode.Parse(ProtocoleTelephone.Dechiffre(_cle, recu ?? "")) as JsonObject; } catch { return; }
        if (Op(demande) != "adieu") return;
        // The result of removing the device key is reported back to the client as "ok".
        var retire = ServeurLocal.RetireAppareil(_idTel);
        // Session encore ouverte pour cet appareil : coupée.
        if (Actives.TryGetValue(_idTel, out var ancienne))
        {
            // Any open session of the removed device is cut, and its Dispose also takes it out of
            // the registry.
            try { ancienne._ws.Abort(); } catch { }
            ancienne.Dispose();
        }
        Journal.Ecrit("Appareil " + Court(_idTel) + " : " + (retire ? "retiré de la liste des téléphones (remplacé par un nouvel appairage)." : "retrait impossible."));
        await EnvoieAsync(new JsonObject { ["ok"] = retire });
    }

    /// <summary>
    /// Returns "" for a null request, a missing op or a non-string op, since GetValue throws on a
    /// wrong JSON type.
    /// </summary>
    private static string Op(JsonObject d) { try { return d?["op"]?.GetValue<string>() ?? ""; } catch { return ""; } }

    /// <summary>
    /// Serialises the object and encrypts it with the connection key; this only works once _cle is
    /// set.
    /// </summary>
    private Task EnvoieAsync(JsonObject o) => Relais.EnvoieAsync(_ws, ProtocoleTelephone.Chiffre(_cle, o.ToJsonString()));

    // ------------------------------------------------------------------ connexion

    /// <summary>Raison pour laquelle cette connexion est refusée (null = autorisée). Au bureau, toujours
    /// acceptée ; hors du bureau, seulement si l'accès à distance est valable.</summary>
    private string Refus(bool distance)
    {
        // iPhone dont le relais privé masque l'adresse : message d'explication au lieu du message générique.
        if (_lieu == "BUREAU") return null;
        // Outside the office, access depends on both the device's remote-access pairing flag and
        // the server's remote key being valid.
        if (distance && ServeurLocal.CleAccesValable()) return null;
        // A special place value produces a dedicated explanation with the settings to change; any
        // other outside place gets the generic message.
        if (_lieu == "APPLE") return "Votre iPhone masque sa connexion (relais privé d'Apple) : SelviVia Stock ne peut pas savoir que vous êtes au bureau.\n\n" +
            "Pour l'utiliser au bureau, faites ce réglage une seule fois :\n1. Ouvrez Réglages, puis Wi-Fi.\n2. Touchez le (i) à côté du wifi du bureau.\n3. Désactivez « Limiter le suivi de l'adresse IP ».\n\n" +
            "Hors du bureau, l'application fonctionne avec l'accès à distance (contrat de maintenance BELVIDEX).";
        return "Vous n'êtes pas connecté au wifi de l'entreprise.\n\n" +
            "Au bureau : connectez votre téléphone au wifi de l'entreprise, puis touchez Réessayer.\n\n" +
            "Hors du bureau (chantier, domicile, 4G) : l'application fonctionne avec l'accès à distance, compris dans le contrat de maintenance BELVIDEX";
    }

    /// <summary>
    /// When a group is assigned, a missing right or a non-true value refuses; with no group at all,
    /// every right is granted.
    /// </summary>
    private bool Droit(string code)
    {
        if (_droits != null) return _droits[code]?.GetValue<bool>() ?? false;
        return true;   // aucun droit nominatif : tout est autorisé
    }

    /// <summary>
    /// Asks the local server for this device's credentials using a fresh random value. The reply is
    /// decrypted with a key derived from the device key and that random value, so it only decodes
    /// for this exchange.
    /// </summary>
    private JsonObject Ouvre(byte[] cleAppareil)
    {
        var alea = ProtocoleTelephone.NouvelAlea();
        var reponse = ServeurLocal.Demande("TELRALOR-TEL-MDP " + _idTel + " " + alea);
        // An empty or "INCONNU" reply means the device was removed on the PC, so it has to be
        // paired again.
        if (reponse == "" || reponse == "INCONNU") throw new MessageException("Cet appareil n'est plus autorisé sur le PC serveur (il a été retiré dans le logiciel).\n\nIl faut refaire l'appairage.");
        var dedans = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cleAppareil, alea), reponse).Split('\n');
        // The decrypted reply must have four lines: application string, database password,
        // database path and folder name.
        if (dedans.Length < 4) throw new MessageException("Réponse incomplète du PC serveur.");
        var aplique = dedans[0]; var motDePasse = dedans[1]; var serveur = dedans[2]; var dossier = dedans[3];

        // Licence flottante : le nombre de connexions simultanées suit le dernier « _ » ; sinon version démo.
        var aploc = aplique.LastIndexOf('_');
        // Licensing is active when the string has the expected prefix and ends in '_' plus an
        // integer: a "_5" suffix gives five floating users. A non-numeric suffix falls back to
        // demo mode.
        _active = aplique.StartsWith("SELVIVIASTOCK") && aploc > 0 && int.TryParse(aplique.Substring(aploc + 1), out _ql);

        // The connection goes to the local database server on port 3100. Pooling is off, so
        // disposing the connection closes its attachment, and the attachment list used for
        // counting licences then sees it leave.
        var cnx = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = "localhost", Port = 3100,
            Database = serveur, UserID = "SYSDBA", Password = motDePasse, Charset = "UTF8", Dialect = 3,
            ServerType = FbServerType.Default, ApplicationName = "LORLEMEX-ANDROID-" + _idTel, Pooling = false, ConnectionTimeout = 10, PacketSize = 32767,
        }.ToString());
        cnx.Open();

        // Toutes les licences flottantes : postes du dossier, fusionnés avec ceux des autres dossiers si disponibles.
        var actifs = PostesTousDossiers(Postes(cnx));
        // The count includes this new attachment, hence the minus one. With _ql = 3 and four posts
        // listed, three others already hold the licences, so 3 ≥ 3 refuses. The connection is
        // closed before the throw so it keeps no slot.
        if (_active && actifs.Count - 1 >= _ql) { cnx.Dispose(); throw new MessageException("Le nombre de licences flottantes disponibles est épuisé.\n\nVous ne pouvez pas vous connecter pour le moment au serveur.\n\nVeuillez essayer à nouveau plus tard."); }

        // Kept only after the licence check, which lets DerouleAsync decide on its null state.
        _cnx = cnx;
        // "maxi" is 0 in demo mode, where no floating limit applies.
        return new JsonObject
        {
            ["ok"] = true, ["logiciel"] = "STOCK", ["dossier"] = dossier,
            ["demo"] = !_active, ["licences"] = actifs.Count, ["maxi"] = _active ? _ql : 0,
        };
    }

    /// <summary>
    /// Lists the database attachments: remote host with the optional OS user, process, whether it
    /// is this connection, and timestamp. It then reads names for phones and posts and hands both
    /// lists to PostesConnectes.Liste.
    /// </summary>
    private static List<PostesConnectes.Poste> Postes(FbConnection cnx)
    {
        var attachements = new List<(string, string, bool, DateTime?)>();
        using (var cmd = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), " +
            "CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) attachements.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r[2]) == 1, r.IsDBNull(3) ? null : r.GetDateTime(3)));
        // Les noms : téléphones et postes connectés, repli sur les téléphones seuls si la première requête échoue.
        var requetes = new[] { "SELECT 'T', CODETEL, NOM FROM TELEPHONE UNION ALL SELECT 'P', C.POSTE, P.NOMPRENOM FROM POSTECONNECTE C LEFT JOIN PERSONNE P ON P.PECLEUNIK = C.PECLEUNIK", "SELECT 'T', CODETEL, NOM FROM TELEPHONE" };
        // The query joining connected posts is tried first; if it raises a Firebird error, the
        // phone-only query is used instead.
        var noms = new List<(string, string, string)>();
        foreach (var sql in requetes)
            try
            {
                // Clearing at the start of each attempt discards rows read by a query that failed
                // midway.
                noms.Clear();
                using var cmd = new FbCommand(sql, cnx);
                using var r = cmd.ExecuteReader();
                while (r.Read()) noms.Add((r.IsDBNull(0) ? "" : r.GetString(0).Trim(), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), r.IsDBNull(2) ? "" : r.GetString(2).Trim()));
                // Stops after the first query that succeeds.
                break;
            }
            catch (FbException) { noms.Clear(); }
        return PostesConnectes.Liste(attachements, noms, "LORLEMEX");
    }

    /// <summary>Postes du dossier fusionnés avec la liste renvoyée par le PC serveur pour les autres dossiers ;
    /// la liste du dossier seul si elle n'est pas disponible.</summary>
    private static List<PostesConnectes.Poste> PostesTousDossiers(List<PostesConnectes.Poste> dossier)
    {
        try
        {
            // Lines are read until the "FIN" terminator; a null reply or any exception keeps the
            // folder's own list, and unreadable lines are dropped by the filter.
            var lignes = ServeurLocal.DemandeLignes("TELRALOR-POSTES", "FIN");
            if (lignes == null) return dossier;
            return PostesConnectes.Fusion(dossier, lignes.Select(PostesConnectes.Lit).Where(p => p != null));
        }
        catch { return dossier; }   // sans réponse, la liste du dossier seul
    }

    // ------------------------------------------------------------------ aiguillage

    private JsonObject Traite(JsonObject d)
    {
        // The first five ops work without a signed-in collaborator; everything after the switch
        // requires one.
        var op = d["op"]?.GetValue<string>() ?? "";
        switch (op)
        {
            case "collaborateurs": return Collaborateurs();
            case "login":    return Login(Long(d, "id"), Texte(d, "empreinte"), creer: false);
            case "creemdp":  return Login(Long(d, "id"), Texte(d, "empreinte"), creer: true);
            // Signing out clears the collaborator and rights but leaves the validated badges of
            // _badges in place.
            case "deconnecte": _collaborateur = 0; _droits = null; return Ok();
            case "badge":    return LoginBadge(Texte(d, "code"));
        }
        if (_collaborateur == 0) throw new MessageException("Identifiez-vous d'abord.");
        if (op == "postes") return ListePostes();
        // TraiteLogiciel returns null for an unknown op, which becomes the "Demande inconnue"
        // message.
        return TraiteLogiciel(op, d) ?? throw new MessageException("Demande inconnue.");
    }

    private static JsonObject Ok() => new() { ["ok"] = true };
    /// <summary>
    /// A missing field gives "", and a field of the wrong JSON type throws, which the loop turns
    /// into a server error reply.
    /// </summary>
    private static string Texte(JsonObject d, string nom) => d[nom]?.GetValue<string>() ?? "";
    /// <summary>
    /// A missing field gives 0, which many callers treat as "new record" or "nobody".
    /// </summary>
    private static long Long(JsonObject d, string nom) => d[nom]?.GetValue<long>() ?? 0;

    /// <summary>Liste des collaborateurs (avec ou sans mot de passe) et le mode de connexion (1, 2 ou 3).</summary>
    private JsonObject Collaborateurs()
    {
        // The "mdp" flag only says whether LOGIN is non-empty; the stored value itself is never
        // sent.
        var liste = new List<(long id, string nom, bool mdp)>();
        using (var cmd = new FbCommand("SELECT PECLEUNIK, NOMPRENOM, LOGIN FROM PERSONNE ORDER BY NOMPRENOM", _cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add((Convert.ToInt64(r[0]), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), !r.IsDBNull(2) && r.GetString(2).Trim() != ""));
        // Tri sans casse ni accents.
        liste.Sort((a, b) => Alpha.Compare(a.nom, b.nom));
        var ja = new JsonArray();
        foreach (var c in liste) ja.Add(new JsonObject { ["id"] = c.id, ["nom"] = c.nom, ["mdp"] = c.mdp });
        return new JsonObject { ["ok"] = true, ["liste"] = ja, ["mode"] = ModeConnexion() };
    }

    /// <summary>Mode 1, 2 ou 3 lu dans SOCIETE.CHOIXLOGINANDROID (1 si la colonne manque) ; sans aucun badge
    /// enregistré, retour au mode 1.</summary>
    private int ModeConnexion()
    {
        // The stored choice is clamped, so 5 becomes 3 and 0 becomes 1.
        int choix;
        try
        {
            using var cmd = new FbCommand("SELECT FIRST 1 COALESCE(CHOIXLOGINANDROID, 1) FROM SOCIETE", _cnx);
            choix = Math.Clamp(Convert.ToInt32(cmd.ExecuteScalar() ?? 1), 1, 3);
        }
        catch (FbException) { return 1; }   // base sans la colonne (version antérieure)
        if (choix == 1) return 1;
        // Modes 2 and 3 fall back to 1 when no person has a badge code, since a badge login would
        // then be impossible.
        using var cmdBadges = new FbCommand("SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(TRIM(CODEBARRE), '') <> ''", _cnx);
        return Convert.ToInt32(cmdBadges.ExecuteScalar()) == 0 ? 1 : choix;
    }

    /// <summary>
    /// Signs in by badge code. An empty code or mode 1 returns "mauvais" without changing the
    /// session, while an unknown badge also signs out the current collaborator.
    /// </summary>
    private JsonObject LoginBadge(string code)
    {
        code = (code ?? "").Trim();
        if (code == "" || ModeConnexion() == 1) return new JsonObject { ["ok"] = false, ["mauvais"] = true };
        long id; string nom;
        using (var cmd = new FbCommand("SELECT FIRST 1 PECLEUNIK, NOMPRENOM FROM PERSONNE WHERE TRIM(CODEBARRE) = @C", _cnx))
        {
            cmd.Parameters.AddWithValue("@C", code);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) { _collaborateur = 0; return new JsonObject { ["ok"] = false, ["mauvais"] = true }; }
            id = Convert.ToInt64(r[0]);
            nom = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        }
        // Same session updates as a password login, including the POSTECONNECTE registration.
        _collaborateur = id; _nomCollaborateur = nom; _droits = Droits(id); NoteCollaborateur(id);
        Journal.Ecrit("Appareil " + Court(_idTel) + " : collaborateur " + nom + " (badge).");
        // The rights are cloned because a JsonNode can have only one parent and the session keeps
        // _droits for later checks.
        return new JsonObject { ["ok"] = true, ["id"] = id, ["nom"] = nom, ["droits"] = _droits?.DeepClone() };
    }

    /// <summary>Connexion par mot de passe (empreinte) ; creer : premier mot de passe d'un collaborateur qui n'en
    /// a pas encore, connecté tout de suite. Une création concurrente est refusée.</summary>
    private JsonObject Login(long id, string empreinte, bool creer)
    {
        // Id 0 or an empty fingerprint is refused before any query.
        if (id == 0 || empreinte == "") throw new MessageException("Collaborateur ou mot de passe manquant.");
        string nom, mdp;
        using (var cmd = new FbCommand("SELECT NOMPRENOM, LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", _cnx))
        {
            cmd.Parameters.AddWithValue("@P", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) throw new MessageException("Ce collaborateur n'existe plus.");
            nom = r.IsDBNull(0) ? "" : r.GetString(0).Trim();
            mdp = r.IsDBNull(1) ? "" : r.GetString(1).Trim();
        }
        if (creer)
        {
            // This early check gives a clear message; the UPDATE below enforces the same rule
            // against concurrent creation.
            if (mdp != "") throw new MessageException("Ce collaborateur a déjà un mot de passe.");
            // The WHERE clause repeats the empty-password condition, so when two devices create a
            // password at once only one update touches a row, and the other sees 0 and is refused.
            using var cmd = new FbCommand("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P AND (LOGIN IS NULL OR LOGIN = '')", _cnx);
            cmd.Parameters.AddWithValue("@L", empreinte); cmd.Parameters.AddWithValue("@P", id);
            if (cmd.ExecuteNonQuery() != 1) throw new MessageException("Ce collaborateur a déjà un mot de passe.");
        }
        else if (mdp == "" || !ProtocoleTelephone.Egal(mdp, empreinte))
        {
            // A wrong password also signs out whoever was signed in on this session.
            _collaborateur = 0;
            return new JsonObject { ["ok"] = false, ["mauvais"] = true, ["message"] = "Mot de passe incorrect." };
        }
        _collaborateur = id; _nomCollaborateur = nom; _droits = Droits(id); NoteCollaborateur(id);
        Journal.Ecrit("Appareil " + Court(_idTel) + " : collaborateur " + nom + ".");
        return new JsonObject { ["ok"] = true, ["nom"] = nom, ["droits"] = _droits?.DeepClone() };
    }

    /// <summary>Droits du groupe de la personne (colonnes contenant « _ ») ; null si aucun groupe affecté (tout
    /// est permis), vide si le groupe affecté n'existe plus.</summary>
    private JsonNode Droits(long personne)
    {
        // Every GROUPWARE column whose name contains '_' becomes a boolean right, true only when
        // its value converts to 1.
        using (var cmd = new FbCommand("SELECT G.* FROM PERSONNE P JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE WHERE P.PECLEUNIK = @P AND COALESCE(P.IDGROUPWARE, 0) <> 0", _cnx))
        {
            cmd.Parameters.AddWithValue("@P", personne);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                var liste = new JsonObject();
                for (var i = 0; i < r.FieldCount; i++)
                    if (r.GetName(i).Contains('_')) liste[r.GetName(i).Trim()] = !r.IsDBNull(i) && Un(r[i]);
                return liste;
            }
        }
        // Reached when the join found no group row. An id of 0 means no group, giving null so
        // everything is allowed; a non-zero id whose group no longer exists gives an empty object,
        // so Droit refuses every code.
        using var cmdGroupe = new FbCommand("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", _cnx);
        cmdGroupe.Parameters.AddWithValue("@P", personne);
        return Convert.ToInt64(cmdGroupe.ExecuteScalar() ?? 0L) != 0 ? new JsonObject() : null;
    }

    /// <summary>
    /// Values that do not convert to an integer count as false.
    /// </summary>
    private static bool Un(object v) { try { return Convert.ToInt32(v) == 1; } catch { return false; } }

    /// <summary>Inscrit le collaborateur sur le poste de cette connexion (POSTECONNECTE), pour la liste des postes
    /// connectés.</summary>
    private void NoteCollaborateur(long pecleunik)
    {
        // Reads the same attachment list as Postes and lets CleCourante pick the key of this
        // connection.
        try
        {
            var attachements = new List<(string, string, bool, DateTime?)>();
            using var lit = new FbCommand("SELECT MON$REMOTE_HOST || COALESCE('|' || TRIM(MON$REMOTE_OS_USER), ''), MON$REMOTE_PROCESS, IIF(MON$ATTACHMENT_ID = CURRENT_CONNECTION, 1, 0), " +
                "CAST(MON$TIMESTAMP AS TIMESTAMP) FROM MON$ATTACHMENTS", _cnx);
            using (var r = lit.ExecuteReader())
                while (r.Read()) attachements.Add((r.IsDBNull(0) ? "" : r.GetString(0), r.IsDBNull(1) ? "" : r.GetString(1), Convert.ToInt32(r[2]) == 1, r.IsDBNull(3) ? null : r.GetDateTime(3)));
            var cle = PostesConnectes.CleCourante(attachements, "LORLEMEX");
            if (cle == null) return;
            // MATCHING (POSTE) keeps one row per post, so a later login on the same post replaces
            // the collaborator and date.
            using var upd = new FbCommand("UPDATE OR INSERT INTO POSTECONNECTE (POSTE, PECLEUNIK, DATECONNEXION) VALUES (@P, @U, @D) MATCHING (POSTE)", _cnx);
            upd.Parameters.AddWithValue("@P", cle);
            upd.Parameters.AddWithValue("@U", pecleunik); upd.Parameters.AddWithValue("@D", DateTime.Now);
            upd.ExecuteNonQuery();
        }
        catch { }   // table absente ou attachement non trouvé : pas d'inscription
    }

    /// <summary>
    /// Same post computation as Ouvre, without the licence check; "moi" marks the entry for this
    /// device.
    /// </summary>
    private JsonObject ListePostes()
    {
        var actifs = PostesTousDossiers(Postes(_cnx));
        var ja = new JsonArray();
        foreach (var p in actifs) ja.Add(new JsonObject { ["libelle"] = p.Libelle, ["moi"] = p.CetAppareil });
        return new JsonObject { ["ok"] = true, ["liste"] = ja, ["licences"] = actifs.Count, ["maxi"] = _active ? _ql : 0, ["demo"] = !_active };
    }

    // ------------------------------------------------------------------ fonctionnalités du logiciel

    /// <summary>Commande sur la connexion, paramètres texte bornés (voir TextesSansLimite).</summary>
    private FbCommand Cmd(string sql, params (string, object)[] p)
    {
        // The SQL is rewritten for text parameters before the command is created; CmdT does not do
        // this rewriting.
        sql = TextesSansLimite(sql, p);
        var cmd = new FbCommand(sql, _cnx);
        foreach (var (nom, valeur) in p) cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Chaque paramètre texte (8000 caractères au plus) est entouré d'un CAST AS VARCHAR(son nombre de
    /// caractères) CHARACTER SET UTF8.</summary>
    private static string TextesSansLimite(string sql, (string nom, object valeur)[] parametres)
    {
        // For each string parameter of at most 8000 characters, every use of its name not already
        // inside CAST( and not part of a longer name is wrapped. "@C" with value "ABC" becomes
        // "CAST(@C AS VARCHAR(3) CHARACTER SET UTF8)", "@CP" is left alone because a word
        // character follows, and an empty string gets VARCHAR(1).
        if (parametres == null || parametres.Length == 0) return sql;
        foreach (var (nom, valeur) in parametres)
        {
            if (valeur is not string texte || string.IsNullOrEmpty(nom) || texte.Length > 8000) continue;
            var largeur = Math.Max(1, texte.Length);
            sql = Regex.Replace(sql, @"(?<![\w@$])(?<!CAST\()" + Regex.Escape(nom) + @"(?![\w$])",
                "CAST(" + nom + " AS VARCHAR(" + largeur + ") CHARACTER SET UTF8)", RegexOptions.IgnoreCase);
        }
        return sql;
    }

    /// <summary>
    /// NULL becomes "", and any other value is converted to text and trimmed.
    /// </summary>
    private static string S(FbDataReader r, int i) => r.IsDBNull(i) ? "" : Convert.ToString(r[i]).Trim();
    private static decimal M(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToDecimal(r[i]);
    /// <summary>
    /// At most three decimals with a French separator: 2.5 gives "2,5".
    /// </summary>
    private static string Qte(decimal q) => q.ToString("0.###", Fr);
    private static bool Hexa(string s, int longueur) => s.Length == longueur && s.All(Uri.IsHexDigit);
    /// <summary>
    /// Only the first eight characters of the device id go into the log lines.
    /// </summary>
    private static string Court(string id) => id.Length <= 8 ? id : id[..8];

    /// <summary>
    /// The session was already checked by Traite, so the rights are checked in each handler,
    /// through Qui or Exige.
    /// </summary>
    private JsonObject TraiteLogiciel(string op, JsonObject d) => op switch
    {
        "accueil" => Accueil(),
        "zones" => Zones(),
        "controle" => Controle(Texte(d, "demo"), Bool(d, "pieces"), Texte(d, "zone")),
        "badgevalide" => BadgeValide(Texte(d, "code"), Texte(d, "droit")),
        "produitcode" => ProduitCode(Texte(d, "code"), Texte(d, "zone")),
        "recherche" => Recherche(Texte(d, "texte"), d["fournisseur"] == null ? null : Texte(d, "fournisseur"), Texte(d, "zone")),
        "enstock" => EnStock(Texte(d, "zone")),
        "produit" => UnProduit(Texte(d, "reference"), Texte(d, "zone")),
        "fiche" => Fiche(Texte(d, "reference"), Texte(d, "zone")),
        "stockzone" => StockZone(d["references"] as JsonArray, Texte(d, "zone")),
        "entreesortie" => EntreeSortie(d),
        "inventaire" => Inventaire(d),
        "transfert" => Transfert(d),
        "bls" => Bls(Bool(d, "attente")),
        "chargebl" => ChargeBL(Long(d, "num"), Texte(d, "zone")),
        "enregistrebl" => EnregistreBL(d),
        "supprimebl" => SupprimeBL(Long(d, "num")),
        "lignesdehors" => LignesDehors(Long(d, "num")),
        "retourne" => Retourne(d),
        "destinataires" => Destinataires(Texte(d, "texte")),
        "destinatairecode" => DestinataireCode(Texte(d, "code")),
        "fichedest" => FicheDestinataire(Long(d, "code")),
        "enregistredest" => EnregistreDestinataire(d),
        "impressionbl" => ImpressionBL(Long(d, "num")),
        "fournisseurs" => Fournisseurs(),
        "commandes" => Commandes((int)Long(d, "etat")),
        "chargecde" => ChargeCommande(Long(d, "num"), Texte(d, "zone")),
        "enregistrecde" => EnregistreCommande(d),
        "supprimecde" => SupprimeCommande(Long(d, "num")),
        "sousmini" => SousLeMini(Texte(d, "fournisseur"), Texte(d, "zone")),
        "receptionne" => Receptionne(d),
        "listeschutes" => ListesChutes(),
        "recherchechutes" => RechercheChutes(d),
        "creechute" => CreeChute(d),
        _ => null,
    };

    private static bool Bool(JsonObject d, string nom) => d[nom]?.GetValue<bool>() ?? false;
    private static long L(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt64(r[i]);
    private static int E(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r[i]);
    /// <summary>Texte vide ou blanc → NULL, sinon le texte sans espaces autour.</summary>
    private static object Vide(string s) => string.IsNullOrWhiteSpace(s) ? DBNull.Value : s.Trim();

    /// <summary>
    /// A missing value reads as 0. Numbers are rounded to six decimals, so 1.23456789 becomes
    /// 1.234568, and a non-numeric value raises the user message "Quantité incorrecte".
    /// </summary>
    private static decimal Nombre(JsonNode n)
    {
        if (n == null) return 0;
        try { return Math.Round(n.GetValue<decimal>(), 6); } catch { throw new MessageException("Quantité incorrecte."); }
    }
    private static decimal Nombre(JsonObject d, string nom) => Nombre(d[nom]);
    /// <summary>
    /// Command bound to an explicit transaction, without the text-parameter rewriting done by Cmd.
    /// </summary>
    private FbCommand CmdT(string sql, FbTransaction tr, params (string, object)[] p)
    {
        var cmd = new FbCommand(sql, _cnx, tr);
        foreach (var (nom, valeur) in p) cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Première colonne du premier rang, null pour un NULL.</summary>
    private object Val(string sql, FbTransaction tr, params (string, object)[] p)
    {
        // Without a transaction it goes through Cmd and gets the parameter rewriting; with one it
        // uses CmdT.
        using var cmd = tr == null ? Cmd(sql, p) : CmdT(sql, tr, p);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }
    private int Exec(string sql, FbTransaction tr, params (string, object)[] p)
    {
        using var cmd = CmdT(sql, tr, p);
        return cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Null or DBNull reads as 0.
    /// </summary>
    private static decimal Dm(object v) => v == null || v is DBNull ? 0 : Convert.ToDecimal(v);
    /// <summary>
    /// Commits when the delegate returns. On any exception it rolls back, ignoring a rollback
    /// failure, and rethrows the original exception, so a MessageException raised inside still
    /// reaches the user as its message.
    /// </summary>
    private T Transaction<T>(Func<FbTransaction, T> travail)
    {
        using var tr = _cnx.BeginTransaction();
        try { var valeur = travail(tr); tr.Commit(); return valeur; }
        catch { try { tr.Rollback(); } catch { } throw; }
    }
    private static JsonArray Tableau<T>(IEnumerable<T> liste, Func<T, JsonNode> f)
    {
        var ja = new JsonArray();
        foreach (var x in liste) ja.Add(f(x));
        return ja;
    }
    private void Exige(string droit) { if (!Droit(droit)) throw new MessageException(MessageDroit); }

    /// <summary>Version démo : au-delà d'un nombre de lignes de la table, la saisie est bloquée.</summary>
    private bool DemoAtteinte(string cle)
    {
        // Never limits an active licence. Otherwise the whole table is counted: with the BL
        // threshold of 30, 30 rows still allow input and 31 block it. An unknown key never blocks.
        if (_active) return false;
        var (table, seuil) = cle switch
        {
            "mvt" => ("MVTSTOCK", 300),
            "bl" => ("BL", 30),
            "cde" => ("COMMANDEFOURNISSEUR", 30),
            "produit" => ("PRODUIT", 200),
            _ => ("", 0),
        };
        return table != "" && Convert.ToInt32(Val("SELECT COUNT(*) FROM " + table, null)) > seuil;
    }
    private static string MessageDemo(string cle) => cle switch
    {
        "bl" => "Vous n'avez plus accès à la gestion des BL dans cette version DEMO",
        "cde" => "Vous n'avez plus accès à la gestion des commandes fournisseur dans cette version DEMO",
        "produit" => "Vous ne pouvez plus créer de produits dans cette version DEMO",
        _ => "Vous n'avez plus accès à la gestion des stocks dans cette version DEMO",
    };
    private void ExigeDemo(string cle) { if (DemoAtteinte(cle)) throw new MessageException(MessageDemo(cle)); }

    /// <summary>Options de la société : gestion des chutes, scan du badge pour valider, devise affichée.</summary>
    private (bool chutes, bool badgeValider, string devise) Societe()
    {
        // With no SOCIETE row, both options are false and the currency is "€"; a blank currency
        // also becomes "€".
        using var cmd = Cmd("SELECT FIRST 1 COALESCE(GESTIONCHUTE, 0), COALESCE(SCANCBUTILISATEURANDROID, 0), DEVISEAFFICHEE FROM SOCIETE");
        using var r = cmd.ExecuteReader();
        var trouve = r.Read();
        return (trouve && E(r, 0) == 1, trouve && E(r, 1) == 1, trouve && S(r, 2) != "" ? S(r, 2) : "€");
    }

    /// <summary>Données de l'accueil : options de la société, BL en attente et commandes en attente, en un seul aller.</summary>
    private JsonObject Accueil()
    {
        // Pending delivery notes use the 200-row list and pending orders are state 1.
        var (chutes, badge, devise) = Societe();
        return new JsonObject
        {
            ["ok"] = true,
            ["gestionChute"] = chutes,
            ["scanBadge"] = badge,
            ["devise"] = devise,
            ["bls"] = ListeBls(true),
            ["cdes"] = ListeCommandes(1),
        };
    }

    /// <summary>Zones seules, avec les options de la société (au choix d'une zone de stockage, dans l'onglet Plus).</summary>
    private JsonObject Zones()
    {
        var (chutes, badge, devise) = Societe();
        return new JsonObject
        {
            ["ok"] = true, ["liste"] = Tableau(ListeZones(), z => JsonValue.Create(z)),
            ["gestionChute"] = chutes, ["scanBadge"] = badge, ["devise"] = devise,
        };
    }

    /// <summary>Zones de stockage, triées sans casse ni accents.</summary>
    private List<string> ListeZones()
    {
        var liste = new List<string>();
        using var cmd = Cmd("SELECT NOMZONE FROM ZONESTOCKAGE");
        using var r = cmd.ExecuteReader();
        while (r.Read()) liste.Add(S(r, 0));
        liste.Sort(Alpha);
        return liste;
    }

    /// <summary>Contrôles avant une saisie : limite de la démo, numéros de pièces, produits, zones et zone du téléphone.</summary>
    private JsonObject Controle(string demo, bool pieces, string zone)
    {
        // Checks run in a fixed order and the first failure sets the message; "message" is null
        // when all of them pass.
        var reponse = new JsonObject { ["ok"] = true };
        // An empty demo key skips the limit; a reached limit returns at once with "demo" and no
        // other check.
        if (demo != "" && DemoAtteinte(demo)) { reponse["demo"] = MessageDemo(demo); return reponse; }
        string message = null;
        if (pieces && Convert.ToInt32(Val("SELECT COUNT(*) FROM NUMEROPIECE", null)) == 0)
            message = "Le paramétrage des numéros des pièces commerciales n'a pas encore été réalisé.\n\nRéalisez ce paramétrage sur le logiciel PC.";
        else if (Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT", null)) == 0)
            message = "Vous n'avez pas encore créé de produits.\n\nRéalisez ce paramétrage sur le logiciel PC.";
        else if (Convert.ToInt32(Val("SELECT COUNT(*) FROM ZONESTOCKAGE", null)) == 0)
            message = "Vous n'avez pas encore créé de zone de stockage.\n\nRéalisez ce paramétrage sur le logiciel PC.";
        else if (zone == "")
            message = "Choisissez d'abord la zone de stockage de ce téléphone (onglet Plus).";
        else if (Convert.ToInt32(Val("SELECT COUNT(*) FROM ZONESTOCKAGE WHERE NOMZONE = @Z", null, ("@Z", zone))) == 0)
            message = "La zone de stockage « " + zone + " » de ce téléphone n'existe plus.\n\nChoisissez-en une autre dans l'onglet Plus.";
        reponse["message"] = message;
        return reponse;
    }

    /// <summary>Collaborateur d'un badge scanné (0 et "" si le badge est inconnu).</summary>
    private (long id, string nom) PersonneParBadge(string code)
    {
        // The scanned code and the stored code are both trimmed before comparison.
        using var cmd = Cmd("SELECT FIRST 1 PECLEUNIK, NOMPRENOM FROM PERSONNE WHERE TRIM(CODEBARRE) = @C", ("@C", (code ?? "").Trim()));
        using var r = cmd.ExecuteReader();
        return r.Read() ? (L(r, 0), S(r, 1)) : (0, "");
    }

    /// <summary>Droit d'une personne d'après son groupe : sans groupe tout est permis ; groupe introuvable ou droit
    /// absent du groupe = refusé.</summary>
    private bool DroitDe(long personne, string droit)
    {
        // Unlike Droit, which reads the signed-in collaborator's cached rights, this reads the
        // group of any person from the database, as a validating badge needs. No group means
        // allowed.
        var groupe = Convert.ToInt64(Val("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", null, ("@P", personne)) ?? 0L);
        if (groupe == 0) return true;
        using var cmd = Cmd("SELECT * FROM GROUPWARE WHERE IDGROUPWARE = @G", ("@G", groupe));
        using var r = cmd.ExecuteReader();
        // A group id without a matching group row refuses.
        if (!r.Read()) return false;
        // Column names are compared trimmed and without case; a right column that does not exist
        // refuses.
        for (var i = 0; i < r.FieldCount; i++)
            if (string.Equals(r.GetName(i).Trim(), droit, StringComparison.OrdinalIgnoreCase))
                return !r.IsDBNull(i) && Un(r[i]);
        return false;
    }

    private JsonObject BadgeValide(string code, string droit)
    {
        // An unknown badge answers ok with id 0 so the client can tell it apart from a refusal.
        var (id, nom) = PersonneParBadge(code);
        if (id == 0) return new JsonObject { ["ok"] = true, ["id"] = 0 };
        // A person without the right is reported with "refuse" and is not added to the validated
        // badges.
        if (!DroitDe(id, droit)) return new JsonObject { ["ok"] = true, ["id"] = id, ["refuse"] = true };
        _badges.Add(id);
        return new JsonObject { ["ok"] = true, ["id"] = id, ["nom"] = nom };
    }

    /// <summary>Qui fait l'action : sans scan du badge exigé, le collaborateur connecté avec le droit ; sinon un
    /// collaborateur dont le badge a été validé sur ce téléphone et qui a le droit.</summary>
    private long Qui(JsonObject d, string droit)
    {
        // The acting collaborator id sent by the client becomes the PECLEUNIK written on movements
        // and documents.
        var qui = Long(d, "qui");
        // Without the badge requirement, the id must be the signed-in collaborator, and the
        // session's cached right is checked.
        if (!Societe().badgeValider) { if (qui != _collaborateur) throw new MessageException("Collaborateur inconnu."); Exige(droit); return qui; }
        // With the badge requirement, any collaborator whose badge was validated during this
        // session may act, with the right taken from that person's own group.
        if (!_badges.Contains(qui)) throw new MessageException("Le scan du badge est obligatoire pour valider.");
        if (!DroitDe(qui, droit)) throw new MessageException(MessageDroit);
        return qui;
    }

    /// <summary>
    /// Indexes follow ColonnesProduit; columns 6 to 8, the codes and the PMP, are read but not
    /// returned. "chute" is true when NEUFCHUTE is 2.
    /// </summary>
    private static JsonObject LitProduit(FbDataReader r) => new()
    {
        ["reference"] = S(r, 0), ["libelle"] = S(r, 1), ["unite"] = S(r, 2), ["fournisseur"] = S(r, 3),
        ["famille"] = S(r, 4), ["sousFamille"] = S(r, 5),
        ["prixAchat"] = M(r, 9), ["stockZone"] = M(r, 10), ["stockTotal"] = M(r, 11), ["stockMini"] = M(r, 12),
        ["conditionnement"] = M(r, 13), ["plusAUtiliser"] = E(r, 14) == 1, ["chute"] = E(r, 15) == 2,
        ["longue"] = M(r, 16), ["large"] = M(r, 17), ["epaisse"] = M(r, 18),
        ["matiere"] = S(r, 19), ["coloris"] = S(r, 20), ["emplacement"] = S(r, 21),
    };

    /// <summary>Produit d'un code-barres (code usine ou code maison) ou d'une référence, null si inconnu.</summary>
    private JsonObject ProduitParCode(string code, string zone)
    {
        // An empty code or one over 200 characters returns null without a query.
        var c = (code ?? "").Trim();
        if (c == "" || c.Length > 200) return null;
        // The ORDER BY prefers a barcode match over a reference match when one code hits both.
        using var cmd = Cmd(
            "SELECT FIRST 1 " + ColonnesProduit +
            "WHERE P.GENCODE = @C OR P.GENCODEPERSO = @C OR UPPER(P.REFERENCE) = UPPER(@C) " +
            "ORDER BY IIF(P.GENCODE = @C OR P.GENCODEPERSO = @C, 0, 1)",
            ("@C", c), ("@ZONE", zone));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LitProduit(r) : null;
    }

    private JsonObject ProduitCode(string code, string zone) => new() { ["ok"] = true, ["produit"] = ProduitParCode(code, zone) };

    /// <summary>Recherche par mots (référence, libellé, codes-barres) parmi les produits encore utilisés, fournisseur
    /// en option (chaîne vide = sans fournisseur) ; 100 produits au plus, stock de la zone du téléphone.</summary>
    private JsonObject Recherche(string texte, string fournisseur, string zone)
    {
        // @ZONE comes first for the stock subquery; RechercheMots.Condition appends its own
        // parameters to the same list.
        var p = new List<(string, object)> { ("@ZONE", zone) };
        var where = new List<string> { "COALESCE(P.PLUSAUTILISER, 0) = 0" };
        var condition = RechercheMots.Condition(texte, p, "M", "P.REFERENCE", "P.LIBPROD", "P.GENCODE", "P.GENCODEPERSO");
        if (condition != "") where.Add(condition);
        // Fournisseur choisi : null = toutes les références.
        if (fournisseur != null) { where.Add("P.NOMFOURNISSEUR = @F"); p.Add(("@F", fournisseur)); }
        // FIRST 100 is taken in LIBPROD order, and ListeProduits re-sorts those rows ignoring case
        // and accents.
        return ListeProduits("SELECT FIRST 100 " + ColonnesProduit + "WHERE " + string.Join(" AND ", where) +
            " ORDER BY P.LIBPROD", p.ToArray(), true);
    }

    /// <summary>Produits en stock dans la zone (stock > 0), 200 au plus.</summary>
    private JsonObject EnStock(string zone)
    {
        // Only products still in use with a positive stock in the phone's zone, limited to the
        // first 200 by label.
        return ListeProduits("SELECT FIRST 200 " + ColonnesProduit +
            "WHERE COALESCE(P.PLUSAUTILISER, 0) = 0 " +
            "AND (SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @ZONE) > 0 " +
            "ORDER BY P.LIBPROD", new[] { ("@ZONE", (object)zone) }, true);
    }

    /// <summary>
    /// With trie false the SQL order is kept, which RechercheChutes needs for its smallest-first
    /// order.
    /// </summary>
    private JsonObject ListeProduits(string sql, (string, object)[] p, bool trie)
    {
        var liste = new List<JsonObject>();
        using (var cmd = Cmd(sql, p))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add(LitProduit(r));
        if (trie) liste.Sort((a, b) => Alpha.Compare(a["libelle"].GetValue<string>(), b["libelle"].GetValue<string>()));
        return new JsonObject { ["ok"] = true, ["liste"] = Tableau(liste, x => x) };
    }

    /// <summary>Un produit par sa référence, null s'il n'existe plus.</summary>
    private JsonObject LitUnProduit(string reference, string zone)
    {
        // Same 22 columns as ColonnesProduit, with an exact, case-sensitive match on the
        // reference.
        using var cmd = Cmd(
            "SELECT P.REFERENCE, P.LIBPROD, P.UNITE, P.NOMFOURNISSEUR, P.FAMILLE, S.SOUSFAMILLE, P.GENCODE, P.GENCODEPERSO, " +
            "COALESCE(P.PMP, 0), COALESCE(P.PRIXACHATHT, 0), " +
            "(SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @ZONE), " +
            "COALESCE(P.QSTOCK, 0), COALESCE(P.STOCKMINI, 0), COALESCE(NULLIF(P.CONDITIONNEMENT, 0), 1), COALESCE(P.PLUSAUTILISER, 0), " +
            "COALESCE(P.NEUFCHUTE, 1), COALESCE(P.LONGUE, 0), COALESCE(P.LARGE, 0), COALESCE(P.EPAISSE, 0), P.MATIERE, P.COLORIS, P.EMPLACE " +
            "FROM PRODUIT P LEFT JOIN SOUSFAMILLE S ON S.IDSSFAMILLE = P.IDSSFAMILLE WHERE P.REFERENCE = @C",
            ("@C", reference), ("@ZONE", zone));
        using var r = cmd.ExecuteReader();
        return r.Read() ? LitProduit(r) : null;
    }

    private JsonObject UnProduit(string reference, string zone) => new() { ["ok"] = true, ["produit"] = LitUnProduit(reference, zone) };

    /// <summary>Fiche d'un produit : stock par zone, 8 derniers mouvements, photo (3 Mo au plus).</summary>
    private JsonObject Fiche(string reference, string zone)
    {
        // "produit" may be null while the zone stocks and movements are still listed.
        var r = new JsonObject { ["ok"] = true, ["produit"] = LitUnProduit(reference, zone) };
        var zones = new List<(string zone, decimal stock)>();
        // Every zone appears, including those with zero stock for this product.
        using (var cmd = Cmd("SELECT Z.NOMZONE, (SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = @R AND M.NOMZONE = Z.NOMZONE) FROM ZONESTOCKAGE Z",
            ("@R", reference)))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) zones.Add((S(rd, 0), M(rd, 1)));
        zones.Sort((a, b) => Alpha.Compare(a.zone, b.zone));
        r["zones"] = Tableau(zones, z => new JsonObject { ["zone"] = z.zone, ["stock"] = z.stock });
        var mvts = new JsonArray();
        // The eight latest movements, by date then id; the date shows only day and month.
        using (var cmd = Cmd("SELECT FIRST 8 M.DATEMVT, M.OBSERVATIONS, M.QUANTITE, M.NOMZONE FROM MVTSTOCK M " +
            "WHERE M.REFERENCE = @R ORDER BY M.DATEMVT DESC, M.IDMVTSTOCK DESC", ("@R", reference)))
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) mvts.Add(new JsonObject
            {
                ["date"] = rd.IsDBNull(0) ? "" : rd.GetDateTime(0).ToString("dd/MM", Fr), ["texte"] = S(rd, 1), ["q"] = M(rd, 2), ["zone"] = S(rd, 3),
            });
        r["mvts"] = mvts;
        // The photo is sent as base64 only when it is a non-empty byte array of at most 3 MiB;
        // otherwise it is left out.
        if (Val("SELECT PHOTO FROM PRODUIT WHERE REFERENCE = @R", null, ("@R", reference)) is byte[] photo && photo.Length > 0 && photo.Length <= 3 * 1024 * 1024)
            r["photo"] = Convert.ToBase64String(photo);
        return r;
    }

    /// <summary>Stock de la zone par référence (références en double ou vides ignorées).</summary>
    private JsonObject StockZone(JsonArray references, string zone)
    {
        // One query per distinct reference; null entries read as "" and are skipped like
        // duplicates.
        var stocks = new JsonObject();
        foreach (var n in references ?? new JsonArray())
        {
            var reference = n?.GetValue<string>() ?? "";
            if (reference == "" || stocks.ContainsKey(reference)) continue;
            stocks[reference] = Dm(Val("SELECT COALESCE(SUM(QUANTITE), 0) FROM MVTSTOCK WHERE REFERENCE = @R AND NOMZONE = @Z",
                null, ("@R", reference), ("@Z", zone)));
        }
        return new JsonObject { ["ok"] = true, ["stocks"] = stocks };
    }

    // ------------------------------------------------------------------ mouvements

    /// <summary>Mouvement de stock : une ligne MVTSTOCK, le stock du produit, puis le PMP recalculé sur toutes les
    /// entrées si demandé et si c'est une entrée.</summary>
    private void Mouvement(FbTransaction tr, string reference, decimal q, decimal prix, string zone, string obs, long personne,
        bool recalculPMP = true, long numBL = 0, long numCommande = 0, DateTime? date = null)
    {
        // ENTREESORTIE is 1 for q ≥ 0 and 2 for a negative q. Observations are cut to 250
        // characters, zero ids are stored as NULL, and the date drops its time, defaulting to
        // today.
        Exec("INSERT INTO MVTSTOCK (REFERENCE, QUANTITE, DATEMVT, PRIXACHAT, ENTREESORTIE, OBSERVATIONS, NUMBL, NUMCOMMANDE, NOMZONE, PECLEUNIK) " +
            "VALUES (@R, @Q, @D, @P, @ES, @O, @BL, @CDE, @Z, @U)", tr,
            ("@R", reference), ("@Q", q), ("@D", (date ?? DateTime.Today).Date), ("@P", prix), ("@ES", q >= 0 ? 1 : 2),
            ("@O", obs.Length > 250 ? obs[..250] : obs), ("@BL", numBL == 0 ? DBNull.Value : (object)numBL),
            ("@CDE", numCommande == 0 ? DBNull.Value : (object)numCommande), ("@Z", zone), ("@U", personne == 0 ? DBNull.Value : (object)personne));
        // QSTOCK moves by the same quantity, so it stays the total of all movements across zones.
        Exec("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) + @Q WHERE REFERENCE = @R", tr, ("@Q", q), ("@R", reference));
        // Weighted average of all entry movements: entries of 10 at 2 and 30 at 4 give (20 + 120)
        // / 40 = 3.5. NULLIF turns a zero total into NULL, stored as 0.
        if (recalculPMP && q > 0)
            Exec("UPDATE PRODUIT P SET P.PMP = COALESCE((SELECT SUM(M.QUANTITE * M.PRIXACHAT) / NULLIF(SUM(M.QUANTITE), 0) FROM MVTSTOCK M " +
                "WHERE M.REFERENCE = P.REFERENCE AND M.ENTREESORTIE = 1), 0) WHERE P.REFERENCE = @R", tr, ("@R", reference));
    }

    /// <summary>PMP actuel du produit (0 s'il n'y en a pas).</summary>
    private decimal PmpDe(FbTransaction tr, string reference) => Dm(Val("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference)));

    /// <summary>Lignes [référence, quantité] d'une Entrée/Sortie manuelle, d'un Transfert ou d'un Inventaire.</summary>
    private static List<(string reference, decimal q)> LignesSimples(JsonObject d)
    {
        // Non-object entries are skipped and a missing reference becomes ""; references are not
        // checked to exist here.
        var liste = new List<(string, decimal)>();
        foreach (var n in d["lignes"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject o) continue;
            liste.Add((o["reference"]?.GetValue<string>() ?? "", Nombre(o, "quantite")));
        }
        if (liste.Count == 0) throw new MessageException("Aucun produit.");
        return liste;
    }

    /// <summary>Zone vérifiée encore en base.</summary>
    private string ZoneExistante(string zone, FbTransaction tr = null)
    {
        // The optional transaction lets Receptionne check inside its own transaction.
        if (zone == "" || Convert.ToInt32(Val("SELECT COUNT(*) FROM ZONESTOCKAGE WHERE NOMZONE = @Z", tr, ("@Z", zone))) == 0)
            throw new MessageException("La zone de stockage « " + zone + " » n'existe plus.");
        return zone;
    }

    /// <summary>Entrée ou sortie de stock manuelle (quantité négative à la sortie), au PMP du produit. Qui doit avoir
    /// le droit de l'action.</summary>
    private JsonObject EntreeSortie(JsonObject d)
    {
        // The right depends on the direction. The acting person, demo limit, zone and lines are
        // all checked before the transaction starts.
        var sortie = Bool(d, "sortie");
        var qui = Qui(d, sortie ? "A_SORTIE" : "A_RECEPTION");
        ExigeDemo("mvt");
        var zone = ZoneExistante(Texte(d, "zone"));
        var lignes = LignesSimples(d);
        Transaction(tr =>
        {
            // Zero lines are skipped and the sign comes from the direction only: -3 sent for an
            // entry becomes +3.
            foreach (var (reference, q) in lignes.Where(l => l.q != 0))
                Mouvement(tr, reference, sortie ? -Math.Abs(q) : Math.Abs(q), PmpDe(tr, reference), zone,
                    sortie ? "Sortie de stock manuelle" : "Entrée en stock manuelle", qui);
            return true;
        });
        return Ok();
    }

    /// <summary>Inventaire : pour chaque ligne, stock compté moins stock de la zone = quantité du mouvement, entrée ou
    /// sortie selon le signe, au PMP du produit ; renvoie le nombre de mouvements.</summary>
    private JsonObject Inventaire(JsonObject d)
    {
        var qui = Qui(d, "A_INVENTAIRE");
        ExigeDemo("mvt");
        var zone = ZoneExistante(Texte(d, "zone"));
        var lignes = LignesSimples(d);
        var nb = Transaction(tr =>
        {
            var valides = 0;
            // The day's date is written into each movement's observation.
            var date = DateTime.Today.ToString("dd/MM/yyyy", Fr);
            foreach (var (reference, q) in lignes)
            {
                // Read inside the transaction, so a reference listed twice is compared the second
                // time against the stock already corrected by the first line.
                var theorique = Dm(Val("SELECT COALESCE(SUM(QUANTITE), 0) FROM MVTSTOCK WHERE REFERENCE = @R AND NOMZONE = @Z", tr, ("@R", reference), ("@Z", zone)));
                // Counted 12 with 15 in the zone gives -3, a removal of 3; counted 15 gives 0 and
                // no movement.
                var ecart = q - theorique;
                if (ecart == 0) continue;
                Mouvement(tr, reference, ecart, PmpDe(tr, reference), zone,
                    (ecart > 0 ? "Entrée en stock suite à inventaire du " : "Sortie de stock suite à inventaire du ") + date, qui);
                valides++;
            }
            return valides;
        });
        return new JsonObject { ["ok"] = true, ["n"] = nb };
    }

    /// <summary>Transfert de stock : sortie de la zone de départ puis entrée dans la zone d'arrivée, au PMP du produit,
    /// sans recalcul du PMP.</summary>
    private JsonObject Transfert(JsonObject d)
    {
        // Transfers use the removal right.
        var qui = Qui(d, "A_SORTIE");
        ExigeDemo("mvt");
        var de = ZoneExistante(Texte(d, "de")); var vers = ZoneExistante(Texte(d, "vers"));
        if (de == vers) throw new MessageException("La zone de départ et la zone d'arrivée sont les mêmes.");
        var lignes = LignesSimples(d);
        Transaction(tr =>
        {
            // Only positive quantities move. Both movements use the current PMP with recalculation
            // off, so the PMP is unchanged and QSTOCK nets to zero.
            foreach (var (reference, q) in lignes.Where(l => l.q > 0))
            {
                var prix = PmpDe(tr, reference);
                Mouvement(tr, reference, -q, prix, de, "Sortie de Transfert de la zone " + de + " vers la zone " + vers, qui, false);
                Mouvement(tr, reference, q, prix, vers, "Entrée de Transfert de la zone " + de + " vers la zone " + vers, qui, false);
            }
            return true;
        });
        return Ok();
    }

    // ------------------------------------------------------------------ bons de livraison

    /// <summary>Refus si la pièce est ouverte sur un autre poste.</summary>
    private void VerifieLibre(string fichier, long num, string message)
    {
        // A non-empty result from TenuePar names the post holding the document and is appended to
        // the message.
        var qui = TenuePar(fichier, num);
        if (qui != "") throw new MessageException(message + qui + ".");
    }

    private JsonArray ListeBls(bool enAttente)
    {
        var liste = new JsonArray();
        // 200 pending or 30 validated notes, newest first; a NULL date shows as today.
        using var cmd = Cmd("SELECT FIRST " + (enAttente ? "200" : "30") + " B.NUMBL, B.NUMEROPIECE, B.DATEBL, B.NOM, COALESCE(B.ENATTENTE, 0), " +
            "(SELECT COUNT(*) FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL) FROM BL B WHERE COALESCE(B.ENATTENTE, 0) = @A ORDER BY B.DATEBL DESC, B.NUMBL DESC",
            ("@A", enAttente ? 1 : 0));
        using var r = cmd.ExecuteReader();
        while (r.Read()) liste.Add(new JsonObject
        {
            ["num"] = L(r, 0), ["numero"] = S(r, 1), ["date"] = (r.IsDBNull(2) ? DateTime.Today : r.GetDateTime(2)).ToString("dd/MM/yyyy", Fr), ["tiers"] = S(r, 3), ["nbLignes"] = E(r, 5),
        });
        return liste;
    }

    private JsonObject Bls(bool attente) => new() { ["ok"] = true, ["attente"] = ListeBls(true), ["valides"] = ListeBls(false) };

    private static JsonObject Dest(long code, string nom, string ville) => new() { ["code"] = code, ["nom"] = nom, ["ville"] = ville };

    /// <summary>Chargement d'un BL dans la saisie : en-tête + lignes (quantité, retours, zone). Produit absent du
    /// catalogue : repli sur la référence, le libellé et l'unité de la ligne.</summary>
    private JsonObject ChargeBL(long numBL, string zoneTel)
    {
        // Refused while the delivery note is open on another post.
        VerifieLibre("BL", numBL, "Ce bon de livraison est actuellement ouvert sur le poste : ");
        var reponse = new JsonObject { ["ok"] = true };
        using (var cmd = Cmd("SELECT B.CODE, B.NOM, B.VILLE, B.OBSERVATIONS, B.NUMEROPIECE, COALESCE(B.ENATTENTE, 0) FROM BL B WHERE B.NUMBL = @N", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) throw new MessageException("Ce bon de livraison n'existe plus.");
            reponse["dest"] = Dest(L(r, 0), S(r, 1), S(r, 2));
            reponse["obs"] = S(r, 3); reponse["numero"] = S(r, 4); reponse["enAttente"] = E(r, 5) == 1;
        }
        var bruts = new List<(string reference, string libelle, string unite, decimal q, decimal retour, string zone)>();
        using (var cmd = Cmd("SELECT REFERENCE, LIBPROD, UNITE, QUANTITE, COALESCE(QRETOUR, 0), NOMZONE FROM LIGNEBL WHERE NUMBL = @N ORDER BY IDLIGNEBL", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) bruts.Add((S(r, 0), S(r, 1), S(r, 2), M(r, 3), M(r, 4), S(r, 5)));
        var lignes = new JsonArray();
        foreach (var (reference, libelle, unite, q, retour, zone) in bruts)
        {
            var z = zone == "" ? zoneTel : zone;   // une ligne sans zone = zone du téléphone
            // A product missing from the catalogue keeps the line's own reference, label and unit,
            // with zero zone stock.
            var p = LitUnProduit(reference, z) ?? new JsonObject { ["reference"] = reference, ["libelle"] = libelle, ["unite"] = unite, ["stockZone"] = 0 };
            lignes.Add(new JsonObject { ["produit"] = p, ["quantite"] = q, ["retour"] = retour, ["zone"] = z });
        }
        reponse["lignes"] = lignes;
        return reponse;
    }

    /// <summary>Enregistrement d'un BL : création (numéro de pièce) ou réécriture des lignes ; validé, chaque ligne
    /// sort du stock à la date du bon.</summary>
    private JsonObject EnregistreBL(JsonObject d)
    {
        // A new note checks the demo limit, and an existing one checks again that no post has
        // opened it since loading.
        var qui = Qui(d, "CA_BL"); var numBL = Long(d, "num"); var attente = Bool(d, "attente");
        var code = Long(d, "dest"); var obs = Texte(d, "obs");
        if (numBL == 0) ExigeDemo("bl");
        else VerifieLibre("BL", numBL, "Ce bon de livraison a été ouvert entre-temps sur le poste : ");
        // Lignes lues d'emblée : un enregistrement sans ligne est refusé.
        var lignes = new List<(string reference, decimal q, decimal retour, string zone)>();
        // Lines are parsed before the transaction, so a bad quantity fails before anything is
        // written.
        foreach (var n in d["lignes"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject o) continue;
            lignes.Add((o["reference"]?.GetValue<string>() ?? "", Nombre(o, "quantite"), Nombre(o, "retour"), o["zone"]?.GetValue<string>() ?? ""));
        }
        if (lignes.Count == 0) throw new MessageException("Vous n'avez pas sélectionné de produits.");

        var (numEnregistre, numeroEnregistre) = Transaction(tr =>
        {
            // Adresse du destinataire recopiée sur le BL.
            object nom = null; object adresse = null; object cp = null; object ville = null;
            // The recipient must still exist; its name and address are copied onto the note.
            using (var cmd = CmdT("SELECT TRIM(COALESCE(NOM, '') || ' ' || COALESCE(PRENOM, '')), ADRESSE, CODEPOSTAL, VILLE FROM DESTINATAIRE WHERE CODE = @C", tr, ("@C", code)))
            using (var r = cmd.ExecuteReader())
            {
                if (!r.Read()) throw new MessageException("Ce destinataire n'existe plus.");
                nom = r.IsDBNull(0) ? null : r.GetValue(0); adresse = r.IsDBNull(1) ? null : r.GetValue(1);
                cp = r.IsDBNull(2) ? null : r.GetValue(2); ville = r.IsDBNull(3) ? null : r.GetValue(3);
            }
            string numero;
            var num = numBL;
            var dateBon = DateTime.Today;   // date du bon, à défaut celle du jour
            if (num == 0)
            {
                // Numéro de pièce pris et incrémenté en une seule requête.
                var prochain = Val("UPDATE NUMEROPIECE SET NUMEROBL = COALESCE(NUMEROBL, 0) + 1 WHERE IDNUMEROPIECE = " +
                    "(SELECT MIN(IDNUMEROPIECE) FROM NUMEROPIECE) RETURNING COALESCE(OLD.NUMEROBL, 0)", tr);
                if (prochain == null) throw new MessageException("Les numéros des pièces commerciales ne sont pas paramétrés (logiciel PC).");
                numero = "BL" + Convert.ToInt64(prochain).ToString(Inv);
                // "@NOM" falls back to "" when the recipient has no name.
                num = Convert.ToInt64(Val(
                    "INSERT INTO BL (NUMEROPIECE, DATEBL, PECLEUNIK, CODE, OBSERVATIONS, NOM, ADRESSE, CODEPOSTAL, VILLE, ENATTENTE, BLCLASSE) " +
                    "VALUES (@NP, @D, @U, @C, @O, @NOM, @A, @CP, @V, @ATT, 0) RETURNING NUMBL", tr,
                    ("@NP", numero), ("@D", DateTime.Today), ("@U", qui), ("@C", code), ("@O", Vide(obs)),
                    ("@NOM", nom ?? ""), ("@A", adresse), ("@CP", cp), ("@V", ville), ("@ATT", attente ? 1 : 0)));
            }
            else
            {
                // A missing note reads as not pending.
                var etaitAttente = Convert.ToInt32(Val("SELECT COALESCE(ENATTENTE, 0) FROM BL WHERE NUMBL = @N", tr, ("@N", num)) ?? 0) == 1;
                if (etaitAttente == false && attente)
                    throw new MessageException("Un bon de livraison validé ne peut pas repasser en attente.");
                numero = Convert.ToString(Val("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", tr, ("@N", num))) ?? "";
                // Re-saved movements keep the note's original date instead of today.
                if (Val("SELECT DATEBL FROM BL WHERE NUMBL = @N", tr, ("@N", num)) is DateTime dateDeBase) dateBon = dateDeBase.Date;
                // Sums the earlier negative quantities and subtracts them, so a -5 movement adds 5
                // back to QSTOCK. Only removal rows are deleted, so return entries linked to the
                // note stay.
                if (etaitAttente == false)
                {
                    // BL déjà validé : ses sorties de stock sont annulées avant de réécrire les lignes.
                    Exec("UPDATE PRODUIT P SET P.QSTOCK = COALESCE(P.QSTOCK, 0) - " +
                        "(SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.NUMBL = @N AND M.ENTREESORTIE = 2 AND M.REFERENCE = P.REFERENCE) " +
                        "WHERE EXISTS (SELECT 1 FROM MVTSTOCK M WHERE M.NUMBL = @N AND M.ENTREESORTIE = 2 AND M.REFERENCE = P.REFERENCE)", tr, ("@N", num));
                    Exec("DELETE FROM MVTSTOCK WHERE NUMBL = @N AND ENTREESORTIE = 2", tr, ("@N", num));
                }
                // Lines are deleted and rewritten, and QRETOUR comes from the client's data.
                Exec("DELETE FROM LIGNEBL WHERE NUMBL = @N", tr, ("@N", num));
                Exec("UPDATE BL SET PECLEUNIK = @U, CODE = @C, OBSERVATIONS = @O, NOM = @NOM, ADRESSE = @A, CODEPOSTAL = @CP, VILLE = @V, ENATTENTE = @ATT WHERE NUMBL = @N", tr,
                    ("@U", qui), ("@C", code), ("@O", Vide(obs)), ("@NOM", nom ?? ""), ("@A", adresse), ("@CP", cp), ("@V", ville), ("@ATT", attente ? 1 : 0), ("@N", num));
            }
            // Zero-quantity lines are not stored.
            foreach (var (reference, q, retour, zone) in lignes.Where(l => l.q != 0))
            {
                var libelle = ""; var unite = "";
                // Label and unit come from the product; an unknown reference leaves both empty.
                using (var cmd = CmdT("SELECT LIBPROD, UNITE FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference)))
                using (var r = cmd.ExecuteReader()) if (r.Read()) { libelle = S(r, 0); unite = S(r, 1); }
                Exec("INSERT INTO LIGNEBL (NUMBL, QUANTITE, UNITE, REFERENCE, LIBPROD, NOMZONE, QRETOUR) VALUES (@N, @Q, @UN, @R, @L, @Z, @RT)", tr,
                    ("@N", num), ("@Q", q), ("@UN", Vide(unite)), ("@R", reference), ("@L", libelle), ("@Z", zone), ("@RT", retour));
                // Only a validated note moves stock: a removal at PMP without recalculation, dated
                // with the note's date and linked to its number.
                if (!attente)
                {
                    var prix = Val("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference));
                    // The movement is written only when the product exists, whether its PMP is set
                    // or only its row is found; otherwise the line is stored without a stock
                    // change.
                    if (prix != null || Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference))) != 0)
                        Mouvement(tr, reference, -q, Dm(prix), zone, "Sortie suite à Bon de Livraison n° " + numero, qui, false, numBL: num, date: dateBon);
                }
            }
            return (num, numero);
        });
        return new JsonObject { ["ok"] = true, ["num"] = numEnregistre, ["numero"] = numeroEnregistre };
    }

    /// <summary>Suppression d'un BL EN ATTENTE : lignes puis en-tête.</summary>
    private JsonObject SupprimeBL(long numBL)
    {
        // The right is checked on the signed-in collaborator, not through a badge.
        Exige("CA_SUPPRBL");
        VerifieLibre("BL", numBL, "Ce bon de livraison est actuellement ouvert sur le poste : ");
        Transaction(tr =>
        {
            // A missing note reads as 0 and is refused like a validated one.
            if (Convert.ToInt32(Val("SELECT COALESCE(ENATTENTE, 0) FROM BL WHERE NUMBL = @N", tr, ("@N", numBL)) ?? 0) != 1)
                throw new MessageException("Vous ne pouvez pas supprimer un BL validé : il s'annule par un retour de BL, sur le PC.");
            Exec("DELETE FROM LIGNEBL WHERE NUMBL = @N", tr, ("@N", numBL));
            Exec("DELETE FROM BL WHERE NUMBL = @N", tr, ("@N", numBL));
            return true;
        });
        return Ok();
    }

    /// <summary>Lignes d'un BL validé encore sorties (quantité − retours ≠ 0), pour un retour.</summary>
    private JsonObject LignesDehors(long numBL)
    {
        // Refuses a missing note or a pending one.
        var reponse = new JsonObject { ["ok"] = true };
        using (var cmd = Cmd("SELECT NUMEROPIECE, NOM, COALESCE(ENATTENTE, 0) FROM BL WHERE NUMBL = @N", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) throw new MessageException("Ce bon de livraison n'existe plus.");
            if (E(r, 2) == 1) throw new MessageException("Vous ne pouvez pas faire de retour sur un bon de livraison en attente.");
            reponse["numero"] = S(r, 0); reponse["tiers"] = S(r, 1);
        }
        var ja = new JsonArray();
        // Lines with quantity minus returns not equal to zero, with that remainder.
        using (var cmd = Cmd("SELECT IDLIGNEBL, REFERENCE, LIBPROD, NOMZONE, COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) FROM LIGNEBL " +
            "WHERE NUMBL = @N AND COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) <> 0 ORDER BY IDLIGNEBL", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) ja.Add(new JsonObject
            {
                ["id"] = L(r, 0), ["reference"] = S(r, 1), ["libelle"] = S(r, 2), ["zone"] = S(r, 3), ["dehors"] = M(r, 4),
            });
        reponse["lignes"] = ja;
        return reponse;
    }

    /// <summary>Retour d'une partie des lignes d'un BL validé : mouvement d'entrée « Entrée en stock suite à Retour
    /// de Marchandises du Bon de Livraison n° … », puis mise à jour de QRETOUR.</summary>
    private JsonObject Retourne(JsonObject d)
    {
        // Zones are checked while the returns are parsed, so one unknown zone aborts everything
        // before the transaction.
        var qui = Qui(d, "A_BLRETOUR");
        ExigeDemo("mvt");
        var numBL = Long(d, "num");
        VerifieLibre("BL", numBL, "Ce bon de livraison est actuellement ouvert sur le poste : ");
        var retours = new List<(long id, decimal q, string zone)>();
        foreach (var n in d["retours"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject o) continue;
            retours.Add((Long(o, "id"), Nombre(o, "q"), ZoneExistante(Texte(o, "zone"))));
        }
        Transaction(tr =>
        {
            var piece = Convert.ToString(Val("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", tr, ("@N", numBL))) ?? "";
            foreach (var (id, q, zone) in retours.Where(x => x.q != 0))
            {
                string reference; decimal dehors;
                // The line must belong to this note; otherwise the note changed since it was
                // loaded.
                using (var cmd = CmdT("SELECT REFERENCE, COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) FROM LIGNEBL WHERE IDLIGNEBL = @I AND NUMBL = @N", tr, ("@I", id), ("@N", numBL)))
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read()) throw new MessageException("Le bon de livraison a été modifié entre-temps : rouvrez-le.");
                    reference = S(r, 0); dehors = M(r, 1);
                }
                // Returns are bounded by what is still out: 10 delivered with 4 already returned
                // allows at most 6.
                if (q < 0 || q > dehors) throw new MessageException("Quantité incorrecte (au plus " + Qte(dehors) + ").");
                var prix = Val("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference));
                if (prix != null ||
                    Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference))) != 0)
                {
                    // Entry at the current PMP, with the PMP recalculated and the note number
                    // attached.
                    Mouvement(tr, reference, q, Dm(prix), zone, "Entrée en stock suite à Retour de Marchandises du Bon de Livraison n° " + piece, qui, true, numBL);
                    // QRETOUR grows only when the product exists, so a return for a deleted
                    // product is skipped without error.
                    Exec("UPDATE LIGNEBL SET QRETOUR = COALESCE(QRETOUR, 0) + @Q WHERE IDLIGNEBL = @I", tr, ("@Q", q), ("@I", id));
                }
            }
            return true;
        });
        return Ok();
    }

    // ------------------------------------------------------------------ destinataires

    private JsonObject Destinataires(string texte)
    {
        // Search parameters are named with the "M" prefix and appended to p.
        var p = new List<(string, object)>();
        var where = RechercheMots.Condition(texte, p, "M", "NOM", "PRENOM", "VILLE", "GENCODE");
        var liste = new List<(long code, string nom, string ville)>();
        // The 100 rows are taken in NOM order, then re-sorted by full name ignoring case and
        // accents.
        using (var cmd = Cmd("SELECT FIRST 100 CODE, TRIM(COALESCE(NOM, '') || ' ' || COALESCE(PRENOM, '')), VILLE FROM DESTINATAIRE" +
            (where == "" ? "" : " WHERE " + where) + " ORDER BY NOM", p.ToArray()))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add((L(r, 0), S(r, 1), S(r, 2)));
        liste.Sort((a, b) => Alpha.Compare(a.nom, b.nom));
        return new JsonObject { ["ok"] = true, ["liste"] = Tableau(liste, x => Dest(x.code, x.nom, x.ville)) };
    }

    /// <summary>Destinataire d'un code-barres scanné (DESTINATAIRE.GENCODE, espaces ignorés des deux côtés).</summary>
    private JsonObject DestinataireCode(string code)
    {
        // "dest" is null when no recipient has that code.
        using var cmd = Cmd("SELECT FIRST 1 CODE, TRIM(COALESCE(NOM, '') || ' ' || COALESCE(PRENOM, '')), VILLE FROM DESTINATAIRE WHERE TRIM(GENCODE) = @C", ("@C", (code ?? "").Trim()));
        using var r = cmd.ExecuteReader();
        return new JsonObject { ["ok"] = true, ["dest"] = r.Read() ? Dest(L(r, 0), S(r, 1), S(r, 2)) : null };
    }

    /// <summary>Chargement d'un destinataire dans le formulaire.</summary>
    private JsonObject FicheDestinataire(long code)
    {
        var reponse = new JsonObject { ["ok"] = true };
        // Column order follows ChampsDestinataire, and values are keyed by column name.
        using var cmd = Cmd("SELECT " + string.Join(", ", ChampsDestinataire) + " FROM DESTINATAIRE WHERE CODE = @C", ("@C", code));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) throw new MessageException("Ce destinataire n'existe plus.");
        var valeurs = new JsonObject();
        for (var i = 0; i < ChampsDestinataire.Length; i++) valeurs[ChampsDestinataire[i]] = S(r, i);
        reponse["valeurs"] = valeurs;
        return reponse;
    }

    /// <summary>Enregistrement d'un destinataire — création si CODE = 0 (droit C_DESTINATAIRE), modification sinon
    /// (droit M_DESTINATAIRE). NOM en majuscules, EMAIL et WEB en minuscules, champs vides à NULL.</summary>
    private JsonObject EnregistreDestinataire(JsonObject d)
    {
        var code = Long(d, "code");
        // Creation and modification need different rights.
        Exige(code == 0 ? "C_DESTINATAIRE" : "M_DESTINATAIRE");
        var v = d["valeurs"] as JsonObject ?? new JsonObject();
        string Chaine(string k) => v[k]?.GetValue<string>() ?? "";
        // NOM goes uppercase and EMAIL and WEB lowercase; blank values are stored as NULL and
        // others trimmed.
        object Valeur(string k) => Vide(k switch { "NOM" => Chaine(k).ToUpperInvariant(), "EMAIL" or "WEB" => Chaine(k).ToLowerInvariant(), _ => Chaine(k) });
        if (Chaine("NOM").Trim() == "") throw new MessageException("Le nom est obligatoire.");
        // Each parameter is "@" plus the column name, matching the generated SQL below.
        var p = ChampsDestinataire.Select(k => ("@" + k, Valeur(k))).ToList();
        var nouveau = Transaction(tr =>
        {
            // RETURNING CODE gives the new recipient's key.
            if (code == 0) return Convert.ToInt64(Val("INSERT INTO DESTINATAIRE (" + string.Join(", ", ChampsDestinataire) + ") " +
                "VALUES (" + string.Join(", ", ChampsDestinataire.Select(k => "@" + k)) + ") RETURNING CODE", tr, p.ToArray()));
            p.Add(("@CODE", code));
            Exec("UPDATE DESTINATAIRE SET " + string.Join(", ", ChampsDestinataire.Select(k => k + " = @" + k)) + " WHERE CODE = @CODE", tr, p.ToArray());
            return code;
        });
        // The name is built as "NOM PRENOM", like the search list, so the client can show it
        // without reloading.
        var nomComplet = (Chaine("NOM").ToUpperInvariant() + " " + Chaine("PRENOM")).Trim();
        return new JsonObject { ["ok"] = true, ["dest"] = Dest(nouveau, nomComplet, Chaine("VILLE")) };
    }

    /// <summary>Données d'impression d'un BL : société, destinataire, lignes.</summary>
    private JsonObject ImpressionBL(long numBL)
    {
        // With no SOCIETE row the company block stays empty.
        var societe = new List<string>();
        using (var cmd = Cmd("SELECT FIRST 1 NOMSOCIETE, ADRESSE, CODEPOSTAL, VILLE, TELEPHONE, EMAIL FROM SOCIETE"))
        using (var r = cmd.ExecuteReader())
            if (r.Read())
            {
                // Adresse éclatée sur les sauts de ligne.
                societe.Add(S(r, 0));
                // Multi-line addresses become one entry per non-blank line.
                foreach (var l in S(r, 1).Split('\n')) if (l.Trim() != "") societe.Add(l.Trim());
                societe.Add((S(r, 2) + " " + S(r, 3)).Trim());
                if (S(r, 4) != "") societe.Add("Tél. " + S(r, 4));
                if (S(r, 5) != "") societe.Add(S(r, 5));
            }
        // A missing note prints with an empty number, today's date and an empty recipient.
        string numero = "", obs = ""; DateTime date = DateTime.Today;
        var dest = new List<string>();
        using (var cmd = Cmd("SELECT NUMEROPIECE, DATEBL, NOM, ADRESSE, CODEPOSTAL, VILLE, OBSERVATIONS FROM BL WHERE NUMBL = @N", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
            if (r.Read())
            {
                numero = S(r, 0); date = r.IsDBNull(1) ? DateTime.Today : r.GetDateTime(1); obs = S(r, 6);
                dest.Add(S(r, 2));
                foreach (var l in S(r, 3).Split('\n')) if (l.Trim() != "") dest.Add(l.Trim());
                dest.Add((S(r, 4) + " " + S(r, 5)).Trim());
            }
        var lignes = new JsonArray();
        using (var cmd = Cmd("SELECT REFERENCE, LIBPROD, QUANTITE, UNITE FROM LIGNEBL WHERE NUMBL = @N ORDER BY IDLIGNEBL", ("@N", numBL)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) lignes.Add(new JsonObject { ["reference"] = S(r, 0), ["libelle"] = S(r, 1), ["q"] = M(r, 2), ["unite"] = S(r, 3) });
        // Empty entries are filtered out of both address blocks.
        return new JsonObject
        {
            ["ok"] = true,
            ["societe"] = Tableau(societe.Where(x => x != ""), x => JsonValue.Create(x)),
            ["numero"] = numero, ["date"] = date.ToString("dd/MM/yyyy", Fr),
            ["dest"] = Tableau(dest.Where(x => x != ""), x => JsonValue.Create(x)), ["obs"] = obs,
            ["lignes"] = lignes,
        };
    }

    // ------------------------------------------------------------------ commandes fournisseur

    private JsonObject Fournisseurs()
    {
        var liste = new List<string>();
        using (var cmd = Cmd("SELECT NOMFOURNISSEUR FROM FOURNISSEUR"))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) liste.Add(S(r, 0));
        liste.Sort(Alpha);
        return new JsonObject { ["ok"] = true, ["liste"] = Tableau(liste, x => JsonValue.Create(x)) };
    }

    private JsonArray ListeCommandes(int etat)
    {
        var liste = new JsonArray();
        // A NULL state counts as 1, pending; the 200 newest orders are listed.
        using var cmd = Cmd("SELECT FIRST 200 C.NUMCOMMANDE, C.NUMEROPIECE, C.DATECOMMANDE, C.NOMFOURNISSEUR, " +
            "COALESCE(C.ETATCOMMANDE, 1), (SELECT COUNT(*) FROM LIGNECDEFOURNISSEUR L WHERE L.NUMCOMMANDE = C.NUMCOMMANDE), " +
            "COALESCE(C.TOTALHT, 0) FROM COMMANDEFOURNISSEUR C WHERE COALESCE(C.ETATCOMMANDE, 1) = @E " +
            "ORDER BY C.DATECOMMANDE DESC, C.NUMCOMMANDE DESC", ("@E", etat));
        using var r = cmd.ExecuteReader();
        while (r.Read()) liste.Add(new JsonObject
        {
            ["num"] = L(r, 0), ["numero"] = S(r, 1), ["date"] = (r.IsDBNull(2) ? DateTime.Today : r.GetDateTime(2)).ToString("dd/MM/yyyy", Fr),
            ["tiers"] = S(r, 3), ["nbLignes"] = E(r, 5), ["total"] = M(r, 6),
        });
        return liste;
    }

    /// <summary>
    /// Returns both the pending, state 1, and the validated, state 2, lists.
    /// </summary>
    private JsonObject Commandes(int etat) => new() { ["ok"] = true, ["attente"] = ListeCommandes(1), ["valides"] = ListeCommandes(2) };

    /// <summary>Chargement d'une commande dans la saisie : en-tête + lignes.</summary>
    private JsonObject ChargeCommande(long num, string zoneTel)
    {
        // Refused while the order is open on another post.
        VerifieLibre("COMMANDEFOURNISSEUR", num, "Cette commande est actuellement ouverte sur le poste : ");
        var reponse = new JsonObject { ["ok"] = true };
        using (var cmd = Cmd("SELECT NOMFOURNISSEUR, OBSERVATIONS, NUMEROPIECE, COALESCE(ETATCOMMANDE, 1) FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)))
        using (var r = cmd.ExecuteReader())
        {
            if (!r.Read()) throw new MessageException("Cette commande n'existe plus.");
            reponse["fournisseur"] = S(r, 0); reponse["obs"] = S(r, 1); reponse["numero"] = S(r, 2); reponse["etat"] = E(r, 3);
        }
        var bruts = new List<(string reference, string libelle, string unite, decimal q, decimal recue, decimal prix, decimal remise, decimal conditionnement, string zone)>();
        using (var cmd = Cmd("SELECT REFERENCE, LIBPROD, UNITE, COALESCE(QUANTITE, 0), COALESCE(QLIVREE, 0), COALESCE(PRIXACHAT, 0), COALESCE(REMISE, 0), " +
            "COALESCE(NULLIF(CONDITIONNEMENT, 0), 1), NOMZONE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N ORDER BY IDLIGNECDEFOURNISSEUR", ("@N", num)))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) bruts.Add((S(r, 0), S(r, 1), S(r, 2), M(r, 3), M(r, 4), M(r, 5), M(r, 6), M(r, 7), S(r, 8)));
        var lignes = new JsonArray();
        foreach (var (reference, libelle, unite, q, recue, prix, remise, cond, zone) in bruts)
        {
            var z = zone == "" ? zoneTel : zone;
            var p = LitUnProduit(reference, z) ?? new JsonObject { ["reference"] = reference, ["libelle"] = libelle, ["unite"] = unite, ["stockTotal"] = 0, ["stockMini"] = 0 };
            // The line's pack size replaces the product's, since the order keeps the size it was
            // placed with.
            p["conditionnement"] = cond;
            lignes.Add(new JsonObject { ["produit"] = p, ["quantite"] = q, ["recue"] = recue, ["prixColis"] = prix, ["remise"] = remise, ["zone"] = z });
        }
        reponse["lignes"] = lignes;
        return reponse;
    }

    /// <summary>Total hors taxe d'une ligne : prix du colis × quantité × (1 − remise %), arrondi au centime.</summary>
    private static decimal TotalLigne(decimal prixColis, decimal q, decimal remise)
        => Math.Round(prixColis * q * (1 - remise / 100), 2);

    /// <summary>Enregistrement d'une commande fournisseur : en-tête puis suppression-réinsertion des lignes. En attente
    /// (1), validée (2) ou soldée (3) si tout est reçu. La quantité commandée ne descend pas sous ce qui est déjà
    /// reçu ; le reçu des lignes est conservé.</summary>
    private JsonObject EnregistreCommande(JsonObject d)
    {
        // The acting person needs the supplier-order right.
        var qui = Qui(d, "CA_CDF"); var num = Long(d, "num"); var attente = Bool(d, "attente");
        var fournisseur = Texte(d, "fournisseur"); var obs = Texte(d, "obs");
        if (num == 0) ExigeDemo("cde");
        else VerifieLibre("COMMANDEFOURNISSEUR", num, "Cette commande a été ouverte entre-temps sur le poste : ");
        var lignes = new List<(string reference, decimal q, decimal recue, decimal prix, decimal remise, decimal cond, string zone)>();
        foreach (var n in d["lignes"] as JsonArray ?? new JsonArray())
        {
            if (n is not JsonObject o) continue;
            lignes.Add(((o["reference"]?.GetValue<string>() ?? ""), Nombre(o, "quantite"), Nombre(o, "recue"), Nombre(o, "prixColis"), Nombre(o, "remise"), Nombre(o, "conditionnement"), o["zone"]?.GetValue<string>() ?? ""));
        }
        // Une commande entièrement vide ne s'enregistre pas.
        if (lignes.Count == 0) throw new MessageException("Votre commande est vide.");
        // Lines with neither quantity nor receipt are dropped; the emptiness check above counts
        // all lines.
        var gardees = lignes.Where(l => l.q > 0 || l.recue > 0).ToList();  // lignes sans quantité ni réception sautées
        var (numEnregistre, numeroEnregistre, etatEnregistre) = Transaction(tr =>
        {
            // Reçu déjà constaté sur les lignes de ce numéro (quantité en colis).
            var deja = new Dictionary<string, decimal>();
            // Received quantities are summed per reference, so two lines of one product share
            // their receipt.
            if (num != 0)
                using (var cmd = CmdT("SELECT REFERENCE, COALESCE(QLIVREE, 0) FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num)))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) deja[S(r, 0)] = deja.GetValueOrDefault(S(r, 0)) + M(r, 1);
            // Libellé et unité lus au produit ; le reçu de chaque ligne reste celui déjà constaté.
            var recues = new List<(string reference, string libelle, string unite, decimal q, decimal recue, decimal prix, decimal remise, (decimal cond, string zone) fin)>();
            // The client's received value is discarded, and each line keeps what the database
            // already records.
            foreach (var (reference, q, _, prix, remise, cond, zone) in gardees)
            {
                string libelle = ""; string unite = "";
                using (var cmd = CmdT("SELECT LIBPROD, UNITE FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference)))
                using (var r = cmd.ExecuteReader()) if (r.Read()) { libelle = S(r, 0); unite = S(r, 1); }
                var dej = deja.GetValueOrDefault(reference);
                // The order cannot drop below what was received: 5 packs received refuses a
                // quantity of 4.
                if (q < dej) throw new MessageException("Quantité incorrecte (déjà reçu : " + Qte(dej) + " colis).");
                // Discount is clamped to 0–100 and a pack size of zero or less becomes 1.
                recues.Add((reference, libelle, unite, q, dej, prix, Math.Clamp(remise, 0, 100), (cond <= 0 ? 1 : cond, zone)));
            }
            // Pending is 1; otherwise 3 when every line is fully received, else 2.
            var etat = attente ? 1 : (recues.All(l => l.recue >= l.q) ? 3 : 2);
            var total = Math.Round(recues.Sum(l => TotalLigne(l.prix, l.q, l.remise)), 2);
            object adresse = null; object cp = null; object ville = null;
            // An unknown supplier leaves the address fields NULL.
            using (var cmd = CmdT("SELECT ADRESSE, CODEPOSTAL, VILLE FROM FOURNISSEUR WHERE NOMFOURNISSEUR = @F", tr, ("@F", fournisseur)))
            using (var r = cmd.ExecuteReader())
                if (r.Read()) { adresse = r.IsDBNull(0) ? null : r.GetValue(0); cp = r.IsDBNull(1) ? null : r.GetValue(1); ville = r.IsDBNull(2) ? null : r.GetValue(2); }
            var num2 = num;
            string numero;
            if (num2 == 0)
            {
                // Numéro de pièce pris et incrémenté en une seule requête, comme pour les BL.
                var prochain = Val("UPDATE NUMEROPIECE SET NUMEROCDE = COALESCE(NUMEROCDE, 0) + 1 WHERE IDNUMEROPIECE = " +
                    "(SELECT MIN(IDNUMEROPIECE) FROM NUMEROPIECE) RETURNING COALESCE(OLD.NUMEROCDE, 0)", tr);
                if (prochain == null) throw new MessageException("Les numéros des pièces commerciales ne sont pas paramétrés (logiciel PC).");
                numero = "CDF" + Convert.ToInt64(prochain).ToString(Inv);
                num2 = Convert.ToInt64(Val(
                    "INSERT INTO COMMANDEFOURNISSEUR (NUMEROPIECE, DATECOMMANDE, TOTALHT, NOMFOURNISSEUR, ADRESSE, CODEPOSTAL, VILLE, ETATCOMMANDE, OBSERVATIONS, PECLEUNIK) " +
                    "VALUES (@NP, @D, @T, @F, @A, @CP, @V, @E, @O, @U) RETURNING NUMCOMMANDE", tr,
                    ("@NP", numero), ("@D", DateTime.Today), ("@T", total), ("@F", fournisseur), ("@A", adresse), ("@CP", cp), ("@V", ville),
                    ("@E", etat), ("@O", Vide(obs)), ("@U", qui)));
            }
            else
            {
                // A settled order is refused, and so is a missing one, because null reads as 3.
                if (Convert.ToInt32(Val("SELECT COALESCE(ETATCOMMANDE, 1) FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num2)) ?? 3) == 3)
                    throw new MessageException("Cette commande est soldée : elle ne se modifie plus.");
                numero = Convert.ToString(Val("SELECT NUMEROPIECE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num2))) ?? "";
                // Only total, state and observations change on an existing order; its supplier and
                // address stay as they were.
                Exec("DELETE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num2));
                Exec("UPDATE COMMANDEFOURNISSEUR SET TOTALHT = @T, ETATCOMMANDE = @E, OBSERVATIONS = @O WHERE NUMCOMMANDE = @N", tr,
                    ("@T", total), ("@E", etat), ("@O", Vide(obs)), ("@N", num2));
            }
            // Lines are reinserted with their previously received quantity.
            foreach (var (reference, libelle, unite, q, recue, prix, remise, (cond, zone)) in recues)
                Exec("INSERT INTO LIGNECDEFOURNISSEUR (NUMCOMMANDE, REFERENCE, LIBPROD, QUANTITE, REMISE, PRIXACHAT, QLIVREE, UNITE, CONDITIONNEMENT, NOMZONE) " +
                    "VALUES (@N, @R, @L, @Q, @RM, @P, @QL, @UN, @C, @Z)", tr,
                    ("@N", num2), ("@R", reference), ("@L", libelle), ("@Q", q), ("@RM", remise), ("@P", prix), ("@QL", recue), ("@UN", Vide(unite)), ("@C", cond), ("@Z", zone));
            return (num2, numero, etat);
        });
        return new JsonObject { ["ok"] = true, ["num"] = numEnregistre, ["numero"] = numeroEnregistre, ["etat"] = etatEnregistre };
    }

    /// <summary>Suppression d'une commande fournisseur : refusée si elle est soldée ou si une réception a été constatée.</summary>
    private JsonObject SupprimeCommande(long num)
    {
        // The right is checked on the signed-in collaborator.
        Exige("CA_SUPPRCDF");
        VerifieLibre("COMMANDEFOURNISSEUR", num, "Cette commande est actuellement ouverte sur le poste : ");
        Transaction(tr =>
        {
            // A missing order reads as 3 and is refused.
            if (Convert.ToInt32(Val("SELECT COALESCE(ETATCOMMANDE, 1) FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num)) ?? 3) == 3)
                throw new MessageException("Vous ne pouvez pas supprimer une commande intégralement soldée.");
            // Any line with a non-zero receipt blocks deletion.
            if (Convert.ToInt32(Val("SELECT COUNT(*) FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N AND COALESCE(QLIVREE, 0) <> 0", tr, ("@N", num))) > 0)
                throw new MessageException("Vous ne pouvez pas supprimer une commande pour laquelle des réceptions de marchandises ont été constatées.");
            Exec("DELETE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num));
            return true;
        });
        return Ok();
    }

    /// <summary>Produits d'un fournisseur sous leur stock mini : quantité = max(1, ⌈(2 × mini − stock) / conditionnement⌉)
    /// colis, prix du colis = prix d'achat × conditionnement.</summary>
    private JsonObject SousLeMini(string fournisseur, string zone)
    {
        // Selection uses total stock, QSTOCK, across zones, while the zone stock comes back with
        // each product.
        var liste = new List<JsonObject>();
        using (var cmd = Cmd("SELECT P.REFERENCE, P.LIBPROD, P.UNITE, P.NOMFOURNISSEUR, P.FAMILLE, S.SOUSFAMILLE, P.GENCODE, P.GENCODEPERSO, " +
            "COALESCE(P.PMP, 0), COALESCE(P.PRIXACHATHT, 0), " +
            "(SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @ZONE), " +
            "COALESCE(P.QSTOCK, 0), COALESCE(P.STOCKMINI, 0), COALESCE(NULLIF(P.CONDITIONNEMENT, 0), 1), COALESCE(P.PLUSAUTILISER, 0), " +
            "COALESCE(P.NEUFCHUTE, 1), COALESCE(P.LONGUE, 0), COALESCE(P.LARGE, 0), COALESCE(P.EPAISSE, 0), P.MATIERE, P.COLORIS, P.EMPLACE " +
            "FROM PRODUIT P LEFT JOIN SOUSFAMILLE S ON S.IDSSFAMILLE = P.IDSSFAMILLE " +
            "WHERE P.NOMFOURNISSEUR = @F AND COALESCE(P.PLUSAUTILISER, 0) = 0 AND COALESCE(P.STOCKMINI, 0) > 0 " +
            "AND COALESCE(P.QSTOCK, 0) < COALESCE(P.STOCKMINI, 0)",
            ("@F", fournisseur), ("@ZONE", zone)))
        using (var r = cmd.ExecuteReader())
            while (r.Read())
            {
                var p = LitProduit(r);
                var mini = M(r, 12); var stock = M(r, 11); var cond = M(r, 13); var prix = M(r, 9);
                // Mini 10, stock 4, pack 6: (20 − 4) / 6 = 2.67, rounded up to 3 packs, with at
                // least 1.
                var quantite = Math.Max(1, Math.Ceiling((2 * mini - stock) / cond));
                // A unit price of 2.00 with packs of 6 gives 12.00 per pack.
                liste.Add(new JsonObject { ["produit"] = p, ["quantite"] = quantite, ["prixColis"] = prix * cond, ["zone"] = zone });
            }
        liste.Sort((a, b) => Alpha.Compare(a["produit"]["libelle"].GetValue<string>(), b["produit"]["libelle"].GetValue<string>()));
        return new JsonObject { ["ok"] = true, ["liste"] = Tableau(liste, x => x) };
    }

    /// <summary>Réception des marchandises d'une commande validée : pour chaque ligne reçue (quantité &gt; 0), entrée
    /// en stock au prix remisé par unité et QLIVREE incrémenté ; la commande passe à soldée quand tout est reçu.</summary>
    private JsonObject Receptionne(JsonObject d)
    {
        var qui = Qui(d, "CF_RECEPTION");
        ExigeDemo("mvt");
        var num = Long(d, "num");
        VerifieLibre("COMMANDEFOURNISSEUR", num, "Cette commande est actuellement ouverte sur le poste : ");
        // Positional list matching the lines in id order, the same order ChargeCommande sends; 0
        // or less means not received.
        var recues = (d["recues"] as JsonArray ?? new JsonArray()).Select(n => Nombre(n)).ToList();  // 0 = case non cochée
        var soldee = Transaction(tr =>
        {
            // Only validated orders, state 2, can be received.
            if (Convert.ToInt32(Val("SELECT COALESCE(ETATCOMMANDE, 1) FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num)) ?? 3) != 2)
                throw new MessageException("Cette commande n'est plus à réceptionner (en attente ou soldée entre-temps).");
            var piece = Convert.ToString(Val("SELECT NUMEROPIECE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num))) ?? "";
            var lignes = new List<(long id, string reference, decimal prix, decimal remise, decimal cond, string zone)>();
            using (var cmd = CmdT("SELECT IDLIGNECDEFOURNISSEUR, REFERENCE, COALESCE(PRIXACHAT, 0), COALESCE(REMISE, 0), " +
                "COALESCE(NULLIF(CONDITIONNEMENT, 0), 1), NOMZONE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N ORDER BY IDLIGNECDEFOURNISSEUR", tr, ("@N", num)))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) lignes.Add((L(r, 0), S(r, 1), M(r, 2), M(r, 3), M(r, 4), S(r, 5)));
            // A different line count means the order was edited since loading.
            if (lignes.Count != recues.Count) throw new MessageException("La commande a été modifiée entre-temps : rouvrez-la.");
            for (var i = 0; i < lignes.Count; i++)
            {
                var saisie = recues[i];
                if (saisie <= 0) continue;
                var (id, reference, prix, remise, cond, zoneLigne) = lignes[i];
                // Prix du colis remisé, ramené à l'unité ; une ligne sans zone entre dans la zone du téléphone.
                var prixHT = prix * (1 - remise / 100);
                // The phone's zone is validated only when a line has no zone of its own.
                var zone = zoneLigne == "" ? ZoneExistante(Texte(d, "zone"), tr) : zoneLigne;
                // Stock moves only for existing products, while QLIVREE is incremented in every
                // case.
                if (Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = @R", tr, ("@R", reference))) > 0)
                    Mouvement(tr, reference, saisie * cond, prixHT / cond, zone, "Entrée en stock suite à réception marchandises de la commande n° " + piece, qui, true, numCommande: num);
                Exec("UPDATE LIGNECDEFOURNISSEUR SET QLIVREE = COALESCE(QLIVREE, 0) + @Q WHERE IDLIGNECDEFOURNISSEUR = @I", tr, ("@Q", saisie), ("@I", id));
            }
            // Becomes settled once no line has received less than ordered.
            Exec("UPDATE COMMANDEFOURNISSEUR SET ETATCOMMANDE = 3 WHERE NUMCOMMANDE = @N AND NOT EXISTS " +
                "(SELECT 1 FROM LIGNECDEFOURNISSEUR L WHERE L.NUMCOMMANDE = @N AND COALESCE(L.QLIVREE, 0) < COALESCE(L.QUANTITE, 0))", tr, ("@N", num));
            return Convert.ToInt32(Val("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", tr, ("@N", num))) == 3;
        });
        return new JsonObject { ["ok"] = true, ["soldee"] = soldee };
    }

    // ------------------------------------------------------------------ chutes

    private JsonObject ListesChutes()
    {
        var matieres = new List<string>(); var coloris = new List<string>();
        using (var cmd = Cmd("SELECT MATIERE FROM MATIERE"))
        using (var r = cmd.ExecuteReader()) while (r.Read()) matieres.Add(S(r, 0));
        using (var cmd = Cmd("SELECT COLORIS FROM COLORIS"))
        using (var r = cmd.ExecuteReader()) while (r.Read()) coloris.Add(S(r, 0));
        matieres.Sort(Alpha); coloris.Sort(Alpha);
        return new JsonObject { ["ok"] = true, ["matieres"] = Tableau(matieres, x => JsonValue.Create(x)), ["coloris"] = Tableau(coloris, x => JsonValue.Create(x)) };
    }

    /// <summary>Produits à dimensions au moins aussi grands que demandé (longueur et largeur dans un sens ou dans
    /// l'autre, épaisseur), matière, coloris et type en option ; les plus petits d'abord.</summary>
    private JsonObject RechercheChutes(JsonObject d)
    {
        // Missing dimensions read as 0, which matches any size.
        var lo = Nombre(d, "lo"); var la = Nombre(d, "la"); var ep = Nombre(d, "ep");
        var matiere = Texte(d, "matiere"); var coloris = Texte(d, "coloris"); var type = (int)Long(d, "type");
        var p = new List<(string, object)> { ("@ZONE", Texte(d, "zone")), ("@LO", lo), ("@LA", la), ("@EP", ep) };
        var where = new List<string>
        {
            "P.ADIMENSIONS = 1",
            "((COALESCE(P.LONGUE, 0) >= @LO AND COALESCE(P.LARGE, 0) >= @LA) OR (COALESCE(P.LONGUE, 0) >= @LA AND COALESCE(P.LARGE, 0) >= @LO))",
            "COALESCE(P.EPAISSE, 0) >= @EP",
        };
        if (matiere != "") { where.Add("P.MATIERE = @MA"); p.Add(("@MA", matiere)); }
        if (coloris != "") { where.Add("P.COLORIS = @CO"); p.Add(("@CO", coloris)); }
        // Type 0 applies no new/offcut filter.
        if (type > 0) { where.Add("COALESCE(P.NEUFCHUTE, 1) = @NC"); p.Add(("@NC", type)); }
        // Smallest area first, then thickness; sorting off keeps this order.
        return ListeProduits("SELECT FIRST 100 " + ColonnesProduit + "WHERE " + string.Join(" AND ", where) +
            " ORDER BY COALESCE(P.LONGUE, 0) * COALESCE(P.LARGE, 0), P.EPAISSE",
            p.ToArray(), false);
    }

    /// <summary>Code-barres libre pour une chute : « 1 » + date et heure au centième, décalé de 10 ms tant qu'il existe.</summary>
    private string NouveauGenCode(FbTransaction tr)
    {
        // "1" followed by twelve digits of date and time and two of hundredths, 15 characters; 789
        // ms gives "78".
        var instant = DateTime.Now;
        // Up to 1000 tries, 10 ms apart, cover about 10 s of candidate codes.
        for (var essai = 0; essai < 1000; essai++)
        {
            var code = "1" + instant.ToString("yyMMddHHmmss", Inv) + (instant.Millisecond / 10).ToString("00", Inv);
            if (Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT WHERE GENCODE = @G", tr, ("@G", code))) == 0) return code;
            instant = instant.AddMilliseconds(10);
        }
        throw new MessageException("Impossible de créer un code-barres pour la chute.");
    }

    /// <summary>
    /// Invariant, up to six decimals: 2.50 gives "2.5".
    /// </summary>
    private static string Nb(decimal v) => v.ToString("0.######", Inv);

    /// <summary>Création rapide d'une chute : produit à dimensions (NEUFCHUTE = 2) avec une référence et un code-barres
    /// libres, puis entrée en stock dans la zone si une quantité est saisie.</summary>
    private JsonObject CreeChute(JsonObject d)
    {
        // Rights and the demo limit are checked on the session, not through a badge.
        Exige("C_PRODUIT");
        ExigeDemo("produit");
        // Negative dimensions and price are raised to 0.
        var lo = Math.Max(Nombre(d, "lo"), 0m);
        var la = Math.Max(Nombre(d, "la"), 0m);
        var ep = Math.Max(Nombre(d, "ep"), 0m);
        var prix = Math.Max(Nombre(d, "prix"), 0m);
        var quantite = Nombre(d, "quantite");
        if (lo <= 0 && la <= 0) throw new MessageException("Il faut au moins saisir une dimension largeur ou longueur.");
        if (quantite < 0) throw new MessageException("Quantité incorrecte.");
        var matiere = Texte(d, "matiere"); var coloris = Texte(d, "coloris");
        var emplacement = Texte(d, "emplacement"); var libelle = Texte(d, "libelle");
        // The zone is checked only when stock will enter it.
        var zone = quantite > 0 ? ZoneExistante(Texte(d, "zone")) : Texte(d, "zone");
        var creee = Transaction(tr =>
        {
            string reference;
            var essai = 0;
            // Reference from collaborator, counter and sizes: collaborator 7 with 200 × 50 × 0
            // gives "C7U0LO200LA50E0", then "C7U1…" if taken, compared without case.
            do reference = "C" + _collaborateur.ToString(Inv) + "U" + essai++ + "LO" + Nb(lo) + "LA" + Nb(la) + "E" + Nb(ep);
            while (Convert.ToInt32(Val("SELECT COUNT(*) FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", tr, ("@R", reference))) > 0);
            var nom = libelle;
            // Without a label: material "bois" gives "CHUTE BOIS 200 X 50"; with no material, the
            // double space is collapsed.
            if (string.IsNullOrWhiteSpace(nom))
                nom = ("CHUTE " + matiere + " " + Nb(lo) + " X " + Nb(la) + (ep != 0 ? " X " + Nb(ep) : "")).Replace("  ", " ").ToUpperInvariant();
            // PMP starts at the entered price; ADIMENSIONS 1 and NEUFCHUTE 2 make it a sized
            // offcut.
            Exec("INSERT INTO PRODUIT (REFERENCE, LIBPROD, GENCODE, PRIXACHATHT, PMP, STOCKMINI, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, CONSOMME, QSTOCK, " +
                "ADIMENSIONS, LONGUE, LARGE, EPAISSE, MATIERE, COLORIS, EMPLACE, NEUFCHUTE) " +
                "VALUES (@R, @L, @G, @P, @P, 0, 0, 1, 1, 1, 0, 1, @LO, @LA, @EP, @MA, @CO, @EM, 2)", tr,
                ("@R", reference), ("@L", nom.Trim()), ("@G", NouveauGenCode(tr)), ("@P", prix), ("@LO", lo), ("@LA", la), ("@EP", ep),
                ("@MA", Vide(matiere)), ("@CO", Vide(coloris)), ("@EM", Vide(emplacement)));
            if (quantite > 0)
                Mouvement(tr, reference, quantite, prix, zone, "Entrée en stock manuelle suite à création rapide de chutes", _collaborateur, true);
            return reference;
        });
        return new JsonObject { ["ok"] = true, ["reference"] = creee };
    }

    /// <summary>
    /// User-facing message: DerouleAsync sends its text as is without logging, unlike other
    /// exceptions.
    /// </summary>
    private sealed class MessageException : Exception
    {
        public MessageException(string message) : base(message) { }
    }
}
