/*
 * Shows a modal window to create, edit or duplicate a supplier order, and offers static entry
 * points that act on orders directly in the database. Nouvelle, Modifie and Duplique check rights,
 * then open the window. Its Load handler runs Initialisation, which locks an existing order, fills
 * the header and the grid, and lists the supplier's products. Edits in the grid recompute each
 * line total and the footer. Enregistre writes the header and all lines in one transaction, and
 * the FormClosed handler releases the lock. Supprime, CreeDepuisACommander and AnnuleReliquat work
 * on stored orders without opening the window. _etat follows the Etats table: 1 pending, 2
 * validated, 3 settled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>
/// Gestion des commandes fournisseurs.
/// </summary>
public class Fen_CommandeFournisseur : FenPiece
{
    //  Colonnes propres aux commandes fournisseurs
    private const string ColCond = "COND";    // conditionnement
    /// <summary>
    /// Quantity of packages already received on this line. A line with a non-zero value here cannot
    /// be deleted, and its ordered quantity cannot be set below it.
    /// </summary>
    private const string ColRecue = "QRECUE"; // quantité déjà reçue
    private const string ColPu = "PUHT";
    private const string ColRemise = "REMISE";
    private const string ColTotal = "TOTAL";

    /// <summary>
    /// Zero means a new order that has not been saved yet. A positive value is the key of an
    /// existing order, and it decides between insert and update in Enregistre.
    /// </summary>
    private readonly long _numCommande;
    private readonly string _fournisseur;
    /// <summary>
    /// Read only when _numCommande is 0. When positive, Initialisation copies that order's lines
    /// and comment into the new order.
    /// </summary>
    private readonly long _source; // code d'une commande à recopier (duplication)
    /// <summary>
    /// Set only after Verrous.Bloque succeeds. The FormClosed handler releases the lock only when
    /// this is true, so a window that failed to lock never releases another station's lock.
    /// </summary>
    private bool _bloque;
    /// <summary>
    /// Index into Etats, kept between 1 and 3. A new order keeps the default 1 (pending) until it
    /// is saved.
    /// </summary>
    private int _etat = 1;
    /// <summary>
    /// Visible piece number of the order. It stays empty for a new order until Enregistre assigns
    /// "CDF" plus the next counter value, and it is restored if that transaction fails.
    /// </summary>
    private string _numeroPiece = "";

    private readonly ChampSaisie SAIS_Fournisseur;
    private readonly ChampSaisie SAIS_ADRESSE;
    private readonly ChampSaisie SAIS_CODPOS;
    private readonly ChampSaisie SAIS_VILLE;
    private readonly ChampSaisie SAI_Commentaire;
    private readonly ChampDate SAIS_DATEPC;
    private readonly ChampDate SAIS_DATELIVRAISON;
    private readonly Label LibNoPC;
    private readonly Label Etat;
    private readonly Label SAIS_TOTALHT;
    private readonly BoutonCampinGest BT_CdeAttente;
    private readonly BoutonCampinGest BTN_IMPRIMER;
    private readonly DataGridView Table_Rech_ProduitFournisseur;

    /// <summary>
    /// Key of the last saved order. Nouvelle and Duplique return it when the dialog closes with OK,
    /// and CorrigeRecu also sets it after a successful correction.
    /// </summary>
    public long CommandeEnregistree { get; private set; }

    /// <summary>
    /// Only builds the layout here; nothing is read from the database. Data is loaded by
    /// Initialisation when the form loads, so a failed lookup can close the window cleanly.
    /// </summary>
    public Fen_CommandeFournisseur(long numCommande, string fournisseur, long commandeADupliquer = 0) : base("Commande fournisseur", 1240, 730)
    {
        _numCommande = numCommande;
        _fournisseur = fournisseur ?? "";
        _source = commandeADupliquer;

        LibNoPC = new Label { Location = new Point(16, 40), Size = new Size(1200, 30), Font = new Font("Segoe UI", 13F, FontStyle.Bold), ForeColor = Look.TexteTitre, UseMnemonic = false, BackColor = Look.Fond };
        Etat = new Label { Location = new Point(16, 70), Size = new Size(1200, 20), Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false, BackColor = Look.Fond };
        Controls.Add(LibNoPC);
        Controls.Add(Etat);

        //  En-tête : fournisseur à gauche, dates à droite
        var carte = Carte(16, 96, 760, 128, AnchorStyles.Top | AnchorStyles.Left);

        // Local helper that closes over carte, so every field it creates is placed on the header
        // card at the given position and size.
        ChampSaisie Saisie(string libelle, int x, int y, int largeur, int longueurMax, int largeurLibelle = 80)
        {
            var champ = new ChampSaisie { Libelle = libelle, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(largeur, 28), MaxLength = longueurMax };
            carte.Controls.Add(champ);
            return champ;
        }

        // Shown read-only; Enregistre saves _fournisseur as the supplier name, not this field's
        // value.
        SAIS_Fournisseur = Saisie("Fournisseur", 12, 10, 460, 50);
        SAIS_Fournisseur.LectureSeule = true;
        SAIS_ADRESSE = Saisie("Adresse", 12, 46, 460, 250);
        SAIS_CODPOS = Saisie("Code postal", 12, 82, 200, 10);
        SAIS_VILLE = Saisie("Ville", 222, 82, 250, 100, 40);

        SAIS_DATEPC = new ChampDate { Libelle = "Commande du", LargeurLibelle = 100, Location = new Point(500, 10), Size = new Size(240, 28) };
        SAIS_DATELIVRAISON = new ChampDate { Libelle = "Livraison le", LargeurLibelle = 100, Location = new Point(500, 46), Size = new Size(240, 28) };
        carte.Controls.Add(SAIS_DATEPC);
        carte.Controls.Add(SAIS_DATELIVRAISON);
        // Changing either date sets Modifiee. The Imprimer button and CorrigeRecu both check that
        // flag before going on.
        SAIS_DATEPC.Modification += (s, e) => Modifiee = true;
        SAIS_DATELIVRAISON.Modification += (s, e) => Modifiee = true;

        //  Commentaire
        var carteCmt = Carte(788, 96, 436, 128, AnchorStyles.Top | AnchorStyles.Left);
        SAI_Commentaire = new ChampSaisie { Libelle = "Commentaire", LibelleEnHaut = true, Location = new Point(12, 4), Size = new Size(410, 84), MaxLength = 1000, Multiligne = true };
        carteCmt.Controls.Add(SAI_Commentaire);
        var btnCmt = new BoutonCampinGest { Text = "Ajouter un texte métier...", Location = new Point(12, 94), Size = new Size(180, 24) };
        // The popup gets the current comment and its return value replaces it. Focus then goes
        // back to the scan field.
        btnCmt.Click += (s, e) => Protege(() => { SAI_Commentaire.Valeur = Popup_Commentaire.Ouvre(this, SAI_Commentaire.Valeur); FocusCB(); });
        carteCmt.Controls.Add(btnCmt);

        BandeauScan(16, 236, 1208);

        //  Table des lignes
        var carteTable = Carte(16, 292, 872, 340, AnchorStyles.Top | AnchorStyles.Left);
        ColonneTexte(ColRef, "Référence", 110, 50);
        ColonneTexte(ColLib, "Désignation", 0, 2000);
        ColonneZone();
        // Widens the zone column after ColonneZone has created it, so zone names fit.
        Table.Columns[ColZone].Width = 130; // place pour les noms de zones
        ColonneTexte(ColUnite, "Unité", 46, 3);
        ColonneNombre(ColQte, "Colis", 60);
        ColonneNombre(ColCond, "Cond.", 54, true);
        ColonneNombre(ColRecue, "Reçus", 58, true);
        ColonneNombre(ColPu, "PU HT colis", 86, false, "#,##0.00##");
        ColonneNombre(ColRemise, "Rem. %", 58, false, "#,##0.##");
        ColonneNombre(ColTotal, "Total HT", 86, true, "#,##0.00");
        carteTable.Controls.Add(Table);
        Table.CellValidating += Table_CellValidating;

        //  Boutons de la table
        int xBouton = 16;
        // Lays out six buttons in a row 110 pixels apart, starting at x = 16: the last one starts
        // at 16 + 5 × 110 = 566.
        foreach ((string libelle, string astuce, Action action) b in new List<(string, string, Action)>
        {
            ("▲  Monter", "Monter la ligne sélectionnée", () => Deplace(-1)),
            ("▼  Descendre", "Descendre la ligne sélectionnée", () => Deplace(1)),
            ("✕  Supprimer", "Supprimer la ligne sélectionnée", SupprimeLigne),
            ("Voir le produit", "Fiche du produit de la ligne sélectionnée", VoirProduit),
            ("Consommation", "Consommation du produit par mois et année", Consommation),
            ("Corriger reçu", "Corriger la quantité déjà reçue du produit de la ligne choisie", CorrigeRecu)
        })
        {
            Bouton(b.libelle, xBouton, 640, 104, 30, b.astuce, b.action, false, AnchorStyles.Top | AnchorStyles.Left);
            xBouton += 110;
        }

        SAIS_TOTALHT = new Label { Location = new Point(680, 640), Size = new Size(208, 30), TextAlign = ContentAlignment.MiddleRight, Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Look.TexteTitre, BackColor = Look.Fond, UseMnemonic = false };
        Controls.Add(SAIS_TOTALHT);

        //  Produits du fournisseur : double-clic pour ajouter
        var carteAchat = Carte(900, 292, 324, 340, AnchorStyles.Top | AnchorStyles.Left);
        var titreAchat = new Label { Text = "PRODUITS DE CE FOURNISSEUR (double-clic pour ajouter)", Dock = DockStyle.Top, Height = 26, BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = new Font("Segoe UI", 8.25F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0), UseMnemonic = false };
        Table_Rech_ProduitFournisseur = new DataGridView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            GridColor = Theme.GrisClair,
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            EnableHeadersVisualStyles = false, Font = Theme.Police,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersHeight = 28,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        StyleTable(Table_Rech_ProduitFournisseur);
        Table_Rech_ProduitFournisseur.RowTemplate.Height = 24;
        Table_Rech_ProduitFournisseur.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "LIBPROD", HeaderText = "Produit", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        Table_Rech_ProduitFournisseur.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "STOCK", HeaderText = "Stock", Width = 60, DefaultCellStyle = StyleNombre() });
        Table_Rech_ProduitFournisseur.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "STOCKMINI", HeaderText = "Mini", Width = 56, DefaultCellStyle = StyleNombre() });
        Table_Rech_ProduitFournisseur.CellFormatting += (s, e) =>
        {
            // Skips header cells (RowIndex -1) and rows not bound to a DataRowView before reading
            // the stock values.
            if (e.RowIndex < 0 || Table_Rech_ProduitFournisseur.Rows[e.RowIndex].DataBoundItem is not DataRowView drv) return;
            // Colours the row only when stock is strictly below the minimum. For example, stock 3
            // with a minimum of 5 is highlighted, while stock 5 with a minimum of 5 is not.
            if (Dec(drv["STOCK"]) < Dec(drv["STOCKMINI"])) e.CellStyle.ForeColor = Color.FromArgb(194, 65, 12); // stock mini atteint
        };
        // RowIndex >= 0 ignores double-clicks on the column header. The add runs inside Protege,
        // like the other actions.
        Table_Rech_ProduitFournisseur.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Protege(AjouteProduitFournisseur); };
        carteAchat.Controls.Add(Table_Rech_ProduitFournisseur);
        carteAchat.Controls.Add(titreAchat);

        //  Boutons d'action
        BTN_IMPRIMER = Bouton("Imprimer", 16, 684, 110, 34, "Imprimer la commande enregistrée", () =>
        {
            // Printing reads the order by _numCommande from the database, so unsaved edits do not
            // appear. Initialisation hides this button for new orders, which have no key yet.
            if (Modifiee)
                Outils.Info("Les modifications ne sont pas encore enregistrées : c'est la commande enregistrée qui sera imprimée.");
            // Prints the stored order identified by _numCommande.
            ImpressionsStock.Commande(this, _numCommande);
        }, false, AnchorStyles.Top | AnchorStyles.Left);
        Bouton("Annuler", 868, 684, 110, 34, "", Annule, false, AnchorStyles.Top | AnchorStyles.Left);
        // Saves with state 1 and skips the delivery-date check. Initialisation hides this button
        // once an order is validated.
        BT_CdeAttente = Bouton("Mettre en attente", 986, 684, 130, 34, "Enregistrer sans valider : la commande reste modifiable et ne peut pas être réceptionnée", () => Enregistre(true), false, AnchorStyles.Top | AnchorStyles.Left);
        Bouton("Valider", 1124, 684, 100, 34, "", () => Enregistre(false), true, AnchorStyles.Top | AnchorStyles.Left);

        //  Déverrouillage de la commande à la fermeture
        FormClosed += (s, e) => { if (_bloque) Verrous.Debloque("COMMANDEFOURNISSEUR", _numCommande); };
        // Initialisation runs on Load rather than in the constructor, so it can call Close() when
        // the supplier or the order is missing, or when the order is locked.
        Load += (s, e) => Protege(Initialisation);
    }

    #region Initialisation

    /// <summary>
    /// The supplier is looked up first, even for an existing order, and the window closes if it is
    /// not found. For an existing order, the steps are: read the order, take the lock, then fill
    /// the fields. A window that cannot lock therefore shows nothing.
    /// </summary>
    private void Initialisation()
    {
        DataRow? fou = Bdd.LitRecherchePremier("FOURNISSEUR", "NOMFOURNISSEUR", _fournisseur);
        if (fou is null)
        {
            Outils.Erreur("Impossible de se positionner sur le fournisseur.");
            Close();
            return;
        }
        if (_numCommande > 0)
        {
            DataRow? cde = Bdd.LitRecherchePremier("COMMANDEFOURNISSEUR", "NUMCOMMANDE", _numCommande);
            if (cde is null)
            {
                Outils.Info("Impossible de se positionner sur la commande sélectionnée.");
                Close();
                return;
            }
            _numeroPiece = Txt(cde["NUMEROPIECE"]);
            // On failure, verrouilleLe names the station that holds the order, and the window
            // closes without setting _bloque.
            if (!Verrous.Bloque("COMMANDEFOURNISSEUR", _numCommande, out string verrouilleLe))
            {
                Outils.Info("La commande n° " + _numeroPiece + " est actuellement en cours d'utilisation sur le poste : " + verrouilleLe + "." + Environment.NewLine + Environment.NewLine + "Vous ne pouvez pas y accéder pour le moment.");
                Close();
                return;
            }
            _bloque = true;
            // Keeps the stored state in the 1 to 3 range so it can index Etats. A stored 0 becomes
            // 1, and 5 becomes 3.
            _etat = Math.Clamp((int)Dec(cde["ETATCOMMANDE"]), 1, 3);
            SAIS_Fournisseur.Valeur = Txt(cde["NOMFOURNISSEUR"]);
            SAIS_ADRESSE.Valeur = Txt(cde["ADRESSE"]);
            SAIS_CODPOS.Valeur = Txt(cde["CODEPOSTAL"]);
            SAIS_VILLE.Valeur = Txt(cde["VILLE"]);
            SAI_Commentaire.Valeur = Txt(cde["OBSERVATIONS"]);
            // A missing order date falls back to today, while a missing delivery date stays empty.
            // Validating then requires a delivery date to be entered.
            SAIS_DATEPC.Valeur = cde["DATECOMMANDE"] is DateTime dpc ? dpc : DateTime.Today;
            SAIS_DATELIVRAISON.Valeur = cde["DATELIVRAISON"] is DateTime dlv ? dlv : null;
            RemplitLignes(_numCommande, avecRecus: true);
            Text = "Gestion des commandes fournisseurs : commande n° " + _numeroPiece;
            LibNoPC.Text = "Commande " + _numeroPiece + "  ·  " + _fournisseur;
            Etat.Text = Etats[_etat] + " : en cours de modification, déjà enregistrée.";
            // Only a pending order (state 1) shows "Mettre en attente", so a validated order
            // cannot go back to pending from here.
            BT_CdeAttente.Visible = _etat == 1; // seule une commande en attente peut y être remise
        }
        else
        {
            // A new order starts dated today for both order and delivery. Its address fields come
            // from the supplier record.
            SAIS_DATEPC.Valeur = DateTime.Today;
            SAIS_DATELIVRAISON.Valeur = DateTime.Today;
            SAIS_Fournisseur.Valeur = Txt(fou["NOMFOURNISSEUR"]);
            SAIS_ADRESSE.Valeur = Txt(fou["ADRESSE"]);
            SAIS_CODPOS.Valeur = Txt(fou["CODEPOSTAL"]);
            SAIS_VILLE.Valeur = Txt(fou["VILLE"]);
            BTN_IMPRIMER.Visible = false;
            Text = "Gestion des commandes fournisseurs : Numéro de commande pas encore attribué.";
            LibNoPC.Text = "Nouvelle commande  ·  " + _fournisseur;
            Etat.Text = "En cours de préparation : pas encore enregistrée (le numéro est attribué à l'enregistrement).";
            if (_source > 0)
            {
                // A duplicate copies the source lines with received quantities reset to 0, plus
                // the source comment. The header address still comes from the supplier record.
                RemplitLignes(_source, avecRecus: false);
                SAI_Commentaire.Valeur = Txt(Bdd.Valeur("SELECT OBSERVATIONS FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", _source)));
            }
        }
        RADTITRE.Text = "  " + Text;
        RemplitProduitsFournisseur();
        CalculTotaux();
        // A duplicate starts as modified because it exists only in the window; a fresh or reloaded
        // order starts unmodified.
        Modifiee = _numCommande == 0 && _source > 0; // une duplication est une commande nouvelle, à enregistrer
    }

    /// <summary>Remplit la grille avec les lignes d'une commande (création ou modification).</summary>
    private void RemplitLignes(long numCommande, bool avecRecus)
    {
        // Clears the grid and reloads the lines of numCommande in the order they were saved (line
        // id). Each total is recomputed with TotalLigne rather than read from the database. An
        // empty zone is stored in the cell as null. With avecRecus false, received quantities are
        // set to 0, which is how a duplicate starts.
        Table.Rows.Clear();
        foreach (DataRow l in Bdd.Requete("SELECT REFERENCE, LIBPROD, NOMZONE, UNITE, QUANTITE, CONDITIONNEMENT, QLIVREE, PRIXACHAT, REMISE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N ORDER BY IDLIGNECDEFOURNISSEUR", ("@N", numCommande)).Rows)
        {
            string zone = Txt(l["NOMZONE"]);
            // Registers the line's zone before the row is added, so the zone column can show it.
            ZoneConnue(zone);
            decimal qte = Dec(l["QUANTITE"]);
            decimal pu = Dec(l["PRIXACHAT"]);
            decimal rem = Dec(l["REMISE"]);
            // The unit is read through the ColUnite constant, so that constant must match a column
            // name selected by the query above.
            AjouteLigne(Txt(l["REFERENCE"]), Txt(l["LIBPROD"]), zone == "" ? null : zone, Txt(l[ColUnite]), qte,
                Dec(l["CONDITIONNEMENT"]), avecRecus ? Dec(l["QLIVREE"]) : 0m, pu, rem, TotalLigne(qte, pu, rem));
        }
    }

    /// <summary>Affiche les produits du fournisseur.</summary>
    private void RemplitProduitsFournisseur()
    {
        // Lists the active products of this supplier. Stock is the product's global stock, or,
        // when the station has a zone, the sum of stock movements in that zone.
        var parametres = new List<(string, object?)> { ("@F", _fournisseur) };
        string stock = "COALESCE(P.QSTOCK, 0)";
        if (ZonePosteNom != "")
        {
            // A product with no movement in the zone gets 0 through COALESCE.
            stock = "(SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @Z)";
            parametres.Add(("@Z", ZonePosteNom)); // stock de la zone du poste
        }
        Table_Rech_ProduitFournisseur.DataSource = Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, " + stock + " AS STOCK, COALESCE(P.STOCKMINI, 0) AS STOCKMINI FROM PRODUIT P WHERE COALESCE(P.PLUSAUTILISER, 0) = 0 AND P.NOMFOURNISSEUR = @F ORDER BY " + Bdd.Alpha("P.LIBPROD"), parametres.ToArray());
        // The column header names the zone whose stock is shown.
        Table_Rech_ProduitFournisseur.Columns[1].HeaderText = ZonePosteNom == "" ? "Stock" : "Stock " + ZonePosteNom;
    }

    #endregion

    #region Calculs

    /// <summary>
    /// Line total for q packages at price pu, less a percentage discount, rounded to 2 decimals.
    /// For example, q = 3, pu = 12.50 and remise = 10 give 12.50 × 3 × 0.90 = 33.75.
    /// </summary>
    private static decimal TotalLigne(decimal q, decimal pu, decimal remise) => Math.Round(pu * q * (1 - remise / 100), 2);

    /// <summary>
    /// A product with a zero package size is treated as size 1, so the package price is never 0
    /// because of the package size alone.
    /// </summary>
    private static decimal Cond(DataRow p)
    {
        decimal c = Dec(p["CONDITIONNEMENT"]);
        return c == 0 ? 1 : c;
    }

    /// <summary>Ligne garnie depuis un produit : prix achat au conditionnement.</summary>
    protected override void RemplitLigne(DataGridViewRow row, DataRow p)
    {
        decimal cond = Cond(p);
        decimal pu = Dec(p["PRIXACHATHT"]) * cond;
        row.Cells[ColRef].Value = Txt(p["REFERENCE"]).Trim();
        row.Cells[ColLib].Value = Txt(p["LIBPROD"]);
        row.Cells[ColZone].Value = ZonePosteNom == "" ? null : ZonePosteNom;
        row.Cells[ColUnite].Value = Txt(p[ColUnite]);
        row.Cells[ColQte].Value = 1m;
        row.Cells[ColCond].Value = cond;
        row.Cells[ColRecue].Value = 0m;
        row.Cells[ColPu].Value = pu;
        row.Cells[ColRemise].Value = 0m;
        row.Cells[ColTotal].Value = TotalLigne(1, pu, 0);
        CalculTotaux();
    }

    /// <summary>
    /// A scanned product goes through the same path as a double-click in the supplier list.
    /// </summary>
    protected override void Scanne(DataRow p) => AjouteOuCumule(p);

    /// <summary>
    /// Looks for a row with the same reference and the station's zone. If one exists, it adds one
    /// package to that row. Otherwise it adds a row with 1 package, the package price and no
    /// discount, in the station's zone or none. Either way, the quantity cell gets focus and the
    /// footer is refreshed.
    /// </summary>
    private void AjouteOuCumule(DataRow p)
    {
        string code = Txt(p["REFERENCE"]).Trim();
        var existante = LigneDuProduit(code, ZonePosteNom);
        if (existante is not null)
        {
            existante.Cells[ColQte].Value = Dec(existante.Cells[ColQte].Value) + 1;
            Table.CurrentCell = existante.Cells[ColQte];
        }
        else
        {
            decimal cond = Cond(p);
            decimal pu = Dec(p["PRIXACHATHT"]) * cond;
            int ligneAjoutee = AjouteLigne(code, Txt(p["LIBPROD"]), ZonePosteNom == "" ? null : ZonePosteNom, Txt(p[ColUnite]), 1m, cond, 0m, pu, 0m, TotalLigne(1, pu, 0));
            Table.CurrentCell = Table.Rows[ligneAjoutee].Cells[ColQte];
        }
        Modifiee = true;
        CalculTotaux();
    }

    /// <summary>
    /// Runs on a double-click in the supplier list. It commits any pending grid edit first, then
    /// reads the product again by reference to get current prices and packaging before adding it.
    /// </summary>
    private void AjouteProduitFournisseur()
    {
        if (!PeutAjouter()) return;
        if (Table_Rech_ProduitFournisseur.CurrentRow?.DataBoundItem is not DataRowView drv) return;
        Table.EndEdit();
        DataTable t = Bdd.Requete("SELECT REFERENCE, LIBPROD, UNITE, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, PRIXACHATHT, PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", drv["REFERENCE"]));
        // A reference that no longer exists in PRODUIT adds nothing and shows no toast.
        if (t.Rows.Count == 0) return;
        AjouteOuCumule(t.Rows[0]);
        Toast.Affiche("Le produit sélectionné a bien été rajouté à votre commande.", false);
    }

    /// <summary>
    /// A settled order (state 3) takes no new lines; the other states do.
    /// </summary>
    protected override bool PeutAjouter()
    {
        if (_etat == 3) { Outils.Info("Vous ne pouvez pas rajouter des articles à une commande soldée."); return false; }
        return true;
    }

    /// <summary>Prix et remise sont protégés par des droits groupware.</summary>
    protected override bool PeutModifier(DataGridViewRow ligne, string colonne)
    {
        // Only the price and discount columns need a right: CF_PRIX and CF_REMISE. All other
        // columns are always editable here.
        string? droit = colonne == ColPu ? "CF_PRIX" : colonne == ColRemise ? "CF_REMISE" : null;
        if (droit is null || Droits.VerifGroupware(droit)) return true;
        // The refusal message is posted with BeginInvoke, so it shows after the grid's current
        // event has returned instead of during it.
        BeginInvoke(new Action(() => Outils.Info("Vous n'avez pas les droits nécessaires pour réaliser cette action.")));
        return false;
    }

    protected override string MessageSansProduit(string colonne) => colonne switch
    {
        ColPu => "Avant de saisir un prix unitaire, vous devez saisir un code article.",
        ColRemise => "Avant de saisir une remise, vous devez saisir un code article.",
        _ => base.MessageSansProduit(colonne)
    };

    /// <summary>
    /// Runs on each change to quantity, price or discount. It updates that row's total and the
    /// footer; changes to other columns leave both as they are.
    /// </summary>
    protected override void ApresModificationCellule(int ligne, string colonne)
    {
        // le Total se recalcule à la volée sans attendre la sortie de la cellule
        if (colonne == ColQte || colonne == ColPu || colonne == ColRemise)
        {
            var row = Table.Rows[ligne];
            if (row.IsNewRow) return;
            row.Cells[ColTotal].Value = TotalLigne(Dec(row.Cells[ColQte].Value), Dec(row.Cells[ColPu].Value), Dec(row.Cells[ColRemise].Value));
            CalculTotaux();
        }
    }

    /// <summary>
    /// Checks a cell before the grid commits it. The new-row placeholder is skipped because it has
    /// no values to check yet.
    /// </summary>
    private void Table_CellValidating(object? sender, DataGridViewCellValidatingEventArgs e)
    {
        if (Table.Rows[e.RowIndex].IsNewRow) return;
        string colonne = Table.Columns[e.ColumnIndex].Name;
        // Reads the entered text as a number with Outils.Val, the same for both checks below.
        decimal val = Outils.Val(Convert.ToString(e.FormattedValue));
        // The ordered quantity may not go below what was already received. CancelEdit restores the
        // cell's previous value, and e.Cancel keeps the rejected entry from being committed.
        if (colonne == ColQte && val < Dec(Table.Rows[e.RowIndex].Cells[ColRecue].Value))
        {
            Outils.Info("La quantité commandée ne peut être inférieure à la quantité livrée.");
            Table.CancelEdit();
            e.Cancel = true;
        }
        else if (colonne == ColRemise && (val < 0 || val > 100))
        {
            Outils.Info("La remise est un pourcentage entre 0 et 100.");
            Table.CancelEdit();
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Sums the line totals and package counts of all rows returned by Lignes(), formats them with
    /// Fr, and shows them in the footer label.
    /// </summary>
    private void CalculTotaux()
    {
        decimal ht = 0, colis = 0;
        foreach (DataGridViewRow l in Lignes())
        {
            ht += Dec(l.Cells[ColTotal].Value);
            colis += Dec(l.Cells[ColQte].Value);
        }
        SAIS_TOTALHT.Text = colis.ToString("#,##0.##", Fr) + " colis · " + ht.ToString("#,##0.00", Fr) + " " + Globales.NomDevise + " HT";
    }

    /// <summary>
    /// The order total saved in the header: the sum of line totals, rounded to 2 decimals.
    /// </summary>
    private decimal TotalHT() => Math.Round(Lignes().Sum(l => Dec(l.Cells[ColTotal].Value)), 2);

    #endregion

    #region Gestion de la grille

    /// <summary>
    /// Commits any pending edit, then removes the selected row unless it has received quantities.
    /// Focus goes back to the scan field in every case.
    /// </summary>
    private void SupprimeLigne()
    {
        Table.EndEdit();
        var l = LigneChoisie();
        if (l is null) { FocusCB(); return; }
        if (Dec(l.Cells[ColRecue].Value) != 0)
        {
            Outils.Info("Vous ne pouvez pas supprimer un produit que vous avez déjà réceptionné partiellement ou totalement.");
            FocusCB();
            return;
        }
        Table.Rows.Remove(l);
        Modifiee = true;
        CalculTotaux();
        FocusCB();
    }

    /// <summary>
    /// With no row selected, the consumption window opens with an empty reference.
    /// </summary>
    private void Consommation()
    {
        var l = LigneChoisie();
        Fen_Consommation.Affiche(this, l is null ? "" : Txt(l.Cells[ColRef].Value).Trim());
        FocusCB();
    }

    /// <summary>
    /// Works only on a saved order. It warns first when there are unsaved edits, because a
    /// successful correction reloads the lines from the database and drops those edits. The state
    /// is read again after the correction, which may have changed it.
    /// </summary>
    private void CorrigeRecu()
    {
        var l = LigneChoisie();
        if (_numCommande == 0 || l is null)
        {
            Outils.Info("Sélectionnez d'abord la ligne d'un produit déjà reçu.");
            FocusCB();
            return;
        }
        if (Modifiee && !Outils.OuiNon("Les modifications de cette commande ne sont pas enregistrées et seront perdues." + Environment.NewLine + Environment.NewLine + "Voulez-vous continuer ?"))
            return;
        //  Corrige la quantité déjà reçue de la ligne sélectionnée, puis recharge la
        //  commande (les autres modifications non enregistrées sont abandonnées).
        if (Fen_CorrectionQuantite.CorrigeReception(this, _numCommande, Txt(l.Cells[ColRef].Value).Trim()))
        {
            // Reloads with received quantities, so the grid shows the corrected value.
            RemplitLignes(_numCommande, avecRecus: true);
            _etat = Math.Clamp((int)Dec(Bdd.Valeur("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", _numCommande))), 1, 3);
            CalculTotaux();
            Modifiee = false;
            CommandeEnregistree = _numCommande;
        }
        FocusCB();
    }

    #endregion

    #region Enregistrement

    /// <summary>
    /// Checks run in this order: delivery date (skipped when saving as pending), at least one line,
    /// zones, order date, then the person who validates. Any failure returns and keeps the window
    /// open. The header and lines are then written in one transaction.
    /// </summary>
    private void Enregistre(bool attente)
    {
        Table.EndEdit();
        MasqueListe();
        if (!attente && SAIS_DATELIVRAISON.Valeur is null)
        {
            Outils.Info("Vous n'avez pas saisi de date de livraison.");
            return;
        }
        // Lignes() is copied to a list once, so the state calculation and the insert loop use the
        // same rows.
        var lignes = Lignes().ToList();
        if (lignes.Count == 0)
        {
            Outils.Info("Votre commande est vide.");
            FocusCB();
            return;
        }
        if (!ControleZones(lignes)) return;
        if (SAIS_DATEPC.Valeur is null)
        {
            Outils.Info("La date de la commande est obligatoire.");
            return;
        }
        long clePersonne = PersonneQuiValide("CA_CDF");
        // A returned key of 0 means no person validated, so nothing is saved.
        if (clePersonne == 0) { FocusCB(); return; }

        // Pending saves as 1. Otherwise the order is 3 when every line has received at least its
        // ordered quantity, and 2 when any line has not. For example, lines at 5/5 and 2/2 give 3,
        // while one line at 1/3 gives 2.
        int etat = attente ? 1 : lignes.All(l => Dec(l.Cells[ColRecue].Value) >= Dec(l.Cells[ColQte].Value)) ? 3 : 2;
        var rangee = new Dictionary<string, object?>
        {
            ["DATECOMMANDE"] = SAIS_DATEPC.Valeur.Value.Date,
            ["TOTALHT"] = TotalHT(),
            ["NOMFOURNISSEUR"] = _fournisseur,
            ["ADRESSE"] = VideEnNull(SAIS_ADRESSE.Valeur),
            ["CODEPOSTAL"] = VideEnNull(SAIS_CODPOS.Valeur),
            ["VILLE"] = VideEnNull(SAIS_VILLE.Valeur),
            ["ETATCOMMANDE"] = etat,
            ["OBSERVATIONS"] = VideEnNull(SAI_Commentaire.Valeur),
            ["DATELIVRAISON"] = SAIS_DATELIVRAISON.Valeur?.Date ?? (object)DBNull.Value
        };

        // Keeps the key and the piece number from before the save, so a failed transaction can
        // restore the piece number.
        long numeroC = _numCommande;
        string numero = _numeroPiece;
        Cursor = Cursors.WaitCursor;
        Bdd.TransactionDebut();
        try
        {
            if (_numCommande == 0)
            {
                // The piece number and the new key are taken inside the transaction, so a rollback
                // also undoes them in the database.
                _numeroPiece = "CDF" + NumeroSuivant("NUMEROCDE").ToString(CultureInfo.InvariantCulture);
                rangee["NUMEROPIECE"] = _numeroPiece;
                rangee["PECLEUNIK"] = clePersonne;
                numeroC = Bdd.AjouteId("COMMANDEFOURNISSEUR", rangee, "NUMCOMMANDE");
            }
            else
            {
                // An existing order has all its lines deleted and written again from the grid.
                // Received quantities come back from the grid cells, and line ids follow the grid
                // order.
                Bdd.Execute("DELETE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", _numCommande));
                Bdd.Modifie("COMMANDEFOURNISSEUR", rangee, "NUMCOMMANDE", _numCommande);
            }
            foreach (DataGridViewRow l in lignes)
            {
                Bdd.Ajoute("LIGNECDEFOURNISSEUR", new Dictionary<string, object?>
                {
                    ["NUMCOMMANDE"] = numeroC,
                    ["REFERENCE"] = Txt(l.Cells[ColRef].Value).Trim(),
                    ["LIBPROD"] = Txt(l.Cells[ColLib].Value),
                    ["QUANTITE"] = Dec(l.Cells[ColQte].Value),
                    ["REMISE"] = Dec(l.Cells[ColRemise].Value),
                    ["PRIXACHAT"] = Dec(l.Cells[ColPu].Value),
                    ["QLIVREE"] = Dec(l.Cells[ColRecue].Value),
                    ["UNITE"] = VideEnNull(Txt(l.Cells[ColUnite].Value)),
                    ["CONDITIONNEMENT"] = Dec(l.Cells[ColCond].Value),
                    ["NOMZONE"] = Txt(l.Cells[ColZone].Value)
                });
            }
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            // After a rollback, the cursor and the piece number are reset, and the window stays
            // open with the user's edits.
            Bdd.TransactionAnnule();
            Cursor = Cursors.Default;
            _numeroPiece = numero;
            ErreurTransaction(ex);
            return;
        }
        Cursor = Cursors.Default;
        // On success, the key is published, the user is offered printing after a validation, and
        // the dialog closes with OK.
        CommandeEnregistree = numeroC;
        if (attente)
            Outils.Info("La commande " + _numeroPiece + " a été mise en attente.");
        else if (Outils.OuiNon("La commande " + _numeroPiece + (etat == 3 ? " a été enregistrée (soldée : tout est reçu)." : " a été enregistrée.") + Environment.NewLine + "Souhaitez-vous l'imprimer ?"))
            ImpressionsStock.Commande(this, numeroC);
        DialogResult = DialogResult.OK;
        Close();
    }

    #endregion

    #region Liste des commandes

    /// <summary>
    /// Index 0 is empty so states 1 to 3 can index this array directly.
    /// </summary>
    private static readonly string[] Etats = ["", "En attente", "Validée", "Soldée"];

    /// <summary>
    /// Applies to every entry point. The user needs the CA_CDF right and a valid setup. When
    /// creating, if the program is not activated (Globales.gbActivé), creation stops once more than
    /// 30 orders exist.
    /// </summary>
    private static bool Controles(bool creation)
    {
        if (!Droits.Autorise("CA_CDF")) return false;
        if (!ControleParametrage(true)) return false;
        if (creation && !Globales.gbActivé && System.Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM COMMANDEFOURNISSEUR")) > 30)
        {
            Outils.Info("Vous ne pouvez plus créer de commandes dans cette version DEMO");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the stored state of an order as an integer.
    /// </summary>
    private static int EtatDe(long numCommande) => (int)Dec(Bdd.Valeur("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", numCommande)));

    /// <summary>Création d'une nouvelle commande pour le fournisseur donné par son nom. Renvoie son code, ou 0.</summary>
    public static long Nouvelle(IWin32Window? parent, string fournisseur)
    {
        if (!Controles(creation: true)) return 0;
        using var frm = new Fen_CommandeFournisseur(0, fournisseur);
        return frm.ShowDialog(parent) == DialogResult.OK ? frm.CommandeEnregistree : 0;
    }

    /// <summary>Modification d'une commande : renvoie true si elle a été enregistrée.</summary>
    public static bool Modifie(IWin32Window? parent, long numCommande)
    {
        if (!Controles(creation: false)) return false;
        // The supplier name is read from the order itself, and a missing order stops here before
        // any window opens.
        object fou = Bdd.Valeur("SELECT NOMFOURNISSEUR FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", numCommande));
        if (fou is null || fou is DBNull) { Outils.Info("Impossible de se positionner sur la commande sélectionnée."); return false; }
        // A settled order cannot be opened for editing.
        if (EtatDe(numCommande) == 3) { Outils.Info("Vous ne pouvez pas modifier une commande soldée."); return false; }
        using var frm = new Fen_CommandeFournisseur(numCommande, Convert.ToString(fou));
        return frm.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>Duplication d'une commande : ouvre une nouvelle commande recopiée. Renvoie son code, ou 0.</summary>
    public static long Duplique(IWin32Window? parent, long numCommande)
    {
        if (!Controles(creation: true)) return 0;
        if (!Outils.OuiNon("Etes vous certain de vouloir dupliquer cette commande ?")) return 0;
        object fou = Bdd.Valeur("SELECT NOMFOURNISSEUR FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", numCommande));
        if (fou is null || fou is DBNull) return 0;
        using var frm = new Fen_CommandeFournisseur(0, Convert.ToString(fou), numCommande);
        return frm.ShowDialog(parent) == DialogResult.OK ? frm.CommandeEnregistree : 0;
    }

    /// <summary>
    /// Checks run before anything is deleted: the CA_SUPPRCDF right, the order not settled, no line
    /// with a received quantity, user confirmation, and no lock held by another station. Only then
    /// is the header row deleted.
    /// </summary>
    public static bool Supprime(long numCommande)
    {
        if (!Droits.Autorise("CA_SUPPRCDF")) return false;
        if (EtatDe(numCommande) == 3) { Outils.Info("Vous ne pouvez pas supprimer une commande intégralement soldée."); return false; }
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N AND COALESCE(QLIVREE, 0) <> 0", ("@N", numCommande))) > 0) { Outils.Info("Vous ne pouvez pas supprimer une commande pour laquelle des réceptions de marchandises ont été constatées."); return false; }
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer cette commande ?" + Environment.NewLine + "ATTENTION : opération irréversible !")) return false;
        // Only reads who holds the lock, without taking it. A non-empty station name means another
        // window has the order open.
        string qui = Verrous.BloquePar("COMMANDEFOURNISSEUR", numCommande);
        if (qui != "") { Outils.Info("Cette commande est actuellement en cours d'utilisation sur le poste : " + qui + "."); return false; }
        Bdd.Execute("DELETE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", numCommande));
        return true;
    }

    /// <summary>
    /// Crée, depuis la liste des articles à commander, une commande EN ATTENTE par fournisseur
    /// pour les produits dont la quantité proposée est positive. Les produits sans fournisseur
    /// sont laissés de côté. Renvoie les numéros de commande créés.
    /// </summary>
    public static List<(long num, string numeroPiece)> CreeDepuisACommander(List<DataRow> produits, string zone)
    {
        var crees = new List<(long, string)>();
        if (!Controles(creation: true)) return crees;
        // An empty zone falls back to the station's zone, which is written on every line.
        if (zone == "") zone = ZonePoste.Nom;
        produits = produits.Where(r => Dec(r["PROPOSE"]) > 0).ToList();
        if (produits.Count == 0) { Outils.Info("Tous les produits de la liste sont déjà en commande : aucune commande à créer."); return crees; }
        int sansFournisseur = produits.Count(r => Txt(r["NOMFOURNISSEUR"]).Trim() == "");
        var groupes = produits.Where(r => Txt(r["NOMFOURNISSEUR"]).Trim() != "").GroupBy(r => Txt(r["NOMFOURNISSEUR"])).ToList();
        if (groupes.Count == 0) { Outils.Info("Aucun des produits listés n'a de fournisseur : aucune commande ne peut être créée."); return crees; }
        if (!Outils.OuiNon("Créer " + groupes.Count + " commande(s) en attente (une par fournisseur) pour la zone " + zone + " ?" + (sansFournisseur > 0 ? Environment.NewLine + Environment.NewLine + sansFournisseur + " produit(s) sans fournisseur seront laissés de côté." : ""))) return crees;
        long clePersonne = Mouvements.PersonneQuiValide(Form.ActiveForm, "CA_CDF");
        if (clePersonne == 0) return crees;
        foreach (var groupe in groupes)
        {
            Bdd.TransactionDebut();
            try
            {
                string numero = "CDF" + NumeroSuivant("NUMEROCDE").ToString(CultureInfo.InvariantCulture);
                var fou = Bdd.LitRecherchePremier("FOURNISSEUR", "NOMFOURNISSEUR", groupe.Key);
                long numCde = Bdd.AjouteId("COMMANDEFOURNISSEUR", new Dictionary<string, object?>
                {
                    ["NUMEROPIECE"] = numero, ["DATECOMMANDE"] = DateTime.Today, ["DATELIVRAISON"] = DateTime.Today.AddDays(7),
                    ["TOTALHT"] = 0m, ["NOMFOURNISSEUR"] = groupe.Key, ["ETATCOMMANDE"] = 1,
                    ["PECLEUNIK"] = clePersonne, ["ADRESSE"] = fou is null ? DBNull.Value : fou["ADRESSE"], ["CODEPOSTAL"] = fou is null ? DBNull.Value : fou["CODEPOSTAL"], ["VILLE"] = fou is null ? DBNull.Value : fou["VILLE"]
                }, "NUMCOMMANDE");
                decimal ht = 0;
                foreach (var r in groupe)
                {
                    var p = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", Txt(r["REFERENCE"]));
                    // A reference missing from PRODUIT is skipped, and that order is created
                    // without it.
                    if (p is null) continue;
                    decimal cond = Dec(p["CONDITIONNEMENT"]) == 0 ? 1 : Dec(p["CONDITIONNEMENT"]);
                    // The proposed quantity is in units, converted to whole packages and rounded
                    // up, with at least 1. For example, 25 units in packages of 12 give 3
                    // packages, and 0.5 units give 1.
                    decimal q = Math.Max(1, Math.Ceiling(Dec(r["PROPOSE"]) / cond));
                    decimal pu = Dec(p["PRIXACHATHT"]) * cond;
                    ht += TotalLigne(q, pu, 0);
                    Bdd.Ajoute("LIGNECDEFOURNISSEUR", new Dictionary<string, object?>
                    {
                        ["NUMCOMMANDE"] = numCde, ["REFERENCE"] = Txt(p["REFERENCE"]).Trim(), ["LIBPROD"] = Txt(p["LIBPROD"]),
                        ["QUANTITE"] = q, ["REMISE"] = 0m, ["PRIXACHAT"] = pu, ["QLIVREE"] = 0m,
                        ["UNITE"] = VideEnNull(Txt(p["UNITE"])), ["CONDITIONNEMENT"] = cond, ["NOMZONE"] = zone
                    });
                }
                // The header total is written after the lines, as the sum of the rounded line
                // totals without discount.
                Bdd.Execute("UPDATE COMMANDEFOURNISSEUR SET TOTALHT = @T WHERE NUMCOMMANDE = @N", ("@T", ht), ("@N", numCde));
                Bdd.TransactionFin();
                crees.Add((numCde, numero));
            }
            catch (Exception ex)
            {
                Bdd.TransactionAnnule();
                ErreurTransaction(ex);
                break;
            }
        }
        return crees;
    }

    /// <summary>
    /// Annule le reliquat d'une commande (toutes les lignes commandées = livrées, état soldé).
    /// Renvoie true si l'annulation a eu lieu.
    /// </summary>
    public static bool AnnuleReliquat(long numCommande)
    {
        if (!Droits.Autorise("CF_RELIQUAT")) return false;
        if (!ControleParametrage(false)) return false;
        if (EtatDe(numCommande) != 2) { Outils.Info("Seul le reliquat d'une commande validée (et pas encore soldée) peut être annulé."); return false; }
        string qui = Verrous.BloquePar("COMMANDEFOURNISSEUR", numCommande);
        if (qui != "") { Outils.Info("Cette commande est actuellement en cours d'utilisation sur le poste : " + qui + "."); return false; }
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer le reliquat de la commande sélectionnée." + Environment.NewLine + Environment.NewLine + "Attention : les quantités commandées seront modifiées par les quantités livrées.")) return false;
        Bdd.TransactionDebut();
        try
        {
            // For example, a line ordered at 10 packages at 5.00 with 6 received becomes 6
            // packages, and the recomputed total counts 30.00 for it.
            Bdd.Execute("UPDATE LIGNECDEFOURNISSEUR SET QUANTITE = COALESCE(QLIVREE, 0) WHERE NUMCOMMANDE = @N", ("@N", numCommande));
            Bdd.Execute(
                "UPDATE COMMANDEFOURNISSEUR C SET C.ETATCOMMANDE = 3" +
                ", C.TOTALHT = COALESCE((SELECT SUM(ROUND(L.QUANTITE * L.PRIXACHAT * (100 - COALESCE(L.REMISE, 0)) / 100, 2)) FROM LIGNECDEFOURNISSEUR L WHERE L.NUMCOMMANDE = C.NUMCOMMANDE), 0) WHERE C.NUMCOMMANDE = @N",
                ("@N", numCommande));
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            Bdd.TransactionAnnule();
            ErreurTransaction(ex);
            return false;
        }
        return true;
    }

    #endregion
}
