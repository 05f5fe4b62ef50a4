/*
 * Provides a reusable dialog that lists the rows of one SQL query in a grid, with a column of
 * action buttons to its right that is repeated in the grid's context menu, and the collaborator
 * list built on it. Subclasses pass the query, the id column and the column layout, then implement
 * Nouveau, Modifier and Supprimer. Every button, menu item and double-click runs through Protege,
 * so exceptions are reported instead of escaping. After a form is validated or a row is deleted,
 * Modifie is set and Affiche reloads the query, keeping the previously selected id selected. The
 * collaborator list adds a password action, a demo-mode creation limit and guards against deleting
 * the connected user or the last supervisor.
 */
using ZalriTix.Commun;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Fenetres;

// Fenêtre abstraite pour un tableau avec barre d'actions.
public abstract class TableauSP : FenetreTitre
{
    /// <summary>
    /// Automatic column generation is turned off, so the grid shows only the columns passed to the
    /// constructor.
    /// </summary>
    protected readonly SfDataGrid TABLE;
    private readonly string _sql;
    private readonly string _colId;
    /// <summary>
    /// Vertical offset of the next action button below the grid top; each Action call advances it
    /// by 34 pixels, a 30 pixel button plus a 4 pixel gap.
    /// </summary>
    private int _yBouton;

    protected abstract void Nouveau();
    protected abstract void Modifier();
    protected abstract void Supprimer();

    /// <summary>
    /// Becomes true once any save or deletion succeeds, so the caller can tell whether its own data
    /// needs refreshing.
    /// </summary>
    public bool Modifie { get; protected set; }

    private readonly ToolTip _bulle = new();

