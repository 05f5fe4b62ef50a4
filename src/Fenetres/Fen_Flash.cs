/*
 * Records one-unit stock movements from successive barcode scans in the workstation's zone, in the
 * out or in direction chosen when the window is opened. Ouvre runs the permission, settings, demo
 * and badge checks, then shows the window modally. Each Enter in the scan field calls Scanne,
 * which looks the product up, writes the movement inside a transaction and logs a row through
 * Ligne. The direction and zone stay fixed for the window's lifetime, and Modifie tells the caller
 * whether anything was written.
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
    /// Mode FLASH : on scanne des produits les uns après les autres et chaque scan crée
    /// immédiatement un mouvement d'entrée ou de sortie d'une unité.
    /// </summary>
    public class Fen_Flash : FenetreTitre
    {
        /// <summary>
        /// True for outgoing scans: it selects the title, the label colour, the -1 or +1 quantity
        /// and the wording of each movement.
        /// </summary>
        private readonly bool _sortie;
        private readonly string _zone;
        private readonly TextBox SAI_ChampCB;
        private readonly ListView _liste;
        /// <summary>
        /// Count of successful scans shown in the title; unknown codes and failed movements do not
        /// increase it.
        /// </summary>
        private int _nombre;

        /// <summary>True si au moins un mouvement a été créé.</summary>
        public bool Modifie { get; private set; }

        private Fen_Flash(bool sortie) : base(sortie ? "Sortie de marchandises en mode FLASH" : "Réception de marchandises en mode FLASH", 720, 520, false)
        {
            _sortie = sortie;
            // The zone is read once here, so every movement and the stock column use the same zone
            // for the whole life of the window.
            _zone = ZonePoste.Nom;
            BackColor = Look.Fond;
            BoutonsTitre(false, false);

            Controls.Add(new Label
            {
                Text = (sortie ? "Chaque produit scanné SORT d'une unité" : "Chaque produit scanné ENTRE d'une unité") + " de la zone " + _zone + ", immédiatement.",
                Location = new Point(16, 42), Size = new Size(688, 22), Font = Theme.PoliceTitre,
                ForeColor = sortie ? Color.FromArgb(155, 28, 28) : Color.FromArgb(30, 86, 49), BackColor = Look.Fond
            });
            SAI_ChampCB = new TextBox { Location = new Point(16, 70), Size = new Size(688, 32), Font = new Font("Segoe UI", 13F), PlaceholderText = "Scannez un produit" };
            SAI_ChampCB.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // Stops the Enter key from reaching the text box as a character before the
                    // scan is handled.
                    e.SuppressKeyPress = true;
                    Scanne();
                }
            };
            Controls.Add(SAI_ChampCB);

            _liste = new ListView { Location = new Point(16, 112), Size = new Size(688, 350), View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable, Font = Theme.Police, BorderStyle = BorderStyle.FixedSingle };
            _liste.Columns.Add("Heure", 70);
            _liste.Columns.Add("Référence", 120);
            _liste.Columns.Add("Produit", 350);
            _liste.Columns.Add("Stock " + _zone, 120, HorizontalAlignment.Right);
            Controls.Add(_liste);
            BoutonCampinGest BT_Fermer = new BoutonCampinGest { Text = "Fermer", Location = new Point(594, 474), Size = new Size(110, 34), Principal = true };
            BT_Fermer.Click += delegate { Close(); };
            Controls.Add(BT_Fermer);
            CancelButton = BT_Fermer;
            Shown += delegate { SAI_ChampCB.Focus(); };
        }

        private void Scanne()
        {
            string Code = SAI_ChampCB.Text.Trim();
            // The field is emptied and refocused before the lookup, so the next scan starts clean
            // even if this one fails.
            SAI_ChampCB.Text = "";
            SAI_ChampCB.Focus();
            if (Code == "") return;
            try
            {
                DataTable T = Bdd.Requete("SELECT FIRST 1 REFERENCE, LIBPROD, PMP FROM PRODUIT WHERE GENCODE = @C", ("@C", Code));
                // Falls back to the custom barcode column only when the standard barcode matched
                // nothing.
                if (T.Rows.Count == 0) T = Bdd.Requete("SELECT FIRST 1 REFERENCE, LIBPROD, PMP FROM PRODUIT WHERE GENCODEPERSO = @C", ("@C", Code));
                if (T.Rows.Count == 0)
                {
                    // Unknown codes are logged in red, with the scanned text in the reference
                    // column, and are not counted as scans.
                    Ligne("", Code, "Code-barres inconnu", "", true);
                    System.Media.SystemSounds.Hand.Play();
                    return;
                }
                // When Globales.gbActivé is false, no movement is written once MVTSTOCK holds more
                // than 300 rows; at exactly 300 the scan still goes through.
                if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK")) > 300)
                {
                    Outils.Info("Vous ne pouvez plus créer de mouvements de stock dans cette version DEMO");
                    return;
                }
                string Ref = Mouvements.Txt(T.Rows[0]["REFERENCE"]);
                Bdd.TransactionDebut();
                try
                {
                    // One unit per scan, valued at the PMP returned by the lookup above.
                    Mouvements.Ajoute(Ref, _sortie ? -1 : 1, Mouvements.Dec(T.Rows[0]["PMP"]), _zone, DateTime.Today, _sortie ? "Sortie en stock manuelle en mode flash" : "Entrée en stock manuelle en mode flash", Globales.gnUtilisateur, true);
                    Bdd.TransactionFin();
                }
                catch (Exception)
                {
                    Bdd.TransactionAnnule();
                    // Rethrown after the rollback so the outer handler reports it; Modifie and the
                    // log row are then skipped.
                    throw;
                }
                Modifie = true;
                // Stock is read after the commit, so it already includes this movement: a sortie
                // with 4 in stock shows 3.
                Ligne(DateTime.Now.ToString("HH:mm:ss", Fr), Ref.Trim(), Mouvements.Txt(T.Rows[0]["LIBPROD"]), Mouvements.StockZone(Ref, _zone).ToString("#,##0.##", Fr), false);
                System.Media.SystemSounds.Beep.Play();
            }
            catch (Exception Err)
            {
                System.Media.SystemSounds.Hand.Play();
                Outils.Erreur("Le mouvement n'a pas pu être enregistré." + Environment.NewLine + Environment.NewLine + Err.Message);
            }
        }

        /// <summary>
        /// Inserts at index 0 so the newest scan is on top; the title counter advances only for
        /// non-error rows.
        /// </summary>
        private void Ligne(string heure, string reference, string libelle, string stock, bool erreur)
        {
            ListViewItem item = new ListViewItem(new[] { heure, reference, libelle, stock }) { ForeColor = erreur ? Color.FromArgb(155, 28, 28) : Theme.Texte };
            _liste.Items.Insert(0, item);
            if (!erreur) Text = (_sortie ? "Sortie" : "Réception") + " en mode FLASH : " + ++_nombre + " scan(s)";
            // Mirrors the updated form text into the RADTITRE label, with two leading spaces.
            RADTITRE.Text = "  " + Text;
        }

        /// <summary>
        /// Returns false without showing the window if any check fails; otherwise returns whether
        /// at least one movement was saved.
        /// </summary>
        public static bool Ouvre(IWin32Window parent, bool sortie)
        {
            if (!Droits.Autorise(sortie ? "A_SORTIE" : "A_RECEPTION")) return false;
            if (!FenPiece.ControleParametrage(true)) return false;
            if (Mouvements.LimiteDemo()) return false;
            if (Mouvements.ScanBadgeObligatoire())
            {
                Outils.Info("Vous n'avez pas le droit d'utiliser le mode FLASH quand le scan de l'utilisateur est obligatoire (voir Paramétrage Société).");
                return false;
            }
            // Modifie is read before the using block disposes the form.
            using (Fen_Flash Fen = new Fen_Flash(sortie))
            {
                Fen.ShowDialog(parent);
                return Fen.Modifie;
            }
        }

        /// <summary>
        /// French culture for the time column and stock figures; for example, 1234.5 with #,##0.##
        /// gives a space-grouped 1 234,5.
        /// </summary>
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    }
}
