/*
 * Records goods coming back from a delivery note into stock. Ouvre runs the checks (permission,
 * note found, not on hold, something still out, a validating person chosen), takes the note's lock
 * unless the caller already holds it, shows the dialog and releases the lock in its finally block.
 * The constructor builds the grid, and the Load event fills it through Remplit with the note's
 * lines that are still out. Valide then writes every line with a non-zero return inside one
 * transaction. Ouvre returns true only when Valide closes the dialog with OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Retour de marchandises d'un Bon de Livraison : pour chaque produit encore "dehors" (non retourné), on saisit la
/// quantité revenue en stock et la zone où elle revient.
/// Chaque retour est tracé dans un mouvement (avec la zone d'origine) et recalcule le PMP.
/// </summary>
public class Fen_RetourBL : FenetreTitre
{
    /// <summary>
    /// One culture is used for the grid's number format and for the limit shown in the error
    /// message, so both display numbers the same way.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Used in the LIGNEBL queries and stored in MVTSTOCK.NUMBL; _numeroPiece is only used in texts
    /// (title, default comment, messages).
    /// </summary>
    private readonly long _numBL;
    private readonly string _numeroPiece;
    private readonly long _utilisateur;           // personne qui confirme le retour (mouvement MVTSTOCK.PECLEUNIK)

    private readonly DataGridView Table_Reception;

    /// <summary>
    /// Private: only Ouvre creates the window, after its checks and after the lock is taken.
    /// </summary>
    private Fen_RetourBL(long numBL, string numeroPiece, long utilisateur) : base("Retour de marchandises du bon de livraison " + numeroPiece, 980, 520, maximise: false)
    {
        _numBL = numBL;
        _numeroPiece = numeroPiece;
        _utilisateur = utilisateur;
        this.BackColor = Look.Fond;
        BoutonsTitre(reduire: false, agrandir: false);

        this.Controls.Add(new Label
        {
            Text = "Saisissez les quantités qui reviennent (0 = rien) et la zone où elles reviennent, puis validez : le stock est mis à jour.",
            Location = new Point(16, 42), Size = new Size(940, 22),
            Font = Theme.Police, ForeColor = Theme.Gris, BackColor = Look.Fond
        });

        var carte = new Panel { Location = new Point(16, 68), Size = new Size(948, 390) };
        Look.Carte(carte);
        this.Controls.Add(carte);

        Table_Reception = new DataGridView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            GridColor = Theme.GrisClair,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnEnter,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 32,
            EnableHeadersVisualStyles = false,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            Font = Theme.Police
        };
        FenPiece.StyleTable(Table_Reception);
        Table_Reception.RowTemplate.Height = 28;

        var gris = new DataGridViewCellStyle { ForeColor = Theme.Gris };

        // "#,##0.##" shows at most two decimals with French separators, for example 1234.5 is
        // shown as 1 234,5.
        DataGridViewCellStyle StyleNombre(bool lectureSeule = false) => new DataGridViewCellStyle
        {
            Alignment = DataGridViewContentAlignment.MiddleRight,
            Format = "#,##0.##",
            FormatProvider = Fr,
            ForeColor = lectureSeule ? gris.ForeColor : Theme.Texte
        };

        // The hidden ID column holds IDLIGNEBL, which Valide uses to update the right line. The
        // column order must match the value order passed to Rows.Add in Remplit.
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "ID", Visible = false });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "REF", HeaderText = "Référence", Width = 120, ReadOnly = true, DefaultCellStyle = gris });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "LIB", HeaderText = "Désignation", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true, DefaultCellStyle = gris });

        var colZone = new DataGridViewComboBoxColumn { Name = "ZONE", HeaderText = "Revient dans la zone", Width = 160, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing };
        // The zone list is read once here. Remplit adds any zone found on a note line that is not
        // in this list, because a combo cell whose value is not among its items raises DataError.
        colZone.Items.AddRange(Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")).Rows.Cast<DataRow>().Select(r => (object)Convert.ToString(r["NOMZONE"])).ToArray());
        Table_Reception.Columns.Add(colZone);

        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "DEHORS", HeaderText = "Dehors", Width = 70, ReadOnly = true, ValueType = typeof(decimal), DefaultCellStyle = StyleNombre(lectureSeule: true) });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "Q", HeaderText = "Retour", Width = 70, ValueType = typeof(decimal),
            DefaultCellStyle = new DataGridViewCellStyle(StyleNombre()) { BackColor = Color.FromArgb(255, 251, 234), Font = Theme.PoliceTitre } });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "COM", HeaderText = "Commentaire du mouvement", Width = 250, MaxInputLength = 250 });

        // Bad cell values raise no exception; the grid keeps or restores the value instead.
        Table_Reception.DataError += (s, e) => e.ThrowException = false;
        // Commits a combo choice as soon as it is picked, so the cell holds the zone without the
        // user leaving the cell first.
        Table_Reception.CurrentCellDirtyStateChanged += (s, e) =>
        {
            if (Table_Reception.CurrentCell?.OwningColumn.Name == "ZONE" && Table_Reception.IsCurrentCellDirty)
                Table_Reception.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        Table_Reception.CellValidating += (s, e) =>
        {
            if (Table_Reception.Columns[e.ColumnIndex].Name != "Q")
                return;
            // Retour must stay between 0 and the quantity still out. CancelEdit puts back the
            // cell's previous value, and e.Cancel keeps the refused one from being committed.
            decimal val = Outils.Val(Convert.ToString(e.FormattedValue));
            // The limit is the row's own DEHORS. With DEHORS 5, the grid accepts 0 to 5 and
            // refuses 6 or -1.
            decimal max = Mouvements.Dec(Table_Reception.Rows[e.RowIndex].Cells["DEHORS"].Value);
            if (val < 0 || val > max)
            {
                Outils.Info("La quantité retournée doit être comprise entre 0 et " + max.ToString("#,##0.##", Fr) + ".");
                Table_Reception.CancelEdit();
                e.Cancel = true;
            }
        };
        carte.Controls.Add(Table_Reception);

        var bToutRevient = new BoutonCampinGest { Text = "Tout revient", Location = new Point(16, 472), Size = new Size(110, 34) };
        bToutRevient.Click += (s, e) =>
        {
            // Closes any pending edit first, so the typed value does not overwrite the copy.
            // Values set here do not go through CellValidating, but each copy equals DEHORS and so
            // stays within the limit.
            Table_Reception.EndEdit();
            foreach (DataGridViewRow l in Table_Reception.Rows)
                l.Cells["Q"].Value = l.Cells["DEHORS"].Value;
        };

        var bAnnuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(730, 472), Size = new Size(110, 34) };
        bAnnuler.Click += (s, e) => Close();
        var bValider = new BoutonCampinGest { Text = "Valider le retour", Location = new Point(848, 472), Size = new Size(116, 34), Principal = true };
        // Errors raised before the transaction starts are shown as a message, and the dialog stays
        // open.
        bValider.Click += (s, e) => { try { Valide(); } catch (Exception ex) { Outils.Erreur(ex.Message); } };
        this.Controls.Add(bToutRevient);
        this.Controls.Add(bAnnuler);
        this.Controls.Add(bValider);

        // Escape acts like Annuler and closes the window without writing anything.
        this.CancelButton = bAnnuler;
        this.Load += (s, e) => Remplit();
    }

    /// <summary>On liste les lignes du BL qui ne sont pas totalement retournées (Quantité - Qretour &lt;&gt; 0).</summary>
    private void Remplit()
    {
        var colZone = (DataGridViewComboBoxColumn)Table_Reception.Columns["ZONE"];
        // DEHORS is computed in SQL with NULL counted as 0. For example, QUANTITE 10 and QRETOUR 3
        // give DEHORS 7. The <> 0 test keeps negative results too.
        foreach (DataRow l in Bdd.Requete(
            "SELECT IDLIGNEBL, REFERENCE, LIBPROD, NOMZONE, COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) AS DEHORS "
            + "FROM LIGNEBL WHERE NUMBL = @N AND COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) <> 0 ORDER BY IDLIGNEBL",
            ("@N", _numBL)).Rows)
        {
            string zone = Mouvements.Txt(l["NOMZONE"]);
            if (zone != "" && !colZone.Items.Contains(zone))
                colZone.Items.Add(zone);
            // An empty zone becomes a null cell, so Valide forces a choice. Retour starts at 0, so
            // nothing comes back unless a quantity is typed. The comment column gets a default
            // text naming the note.
            Table_Reception.Rows.Add(l["IDLIGNEBL"], Mouvements.Txt(l["REFERENCE"]), Mouvements.Txt(l["LIBPROD"]), zone == "" ? null : zone,
                Mouvements.Dec(l["DEHORS"]), 0m,
                "Entrée en stock suite à Retour de Marchandises du Bon de Livraison n° " + _numeroPiece);
        }
    }

    /// <summary>
    /// Validation : les lignes à 0 sont ignorées ; chaque ligne renseignée est ajoutée en stock (avec sa zone
    /// d'origine) et retirée du "dehors" du BL. Les QRETOUR cumulent : retourner ce qui a déjà été retourné
    /// ajoute la différence (cas d'un retour supplémentaire sur BL déjà partiellement retourné).
    /// </summary>
    private void Valide()
    {
        Table_Reception.EndEdit();
        // Rows left at 0 are dropped here and are not written at all.
        var lignes = Table_Reception.Rows.Cast<DataGridViewRow>().Where(r => Mouvements.Dec(r.Cells["Q"].Value) != 0m).ToList();
        if (lignes.Count == 0)
        {
            Outils.Info("Aucune quantité retournée n'est saisie.");
            return;
        }

        // The first row without a zone gets the focus so the user can fill it in.
        var sansZone = lignes.FirstOrDefault(r => Mouvements.Txt(r.Cells["ZONE"].Value) == "");
        if (sansZone != null)
        {
            Outils.Info("Chaque ligne retournée doit avoir une zone de stockage.");
            Table_Reception.CurrentCell = sansZone.Cells["ZONE"];
            return;
        }

        // Returns before any write. The lock is still released by Ouvre when the window closes.
        if (Mouvements.LimiteDemo())
            return;

        this.Cursor = Cursors.WaitCursor;
        // All rows are written in one transaction, so either every returned line is recorded or
        // none is.
        Bdd.TransactionDebut();
        try
        {
            foreach (DataGridViewRow l in lignes)
            {
                string reference = Mouvements.Txt(l.Cells["REF"].Value).Trim();
                decimal quantite = Mouvements.Dec(l.Cells["Q"].Value);
                // PMP is read before it is recalculated, so the movement is priced at the average
                // cost in place before this return. A skipped line keeps its QRETOUR and stock
                // unchanged.
                object prix = Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference));
                if (prix == null)
                    continue;                                   // produit disparu depuis : ignoré
                // NUMBL links the movement to this note, NUMCOMMANDE is explicitly empty, and
                // PECLEUNIK records the person chosen in Ouvre.
                Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object?>
                {
                    ["REFERENCE"] = reference,
                    ["QUANTITE"] = quantite,
                    ["DATEMVT"] = DateTime.Today,
                    ["PRIXACHAT"] = Mouvements.Dec(prix),
                    ["ENTREESORTIE"] = 1,
                    ["OBSERVATIONS"] = Mouvements.Txt(l.Cells["COM"].Value),
                    ["NUMBL"] = _numBL,
                    ["NUMCOMMANDE"] = DBNull.Value,
                    ["NOMZONE"] = Mouvements.Txt(l.Cells["ZONE"].Value),
                    ["PECLEUNIK"] = _utilisateur
                });
                // Runs after the movement is inserted and before QSTOCK is raised, for each line
                // in turn.
                FenPiece.RecalculePMP(reference);
                Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) + @Q WHERE REFERENCE = @R", ("@Q", quantite), ("@R", reference));
                // QRETOUR adds to the amount already returned. With QRETOUR 3 and a return of 4 it
                // becomes 7, so DEHORS drops from 7 to 3. A line whose DEHORS reaches 0 is no
                // longer listed.
                Bdd.Execute("UPDATE LIGNEBL SET QRETOUR = COALESCE(QRETOUR, 0) + @Q WHERE IDLIGNEBL = @I", ("@Q", quantite), ("@I", l.Cells["ID"].Value));
            }
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            // Rolls back every write of this run. The dialog stays open with its entries so the
            // user can try again.
            Bdd.TransactionAnnule();
            this.Cursor = Cursors.Default;
            Outils.Erreur("Le retour n'a pas pu être enregistré : rien n'a été modifié." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        this.Cursor = Cursors.Default;
        // OK is what makes Ouvre return true.
        this.DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Point d'entrée : contrôle du droit, verrou posé ici puis
    /// libéré quand la fenêtre est refermée (pas dans Valide, pour que ce soit aussi vrai en mode démo).
    /// </summary>
    public static bool Ouvre(IWin32Window parent, long numBL, bool dejaTenu = false)
    {
        if (!Droits.Autorise("A_BLRETOUR"))
            return false;
        DataRow? l = Bdd.LitRecherchePremier("BL", "NUMBL", numBL);
        if (l == null)
        {
            Outils.Info("Impossible de se positionner sur la pièce commerciale sélectionnée.");
            return false;
        }
        // A note with ENATTENTE equal to 1 is refused.
        if (Mouvements.Dec(l["ENATTENTE"]) == 1m)
        {
            Outils.Info("Vous ne pouvez pas réceptionner un Bon de Livraison en attente.");
            return false;
        }
        // Uses the same condition as Remplit, so the dialog never opens with an empty grid.
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM LIGNEBL WHERE NUMBL = @N AND COALESCE(QUANTITE, 0) - COALESCE(QRETOUR, 0) <> 0", ("@N", numBL))) == 0)
        {
            Outils.Info("Tous les produits de ce bon de livraison sont déjà revenus.");
            return false;
        }
        // A result of 0 means no validating person was given, and nothing opens.
        long utilisateur = Mouvements.PersonneQuiValide(parent, "A_BLRETOUR");
        if (utilisateur == 0)
            return false;
        string numeroPiece = Mouvements.Txt(l["NUMEROPIECE"]);
        // When dejaTenu is true the caller already holds the lock, so it is neither taken nor
        // released here. postePris names the workstation that holds the lock.
        if (!dejaTenu && !Verrous.Bloque("BL", numBL, out string postePris))
        {
            Outils.Info("Le Bon de Livraison n° " + numeroPiece + " est actuellement en cours d'utilisation sur le poste : " + postePris + ".");
            return false;
        }
        try
        {
            // A form shown with ShowDialog is not disposed by Close, so the using statement
            // disposes it.
            using var f = new Fen_RetourBL(numBL, numeroPiece, utilisateur);
            return f.ShowDialog(parent) == DialogResult.OK;
        }
        finally
        {
            // Runs whether the dialog was validated, cancelled or ended by an exception, so the
            // lock taken above is always given back.
            if (!dejaTenu)
                Verrous.Debloque("BL", numBL);
        }
    }
}