    /// <summary>
    /// The window is 80 pixels wider than the grid, leaving room for the buttons placed at
    /// TABLE.Right + 8, and 64 pixels taller.
    /// </summary>
    protected TableauSP(string titre, int largeurTable, int hauteurTable, string sql, string colId, params (string colonne, string entete, int largeur)[] colonnes)
        : base(titre, largeurTable + 80, hauteurTable + 64, false)
    {
        _sql = sql;
        _colId = colId;
        BoutonsTitre(true, true);
        StartPosition = FormStartPosition.CenterParent;
        TABLE = new SfDataGrid { Name = "TABLE_SP", Location = new Point(14, 44), Size = new Size(largeurTable, hauteurTable), AutoGenerateColumns = false, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        TABLE.BeginInit();
        foreach ((string colonne, string entete, int largeur) in colonnes)
        {
            var col = new GridTextColumn { MappingName = colonne, HeaderText = entete };
            // A width of zero or less makes the column fill the remaining space; the collaborator
            // list passes 0 for the name column and 220 for the profile column.
            if (largeur > 0) col.Width = largeur; else col.AutoSizeColumnsMode = AutoSizeColumnsMode.Fill;
            TABLE.Columns.Add(col);
        }
        TABLE.EndInit();
        Theme.StyleTable(TABLE, false);
        CadrageCampinGest.Applique(TABLE);
        TABLE.ContextMenuStrip = MenuTable;
        // Double-clicks on header and other non-data rows are ignored; only a data row starts the
        // edit action.
        TABLE.CellDoubleClick += (_, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(Modifier); };
        Controls.Add(TABLE);

        Action("Nouveau", "IA_Nouveau_Bleu_16.png", "+", "Nouveau", Nouveau);
        Action("Modifier", "IA_Modifier_Bleu_16.png", "M", "Modifier la ligne sélectionnée", Modifier);
        Action("Supprimer", "IA_Supprimer_Rouge_16.png", "-", "Supprimer la ligne sélectionnée", Supprimer);
        MenuTable.Items.Add(new ToolStripSeparator());
        // Rafraîchir is added last; the collaborator list depends on this exact item order when it
        // reinserts its password action at index 4.
        MenuTable.Items.Add("Rafraîchir", null, (_, _) => Protege(() => { Cursor = Cursors.WaitCursor; try { Affiche(); } finally { Cursor = Cursors.Default; } }));
        // The first query runs when the window loads, after every constructor, including the
        // subclass's, has finished.
        Load += (_, _) => Protege(Affiche);
    }

    /// <summary>
    /// Registers one action twice, as a context menu item and as a 30x30 button stacked under the
    /// previous one; both wrap the handler in Protege. When the image cannot be loaded, the button
    /// shows the short text instead, such as "+" or "M".
    /// </summary>
    protected void Action(string libelle, string image, string texte, string aide, Action a)
    {
        MenuTable.Items.Add(libelle, ImagesCampinGest.Charge(image), (_, _) => Protege(a));
        var b = new BoutonCampinGest { Location = new Point(TABLE.Right + 8, TABLE.Top + _yBouton), Size = new Size(30, 30), Image = ImagesCampinGest.Charge(image), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        if (b.Image == null) b.Text = texte;
        _bulle.SetToolTip(b, aide);
        b.Click += (_, _) => Protege(a);
        Controls.Add(b);
        _yBouton += 34;
    }

    /// <summary>
    /// Reloads the query and restores the selection: the selected id is read before DataSource is
    /// replaced, then the row with the same id is found and its view row selected. If nothing was
    /// selected, or the id no longer exists after a deletion, no row is reselected.
    /// </summary>
    protected void Affiche()
    {
        long id = IdSelectionne;
        TABLE.DataSource = Bdd.Requete(_sql);
        if (id == 0) return;
        foreach (DataRow r in ((DataTable)TABLE.DataSource).Rows)
            if (Convert.ToInt64(r[_colId]) == id) { TABLE.SelectedItem = ((DataTable)TABLE.DataSource).DefaultView.Cast<DataRowView>().FirstOrDefault(v => v.Row == r); break; }
    }

    /// <summary>
    /// Returns 0 when no row is selected; callers treat 0 as nothing to act on.
    /// </summary>
    protected long IdSelectionne => TABLE.SelectedItem is DataRowView v ? Convert.ToInt64(v[_colId]) : 0;
    protected DataRowView LigneSelectionnee => TABLE.SelectedItem as DataRowView;

    // Affiche la fiche de saisie ; vrai si validée.
    protected bool OuvreFiche(Form f)
    {
        // The form is disposed whether or not it was validated; only an OK result marks the window
        // as modified and reloads the grid.
        using (f)
            if (f.ShowDialog(this) != DialogResult.OK) return false;
        Modifie = true;
        Affiche();
        return true;
    }

    /// <summary>
    /// Shared deletion helper: it does nothing without a selection or confirmation. On a database
    /// error it shows messageUtilise when given, otherwise the exception message, and leaves
    /// Modifie unchanged.
    /// </summary>
    protected void SupprimeLigne(string table, string messageUtilise = null)
    {
        long id = IdSelectionne;
        if (id == 0) return;
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
        try { Bdd.Execute("DELETE FROM " + table + " WHERE " + _colId + " = @I", ("@I", id)); }
        catch (Exception ex) { Outils.Erreur(messageUtilise ?? ex.Message); return; }
        Modifie = true;
        Affiche();
    }

    /// <summary>
    /// Wraps every user-triggered action so that an exception is logged and displayed instead of
    /// propagating out of the event handler.
    /// </summary>
    protected void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>
    /// Unpacks an integer whose lowest byte is red, the next byte green and the third blue;
    /// 0x0000FF gives pure red and 0xFF0000 pure blue. The top byte is ignored and the colour stays
    /// opaque.
    /// </summary>
    internal static Color Couleur(int c) => Color.FromArgb(c & 255, (c >> 8) & 255, (c >> 16) & 255);

    /// <summary>
    /// Field initializers run before the base constructor, so MenuTable already exists when the
    /// constructor attaches it and adds actions.
    /// </summary>
    protected readonly ContextMenuStrip MenuTable = new() { Font = Theme.Police };
}

// Le nom ne peut pas contenir le caractère ;.
internal static class NomSansPointVirgule
{
    /// <summary>
    /// Returns true when the entered value contains a semicolon, after informing the user and
    /// putting the focus back in the field, so the caller can cancel the save; quoi completes the
    /// message sentence.
    /// </summary>
    public static bool Refuse(ChampSaisie c, string quoi)
    {
        if (!c.Valeur.Contains(';')) return false;
        Outils.Info("Vous ne pouvez pas utiliser le caractère ; dans le nom d'" + quoi + ".");
        c.Saisie.Focus();
        return true;
    }
}

// Liste des collaborateurs.
public class Fen_PersonneTableau : TableauSP
{
    /// <summary>
    /// Collaborators without a groupware get the profile "Superviseur" through the left join.
    /// </summary>
    public Fen_PersonneTableau() : base("Gestion des collaborateurs", 614, 422,
        "SELECT P.PECLEUNIK, P.NOMPRENOM, P.LOGIN, COALESCE(G.NOMGROUPWARE, 'Superviseur') AS PROFIL FROM PERSONNE P LEFT JOIN GROUPWARE G ON G.IDGROUPWARE = P.IDGROUPWARE ORDER BY " + Bdd.Alpha("P.NOMPRENOM"),
        "PECLEUNIK", ("NOMPRENOM", "Collaborateur", 0), ("PROFIL", "Droits (groupware)", 220))
    {
        Action("Saisir/modifier le mot de passe", "IA_ChangerMotDePasse_Bleu_16.png", "*", "Saisir ou modifier le mot de passe du collaborateur sélectionné", MotDePasse);
        // Moves the password action from the end of the menu to just after the three edit actions,
        // giving Nouveau, Modifier, Supprimer, separator, password, separator, Rafraîchir.
        var dernier = MenuTable.Items[^1]; MenuTable.Items.Remove(dernier);
        MenuTable.Items.Insert(3, new ToolStripSeparator());
        MenuTable.Items.Insert(4, dernier);
    }

    protected override void Nouveau()
    {
        // In demo mode creation is refused once the count exceeds 4, so at most 5 collaborators
        // can exist.
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE")) > 4)
        {
            Outils.Info("En version DEMO, vous ne pouvez pas créer plus de 5 collaborateurs.");
            return;
        }
        OuvreFiche(new Fiche_Personne("Création", 0));
    }

    protected override void Modifier()
    {
        long id = IdSelectionne;
        if (id == 0) return;
        if (!OuvreFiche(new Fiche_Personne("Modif", id))) return;
        // When the edited record is the connected user's, the cached display name is reread and
        // trimmed, with null becoming an empty string.
        if (id == Globales.gnUtilisateur)
            Globales.gsGPWPersonne = Convert.ToString(Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)) ?? "").Trim();
    }

