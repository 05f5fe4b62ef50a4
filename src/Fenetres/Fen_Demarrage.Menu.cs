/*
 * Builds the startup window's menu bar, its tab strip with the quick-entry field and its action
 * ribbon, along with the handlers behind several menu entries. Many entries check a named right
 * through Droit before opening a dialog. Many also call ApresMouvement, but only when the dialog
 * reports a change. The automatism handlers write to LOGINAUTO.ini in the folder directory and, on
 * success, update menu items whose references ConstruitMenu stored in fields. ConstruitEcran
 * assembles the lower band and the upper bars in a docking order that decides their stacking.
 * License registration depends on LicenceModifiableIci, which uses AdresseDeCePC to recognise this
 * PC.
 */
#pragma warning disable CS8604, IL3026

using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using ZalriTix.Commun;
using Syncfusion.Windows.Forms;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fenêtre de DÉMARRAGE de SoftyGest Stock — la liste des produits en plein
/// écran, des onglets pour les sections (Produits / Destinataires /
/// Fournisseurs / À commander), et un ruban de mouvements de stock qui
/// agissent sur le produit choisi dans la liste.
/// </summary>
public partial class Fen_Demarrage : Form
{
    // ============================================================ menu

    private MenuStrip ConstruitMenu()
    {
        var menu = new MenuStrip { BackColor = Color.White, Font = Theme.Police, Padding = new Padding(6, 4, 0, 4) };
        // Option returns the item it creates, so its DropDownItems serves as the parent collection
        // for the entries of that submenu.
        var fichier = Option(menu.Items, "Fichier").DropDownItems;
        // The flag is set before Close, so it is already true while the window closes; the Quitter
        // entry closes without setting it.
        Option(fichier, "Changer de dossier...", () => { _changeDossier = true; Close(); });
        Separateur(fichier);
        Option(fichier, "Quitter", Close);

        var param = Option(menu.Items, "Paramétrage").DropDownItems;
        Option(param, "Paramétrage des coordonnées de votre entreprise",
            () => { if (Fiche_Societe.Ouvre(this)) RelitSociete(); });
        Option(param, "Modifier mon mot de passe...", MonMotDePasse);
        Option(param, "Collaborateurs", () =>
        {
            // Without the P_PERSONNE right the handler stops before creating the window; the
            // welcome text is refreshed only when the collaborator window reports Modifie.
            if (!Droit("P_PERSONNE")) return;
            using var pers = new Fen_PersonneTableau();
            pers.ShowDialog(this);
            if (pers.Modifie) AfficheBienvenue();
        });
        Option(param, "Groupwares (droits d'accès)", () =>
        {
            // The window is created and disposed inside the right check, so nothing is built when
            // P_GROUPWARE is missing.
            if (Droit("P_GROUPWARE")) { using var grp = new Fen_GroupwareTableau(); grp.ShowDialog(this); }
        });
        Option(param, "Paramétrage des zones de stockage",
            () => { if (Droit("A_PARAMPC")) Tableau(new Fen_ZoneTableau(), f => f.Modifie); });
        Separateur(param);
        var tables = Option(param, "Tables").DropDownItems;
        // All five table editors require the same A_FAAEXPORT right; the sub-family table is
        // constructed with an empty string argument.
        Option(tables, "Familles", () => { if (Droit("A_FAAEXPORT")) Tableau(new Fen_FamilleTableau(), f => f.Modifie); });
        Option(tables, "Sous-familles", () => { if (Droit("A_FAAEXPORT")) Tableau(new Fen_SousFamilleTableau(""), f => f.Modifie); });
        Option(tables, "Unités de mesure", () => { if (Droit("A_FAAEXPORT")) Tableau(new Fen_UniteTableau(), f => f.Modifie); });
        Option(tables, "Matières", () => { if (Droit("A_FAAEXPORT")) Tableau(new Fen_MatiereTableau(), f => f.Modifie); });
        Option(tables, "Coloris", () => { if (Droit("A_FAAEXPORT")) Tableau(new Fen_ColorisTableau(), f => f.Modifie); });
        // These four entries open their windows without any Droit check in this handler.
        Option(tables, "Commentaires (textes métier)", () => Popup_Commentaire.Gere(this));
        Option(param, "Paramétrage Numéros Pièces Commerciales", () => Fiche_NumeroPiece.Ouvre(this));
        Option(param, "Paramétrage des Etiquettes Codes-Barres", () => Fen_EtiquetteTableau.Ouvre(this));
        Option(param, "Badges codes-barres des collaborateurs", () => Fen_ChoixEtiquettes.Utilisateurs(this));
        Separateur(param);
        Option(param, "Accès à distance (téléphones, PC portables)", () =>
        {
            // Remote access setup reuses the P_GROUPWARE right that guards the groupware window.
            if (Droit("P_GROUPWARE")) { using var tel = new Fen_Telephones(); tel.ShowDialog(this); }
        });

        var gestion = Option(menu.Items, "Gestion Stocks").DropDownItems;
        Option(gestion, "Etat des Stocks et valorisation", () => Fen_EtatStock.Affiche(this));
        Option(gestion, "Saisir l'inventaire", Inventaire);
        Option(gestion, "Suivre un inventaire", () => Fen_SuiviInventaire.Affiche(this));
        Separateur(gestion);
        // Flash(false) and Flash(true) are the same calls the ribbon's Entrée and Sortie buttons
        // make.
        Option(gestion, "Réception Marchandise en mode FLASH", () => Flash(false));
        Option(gestion, "Sortie de Marchandises en mode FLASH", () => Flash(true));
        Separateur(gestion);
        // From the menu the transfer starts with an empty product, whereas the ribbon button
        // passes the product chosen in the list.
        Option(gestion, "Transférer des marchandises d'une zone de stockage à une autre", () => Transfert(""));
        Separateur(gestion);
        // Each maintenance entry refreshes the screen through ApresMouvement only when its dialog
        // or routine returns true.
        Option(gestion, "Remise à zéro des Stocks", () => { if (Fen_RAZSTOCK.Ouvre(this)) ApresMouvement(); });
        Option(gestion, "Purge des produits obsolètes", () => { if (FEN_PurgeProduit.Ouvre(this)) ApresMouvement(); });
        Option(gestion, "Vérification cohérence des stocks (traitement long)", () => { if (Fen_ControleStock.Affiche(this)) ApresMouvement(); });
        Option(gestion, "Recalcul des stocks toutes zones sur mouvements de stock (traitement long)", () => { if (Fen_ControleStock.RecalculeAvecConfirmation()) ApresMouvement(); });
        Separateur(gestion);
        Option(gestion, "Impression Etiquettes Codes-Barres internes sur Inventaire", () => Fen_ChoixEtiquettes.Inventaire(this));
        Separateur(gestion);
        Option(gestion, "Consulter les produits à commander (stock mini atteint)", () => ChoisitSection(Section.ACommander));
        Separateur(gestion);
        Option(gestion, "Analyse des produits non retournés", () => Fen_AnalyseProduitDehors.Affiche(this));
        // ProduitChoisi can yield null, and the ?? turns that into an empty string before it
        // reaches Fen_Consommation.
        Option(gestion, "Analyse des Entrées et Sorties de stock (consommation)", () => Fen_Consommation.Affiche(this, ProduitChoisi() ?? ""));
        Option(gestion, "Consulter tous les mouvements de stock", () => TousLesMouvements(""));

        var divers = Option(menu.Items, "Divers").DropDownItems;
        Option(divers, "Liste des pièces commerciales", () => { if (FEN_PiecesCommerciales.Affiche(this, false, 0L, "")) ApresMouvement(); });
        Separateur(divers);
        Option(divers, "Changement utilisateur (Touche F1)", ChangeUtilisateur);

        var excel = Option(menu.Items, "Import/Export Excel").DropDownItems;
        // The Genre value selects what the shared import window handles, and a refresh follows
        // only when Ouvre returns true.
        Option(excel, "Importer des produits", () => { if (Fen_ImportExcel.Ouvre(this, Fen_ImportExcel.Genre.Produits)) ApresMouvement(); });
        Option(excel, "Importer des destinataires", () => { if (Fen_ImportExcel.Ouvre(this, Fen_ImportExcel.Genre.Destinataires)) ApresMouvement(); });
        Separateur(excel);
        Option(excel, "Importer un inventaire", () => { if (Fen_ImportExcel.Ouvre(this, Fen_ImportExcel.Genre.Inventaire)) ApresMouvement(); });
        Option(excel, "Importer des entrées en stock", () => { if (Fen_ImportExcel.Ouvre(this, Fen_ImportExcel.Genre.Entrees)) ApresMouvement(); });
        Option(excel, "Importer des sorties de stock", () => { if (Fen_ImportExcel.Ouvre(this, Fen_ImportExcel.Genre.Sorties)) ApresMouvement(); });
        Separateur(excel);
        Option(excel, "Exporter Base Produits", () => ExportsStock.Produits(this));
        Option(excel, "Exporter Base Destinataires", () => ExportsStock.Destinataires(this));
        Option(excel, "Exporter Inventaire par zones de stockage", () => ExportsStock.Inventaire(this));

        var aide = Option(menu.Items, "?").DropDownItems;
        Option(aide, "A propos de SoftyGest Stock®", () => { using var apropos = new FEN_APropos(); apropos.ShowDialog(this); });
        Option(aide, "Besoin d'un accès distant ?", () => { using var tips = new FEN_TIPSACCESDISTANT(); tips.ShowDialog(this); });
        Separateur(aide);
        Option(aide, "Sauvegarder les données", () =>
        {
            // Backup checks run in order: first the P_SAUVEGARDE right, then refusal over remote
            // access, then SauveEcran runs before the backup dialog opens.
            if (!Droit("P_SAUVEGARDE")) return;
            if (AccesDistant.Actif) { Outils.Info(
                "La sauvegarde ne peut pas se faire à distance." + Environment.NewLine + Environment.NewLine +
                "Lancez-la depuis un poste du bureau."); return; }
            SauveEcran();
            using var f = new FEN_Sauvegarde(); f.ShowDialog(this);
        });
        // This entry is added only if the mode is "CS" when the menu is built, so a later change
        // of mode does not add or remove it.
        if (Globales.ModeFonctionnement == "CS")
            Option(aide, "Répertoire de sauvegarde...", () =>
            {
                if (!Droit("P_SAUVEGARDE")) return;
                if (AccesDistant.Actif) { Outils.Info("Ce réglage se fait depuis un poste du bureau."); return; }
                using var f = new FEN_SauvegardeAuto(false); f.ShowDialog(this);
            });
        Option(aide, "Restaurer une sauvegarde", () =>
        {
            if (!Droit("P_RESTAURE")) return;
            // In "CS" mode the restore must run on the server PC without remote access, and no
            // other station may be connected; other modes go straight to the dialog.
            if (Globales.ModeFonctionnement == "CS")
            {
                // Restaurer remplace les bases DU SERVEUR : depuis un poste, il
                // remplacerait le fichier que le serveur est en train de servir.
                if (!Dossiers.ServeurSurCePC(Globales.gsNomBase) || AccesDistant.Actif)
                {
                    Outils.Info(
                        "La restauration se fait sur le PC serveur." + Environment.NewLine + Environment.NewLine +
                        "Lancez SoftyGest Stock sur le PC serveur, ouvrez ce dossier, puis relancez la restauration.");
                    return;
                }
                // The count test uses the full list, but the message shows at most the first ten
                // stations.
                var ailleurs = Licence.AutresPostesDuDossier();
                if (ailleurs.Count > 0)
                {
                    Outils.Info(
                        "D'autres postes sont connectés à ce dossier :" + Environment.NewLine + Environment.NewLine +
                        string.Join(Environment.NewLine, ailleurs.Take(10)) + Environment.NewLine + Environment.NewLine +
                        "Fermez SoftyGest Stock sur ces postes (et sur les téléphones), " +
                        "puis relancez la restauration.");
                    return;
                }
            }
            using var f = new FEN_Restaure(); f.ShowDialog(this);
        });
        Separateur(aide);
        // Enabled is computed once, when the menu is built; Enregistrement checks
        // LicenceModifiableIci again when the entry is clicked.
        Option(aide, "Enregistrer/désenregistrer la licence achetée de SoftyGest Stock®", Enregistrement).Enabled = LicenceModifiableIci;
        Option(aide, "Licences flottantes : postes connectés", () => { using var f = new Fen_PostesConnectes(); f.ShowDialog(this); });
        Separateur(aide);
        // Both automatism entries start disabled; nothing in this method enables them, and their
        // handlers disable them again after success.
        Menu_AnnuleAutomatisme = Option(aide, "Annuler automatisme de connexion sur ce PC", AnnuleAutomatisme);
        Menu_AnnuleAutomatisme.Enabled = false;
        Menu_AnnuleAutomatismeDossier = Option(aide, "Annuler automatisme de dossier sur ce PC", AnnuleAutomatismeDossier);
        Menu_AnnuleAutomatismeDossier.Enabled = false;
        // The item is kept in ANNULE_TOASTS so BasculeToasts can swap its label after each toggle.
        ANNULE_TOASTS = Option(aide, "Ne pas faire apparaître les messages au démarrage sur l'automatisme", BasculeToasts);
        Separateur(aide);
        Option(aide, "Importer les données d'une ancienne version", () =>
        {
            if (!Droit("P_RESTAURE")) return;
            using var f = new Fen_ImportWinDev(); f.ShowDialog(this);
        });
        Separateur(aide);

        Option(aide, "Prise de contrôle à distance (Société Assistance Exemple)", () =>
        {
            // Le programme est attendu à côté de l'exécutable ; s'il n'y est
            // pas, on le dit.
            var exe = Path.Combine(AppContext.BaseDirectory, "AideDistantBELVIDEX.exe");
            if (File.Exists(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            else
                Outils.Info("Le programme de prise de contrôle à distance (AideDistantBELVIDEX.exe) n'est pas installé.");
        });
        return menu;
    }

    private void AnnuleAutomatisme()
    {
        // Writes "0" under key LOGINAUTO, section LOGINAUTO. When IniEcrit returns false, only an
        // error message appears and the menu entry stays enabled.
        if (!Outils.IniEcrit("LOGINAUTO", "LOGINAUTO", "0", Path.Combine(Globales.RepDossier, "LOGINAUTO.ini")))
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
        else
        {
            Menu_AnnuleAutomatisme!.Enabled = false;
            Outils.Info(
                "L'automatisme de connexion a bien été annulé." + Environment.NewLine + Environment.NewLine +
                "Lors du prochain démarrage de SoftyGest Stock, il sera nécessaire de sélectionner un utilisateur et de saisir un mot de passe.");
        }
    }

    private void AnnuleAutomatismeDossier()
    {
        // Both stored folder values are cleared directly, with no write-failure check like the one
        // in AnnuleAutomatisme.
        Dossiers.DossierAuto = "";
        Globales.DossierStocké = "";
        Menu_AnnuleAutomatismeDossier!.Enabled = false;
        Outils.Info(
            "L'automatisme de sélection de Dossier bien été annulé." + Environment.NewLine + Environment.NewLine +
            "Lors du prochain démarrage de SoftyGest Stock, il sera nécessaire de sélectionner un Dossier.");
    }

    private void BasculeToasts()
    {
        var fichierIni = Path.Combine(Globales.RepDossier, "LOGINAUTO.ini");
        // A nonzero _casToast means the startup messages are hidden, so active is true when they
        // are about to be shown again. The ini value written is the new state: "0" shows them,
        // "1" hides them.
        bool active = _casToast != 0;
        if (!Outils.IniEcrit("LOGINAUTO", "TOAST", active ? "0" : "1", fichierIni))
            Outils.Info("impossible d'écrire dans le répertoire du logiciel." + Environment.NewLine + Environment.NewLine + "Traitement annulé.");
        else
        {
            // Example: with _casToast at 1, active is true, "0" is written, _casToast becomes 0
            // and the label returns to the "Ne pas faire apparaître" wording.
            _casToast = active ? 0 : 1;
            ANNULE_TOASTS!.Text = active
                ? "Ne pas faire apparaître les messages au démarrage sur l'automatisme"
                : "Faire apparaître les messages au démarrage sur l'automatisme";
            Outils.Info(active
                ? "Les messages sur l'automatisme seront bien affichés au démarrage du logiciel."
                : "Les messages sur l'automatisme ne seront plus affichés au démarrage du logiciel.");
        }
    }

    /// <summary>
    /// Licence modifiable ICI : en SOLO, ou en CLIENT/SERVEUR sur le PC qui
    /// POSSEDE la base.
    /// </summary>
    private static bool LicenceModifiableIci =>
        Globales.ModeFonctionnement != "CS"
        || Dossiers.ServeurSurCePC(Globales.gsNomBase)
        || AdresseDeCePC(Globales.gsAdresseServeur);

    /// <summary>
    /// Reconnaît une adresse (IP ou nom) qui désigne ce PC.
    /// </summary>
    private static bool AdresseDeCePC(string adresse)
    {
        // Null and blank input are normalised to an empty string, which never designates this PC.
        adresse = (adresse ?? "").Trim();
        if (adresse == "")
            return false;
        // Names are compared without regard to case, but the loopback literals must match exactly,
        // so any other address form falls through to the DNS check.
        if (adresse.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            adresse == "127.0.0.1" || adresse == "::1" ||
            adresse.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return true;
        try
        {
            // Only an IP literal can match here: a host name other than the machine name fails
            // TryParse and returns false, and any exception from the DNS lookup also gives false.
            var locaux = Dns.GetHostAddresses(Dns.GetHostName());
            return IPAddress.TryParse(adresse, out var ip) &&
                   locaux.Any(l => l.Equals(ip));
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void Enregistrement()
    {
        // The license check is repeated here, so the dialog cannot open on a PC that does not own
        // the base even if the entry is reached some other way.
        if (!LicenceModifiableIci)
            return;
        if (!Droit("P_LICENCE"))
            return;
        using var f = new Fen_Enregistrement();
        f.ShowDialog(this);
        // The folder display is refreshed after the dialog closes, whatever the user did in it.
        AfficheDossier();
    }

    // ============================================================ écran

    /// <summary>L'état de l'écran mémorisé pour le dossier.</summary>
    private string FichierEcran => Path.Combine(Globales.RepDossier, "ECRAN.INI");

    /// <summary>
    /// La ceinture du bas, de gauche à droite : colonne des accès + détail +
    /// la grille (qui prend tout ce qui reste).
    /// </summary>
    private void ConstruitEcran(Panel zone)
    {
        // The lower band puts the access column on the left, the scrollable detail on the right
        // and the list in the centre.
        var bas = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond, Padding = new Padding(0, 10, 0, 0) };
        _gauche = new Panel { Dock = DockStyle.Left, Width = 250, BackColor = Look.Fond, Padding = new Padding(0, 0, 10, 0) };
        _detail = new Panel { Dock = DockStyle.Right, Width = 380, BackColor = Look.Fond, Padding = new Padding(10, 0, 0, 0), AutoScroll = true };
        var centre = new Panel { Dock = DockStyle.Fill, BackColor = Look.Fond };
        // The Fill panel is added first and the side panels after it, so under WinForms docking
        // the sides claim their widths and centre takes what remains.
        bas.Controls.Add(centre);
        bas.Controls.Add(_detail);
        bas.Controls.Add(_gauche);

        // Both columns are filled before the band is placed into zone.
        ConstruitColonneGauche();
        ConstruitListe(centre);
        // The same rule stacks the top bars: onglets, added last, docks first and sits on top, the
        // ribbon goes beneath it, and bas fills the rest.
        zone.Controls.Add(bas);
        zone.Controls.Add(ConstruitRuban());
        zone.Controls.Add(ConstruitOnglets());
        // F1 / F2 : les raccourcis des champs, fenêtre entière.
        KeyDown += (s, e) =>
        {
            // F2 moves focus to the quick-entry field and selects its text, so a new scan or
            // reference replaces the old one.
            if (e.KeyCode == Keys.F2) { e.Handled = true; SAI_ChampCB.Focus(); SAI_ChampCB.SelectAll(); }
            // F1 goes through Protege, like the other keyboard and click actions in this file.
            if (e.KeyCode == Keys.F1) { e.Handled = true; Protege(ChangeUtilisateur); }
        };
    }

    // ============================================================ onglets

    /// <summary>
    /// Le bandeau des onglets : les quatre sections en onglets, et le champ de
    /// SAISIE RAPIDE (scan d'un code-barre ou saisie d'une référence).
    /// </summary>
    private Control ConstruitOnglets()
    {
        var bandeau = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Look.Fond };
        var onglets = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, BackColor = Look.Fond, Padding = new Padding(0, 8, 0, 0) };
        // Each tuple gives a section, its label and its symbol; only the ACommander tab gets
        // Alerte set.
        foreach (var (sec, texte, icone) in new[]
        {
            (Section.Produits, "Produits", "▣"), (Section.Destinataires, "Destinataires", "☺"),
            (Section.Fournisseurs, "Fournisseurs", "⛟"), (Section.ACommander, "À commander", "⚠"),
        })
        {
            var onglet = new OngletSection(icone, texte)
            {
                Alerte = sec == Section.ACommander,
                Margin = new Padding(0, 0, 6, 0),
            };
            // The click lambda captures cle, and _onglets keeps each tab under its section so that
            // it can be looked up later.
            var cle = sec;
            onglet.Click += (_, _) => Protege(() => ChoisitSection(cle));
            _onglets[sec] = onglet;
            onglets.Controls.Add(onglet);
        }

        // The entry area is docked right with a width of 380 and is added after the Fill tab
        // strip, so it keeps its width and the tabs take the rest.
        var saisie = new Panel { Dock = DockStyle.Right, Width = 380, BackColor = Look.Fond, Padding = new Padding(0, 10, 0, 6) };
        // The one-pixel padding over the Cadre background draws a thin border around the white
        // field.
        var cadre = new Panel { Dock = DockStyle.Fill, BackColor = Look.Cadre, Padding = new Padding(1) };
        var champ = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10, 9, 10, 0) };
        SAI_ChampCB = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 10f), PlaceholderText = "Scannez un code-barre ou tapez une référence (F2)" };
        // Enter is swallowed through SuppressKeyPress, and the search runs through Protege.
        SAI_ChampCB.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(ChercheCB); } };
        var loupe = new Label { Dock = DockStyle.Left, Width = 26, Text = "▥", Font = new Font("Segoe UI Symbol", 11f), ForeColor = Theme.Bordeaux, TextAlign = ContentAlignment.TopLeft };
        champ.Controls.Add(SAI_ChampCB);
        // The symbol label is added after the text box, so it docks left first and the text box
        // fills the remaining width.
        champ.Controls.Add(loupe);
        cadre.Controls.Add(champ);
        saisie.Controls.Add(cadre);

        bandeau.Controls.Add(onglets);
        bandeau.Controls.Add(saisie);
        return bandeau;
    }

    // ============================================================ actions

    /// <summary>
    /// Le ruban : les actions de la section en premier, puis les mouvements
    /// de stock, puis les analyses. Le groupe de la section se PEUPLE au gré
    /// des onglets.
    /// </summary>
    private Control ConstruitRuban()
    {
        var cadre = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Look.Cadre, Padding = new Padding(1) };
        var ruban = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.White, WrapContents = false, Padding = new Padding(0) };
        cadre.Controls.Add(ruban);
        // The section group starts with an empty title; its title label comes back through the out
        // parameter into _titreGroupeSection so it can be changed later.
        _actionsSection = Groupe(ruban, "", 430, out _titreGroupeSection, false);

        var entrees = Groupe(ruban, "Mouvements de stock", 300, out _, false);
        // Each tuple becomes a Bouton with its symbol, caption, tooltip and action; these four
        // actions are also reachable from the Gestion Stocks menu.
        foreach (var (icone, texte, bulle, act) in new (string, string, string, Action)[]
        {
            ("↓", "Entrée", "Réception de marchandises en mode flash : chaque produit scanné entre d'une unité", () => Flash(false)),
            ("↑", "Sortie", "Sortie de marchandises en mode flash : chaque produit scanné sort d'une unité", () => Flash(true)),
            ("⇄", "Transfert", "Transférer des marchandises d'une zone de stockage à une autre", () => Transfert(ProduitChoisi() ?? "")),
            ("☰", "Inventaire", "Saisir l'inventaire", Inventaire),
        })
            entrees.Controls.Add(Bouton(icone, texte, bulle, act));

        // The analysis group passes true as its last argument, unlike the two groups before it.
        var analyses = Groupe(ruban, "Analyses", 260, out _, true);
        foreach (var (icone, texte, bulle, act) in new (string, string, string, Action)[]
        {
            ("€", "État du stock", "Etat des stocks et valorisation", () => Fen_EtatStock.Affiche(this)),
            ("▥", "Consommation", "Analyse des entrées et sorties de stock (consommation)", () => Fen_Consommation.Affiche(this, ProduitChoisi() ?? "")),
            ("≡", "Mouvements", "Consulter tous les mouvements de stock", () => TousLesMouvements("")),
        })
            analyses.Controls.Add(Bouton(icone, texte, bulle, act));
        // The outer frame is returned, and its one-pixel padding over the Cadre colour draws the
        // ribbon's border.
        return cadre;
    }
}
