/*
 * Manages sub-families, each identified by a numeric IDSSFAMILLE and attached to a family name.
 * Fiche_SOUSFAMILLE fills its fields through Lit. On validation it inserts or updates the row,
 * copies the family name onto products of that sub-family, and exposes the saved id through
 * IdCree. Fen_SousFamilleTableau lists sub-families, optionally for one family only. It lays out
 * its grid and buttons like TableauNom but tracks the selection by numeric id, which Affiche
 * restores after each reload. Its actions open the form modally or delete directly, and set
 * Modifie for the calling screen.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    ///  Fiche d'une sous-famille : une sous-famille est rattachee a une famille
    ///  (cle IDSSFAMILLE).
    /// </summary>
    public class Fiche_SOUSFAMILLE : FicheSimple
    {
        private readonly ChampCombo Combo_FAMILLE;
        private readonly ChampSaisie SAI_SOUSFAMILLE;
        /// <summary>
        /// Set only by a successful Valide; in creation it holds the id returned by AjouteId, which
        /// the table uses to select the new row.
        /// </summary>
        public long IdCree { get; private set; }       // la sous-famille creee ou modifiee

        /// <summary>
        /// A non-empty famille preselects the combo, so a sub-family created from a filtered table
        /// starts on that family.
        /// </summary>
        public Fiche_SOUSFAMILLE(string mode = "Création", long id = 0, string famille = "") : base("Gestion des Sous-Familles", 460, 150, mode, id, 367, 39)
        {
            Combo_FAMILLE = Ajoute(new ChampCombo { Libelle = "Famille", LargeurLibelle = 90, Location = new(12, 44), Size = new(340, 26) });
            // The family name is both the stored value and the displayed text, since SOUSFAMILLE
            // refers to the family by name.
            Combo_FAMILLE.Remplit(Bdd.Requete($"SELECT FAMILLE FROM FAMILLE ORDER BY {Bdd.Alpha("FAMILLE")}"), "FAMILLE", "FAMILLE");
            if (famille != "") Combo_FAMILLE.Valeur = famille;
            SAI_SOUSFAMILLE = Saisie("Sous-famille", 12, 84, 340, 30, 90, 50);
        }

        /// <summary>
        /// Returns false when no SOUSFAMILLE row has this id, otherwise fills both fields and
        /// returns true.
        /// </summary>
        protected override bool Lit()
        {
            var r = Bdd.LitRecherchePremier("SOUSFAMILLE", "IDSSFAMILLE", Id);
            if (r == null) return false;
            Combo_FAMILLE.Valeur   = Txt(r["FAMILLE"]);
            SAI_SOUSFAMILLE.Valeur = Txt(r["SOUSFAMILLE"]);
            return true;
        }

        protected override bool Valide()
        {
            // A null combo value becomes "" and is trimmed before the empty check.
            string famille = Convert.ToString(Combo_FAMILLE.Valeur ?? "").Trim();
            if (famille == "") { Outils.Info("Vous n'avez pas choisi de famille."); return false; }
            // Refuse returning true means the field is empty and the message was shown.
            if (Obligatoire.Refuse(SAI_SOUSFAMILLE, "Vous n'avez pas saisi de sous famille.")) return false;
            var d = new Dictionary<string, object?> { ["FAMILLE"] = famille, ["SOUSFAMILLE"] = SAI_SOUSFAMILLE.Valeur.Trim() };
            // Id must be set before the PRODUIT UPDATE that follows, which filters on it. That
            // UPDATE rewrites only products whose FAMILLE differs, and COALESCE makes a null
            // FAMILLE count as different.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("SOUSFAMILLE", d, "IDSSFAMILLE");
            else Bdd.Modifie("SOUSFAMILLE", d, "IDSSFAMILLE", Id);
            // le libelle denormalise est tenu a jour
            Bdd.Execute("UPDATE PRODUIT SET FAMILLE = @F WHERE IDSSFAMILLE = @I AND COALESCE(FAMILLE, '') <> @F",
                ("@F", famille), ("@I", Id));
            IdCree = Id;
            return true;
        }
    }

    /// <summary>
    ///  Tableau des sous-familles d'une famille : colonnes famille / sous-famille,
    ///  les actions a droite : + (nouveau), M (modifier), - (supprimer).
    /// </summary>
    public class Fen_SousFamilleTableau : FenetreTitre
    {
        private readonly SfDataGrid TABLE;
        /// <summary>
        /// Family filter; "" lists every sub-family.
        /// </summary>
        private readonly string _famille;

        /// <summary>Vrai si une sous-famille a ete ajoutee, modifiee ou supprimee.</summary>
        public bool Modifie { get; private set; }

        public Fen_SousFamilleTableau(string famille = "") : base("Tableau des Sous-Familles", 560, 440, false)
        {
            // A null argument becomes "" so the later comparisons with "" hold.
            _famille = famille ?? "";
            BoutonsTitre(true, true);       // maximiser + ajuster a l'ecran : c'est utile sur un tableau
            StartPosition = FormStartPosition.CenterParent;

            // Le tableau, les boutons des actions sont a sa droite
            TABLE = new SfDataGrid
            {
                Location = new(14, 44),
                Size = new(480, 380),
                AutoGenerateColumns = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            TABLE.Columns.Add(new GridTextColumn { MappingName = "FAMILLE", HeaderText = "Famille", Width = 200 });
            // IDSSFAMILLE is not shown as a column but stays in the DataTable, where IdSelectionne
            // reads it.
            TABLE.Columns.Add(new GridTextColumn { MappingName = "SOUSFAMILLE", HeaderText = "Sous-famille", AutoSizeColumnsMode = AutoSizeColumnsMode.Fill });
            Theme.StyleTable(TABLE, false);
            // Holds only the three actions; unlike TableauNom there is no Rafraîchir entry.
            var menu = new ContextMenuStrip { Font = Theme.Police };
            TABLE.ContextMenuStrip = menu;
            TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier); };
            Controls.Add(TABLE);

            // Captured by the local function below, which adds 34 after each button.
            int y = 0;      // position verticale du prochain bouton, collee a la droite du tableau
            var bulle = new ToolTip();
            // The tooltip reuses the label, and the text is shown only when the image cannot be
            // loaded.
            void Action(string libelle, string image, string texte, Action a)
            {
                menu.Items.Add(libelle, ImagesCampinGest.Charge(image), (s, e) => Protege(a));
                var bouton = new BoutonCampinGest
                {
                    Location = new(TABLE.Right + 8, TABLE.Top + y),
                    Size = new(30, 30),
                    Image = ImagesCampinGest.Charge(image),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                if (bouton.Image == null) bouton.Text = texte;     // repli s'il n'y a pas d'image
                bulle.SetToolTip(bouton, libelle);
                bouton.Click += (s, e) => Protege(a);
                Controls.Add(bouton);
                y += 34;
            }

            Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", Nouveau);
            Action("Modifier", "IA_Modifier_Bleu_16.png", "M", Modifier);
            Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", Supprimer);

            // Wrapped in a lambda because Affiche takes an optional parameter and so does not
            // match Action directly.
            Load += (s, e) => Protege(() => Affiche());
        }

        /// <summary>
        /// Returns 0 when nothing is selected; 0 also serves as "nothing to keep" in Affiche.
        /// </summary>
        private long IdSelectionne => TABLE.SelectedItem is DataRowView v ? Convert.ToInt64(v["IDSSFAMILLE"]) : 0;

        /// <summary>
        /// With garder at 0, the current selection is kept. After Nouveau, garder is the new id, so
        /// the new row is selected instead.
        /// </summary>
        private void Affiche(long garder = 0)
        {
            if (garder == 0) garder = IdSelectionne;
            // Family matching ignores case through UPPER on both sides; the @F parameter is passed
            // even when no WHERE is added.
            TABLE.DataSource = Bdd.Requete("SELECT IDSSFAMILLE, FAMILLE, SOUSFAMILLE FROM SOUSFAMILLE" + (_famille != "" ? " WHERE UPPER(FAMILLE) = UPPER(@F)" : "") + " ORDER BY " + Bdd.Alpha("FAMILLE") + ", " + Bdd.Alpha("SOUSFAMILLE"), ("@F", _famille));
            if (garder != 0 && TABLE.DataSource is DataTable dt)
            {
                // Matches the numeric id; if it is not found, the selection is left as the grid
                // sets it.
                var vue = dt.DefaultView.Cast<DataRowView>().FirstOrDefault(x => Convert.ToInt64(x["IDSSFAMILLE"]) == garder);
                if (vue != null) TABLE.SelectedItem = vue;
            }
        }

        private void Nouveau()
        {
            // Passes the filter family so the combo is preselected.
            using var f = new Fiche_SOUSFAMILLE("Création", 0, _famille);
            if (f.ShowDialog(this) != DialogResult.OK) return;
            Modifie = true;
            // Reloads and selects the row just created.
            Affiche(f.IdCree);
        }

        private void Modifier()
        {
            if (IdSelectionne == 0) return;
            using var f = new Fiche_SOUSFAMILLE("Modif", IdSelectionne);
            if (f.ShowDialog(this) != DialogResult.OK) return;
            Modifie = true;
            // Reloads and reselects the edited row by its unchanged id.
            Affiche();
        }

        private void Supprimer()
        {
            long id = IdSelectionne;
            if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer l'enregistrement ?")) return;
            // There is no Firebird-specific catch here; a database error reaches Protege and is
            // shown through JournalErreurs.
            Bdd.Execute("DELETE FROM SOUSFAMILLE WHERE IDSSFAMILLE = @I", ("@I", id));
            Modifie = true;
            Affiche();
        }

        /// <summary>Route un evenement de menu/bouton : une erreur passe au journal commun.</summary>
        private void Protege(Action a)
        {
            // Every menu, button, double-click and Load handler of this window runs through here.
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }
    }
}
