/*
 * Moves a quantity of one product from one storage zone to another by writing a negative movement
 * in the source zone and a positive one in the destination, both inside a single transaction. A
 * product is picked by scanning or typing in the code field (Cherche) or by a reference passed to
 * Ouvre. Prend then loads its row into _produit, which AfficheStock and Transfere read. The zone
 * combos and the quantity field feed Transfere, which validates, asks for a validating user,
 * writes both movements and resets the form through NonTrouve for the next product. Event handlers
 * go through Protege, so an exception is reported instead of leaving the handler.
 */
using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Transfert de marchandises d'une zone de stockage à une autre.
    /// </summary>
    public class Fen_TransfertInterZone : FenetreTitre
    {
        private readonly TextBox SAI_ChampCB;
        private readonly ChampCombo COMBO_ZONESORTIE;
        private readonly ChampCombo COMBO_ZONEENTREE;
        private readonly ChampSaisie Sai_Quantite;
        private readonly Label Lib_ProduitTrouve;
        private readonly Label Lib_Stock;
        private readonly Label Lib_Dernier;
        /// <summary>
        /// Row of the selected product, or null when none is selected; Transfere refuses to run
        /// while it is null and AfficheStock does nothing.
        /// </summary>
        private DataRow _produit;

        /// <summary>True si au moins un transfert a été validé.</summary>
        public bool Modifie { get; private set; }

        /// <summary>
        /// A non-empty reference preselects that product once the form loads.
        /// </summary>
        public Fen_TransfertInterZone(string reference = "") : base("Transférer des marchandises d'une zone de stockage à une autre", 640, 420, false)
        {
            BackColor = Look.Fond;
            BoutonsTitre(false, false);

            Panel Carte = new Panel { Location = new Point(16, 44), Size = new Size(608, 314) };
            Look.Carte(Carte);
            Panel Contenu = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Carte.Controls.Add(Contenu);
            Controls.Add(Carte);

            Contenu.Controls.Add(new Label { Text = "Produit", Location = new Point(14, 18), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
            SAI_ChampCB = new TextBox { Location = new Point(130, 14), Size = new Size(320, 26), Font = new Font("Segoe UI", 10F), PlaceholderText = "Scannez ou tapez la référence, puis Entrée" };
            SAI_ChampCB.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    // Enter in the code field searches and Enter in the quantity field transfers,
                    // so scan, Enter, Enter completes a transfer of the default quantity.
                    Protege(Cherche);
                }
            };
            Contenu.Controls.Add(SAI_ChampCB);
            Lib_ProduitTrouve = new Label { Location = new Point(14, 52), Size = new Size(576, 26), Font = new Font("Segoe UI", 11F, FontStyle.Bold), ForeColor = Look.TexteTitre, UseMnemonic = false, AutoEllipsis = true };
            Lib_Stock = new Label { Location = new Point(14, 78), Size = new Size(576, 20), Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false };
            Contenu.Controls.Add(Lib_ProduitTrouve);
            Contenu.Controls.Add(Lib_Stock);

            // Both combos are filled from this one zone table, ordered through Bdd.Alpha on
            // NOMZONE.
            DataTable Zones = Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE"));
            COMBO_ZONESORTIE = new ChampCombo { Libelle = "De la zone", LargeurLibelle = 116, Location = new Point(14, 112), Size = new Size(400, 26) };
            COMBO_ZONEENTREE = new ChampCombo { Libelle = "Vers la zone", LargeurLibelle = 116, Location = new Point(14, 148), Size = new Size(400, 26) };
            COMBO_ZONESORTIE.Remplit(Zones, "NOMZONE", "NOMZONE", null);
            COMBO_ZONEENTREE.Remplit(Zones, "NOMZONE", "NOMZONE", null);
            // Both zones start on the workstation zone, so one of them must be changed before
            // Transfere accepts the pair.
            COMBO_ZONESORTIE.Valeur = ZonePoste.Nom;
            COMBO_ZONEENTREE.Valeur = ZonePoste.Nom;
            // Changing either zone refreshes the stock line for the current product.
            COMBO_ZONESORTIE.SelectionLigne += delegate { AfficheStock(); };
            COMBO_ZONEENTREE.SelectionLigne += delegate { AfficheStock(); };
            Contenu.Controls.Add(COMBO_ZONESORTIE);
            Contenu.Controls.Add(COMBO_ZONEENTREE);

            Sai_Quantite = new ChampSaisie { Libelle = "Quantité", LargeurLibelle = 116, Location = new Point(14, 186), Size = new Size(240, 28), MaxLength = 20, AlignementDroite = true, Valeur = "1" };
            Sai_Quantite.Saisie.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true;
                    Protege(Transfere);
                }
            };
            Contenu.Controls.Add(Sai_Quantite);
            BoutonCampinGest ST_Plus = new BoutonCampinGest { Text = "+", Location = new Point(262, 188), Size = new Size(28, 24) };
            BoutonCampinGest ST_Moins = new BoutonCampinGest { Text = "−", Location = new Point(294, 188), Size = new Size(28, 24) };
            // Adds 1 to the parsed quantity, so 2.5 becomes 3.5; the result is written back in
            // French format.
            ST_Plus.Click += delegate { Sai_Quantite.Valeur = (Outils.Val(Sai_Quantite.Valeur) + 1M).ToString("0.##", Fr); };
            ST_Moins.Click += delegate
            {
                decimal Q = Outils.Val(Sai_Quantite.Valeur);
                // Decrements only when the value is above 1, so 1 stays 1 while 1.5 becomes 0.5.
                if (Q > 1M) Sai_Quantite.Valeur = (Q - 1M).ToString("0.##", Fr);
            };
            Contenu.Controls.Add(ST_Plus);
            Contenu.Controls.Add(ST_Moins);

            Lib_Dernier = new Label { Location = new Point(14, 230), Size = new Size(576, 70), Font = Theme.Police, ForeColor = Color.FromArgb(30, 86, 49), UseMnemonic = false };
            Contenu.Controls.Add(Lib_Dernier);

            BoutonCampinGest BT_Fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(384, 370), Size = new Size(110, 34) };
            BT_Fermer.Click += delegate { Close(); };
            BoutonCampinGest BT_Go = new BoutonCampinGest { Text = "Transférer", Location = new Point(502, 370), Size = new Size(122, 34), Principal = true };
            BT_Go.Click += delegate { Protege(Transfere); };
            Controls.Add(BT_Fermer);
            Controls.Add(BT_Go);
            CancelButton = BT_Fermer;

            // Starts in the no-product state, which clears the labels and sets the quantity to 1.
            NonTrouve();
            Load += delegate
            {
                // Preloading waits for Load, when the controls exist, and goes through Protege so
                // a failing lookup is reported while the window still opens.
                if (reference != "") Protege(delegate { Prend(reference); });
            };
            // A product taken at Load keeps the focus on the quantity.
            Shown += delegate { (_produit == null ? SAI_ChampCB : Sai_Quantite.Saisie).Focus(); };
        }

        /// <summary>
        /// Runs the action and passes any exception to JournalErreurs.Affiche with a generic window
        /// message, instead of letting it leave the event handler.
        /// </summary>
        private void Protege(Action A)
        {
            try
            {
                A();
            }
            catch (Exception Err)
            {
                JournalErreurs.Affiche(Err, "Une erreur est survenue dans la fenêtre");
            }
        }

        /// <summary>
        /// Clears the selection and returns the form to its scan-ready state; Transfere calls it
        /// last, after it has used Lib_ProduitTrouve.
        /// </summary>
        private void NonTrouve()
        {
            _produit = null;
            Lib_ProduitTrouve.Text = "Aucun produit sélectionné";
            Lib_Stock.Text = "";
            Sai_Quantite.Valeur = "1";
            SAI_ChampCB.Text = "";
            SAI_ChampCB.Focus();
        }

        private void Cherche()
        {
            string Code = SAI_ChampCB.Text.Trim();
            if (Code == "") return;
            // Tries the standard barcode, then the custom barcode, then the reference ignoring
            // case; each query runs only if the previous one returned null.
            object Ref = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODE = @C", ("@C", Code))
                      ?? Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODEPERSO = @C", ("@C", Code))
                      ?? Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@C)", ("@C", Code));
            // A DBNull result ends the chain above and is handled here like no match.
            if (Ref == null || Ref is DBNull)
            {
                System.Media.SystemSounds.Hand.Play();
                Outils.Info("Aucun produit ne correspond à « " + Code + " ».");
                NonTrouve();
                return;
            }
            System.Media.SystemSounds.Beep.Play();
            // Only the reference is kept; Prend reloads the full row, so this path and the
            // preselected reference share the same code.
            Prend(Convert.ToString(Ref));
        }

        private void Prend(string reference)
        {
            // A null row, such as a reference passed to Ouvre that matches no product, resets the
            // form without a message.
            _produit = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", reference);
            if (_produit == null)
            {
                NonTrouve();
                return;
            }
            Lib_ProduitTrouve.Text = Mouvements.Txt(_produit["REFERENCE"]).Trim() + "  ·  " + Mouvements.Txt(_produit["LIBPROD"]);
            Sai_Quantite.Valeur = "1";
            SAI_ChampCB.Text = "";
            AfficheStock();
            // Focus moves to the quantity with its text selected, so typed digits replace the
            // default 1.
            Sai_Quantite.Saisie.Focus();
            Sai_Quantite.Saisie.SelectAll();
        }

        /// <summary>
        /// Builds one line with the source stock, the destination stock and the PMP; the #,##0.00##
        /// format keeps two to four decimals, so 12.5 shows 12,50.
        /// </summary>
        private void AfficheStock()
        {
            if (_produit == null) return;
            string Ref = Mouvements.Txt(_produit["REFERENCE"]);
            string Sortie = COMBO_ZONESORTIE.ValeurTexte;
            string Entree = COMBO_ZONEENTREE.ValeurTexte;
            // The destination stock is left out when no destination is chosen or when it equals
            // the source, so a shared zone appears only once.
            Lib_Stock.Text = (Sortie == "" ? "" : "Stock " + Sortie + " : " + Mouvements.StockZone(Ref, Sortie).ToString("#,##0.##", Fr))
                + (Entree == "" || Entree == Sortie ? "" : "     Stock " + Entree + " : " + Mouvements.StockZone(Ref, Entree).ToString("#,##0.##", Fr))
                + "     PMP : " + Mouvements.Dec(_produit["PMP"]).ToString("#,##0.00##", Fr);
        }

        /// <summary>
        /// Checks run in this order: product, both zones, distinct zones, positive quantity, demo
        /// limit; each failure returns without writing anything.
        /// </summary>
        private void Transfere()
        {
            if (_produit == null)
            {
                Outils.Info("Aucun produit sélectionné pour le moment.");
                SAI_ChampCB.Focus();
                return;
            }
            string Sortie = COMBO_ZONESORTIE.ValeurTexte;
            string Entree = COMBO_ZONEENTREE.ValeurTexte;
            if (Sortie == "" || Entree == "")
            {
                Outils.Info("Choisissez les deux zones de stockage.");
                return;
            }
            if (Sortie == Entree)
            {
                Outils.Info("Vos 2 zones de stockage pour le transfert sont identiques.");
                return;
            }
            decimal Quantite = Outils.Val(Sai_Quantite.Valeur);
            if (Quantite <= 0M)
            {
                Outils.Info("Votre quantité est à zéro.");
                Sai_Quantite.Saisie.Focus();
                return;
            }
            if (Mouvements.LimiteDemo()) return;

            string Ref = Mouvements.Txt(_produit["REFERENCE"]);
            // Source stock is read at transfer time, and going below it needs confirmation: asking
            // for 5 with 3 in stock warns before leaving -2.
            decimal Stock = Mouvements.StockZone(Ref, Sortie);
            if (Quantite > Stock && !Outils.OuiNon("La zone " + Sortie + " n'a que " + Stock.ToString("#,##0.##", Fr) + " en stock pour ce produit."
                + Environment.NewLine + "Son stock deviendra négatif." + Environment.NewLine + Environment.NewLine + "Voulez-vous transférer quand même ?"))
            {
                return;
            }
            // The returned user id is recorded on both movements; 0 cancels the transfer.
            long Utilisateur = Mouvements.PersonneQuiValide(this, "A_SORTIE");
            if (Utilisateur == 0) return;
            // PMP is read again from the database instead of from _produit, and the same value
            // values both movements.
            decimal PMP = Mouvements.Dec(Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", Ref)));
            // Both movements share one transaction, so a failure in either rolls back both and
            // neither zone changes.
            Bdd.TransactionDebut();
            try
            {
                Mouvements.Ajoute(Ref, -Quantite, PMP, Sortie, DateTime.Today, "Sortie de Transfert de la zone " + Sortie + " vers la zone " + Entree, Utilisateur, false);
                Mouvements.Ajoute(Ref, Quantite, PMP, Entree, DateTime.Today, "Entrée de Transfert de la zone " + Sortie + " vers la zone " + Entree, Utilisateur, false);
                Bdd.TransactionFin();
            }
            catch (Exception Err)
            {
                Bdd.TransactionAnnule();
                Outils.Erreur("Le transfert n'a pas pu être enregistré : rien n'a été modifié." + Environment.NewLine + Environment.NewLine + Err.Message);
                // Returns after the rollback, so Modifie is unchanged and the product stays
                // selected for another try.
                return;
            }
            Modifie = true;
            System.Media.SystemSounds.Beep.Play();
            // Reads Lib_ProduitTrouve before NonTrouve clears it, so the summary keeps the
            // reference and the label.
            Lib_Dernier.Text = "Transféré : " + Quantite.ToString("#,##0.##", Fr) + " × " + Lib_ProduitTrouve.Text + Environment.NewLine
                + "de " + Sortie + " vers " + Entree + ".";
            NonTrouve();
        }

        /// <summary>
        /// Only the A_SORTIE right is checked at opening; the demo limit is checked for each
        /// transfer in Transfere.
        /// </summary>
        public static bool Ouvre(IWin32Window parent, string reference = "")
        {
            if (!Droits.Autorise("A_SORTIE")) return false;
            if (!FenPiece.ControleParametrage(true)) return false;
            using (Fen_TransfertInterZone Fen = new Fen_TransfertInterZone(reference))
            {
                Fen.ShowDialog(parent);
                return Fen.Modifie;
            }
        }

        /// <summary>
        /// French culture used by every quantity, stock and PMP format in this window.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    }
}
