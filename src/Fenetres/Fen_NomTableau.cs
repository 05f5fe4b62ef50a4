/*
 * Shows a list window over a table keyed by one text column. The constructor builds an SfDataGrid
 * from (column, header, width) tuples. It adds Nouveau, Modifier and Supprimer both as
 * context-menu entries and as buttons stacked to the grid's right, and fills the grid on Load.
 * Subclasses give the query and key column and implement the three actions, usually through
 * OuvreFiche (modal form, then reload) or SupprimeLigne (confirm, delete by key, reload). Affiche
 * remembers the selected key across each reload. Each handler wired here goes through Protege, so
 * an exception is reported to JournalErreurs instead of leaving the event.
 */
using System.Data;
using FirebirdSql.Data.FirebirdClient;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Le modele Tableau : un SfDataGrid d'un nom (et d'un code), les actions a droite, la navigation. La fiche s'ouvre en double-clic ou par le bouton Modifier.</summary>
    public abstract class TableauNom : FenetreTitre
    {
        /// <summary>
        /// Protected so subclasses can resize it; Fen_ZoneTableau shortens it to make room for a
        /// button underneath.
        /// </summary>
        protected readonly SfDataGrid TABLE;
        /// <summary>
        /// Run again on every Affiche; its result replaces the grid's DataSource.
        /// </summary>
        private readonly string _sql;
        /// <summary>
        /// Column read from the selected row to get its key, and also the column named in the WHERE
        /// of SupprimeLigne's DELETE.
        /// </summary>
        private readonly string _colCle;
        /// <summary>
        /// Starts at 0 and grows by 34 per Action call (30 px button plus a 4 px gap), so the order
        /// of Action calls is the top-to-bottom order of the buttons.
        /// </summary>
        private int _yBouton;          // position verticale du prochain bouton

        /// <summary>
        /// Bound to a button and a menu entry by the constructor; Modifier is also run on a row
        /// double-click.
        /// </summary>
        protected abstract void Nouveau();
        protected abstract void Modifier();
        protected abstract void Supprimer();

        /// <summary>Vrai si un enregistrement a ete modifie : l'ecran appelant actualise alors la liste (combo...).</summary>
        public bool Modifie { get; protected set; }

        /// <summary>Le menu clic droit du tableau, complete avec les actions de la fenetre</summary>
        protected readonly ContextMenuStrip MenuTable = new() { Font = Theme.Police };
        /// <summary>
        /// One tooltip component shared by every button added through Action.
        /// </summary>
        private readonly ToolTip _bulle = new();

        /// <summary>
        /// Example with a 360 x 360 grid: the window is 440 x 424, the grid spans x 14 to 374, and
        /// the buttons sit at x 382 to 412.
        /// </summary>
        protected TableauNom(string titre, int largeurTable, int hauteurTable, string sql, string colCle, params (string colonne, string texte, int largeur)[] colonnes) : base(titre, largeurTable + 80, hauteurTable + 64, false)
        {
            _sql = sql;
            _colCle = colCle;
            BoutonsTitre(true, true);       // maximiser + ajuster a l'ecran : c'est utile sur un tableau
            StartPosition = FormStartPosition.CenterParent;

            // Anchored on all four sides so the grid grows with the window, while the buttons,
            // anchored top-right, follow the right edge.
            TABLE = new SfDataGrid
            {
                Location = new(14, 44),
                Size = new(largeurTable, hauteurTable),
                AutoGenerateColumns = false,
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            // BeginInit/EndInit batch the column additions into one layout pass.
            TABLE.BeginInit();
            foreach (var (colonne, texte, largeur) in colonnes)
            {
                var col = new GridTextColumn { MappingName = colonne, HeaderText = texte };
                // A width of 0 or less makes the column fill the remaining space; Fen_UniteTableau
                // uses 90 for the code and 0 for the description.
                if (largeur > 0) col.Width = largeur; else col.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
                TABLE.Columns.Add(col);
            }
            TABLE.EndInit();
            Theme.StyleTable(TABLE, false);
            TABLE.ContextMenuStrip = MenuTable;
            // Only data rows open the form, so double-clicking a header or another row type does
            // nothing.
            TABLE.CellDoubleClick += (s, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier); };
            Controls.Add(TABLE);

            // les actions de base, toujours presentes
            Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", "Nouveau", Nouveau);
            // Placed second, so its button sits at y offset 34; Supprimer follows at 68.
            Action("Modifier", "IA_Modifier_Bleu_16.png", "M", "Modifier la ligne sélectionnée", Modifier);
            Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", "Supprimer la ligne sélectionnée", Supprimer);
            MenuTable.Items.Add(new ToolStripSeparator());
            // Items added later by a subclass's own Action calls come after this Rafraîchir entry.
            MenuTable.Items.Add("Rafraîchir", null, (s, e) => Protege(Affiche));
            // The first load waits for Load instead of running in the constructor, so subclass
            // constructors finish their layout first.
            Load += (s, e) => Protege(Affiche);
        }

        /// <summary>Ajoute une action : entree du clic droit + bouton a droite du tableau</summary>
        protected void Action(string libelle, string image, string texte, string aide, Action a)
        {
            // The menu entry reuses the button's image and goes through Protege in the same way.
            MenuTable.Items.Add(libelle, ImagesCampinGest.Charge(image), (s, e) => Protege(a));

            // Placed from TABLE.Right at the time of the call, so the grid's width must already be
            // final.
            var bouton = new BoutonCampinGest
            {
                Location = new(TABLE.Right + 8, TABLE.Top + _yBouton),
                Size = new(30, 30),
                Image = ImagesCampinGest.Charge(image),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            // With no image found, the short text (+, M, -) stands in on the button.
            if (bouton.Image == null) bouton.Text = texte;     // repli s'il n'y a pas d'image
            _bulle.SetToolTip(bouton, aide);
            bouton.Click += (s, e) => Protege(a);
            Controls.Add(bouton);
            // Moves the next button down one slot.
            _yBouton += 34;
        }

        /// <summary>
        /// Reads the key before replacing DataSource, since the selected item belongs to the
        /// DataTable being replaced; the same key is then looked up in the new rows.
        /// </summary>
        protected void Affiche()
        {
            string nom = CleSelectionnee;
            TABLE.DataSource = Bdd.Requete(_sql);
            Selectionne(nom);
        }

        protected void Selectionne(string cle)
        {
            // No key, or a DataSource that is not a DataTable, leaves the selection untouched.
            if (string.IsNullOrEmpty(cle) || TABLE.DataSource is not DataTable dt) return;
            // Compares the trimmed text of the key column with ==, so it is exact and
            // case-sensitive: a row holding "BOIS  " matches "BOIS", but "bois" does not; the
            // first match wins.
            var vue = dt.DefaultView.Cast<DataRowView>().FirstOrDefault(x => Convert.ToString(x[_colCle])!.Trim() == cle);
            // When no row matches, for example after a deletion, whatever the grid now selects is
            // left as is.
            if (vue != null) TABLE.SelectedItem = vue;
        }

        /// <summary>
        /// Returns "" when nothing is selected; callers test for "" before acting.
        /// </summary>
        protected string CleSelectionnee
            => TABLE.SelectedItem is DataRowView vue ? Convert.ToString(vue[_colCle])!.Trim() : "";

        /// <summary>Ouvre une fiche (+, M ou double-clic) et met a jour la liste si un enregistrement a ete modifie</summary>
        protected void OuvreFiche(FicheParametre f)
        {
            // The form is disposed whether it was cancelled or confirmed; only OK marks Modifie,
            // reloads, and then selects f.Valeur, so a new or renamed record replaces the
            // selection Affiche restored.
            using (f)
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                Modifie = true;
                Affiche();
                Selectionne(f.Valeur);
            }
        }

        /// <summary>Suppression standard d'une ligne (cle de la colonne cle, 0 autorisee ailleurs)</summary>
        protected void SupprimeLigne(string table, string messageUtilise)
        {
            string cle = CleSelectionnee;
            // With no selected row, no confirmation is asked.
            if (cle == "") return;
            if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement ?")) return;
            // A Firebird error on the DELETE shows messageUtilise and leaves the list and Modifie
            // unchanged; any other exception goes up to Protege.
            try { Bdd.Execute($"DELETE FROM {table} WHERE {_colCle} = @C", ("@C", cle)); }
            catch (FbException) { Outils.Erreur(messageUtilise); return; }
            Modifie = true;
            Affiche();
        }

        /// <summary>
        /// Wraps every menu, button, double-click and Load handler so an exception is logged
        /// through JournalErreurs.
        /// </summary>
        protected void Protege(Action a)
        {
            try { a(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        }
    }

    /// <summary>Famille</summary>
    public class Fiche_FAMILLE : FicheType
    {
        /// <summary>
        /// With no arguments it opens in creation mode with an empty key; the tables pass "Modif"
        /// with the selected key.
        /// </summary>
        public Fiche_FAMILLE(string mode = "Création", string cle = "") : base("Gestion des Familles", "Famille", "FAMILLE", "Vous n'avez pas saisi de famille.", mode, cle, 12, 40, 250, 52) { }
    }

    /// <summary>Matière</summary>
    public class Fiche_MATIERE : FicheType
    {
        public Fiche_MATIERE(string mode = "Création", string cle = "") : base("Gestion des Matières", "Matière", "MATIERE", "Vous n'avez pas saisi de matière.", mode, cle, 12, 40, 250, 52) { }
    }

    /// <summary>Coloris</summary>
    public class Fiche_COLORIS : FicheType
    {
        public Fiche_COLORIS(string mode = "Création", string cle = "") : base("Gestion des Coloris", "Coloris", "COLORIS", "Vous n'avez pas saisi de coloris.", mode, cle, 12, 40, 250, 52) { }
    }

    // ---------------------------------------------------------------
    //  Les tableaux : le modele TableauNom
    // ---------------------------------------------------------------

    /// <summary>Tableau des familles</summary>
    public class Fen_FamilleTableau : TableauNom
    {
        /// <summary>
        /// A single column of width 0, so it fills the grid; FAMILLE is both the displayed column
        /// and the key.
        /// </summary>
        public Fen_FamilleTableau() : base("Tableau des Familles", 360, 360, $"SELECT FAMILLE FROM FAMILLE ORDER BY {Bdd.Alpha("FAMILLE")}", "FAMILLE", ("FAMILLE", "Famille", 0)) { }
        protected override void Nouveau() => OuvreFiche(new Fiche_FAMILLE());
        /// <summary>
        /// Does nothing when no row is selected; the double-click also goes through this guard.
        /// </summary>
        protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_FAMILLE("Modif", CleSelectionnee)); }
        /// <summary>
        /// The message is shown when the database refuses the DELETE.
        /// </summary>
        protected override void Supprimer() => SupprimeLigne("FAMILLE", "Impossible de supprimer cette Famille.");
    }

    /// <summary>Tableau des matieres</summary>
    public class Fen_MatiereTableau : TableauNom
    {
        /// <summary>
        /// Same pattern as the families table, over MATIERE.
        /// </summary>
        public Fen_MatiereTableau() : base("Tableau des Matières", 360, 360, $"SELECT MATIERE FROM MATIERE ORDER BY {Bdd.Alpha("MATIERE")}", "MATIERE", ("MATIERE", "Matière", 0)) { }
        protected override void Nouveau() => OuvreFiche(new Fiche_MATIERE());
        protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_MATIERE("Modif", CleSelectionnee)); }
        protected override void Supprimer() => SupprimeLigne("MATIERE", "Impossible de supprimer cette Matière.");
    }

    /// <summary>Tableau des coloris</summary>
    public class Fen_ColorisTableau : TableauNom
    {
        /// <summary>
        /// Same pattern again, over COLORIS.
        /// </summary>
        public Fen_ColorisTableau() : base("Tableau des Coloris", 360, 360, $"SELECT COLORIS FROM COLORIS ORDER BY {Bdd.Alpha("COLORIS")}", "COLORIS", ("COLORIS", "Coloris", 0)) { }
        protected override void Nouveau() => OuvreFiche(new Fiche_COLORIS());
        protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_COLORIS("Modif", CleSelectionnee)); }
        protected override void Supprimer() => SupprimeLigne("COLORIS", "Impossible de supprimer ce coloris.");
    }
}
