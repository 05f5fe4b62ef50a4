/*
 * Shows the products that match the two filters, "no longer to be used" and "no stock", and
 * deletes the ones the user ticks. Remplit queries PRODUIT and adds a movement count per product.
 * It also adds a local boolean column SUPPR, which is the only column the grid lets the user edit.
 * Coches reads the ticked references from that column, and Compte and Supprime both rely on it.
 * After a deletion that succeeds, the grid is reloaded and Modifie is set, and Ouvre passes
 * Modifie back to the caller.
 */
using System.Linq;

namespace ZalriTix.Fenetres;

/// <summary>
/// FEN_PurgeProduit.cs – Purge des produits.
///
/// Suppression des produits cochés parmi les produits obsolètes et/ou sans stock.
/// </summary>
public class FEN_PurgeProduit : FenListe
{
    /// <summary>
    /// Both filters start ticked and Remplit joins them with AND, so unticking both lists every
    /// product.
    /// </summary>
    private readonly CheckBox _obsoletes, _sansStock;
    /// <summary>
    /// Set to true only after a transaction has committed; Ouvre returns it.
    /// </summary>
    public bool Modifie { get; private set; }

    private FEN_PurgeProduit() : base("Purge des produits obsolètes", 1000, 660, 48)
    {
        _obsoletes = new CheckBox { Text = "Seulement les produits « plus à utiliser »", Location = new Point(10, 13), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte, Checked = true };
        _sansStock = new CheckBox { Text = "Seulement les produits sans stock", Location = new Point(320, 13), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte, Checked = true };
        _obsoletes.CheckedChanged += (s, e) => Relance();
        _sansStock.CheckedChanged += (s, e) => Relance();
        Filtres.Controls.Add(_obsoletes);
        Filtres.Controls.Add(_sansStock);
        Liste.ReadOnly = false;
        Liste.Columns.Add(new DataGridViewCheckBoxColumn { Name = "SUPPR", DataPropertyName = "SUPPR", HeaderText = "Suppr.", Width = 56 });
        Colonne("REFERENCE", "Référence", 140);
        Colonne("LIBPROD", "Libellé", 0);
        Colonne("FAMILLE", "Famille", 150);
        Colonne("QSTOCK", "Stock", 80, "#,##0.##", center: true);
        Colonne("NBMVT", "Mouvements", 100, center: true);
        // The grid is editable as a whole, but every column except the tick column is made
        // read-only again here.
        foreach (DataGridViewColumn c in Liste.Columns) c.ReadOnly = c.Name != "SUPPR";
        // Committing as soon as the cell is dirty pushes a checkbox click into the DataTable at
        // once, so CellValueChanged fires and the count updates without the user leaving the cell.
        Liste.CurrentCellDirtyStateChanged += (s, e) => { if (Liste.IsCurrentCellDirty) Liste.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        Liste.CellValueChanged += (s, e) => Compte();
        BoutonBas("Supprimer les produits cochés", 210, Supprime, true);
        BoutonBas("Tout cocher", 110, () => Coche(true));
        BoutonBas("Tout décocher", 120, () => Coche(false));
    }

    protected override void Remplit()
    {
        var conditions = new List<string>();
        // COALESCE counts a NULL flag or stock as 0, so a product whose QSTOCK is NULL passes the
        // "no stock" filter.
        if (_obsoletes.Checked) conditions.Add("COALESCE(P.PLUSAUTILISER, 0) = 1");
        if (_sansStock.Checked) conditions.Add("COALESCE(P.QSTOCK, 0) = 0");
        DataTable tab = Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, P.FAMILLE, COALESCE(P.QSTOCK, 0) AS QSTOCK, "
            + "(SELECT COUNT(*) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE) AS NBMVT FROM PRODUIT P"
            + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") + " ORDER BY " + Bdd.Alpha("P.REFERENCE"));
        // SUPPR exists only in memory and is set to false on every row, so Coches always finds a
        // bool rather than DBNull.
        tab.Columns.Add("SUPPR", typeof(bool));
        foreach (DataRow ligne in tab.Rows) ligne["SUPPR"] = false;
        // Clearing ReadOnly on every column lets the grid write edits back into the table.
        foreach (DataColumn c in tab.Columns) c.ReadOnly = false;
        Liste.DataSource = tab;
        Compte();
    }

    /// <summary>Les références des produits cochés.</summary>
    private List<string> Coches()
    {
        if (!(Liste.DataSource is DataTable tab)) return new List<string>();
        // Only rows whose SUPPR holds true are returned, in the order of the table.
        return tab.Rows.Cast<DataRow>()
            .Where(r => r["SUPPR"] is bool b && b).Select(r => Txt(r["REFERENCE"])).ToList();
    }

    private void Compte()
    {
        int nb = (Liste.DataSource as DataTable)?.Rows.Count ?? 0;
        Total.Text = nb + " produit(s)     " + Coches().Count + " coché(s)";
    }

    private void Coche(bool oui)
    {
        // EndEdit ends any pending cell edit before every row is overwritten.
        Liste.EndEdit();
        if (!(Liste.DataSource is DataTable tab)) return;
        foreach (DataRow ligne in tab.Rows) ligne["SUPPR"] = oui;
        Compte();
    }

    /// <summary>Supprime les produits cochés, avec leurs mouvements. Tout ou rien.</summary>
    private void Supprime()
    {
        // Ends the current edit so that a tick still being edited is counted.
        Liste.EndEdit();
        List<string> refs = Coches();
        if (refs.Count == 0) { Outils.Info("Aucun produit coché dans la table."); return; }
        if (!Outils.OuiNon("Voulez-vous vraiment supprimer les " + refs.Count + " produit(s) coché(s) ?" + Environment.NewLine
            + Environment.NewLine + "ATTENTION : leurs mouvements de stock seront supprimés en conséquence.")) return;
        // All deletions share one transaction: one DELETE per reference, then a commit.
        Bdd.TransactionDebut();
        try
        {
            foreach (string r in refs)
                Bdd.Execute("DELETE FROM PRODUIT WHERE REFERENCE = @R", ("@R", r));
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            // Any exception rolls the whole batch back, reports the message and returns, leaving
            // Modifie and the grid unchanged.
            Bdd.TransactionAnnule();
            Outils.Erreur("La suppression n'a pas pu se faire : rien n'a été supprimé." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        // The grid is reloaded so the deleted products disappear and the counts are refreshed.
        Modifie = true; Remplit();
        Outils.Info("La suppression des produits s'est bien déroulée (" + refs.Count + " produit(s)).");
    }

    public static bool Ouvre(IWin32Window parent)
    {
        // Without the S_PRODUIT right the window is not opened and the method reports no change.
        if (!Droits.Autorise("S_PRODUIT")) return false;
        using (var fen = new FEN_PurgeProduit())
        {
            fen.ShowDialog(parent);
            return fen.Modifie;
        }
    }
}
