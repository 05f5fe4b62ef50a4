/*
 * Two forms manage the access-right profiles stored in GROUPWARE. Fen_GroupwareTableau lists
 * profiles by name through TableauSP, opens Fiche_GROUPWARE to create or modify one, and on delete
 * detaches every PERSONNE row that points at the profile before removing it. Fiche_GROUPWARE is
 * driven entirely by the Cases table. Each tuple gives a GROUPWARE column name, a tab index into
 * Volets and a checkbox label, so the constructor lays out tabs and checkboxes from it, Lit loads
 * each column as a 0/1 flag and Valide writes every flag back with the name. A new right needs
 * only a tuple plus the matching column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fen_GroupwareTableau : TableauSP
{
    /// <summary>Création, modification et suppression des groupwares (le "Superviseur" a forcément tous les droits).</summary>
    public Fen_GroupwareTableau()
        : base("Gestion des Groupwares", 401, 288,
            "SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY " + Bdd.Alpha("NOMGROUPWARE"),
            "IDGROUPWARE", ("NOMGROUPWARE", "Groupware (droits d'accès)", 0)) { }

    /// <summary>
    /// Opens an empty form in "Création" mode with id 0.
    /// </summary>
    protected override void Nouveau() => OuvreFiche(new Fiche_GROUPWARE("Création"));
    /// <summary>
    /// IdSelectionne is 0 when no row is selected, and then nothing opens.
    /// </summary>
    protected override void Modifier() { if (IdSelectionne != 0) OuvreFiche(new Fiche_GROUPWARE("Modif", IdSelectionne)); }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        // Same no-selection guard, followed by a yes/no confirmation before anything is written.
        if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
        // Runs before the DELETE so that no PERSONNE row is left holding an IDGROUPWARE that no
        // longer exists.
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE IDGROUPWARE = @I", ("@I", id));  // les collaborateurs redeviennent superviseurs
        Bdd.Execute("DELETE FROM GROUPWARE WHERE IDGROUPWARE = @I", ("@I", id));
        // Sets the base class's Modifie flag, then Affiche redisplays the list without the deleted
        // profile.
        Modifie = true;
        Affiche();
    }
}

public class Fiche_GROUPWARE : FicheSimple
{
    /// <summary>
    /// Tab captions. The Volet number in each Cases tuple is an index into this array, so its order
    /// matters: Volet 3, for example, is "Bons de livraison".
    /// </summary>
    private static readonly string[] Volets = { "Paramétrage", "Produits", "Destinataires", "Bons de livraison", "Fournisseurs et commandes", "Stock" };

    private readonly ChampSaisie NOMGROUPWARE;
    /// <summary>
    /// Maps each Cases column name to its checkbox. It is filled in the constructor and used by
    /// Coche, Lit and Valide.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _cases = new();

    // Une case = un droit. [L] = nom du logiciel, remplacé à l'affichage par "SelviVia Stock".
    // Volet = onglet dont la case dépend.
    internal static readonly (string Champ, int Volet, string Libelle)[] Cases =
    {
        // Volet PARAMETRAGE
        ("A_SOCIETE", 0, "Accède au paramétrage de la société"),
        ("A_PARAMPC", 0, "Accède au paramétrage des PC (zone de stockage du poste)"),
        ("A_NUMEROPIECE", 0, "Accède à la gestion des numéros des pièces commerciales"),
        ("A_ETIQUETTE", 0, "Accède au paramétrage des étiquettes codes-barres"),
        ("I_ETIQUETTEUTILISATEUR", 0, "Peut imprimer les étiquettes codes-barres des collaborateurs"),
        ("A_PIECE", 0, "Accède à la liste des pièces commerciales"),
        ("A_FAAEXPORT", 0, "Accède aux tables de paramétrage (familles, unités, matières, coloris...)"),
        ("P_LICENCE", 0, "Peut enregistrer/désenregistrer la licence de [L]"),
        ("P_SAUVEGARDE", 0, "Peut sauvegarder les données"),
        ("P_RESTAURE", 0, "Peut restaurer des données en mode monoposte"),
        // Volet PRODUITS
        ("C_PRODUIT", 1, "Peut créer des produits"),
        ("M_PRODUIT", 1, "Peut modifier des produits"),
        ("S_PRODUIT", 1, "Peut supprimer des produits"),
        ("A_IMPORTARTICLE", 1, "Peut importer des produits à partir d'un fichier Excel"),
        ("I_ETIQUETTEPRODUIT", 1, "Peut imprimer les étiquettes codes-barres des produits"),
        // Volet DESTINATAIRES
        ("C_DESTINATAIRE", 2, "Peut créer des destinataires"),
        ("M_DESTINATAIRE", 2, "Peut modifier des destinataires"),
        ("S_DESTINATAIRE", 2, "Peut supprimer des destinataires"),
        ("A_IMPORTDESTINATAIRE", 2, "Peut importer des destinataires à partir d'un fichier Excel"),
        ("I_ETIQUETTEDESTINATAIRE", 2, "Peut imprimer les étiquettes codes-barres des destinataires"),
        // Volet BONS DE LIVRAISON
        ("CA_BL", 3, "Peut créer des bons de livraison"),
        ("CA_SUPPRBL", 3, "Peut supprimer des bons de livraison"),
        ("A_BLRETOUR", 3, "Accède à la gestion des retours des bons de livraison"),
        ("M_QRETOUR", 3, "Peut modifier les quantités retournées"),
        // Volet FOURNISSEURS ET COMMANDES
        ("C_FOUR", 4, "Peut créer des fournisseurs"),
        ("M_FOUR", 4, "Peut modifier des fournisseurs"),
        ("S_FOUR", 4, "Peut supprimer des fournisseurs"),
        ("CA_CDF", 4, "Peut créer des commandes fournisseurs"),
        ("CA_SUPPRCDF", 4, "Peut supprimer des commandes fournisseurs"),
        ("CF_MODIFQ", 4, "Peut modifier les quantités commandées"),
        ("CF_PRIX", 4, "Peut modifier le prix d'un produit sur une commande"),
        ("CF_REMISE", 4, "Peut appliquer une remise sur une commande"),
        ("CF_RECEPTION", 4, "Peut réceptionner une commande"),
        ("CF_RELIQUAT", 4, "Peut supprimer le reliquat d'une commande"),
        // Volet STOCK
        ("A_ETATSTOCK", 5, "Accède à l'état des stocks et à la valorisation"),
        ("A_INVENTAIRE", 5, "Accède à la saisie des inventaires"),
        ("A_RECEPTION", 5, "Accède à la réception de marchandises (mode flash)"),
        ("A_SORTIE", 5, "Accède à la sortie de marchandises (mode flash)"),
        ("C_MVSTOCK", 5, "Peut créer des mouvements de stock"),
        ("M_MVSTOCK", 5, "Peut modifier un mouvement de stock"),
        ("S_MVSTOCK", 5, "Peut supprimer un mouvement de stock"),
        ("A_RAZSTOCK", 5, "Accède à la remise à zéro des stocks"),
        ("A_CALCULSTOCK", 5, "Peut recalculer les stocks pour tous les produits"),
        ("A_IMPORTINVENTAIRE", 5, "Peut importer un inventaire à partir d'un fichier Excel"),
        ("A_IMPORTENTREE", 5, "Peut importer des entrées en stock à partir d'un fichier Excel"),
        ("A_IMPORTSORTIE", 5, "Peut importer des sorties de stock à partir d'un fichier Excel")
    };

    /// <summary>Un onglet par volet ; les cases y sont réparties 7 par colonne, avec des boutons "Aucun" / "Tous".</summary>
    public Fiche_GROUPWARE(string mode = "Création", long id = 0)
        : base("Gestion du Groupware", 922, 427, mode, id, 829, 52)
    {
        Ajoute(new Label { Text = "Note : inutile de créer un groupware ayant tous les droits. Il suffit de ne pas sélectionner de groupware dans la fiche du collaborateur pour être \"Superviseur\"", Location = new Point(10, 35), Size = new Size(906, 20), ForeColor = Theme.Texte, Font = Theme.PoliceTitre, UseMnemonic = false });
        NOMGROUPWARE = Saisie("Nom du Groupware", 17, 64, 636, 32, 110, 50);
        var onglet = Ajoute(new OngletTelralor { Location = new Point(6, 115), Size = new Size(908, 300) });
        foreach (string v in Volets) onglet.TabPages.Add(new TabPage(v) { BackColor = Color.White });
        // Counts the checkboxes already placed on each tab and gives the slot for the next one.
        var rang = new int[Volets.Length];            // case suivante libre par colonne (7 par colonne)
        foreach (var (champ, volet, libelle) in Cases)
        {
            // Column is rang / 7 (440 px wide) and row is rang % 7 (34 px high). On the
            // Paramétrage tab, rang 7 lands at (451, 8) and rang 9 at (451, 76), so its ten boxes
            // fill one column of seven and start a second.
            var cb = new CheckBox
            {
                Text = libelle.Replace("[L]", "SelviVia Stock"), Location = new Point(11 + rang[volet] / 7 * 440, 8 + rang[volet] % 7 * 34),
                AutoSize = true, ForeColor = Theme.Texte, Font = Theme.Police, UseMnemonic = false
            };
            onglet.TabPages[volet].Controls.Add(cb);
            // A repeated column name would overwrite this entry, leaving the earlier checkbox on
            // screen but no longer read or saved.
            _cases[champ] = cb;
            rang[volet]++;
        }
        for (int i = 0; i < Volets.Length; i++)
        {
            // Copies the loop index so that each lambda captures its own tab. Capturing i would
            // give every button the final value 6, which matches no case.
            int volet = i;
            // Both buttons sit at the same top-right coordinates on every tab.
            var aucun = new BoutonCampinGest { Text = "Aucun", Location = new Point(798, 12), Size = new Size(44, 24) };
            var tous = new BoutonCampinGest { Text = "Tous", Location = new Point(844, 12), Size = new Size(44, 24) };
            aucun.Click += (s, e) => Coche(volet, false);
            tous.Click += (s, e) => Coche(volet, true);
            onglet.TabPages[i].Controls.Add(aucun);
            onglet.TabPages[i].Controls.Add(tous);
        }
    }

    /// <summary>
    /// Scans Cases for entries with this Volet index and sets their checkboxes, so only that tab
    /// changes.
    /// </summary>
    private void Coche(int volet, bool valeur)
    {
        foreach (var (champ, v, _) in Cases)
            if (v == volet) _cases[champ].Checked = valeur;
    }

    protected override bool Lit()
    {
        DataRow? row = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", Id);
        if (row == null) return false;
        NOMGROUPWARE.Valeur = Txt(row["NOMGROUPWARE"]);
        // NULL, and any value other than 1, loads as unchecked.
        foreach (var kv in _cases) kv.Value.Checked = row[kv.Key] is not DBNull && Convert.ToInt32(row[kv.Key]) == 1;
        return true;
    }

    protected override bool Valide()
    {
        // When Obligatoire.Refuse returns true, saving stops and Valide reports failure.
        if (Obligatoire.Refuse(NOMGROUPWARE, "Veuillez donner un nom à votre groupware.")) return false;
        var v = new Dictionary<string, object?> { ["NOMGROUPWARE"] = NOMGROUPWARE.Valeur.Trim() };
        // Every right column receives an explicit 1 or 0 on each save.
        foreach (var kv in _cases) v[kv.Key] = kv.Value.Checked ? 1 : 0;
        // Creation inserts the row and keeps the new key in Id; any other mode updates the row for
        // Id.
        if (ModeOuverture == "Création")
        {
            Id = Bdd.AjouteId("GROUPWARE", v, "IDGROUPWARE");
        }
        else Bdd.Modifie("GROUPWARE", v, "IDGROUPWARE", Id);
        return true;
    }
}