    protected override void Supprimer()
    {
        long id = IdSelectionne;
        if (id == 0) return;
        // The connected user and the last collaborator without a groupware cannot be deleted, so
        // at least one supervisor account remains.
        if (id == Globales.gnUtilisateur) { Outils.Info("Vous ne pouvez pas supprimer le collaborateur avec lequel vous êtes connecté."); return; }
        if (Fiche_Personne.EstDernierSuperviseur(id))
        {
            Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : vous ne pouvez pas le supprimer.");
            return;
        }
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement?")) return;
        // Unlike SupprimeLigne, this does not catch a database error locally; Protege reports it.
        Bdd.Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id));
        Modifie = true;
        Affiche();
    }

    // Saisie ou modification du mot de passe du collaborateur.
    void MotDePasse()
    {
        DataRowView v = LigneSelectionnee;
        if (v == null) return;
        // Without the P_PASSWORD right, the method returns without opening the dialog.
        if (!Droits.Autorise("P_PASSWORD")) return;
        // An empty login means no password has been set yet; the user is told to leave the old
        // password blank, and the dialog still opens.
        if (Convert.ToString(v["LOGIN"]).Trim() == "")
            Outils.Info("ATTENTION :" + Environment.NewLine + Environment.NewLine +
                "Le collaborateur sélectionné n'a pas encore saisi son mot de passe." + Environment.NewLine + Environment.NewLine +
                "Dans la fenêtre qui va s'ouvrir, ne renseignez donc pas l'ancien mot de passe et saisissez 2 fois le mot de passe que vous souhaitez créer.");
        using var f = new FEN_ModifPasse(Convert.ToInt64(v["PECLEUNIK"]));
        // The list is reloaded so that the new login is seen on the next choice.
        if (f.ShowDialog(this) == DialogResult.OK) Affiche();
    }
}
