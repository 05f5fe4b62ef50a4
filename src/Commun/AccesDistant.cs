/*
 * Pairs this PC with the server PC, stores its per-folder identity, and at startup decides whether
 * the folder's connections go direct or through the relay. AppaireCePC pairs over the local
 * network, and RejointAvecCode pairs through the relay; both save an identity (phone id, key,
 * relay id) that Identite reads back. Choisit loads that identity and probes port 3105 on the
 * server. If the server cannot be reached there, Choisit opens two loopback listeners and sets
 * Actif. Cible then rewrites matching host/port pairs to those listeners, and each accepted socket
 * is bridged to the relay over its own tunnel. Choisit must run before Cible, FluxDocuments or
 * NomProgramme, and Arrete undoes it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ZalriTix.Commun
{
    /// <summary>Accès distant au PC serveur : hors du réseau local, les connexions
    /// Firebird, licence et documents passent par le relais Internet.</summary>
    public static class AccesDistant
    {
        /// <summary>
        /// Per-folder identity file; Fichier places it in the folder's directory, so each folder
        /// has its own pairing.
        /// </summary>
        private const string NomFichier = "ACCESDISTANT.dat";

        private static int _portFirebirdServeur;
        private static TcpListener _porteFirebird;
        private static TcpListener _porteLicence;
        /// <summary>
        /// Identity captured by Choisit once the relay probe succeeds; Porte, FluxDocuments and
        /// NomProgramme all read it.
        /// </summary>
        private static (string idTel, byte[] cle, string idRelais) _identite;

        /// <summary>Force le passage par le relais même si le serveur est joignable.</summary>
        public static bool ForcerRelais => false;

        /// <summary>Accès distant actif pour cette exécution : le PC serveur n'est pas joignable
        /// sur le réseau local, on passe par le relais.</summary>
        public static bool Actif { get; private set; }

        private static string Fichier(string dossier) => Path.Combine(Dossiers.Rep(dossier), NomFichier);

        /// <summary>
        /// Reads the file as three lines: phone id, key in hex, relay id. Any missing file, short
        /// content, failed Hexa check or exception returns null, which Choisit treats as "not
        /// paired, stay direct".
        /// </summary>
        public static (string idTel, byte[] cle, string idRelais)? Identite(string dossier)
        {
            try
            {
                var fichier = Fichier(dossier);
                if (!File.Exists(fichier)) return null;
                // The stored bytes go through MotDePasseServeur.Dpapi with false here and with
                // true in Enregistre, so the read must mirror the write.
                var lignes = Encoding.UTF8.GetString(MotDePasseServeur.Dpapi(File.ReadAllBytes(fichier), false)).Split('\n');
                if (lignes.Length < 3 || !TunnelTelephone.Hexa(lignes[0], 32) || !TunnelTelephone.Hexa(lignes[1], 64)) return null;
                // The relay id may be empty, meaning remote access was not yet open when pairing
                // happened.
                return (lignes[0], Convert.FromHexString(lignes[1]), lignes[2].Trim());
            }
            catch (Exception) { return null; }
        }

        private static void Enregistre(string dossier, string idTel, byte[] cle, string idRelais)
        {
            Directory.CreateDirectory(Dossiers.Rep(dossier));
            // Writes the same three-line layout that Identite parses, with the key as hex, and
            // overwrites any earlier identity for the folder.
            File.WriteAllBytes(Fichier(dossier), MotDePasseServeur.Dpapi(
                Encoding.UTF8.GetBytes(idTel + "\n" + Convert.ToHexString(cle) + "\n" + idRelais), true));
        }

        // ----------------------------------------------------------------------
        // Appairage (bureau, une fois)
        // ----------------------------------------------------------------------

        /// <summary>Autorise ce PC auprès du PC serveur et enregistre son identité
        /// pour le dossier courant.</summary>
        public static string AppaireCePC()
        {
            // Pairs directly with the configured server on port 3105 through Demande, so this path
            // only works on the local network.
            var hote = Parametres.Serveur;
            var (id, code) = Telephones.CreeCode();
            var alea = ProtocoleTelephone.NouvelAlea();
            var aleaServeur = ProtocoleTelephone.NouvelAlea();
            // The pairing key mixes the code with aleaServeur; both random values are sent in the
            // request, so the server can derive the same key from its copy of the code.
            var cle = ProtocoleTelephone.CleAppairage(code, aleaServeur);
            var nom = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
            // The proof is computed on the name decoded back from its network form rather than on
            // the raw machine name.
            var preuve = ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nom));
            var reponse = Demande(hote, 3105, "TELRALOR-TEL-APPAIRE " + alea + " " + aleaServeur + " " + nom + " " + preuve);
            if (reponse == "" || reponse == "REFUS")
                throw new InvalidOperationException("Le PC serveur a refusé l'autorisation de ce PC." + Environment.NewLine + Environment.NewLine +
                    "Vérifiez que le service « SoftyGestStockLicence » tourne sur le PC serveur.");
            // Only the first line of the decrypted reply is used here: the phone key in hex.
            var cleTel = Convert.FromHexString(ProtocoleTelephone.Dechiffre(cle, reponse).Split('\n')[0]);
            // The phone id used from here on is alea, the random value sent in the pairing
            // request.
            var idRelais = DemandeIdRelais(hote, alea, cleTel, 3105);
            // Saved under the currently open folder, so the pairing belongs to that folder.
            Enregistre(Globales.gsNomBase, alea, cleTel, idRelais);
            var nl = Environment.NewLine;
            if (idRelais == "")
                return "Ce PC est autorisé, mais l'accès à distance n'est pas encore coché pour ce dossier." + nl + nl +
                       "Cochez « Accès à distance » ici, puis ouvrez une fois le dossier au bureau sur ce PC : il recevra alors l'adresse du relais.";
            return "Ce PC est autorisé à se connecter à distance à ce dossier." + nl + nl +
                   "Hors du bureau (hôtel, 4G...), il passera tout seul par le relais d'BELVIDEX. à l'ouverture du dossier.";
        }

        /// <summary>Rejoint un dossier avec le code donné par le bureau : crée le dossier
        /// client/serveur et enregistre l'identité de ce PC. Retourne le nom du dossier créé.</summary>
        public static string RejointAvecCode(string code)
        {
            var alea = ProtocoleTelephone.NouvelAlea();
            var aleaServeur = ProtocoleTelephone.NouvelAlea();
            var cle = ProtocoleTelephone.CleAppairage(code, aleaServeur);
            var nom = ProtocoleTelephone.NomVersReseau("PC " + Environment.MachineName);
            var preuve = ProtocoleTelephone.Preuve(cle, alea, ProtocoleTelephone.NomDepuisReseau(nom));

            string idRelais, reponse;
            using (var client = new TcpClient())
            {
                // Connects to the relay with a 10 s limit; without Wait, ConnectAsync would not
                // block.
                if (!client.ConnectAsync(Parametres.Relais, Parametres.PortRelais).Wait(10000))
                    throw new InvalidOperationException("Impossible de joindre le relais d'BELVIDEX. Vérifiez la connexion Internet de ce PC.");
                client.ReceiveTimeout = 20000; client.SendTimeout = 10000;
                var flux = client.GetStream();
                // The relay receives only EmpreinteCode(code), not the code itself, and must
                // answer "OK <relay id>".
                TunnelTelephone.EcritLigne(flux, "APPAIRE " + ProtocoleTelephone.EmpreinteCode(code));
                var recu = TunnelTelephone.LitLigne(flux).Trim().Split(' ');
                if (recu.Length != 2 || recu[0] != "OK")
                    throw new InvalidOperationException(
                        "Code inconnu ou expiré." + Environment.NewLine + Environment.NewLine +
                        "Vérifiez le code (il ne sert qu'une fois et n'est valable que " + Telephones.MinutesCode + " minutes), ou demandez-en un " +
                        "nouveau au bureau. L'accès à distance doit aussi être activé sur le PC serveur.");
                idRelais = recu[1];
                // The same pairing request as AppaireCePC, sent down the relay connection instead
                // of directly to the server.
                TunnelTelephone.EcritLigne(flux, "TELRALOR-TEL-APPAIRE " + alea + " " + aleaServeur + " " + nom + " " + preuve);
                reponse = TunnelTelephone.LitLigne(flux).Trim();
            }
            if (reponse == "NONDISTANT")
                throw new InvalidOperationException(
                    "Ce dossier n'est pas ouvert à l'accès à distance.\n\n" +
                    "Demandez à votre bureau de l'activer sur le PC (menu Paramétrage, Accès à distance), " +
                    "puis ressaisissez le même code.");
            if (reponse == "" || reponse == "REFUS")
                throw new InvalidOperationException("Le PC serveur a refusé ce code. Demandez-en un nouveau au bureau.");
            // Decrypted reply lines: 0 is the phone key in hex, 1 is the folder name on the
            // server, 2 is the server address; missing lines become empty.
            var contenu = ProtocoleTelephone.Dechiffre(cle, reponse).Split('\n');
            var cleTel = Convert.FromHexString(contenu[0]);
            var nomDossier = contenu.Length > 1 ? contenu[1].Trim() : "";
            var adresse = contenu.Length > 2 ? contenu[2].Trim() : "";
            if (nomDossier == "") throw new InvalidOperationException("Réponse incomplète du PC serveur.");

            var alea2 = ProtocoleTelephone.NouvelAlea();
            // Second exchange through a fresh tunnel: fetches the connection details, decrypted
            // with a key derived from cleTel and the new alea2.
            var infos = DemandeParRelais(idRelais, alea, cleTel, "TELRALOR-TEL-MDP " + alea + " " + alea2);
            if (infos == "" || infos == "INCONNU") throw new InvalidOperationException("Le PC serveur ne reconnaît pas ce PC.");
            var champs = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cleTel, alea2), infos).Split('\n');
            // Field 2 of those details is the server-side database path; an empty value falls back
            // to Dossiers.BaseSurServeur below.
            var baseServeur = champs.Length > 2 ? champs[2].Trim() : "";

            var nomFinal = nomDossier; int n = 2;
            // Picks a free local folder name: if "Stock" exists, it tries "Stock 2", then "Stock
            // 3", and so on.
            while (Dossiers.Existe(nomFinal)) { nomFinal = nomDossier + " " + n; n++; }
            Dossiers.Cree(nomFinal, "CS");
            // The connection globals are set before EnregistreConnexionClientServeur is called for
            // the new folder; an empty address becomes "localhost".
            Globales.gsAdresseServeur = adresse != "" ? adresse : "localhost";
            Globales.gnPort = 3100;
            // The fallback path is built from the server's folder name, not from the possibly
            // suffixed local name.
            Globales.gsCheminBaseServeur = baseServeur != "" ? baseServeur : Dossiers.BaseSurServeur(nomDossier);
            Dossiers.EnregistreConnexionClientServeur(nomFinal);
            // The identity is stored under the local folder name, so Choisit finds it when that
            // folder opens.
            Enregistre(nomFinal, alea, cleTel, idRelais);
            return nomFinal;
        }

        /// <summary>Envoie une ligne au service de licence du PC serveur à travers le relais.</summary>
        private static string DemandeParRelais(string idRelais, string idTel, byte[] cle, string ligne)
        {
            // The tunnel is bridged to a local socket pair by a background thread, so the request
            // is plain line I/O on coteLocal.
            var tunnel = TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L');
            // The thread bridges the relay tunnel to one socket of a local pair, and the request
            // and reply go through the other socket.
            var (coteTunnel, coteLocal) = TunnelTelephone.PaireLocale();
            var fil = new Thread(() => { TunnelTelephone.Relie(tunnel.flux, new NetworkStream(coteTunnel, true), tunnel.idTel, tunnel.cible); })
            { IsBackground = true };
            fil.Start();
            try
            {
                // Without this timeout, a server that never answers would block the caller
                // indefinitely.
                coteLocal.ReceiveTimeout = 20000;
                using (var flux = new NetworkStream(coteLocal, true))
                {
                    var envoi = Encoding.UTF8.GetBytes(ligne + "\n");
                    flux.Write(envoi, 0, envoi.Length);
                    return TunnelTelephone.LitLigne(flux).Trim();
                }
            }
            finally { fil.Join(2000); tunnel.client.Dispose(); }
        }

        /// <summary>Demande au PC serveur l'identifiant du relais pour ce dossier ;
        /// chaîne vide si l'accès à distance n'est pas ouvert.</summary>
        private static string DemandeIdRelais(string hote, string idTel, byte[] cle, int port = 3105)
        {
            var alea = ProtocoleTelephone.NouvelAlea();
            // Same request shape as the second exchange in RejointAvecCode, but sent directly to
            // the server.
            var reponse = Demande(hote, port, "TELRALOR-TEL-MDP " + idTel + " " + alea);
            // "" or INCONNU means the server gives no relay id; callers read an empty string as
            // "remote access not open".
            if (reponse == "" || reponse == "INCONNU") return "";
            var champs = ProtocoleTelephone.Dechiffre(ProtocoleTelephone.CleConnexion(cle, alea), reponse).Split('\n');
            // The relay id is the fifth field; a reply with fewer than five fields yields "".
            return champs.Length >= 5 ? champs[4].Trim() : "";
        }

        /// <summary>
        /// One-shot line exchange: connect within delai ms (IOException otherwise), send one line,
        /// and return the trimmed reply line.
        /// </summary>
        private static string Demande(string hote, int port, string ligne, int delai = 5000)
        {
            using (var client = new TcpClient())
            {
                if (!client.ConnectAsync(hote, port).Wait(delai)) throw new IOException("Le service de licence du PC serveur ne répond pas.");
                client.ReceiveTimeout = 15000; client.SendTimeout = 15000;
                using (var flux = client.GetStream())
                {
                    var bytes = Encoding.UTF8.GetBytes(ligne + "\n");
                    flux.Write(bytes, 0, bytes.Length);
                    return TunnelTelephone.LitLigne(flux).Trim();
                }
            }
        }

        // ----------------------------------------------------------------------
        // Fonctionnement
        // ----------------------------------------------------------------------

        /// <summary>Décide au démarrage si ce dossier passe en direct ou par le relais.</summary>
        public static void Choisit(string dossier, string serveur, int portFirebird)
        {
            // Closes any listeners from a previous folder first, so a folder without an identity
            // ends up inactive.
            Arrete();
            var id = Identite(dossier);
            if (id == null) return;
            var (idTel, cle, idRelais) = id.Value;

            // A server reachable on port 3105 within 1.5 s means direct mode. The stored relay id
            // is refreshed if the server now reports a different one, including "". Errors are
            // ignored because direct access still works.
            if (!ForcerRelais && Joignable(serveur, 3105, 1500))
            {
                try
                {
                    var direct = DemandeIdRelais(serveur, idTel, cle, 3105);
                    if (direct != idRelais) Enregistre(dossier, idTel, cle, direct);
                }
                catch (Exception) { }
                return;
            }

            // An unreachable server and no relay id leaves nothing to try, so the folder opens
            // direct and the connection will fail on its own.
            if (idRelais == "") return;
            // A throwaway tunnel checks that the relay and server answer before any redirection is
            // set up; a failure informs the user and leaves Actif false.
            try { TunnelTelephone.OuvreDepuisTelephone(idRelais, idTel, cle, 'L').client.Dispose(); }
            catch (Exception exception)
            {
                Outils.Info("Le PC serveur n'est pas joignable sur le réseau, ni à distance par Internet." + Environment.NewLine + Environment.NewLine + exception.Message);
                return;
            }
            // _identite must be set before Porte, because each listener copies it when created;
            // Actif is set only after both listeners exist.
            _identite = (idTel, cle, idRelais);
            _serveur = serveur;
            _portFirebirdServeur = portFirebird;
            _porteFirebird = Porte('F');
            _porteLicence = Porte('L');
            Actif = true;
        }

        private static bool Joignable(string hote, int port, int delai)
        {
            // Counts as reachable only if the connect finishes within delai ms and the client
            // reports connected; any exception counts as unreachable.
            try { using (var c = new TcpClient()) return c.ConnectAsync(hote, port).Wait(delai) && c.Connected; }
            catch (Exception) { return false; }
        }

        public static void Arrete()
        {
            Actif = false;
            // Stopping a listener makes its pending AcceptSocket throw, which ends the accept loop
            // in Porte; errors here are ignored.
            try { _porteFirebird?.Stop(); } catch (Exception) { }
            try { _porteLicence?.Stop(); } catch (Exception) { }
            _porteLicence = null; _porteFirebird = null;
        }

        /// <summary>Redirige vers les portes locales les connexions destinées au PC serveur
        /// lorsque l'accès à distance est actif.</summary>
        public static (string hote, int port) Cible(string hote, int port)
        {
            // Only the host saved by Choisit is redirected, compared after trimming and ignoring
            // case, so " SERVEUR" matches "serveur". Every other host passes through unchanged.
            if (!Actif || !string.Equals(hote?.Trim(), _serveur?.Trim(), StringComparison.OrdinalIgnoreCase)) return (hote, port);
            if (port == 3105 && _porteLicence != null) return ("127.0.0.1", ((IPEndPoint)_porteLicence.LocalEndpoint).Port);
            if (port == _portFirebirdServeur && _porteFirebird != null) return ("127.0.0.1", ((IPEndPoint)_porteFirebird.LocalEndpoint).Port);
            return (hote, port);
        }

        /// <summary>Ouvre un flux vers le service documents du PC serveur à travers le relais.</summary>
        public static Stream FluxDocuments()
        {
            // Needs the identity set by a successful Choisit. The caller owns the returned stream,
            // and the background thread disposes the tunnel client once the bridge ends.
            var tunnel = TunnelTelephone.OuvreDepuisTelephone(_identite.idRelais, _identite.idTel, _identite.cle, 'D');
            var (coteLocal, coteTunnel) = TunnelTelephone.PaireLocale();
            new Thread(() =>
            {
                using (tunnel.client) TunnelTelephone.Relie(tunnel.flux, new NetworkStream(coteTunnel, true), tunnel.idTel, tunnel.cible);
            })
            { IsBackground = true, Name = "AccesDistantDocuments" }.Start();
            return new NetworkStream(coteLocal, true);
        }

        /// <summary>
        /// Null when inactive; otherwise the name embeds this PC's phone id.
        /// </summary>
        public static string NomProgramme => Actif ? "SOFTYGESTSTOCK2-ANDROID-" + _identite.idTel : null;

        /// <summary>
        /// Listens on loopback port 0, so the system picks a free port, which Cible reads back from
        /// LocalEndpoint. Each accepted socket gets its own thread and its own relay tunnel of type
        /// cible ('F' or 'L').
        /// </summary>
        private static TcpListener Porte(char cible)
        {
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            // Copied into a local so the threads keep the identity that was current when the
            // listener was created.
            var identite = _identite;
            new Thread(() =>
            {
                while (true)
                {
                    Socket local;
                    // The loop ends when Stop (from Arrete) makes AcceptSocket throw.
                    try { local = ecoute.AcceptSocket(); }
                    catch (Exception) { break; }
                    new Thread(() => Relie(local, cible, identite)) { IsBackground = true, Name = "AccesDistant" }.Start();
                }
            })
            { IsBackground = true, Name = "AccesDistantPorte" }.Start();
            return ecoute;
        }

        private static string _serveur = "";

        /// <summary>
        /// Bridges one local client to a new tunnel until either side ends.
        /// </summary>
        private static void Relie(Socket local, char cible, (string idTel, byte[] cle, string idRelais) identite)
        {
            try
            {
                // Turns off send coalescing on the local socket, so small request and reply
                // packets go out without delay.
                local.NoDelay = true;
                var tunnel = TunnelTelephone.OuvreDepuisTelephone(identite.idRelais, identite.idTel, identite.cle, cible);
                using (tunnel.client) TunnelTelephone.Relie(tunnel.flux, new NetworkStream(local, true), tunnel.idTel, tunnel.cible);
            }
            catch (Exception)
            {
                // If the tunnel cannot be opened, the local socket is closed so the local client
                // sees the connection drop instead of waiting.
                try { local.Dispose(); } catch (Exception) { }
            }
        }
    }
}
