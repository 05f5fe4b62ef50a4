/*
 * Records the receipt of goods against one supplier order. Receptionne checks rights, setup, order
 * state and a record lock, then opens the dialog, whose Load fills the grid with each order line
 * still to be received. The user may change received packages, net price per package, zone and
 * comment. Valide then writes a stock movement for each line with a nonzero quantity, updates the
 * product's average cost, QSTOCK and the line's QLIVREE, and closes the order once nothing
 * remains, all between TransactionDebut and TransactionFin. Grid quantities and QLIVREE are in
 * packages, while movements and QSTOCK use packages times COND.
 */
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Réception marchandises : ajustement des quantités reçues, des prix et des zones, puis validation qui crée
/// les mouvements de stock, met à jour PRODUIT.QSTOCK et la QLIVREE des lignes, et clôt la commande
/// entièrement reçue - en une unité (une transaction).
/// </summary>
public class Fen_ReceptionCommande : FenetreTitre
{
    /// <summary>
    /// Order key used by the fill query, the movements and the closing update. _numeroPiece only
    /// feeds the default movement comment.
    /// </summary>
    private readonly long _numCommande;
    private readonly string _numeroPiece;
    /// <summary>
    /// Written to PECLEUNIK on each movement. It is either the logged-in user or the one returned
    /// by Popup_VerrouilleCBUser in Receptionne.
    /// </summary>
    private readonly long _utilisateur;
    private readonly DataGridView Table_Reception;

    /// <summary>
    /// French culture, so grid numbers use French decimal and grouping separators whatever the
    /// machine's culture.
    /// </summary>
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Builds a fresh right-aligned numeric style on each call. The COND and TOTAL columns copy it
    /// and only add the grey text colour.
    /// </summary>
    internal static DataGridViewCellStyle StyleNombre(string format = "#,##0.##") => new()
        { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format, FormatProvider = Fr };

    private Fen_ReceptionCommande(long numCommande, string numeroPiece, long utilisateur)
        : base("Réception de la commande " + numeroPiece, 1080, 560, false)
    {
        _numCommande = numCommande;
        _numeroPiece = numeroPiece;
        _utilisateur = utilisateur;
        BackColor = Look.Fond;
        BoutonsTitre(false, false);

        Controls.Add(new Label
        {
            Text = "Corrigez si besoin les quantités reçues (en colis), les prix et les zones, puis validez : le stock est mis à jour.",
            Location = new Point(16, 42), Size = new Size(1040, 22),
            Font = Theme.Police, ForeColor = Theme.Gris, BackColor = Look.Fond
        });

        var carte = new Panel { Location = new Point(16, 68), Size = new Size(1048, 430) };
        Look.Carte(carte);
        Controls.Add(carte);
        Table_Reception = new DataGridView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
            GridColor = Theme.GrisClair, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false, EditMode = DataGridViewEditMode.EditOnEnter, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 32, EnableHeadersVisualStyles = false, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            Font = Theme.Police
        };
        FenPiece.StyleTable(Table_Reception);
        Table_Reception.RowTemplate.Height = 28;

        var grise = new DataGridViewCellStyle { ForeColor = Theme.Gris };
        // Hidden key of the order line (IDLIGNECDEFOURNISSEUR), used by Valide to update QLIVREE.
        // Rows.Add in Remplit relies on this column order.
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "ID", Visible = false });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "REF", HeaderText = "Référence", Width = 110, ReadOnly = true, DefaultCellStyle = grise });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "LIB", HeaderText = "Désignation", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true, DefaultCellStyle = grise });
        var zone = new DataGridViewComboBoxColumn { Name = "ZONE", HeaderText = "Zone de stockage", Width = 140, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton };
        // Zone choices are read from ZONESTOCKAGE once, at construction. Remplit later adds any
        // zone found on a line that is missing here.
        zone.Items.AddRange(Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")).Rows.Cast<DataRow>().Select(r => (object)Convert.ToString(r["NOMZONE"])).ToArray());
        Table_Reception.Columns.Add(zone);
        // Only Q, ZONE, PU and COM are editable; every other visible column is read-only.
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "Q", HeaderText = "Colis reçus", Width = 80, ValueType = typeof(decimal), DefaultCellStyle = StyleNombre("#,##0.##") });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "COND", HeaderText = "Cond.", Width = 54, ReadOnly = true, ValueType = typeof(decimal), DefaultCellStyle = new DataGridViewCellStyle(StyleNombre("#,##0.##")) { ForeColor = grise.ForeColor } });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "PU", HeaderText = "PU net colis", Width = 90, ValueType = typeof(decimal), DefaultCellStyle = StyleNombre("#,##0.00##") });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "TOTAL", HeaderText = "Total HT", Width = 86, ReadOnly = true, ValueType = typeof(decimal), DefaultCellStyle = new DataGridViewCellStyle(StyleNombre("#,##0.00")) { ForeColor = grise.ForeColor } });
        Table_Reception.Columns.Add(new DataGridViewTextBoxColumn { Name = "COM", HeaderText = "Commentaire du mouvement", Width = 230, MaxInputLength = 250 });

        // les erreurs de saisie ne lèvent pas d'exception
        Table_Reception.DataError += (s, e) => e.ThrowException = false;
        // la zone choisie dans la combo est validée tout de suite
        Table_Reception.CurrentCellDirtyStateChanged += (s, e) =>
        { if (Table_Reception.CurrentCell?.OwningColumn.Name == "ZONE" && Table_Reception.IsCurrentCellDirty) Table_Reception.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // le total de la ligne se recalcule quand la quantité ou le prix net changent
        Table_Reception.CellValueChanged += (s, e) =>
        {
            // Header-row events and edits to any other column, including the TOTAL written just
            // below, are ignored, so setting TOTAL does not loop back here.
            if (e.RowIndex < 0 || Table_Reception.Columns[e.ColumnIndex].Name is not ("Q" or "PU")) return;
            var row = Table_Reception.Rows[e.RowIndex];
            // Example: 4 packages at 12.50 net give 50.00. An empty cell counts as 0 through Dec.
            row.Cells["TOTAL"].Value = Math.Round(Dec(row.Cells["Q"].Value) * Dec(row.Cells["PU"].Value), 2);
        };
        Table_Reception.CellValidating += (s, e) =>
        {
            // Only Q and PU are checked. Zero passes; only values below zero are refused.
            if (Table_Reception.Columns[e.ColumnIndex].Name is not ("Q" or "PU")) return;
            // CancelEdit puts back the previous value, and e.Cancel keeps the refused one from being
            // committed.
            if (Outils.Val(Convert.ToString(e.FormattedValue)) < 0)
            {
                Outils.Info("Saisissez une valeur positive.");
                Table_Reception.CancelEdit();
                e.Cancel = true;
            }
        };
        carte.Controls.Add(Table_Reception);

        var annuler = new BoutonCampinGest { Text = "Annuler", Location = new Point(830, 512), Size = new Size(110, 34) };
        annuler.Click += (s, e) => Close();
        var valider = new BoutonCampinGest { Text = "Valider la réception", Location = new Point(948, 512), Size = new Size(116, 34), Principal = true };
        // Exceptions that escape Valide, such as a failure in the checks it runs before its
        // transaction, are shown as an error message instead of leaving the click handler.
        valider.Click += (s, e) => { try { Valide(); } catch (Exception ex) { Outils.Erreur(ex.Message); } };
        Controls.Add(annuler);
        Controls.Add(valider);
        // Escape closes the dialog without DialogResult.OK, so Receptionne reports that no
        // reception took place.
        CancelButton = annuler;

        Load += (s, e) => Remplit();
    }

    /// <summary>
    /// Null and DBNull become an empty string; any other value is formatted with the French
    /// culture.
    /// </summary>
    private static string Txt(object? v) => v is DBNull or null ? "" : Convert.ToString(v, Fr) ?? "";

    /// <summary>
    /// Null and DBNull count as 0, so empty grid cells and null query values are treated as zero
    /// quantities or prices.
    /// </summary>
    private static decimal Dec(object? v) => v is DBNull or null ? 0m : Convert.ToDecimal(v);

    /// <summary>Les lignes de la commande qu'il reste à recevoir.</summary>
    private void Remplit()
    {
        // RESTE is ordered minus delivered, both in packages. COND takes the line's packaging,
        // then the product's, and falls back to 1 when both are null or zero. PUNET applies the
        // line's discount percent, so price 20 with REMISE 10 gives 18. The LEFT JOIN keeps lines
        // whose reference has no product.
        var t = Bdd.Requete(
            "SELECT L.IDLIGNECDEFOURNISSEUR, L.REFERENCE, L.LIBPROD, L.NOMZONE, " +
            "COALESCE(L.QUANTITE, 0) - COALESCE(L.QLIVREE, 0) AS RESTE, COALESCE(NULLIF(L.CONDITIONNEMENT, 0), NULLIF(P.CONDITIONNEMENT, 0), 1) AS COND, " +
            "COALESCE(L.PRIXACHAT, 0) * (1 - COALESCE(L.REMISE, 0) / 100) AS PUNET " +
            "FROM LIGNECDEFOURNISSEUR L LEFT JOIN PRODUIT P ON P.REFERENCE = L.REFERENCE " +
            "WHERE L.NUMCOMMANDE = @N AND COALESCE(L.QUANTITE, 0) - COALESCE(L.QLIVREE, 0) > 0 ORDER BY L.IDLIGNECDEFOURNISSEUR",
            ("@N", _numCommande));
        var zones = (DataGridViewComboBoxColumn)Table_Reception.Columns["ZONE"]!;
        foreach (DataRow r in t.Rows)
        {
            var zone = Txt(r["NOMZONE"]);
            // A DataGridViewComboBoxColumn rejects cell values that are not in its Items, so a
            // zone stored on the line but not listed is added before the row is.
            if (zone != "" && !zones.Items.Contains(zone)) zones.Items.Add(zone);
            // The net price is rounded to four decimals before the total is computed, so the row
            // total matches what CellValueChanged would compute from the PU shown.
            decimal reste = Dec(r["RESTE"]), puNet = Math.Round(Dec(r["PUNET"]), 4);
            // Values follow the column order ID, REF, LIB, ZONE, Q, COND, PU, TOTAL, COM. Q starts
            // at the full remaining quantity, and an empty zone is left null so the user has to
            // pick one.
            Table_Reception.Rows.Add(
                r["IDLIGNECDEFOURNISSEUR"], Txt(r["REFERENCE"]), Txt(r["LIBPROD"]),
                zone == "" ? null : zone, reste, Dec(r["COND"]), puNet, Math.Round(reste * puNet, 2),
                "Entrée en stock suite à réception marchandises de la commande n° " + _numeroPiece);
        }
    }

    /// <summary>
    /// Enregistre la réception d'un coup : pour chaque ligne reçue dont le produit existe, on crée la MVTSTOCK,
    /// on recalcule le PMP, on ajoute la quantité au stock du produit et aux quantités livrées de la ligne,
    /// puis on clôt la commande quand il ne reste plus rien à recevoir.
    /// </summary>
    private void Valide()
    {
        // Commits the cell still being edited so its value is counted below.
        Table_Reception.EndEdit();
        // Lines left at 0 or emptied are not received at all, and they need no zone.
        var lignes = Table_Reception.Rows.Cast<DataGridViewRow>().Where(r => Dec(r.Cells["Q"].Value) != 0).ToList();
        if (lignes.Count == 0) { Outils.Info("Aucune quantité reçue n'est saisie."); return; }
        // The first line without a zone receives the focus so the user sees which one to complete.
        if (lignes.FirstOrDefault(r => Txt(r.Cells["ZONE"].Value) == "") is { } sans)
        {
            Outils.Info("Chaque ligne reçue doit avoir une zone de stockage.");
            Table_Reception.CurrentCell = sans.Cells["ZONE"];
            return;
        }
        // Unless the activation flag is set, validation stops once the table already holds more
        // than 300 movements of any kind.
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK")) > 300)
        { Outils.Info("Vous ne pouvez plus créer de mouvements de stock dans cette version DEMO"); return; }

        Cursor = Cursors.WaitCursor;
        // Every write from here to TransactionFin is inside one transaction. The catch calls
        // TransactionAnnule and reports that nothing was changed, so a failure on a later line
        // covers the earlier lines too.
        Bdd.TransactionDebut();
        try
        {
            foreach (var r in lignes)
            {
                var reference = Txt(r.Cells["REF"].Value).Trim();
                // A line whose reference is not in PRODUIT is skipped entirely: no movement, no
                // stock change and no QLIVREE increase, so it stays open on the order.
                if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference))) == 0) continue;
                decimal qColis = Dec(r.Cells["Q"].Value);
                decimal cond = Dec(r.Cells["COND"].Value);
                if (cond == 0) cond = 1;           // conditionnement vide : 1 par défaut
                // Example: 3 packages of 12 at 24.00 per package give QUANTITE 36 and PRIXACHAT
                // 2.00 per unit.
                Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object?>
                {
                    ["REFERENCE"] = reference,
                    ["QUANTITE"] = qColis * cond,                      // en unités vendables (colis × coefficient)
                    ["DATEMVT"] = DateTime.Today,
                    ["PRIXACHAT"] = Dec(r.Cells["PU"].Value) / cond,   // prix net rapporté à l'unité vendable
                    ["ENTREESORTIE"] = 1,              // entrée
                    ["OBSERVATIONS"] = Txt(r.Cells["COM"].Value),
                    ["NUMCOMMANDE"] = _numCommande,
                    ["NUMBL"] = DBNull.Value,
                    ["NOMZONE"] = Txt(r.Cells["ZONE"].Value),
                    ["PECLEUNIK"] = _utilisateur
                });
                // Called after the movement insert, inside the same transaction.
                FenPiece.RecalculePMP(reference);
                // QSTOCK grows by units (packages times COND), and a null stock starts from 0.
                Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) + @Q WHERE REFERENCE = @R", ("@Q", qColis * cond), ("@R", reference));
                // QLIVREE grows by packages, the same unit the fill query subtracts from QUANTITE,
                // so the remaining quantity shrinks by exactly what was entered.
                Bdd.Execute("UPDATE LIGNECDEFOURNISSEUR SET QLIVREE = COALESCE(QLIVREE, 0) + @Q WHERE IDLIGNECDEFOURNISSEUR = @I", ("@Q", qColis), ("@I", r.Cells["ID"].Value));
            }
            // Sets ETATCOMMANDE to 3 only when no line of the order still has QLIVREE below
            // QUANTITE. A partial reception, or a line skipped above, leaves the state unchanged.
            Bdd.Execute("UPDATE COMMANDEFOURNISSEUR SET ETATCOMMANDE = 3 WHERE NUMCOMMANDE = @N AND NOT EXISTS " +
                        "(SELECT 1 FROM LIGNECDEFOURNISSEUR L WHERE L.NUMCOMMANDE = @N AND COALESCE(L.QLIVREE, 0) < COALESCE(L.QUANTITE, 0))", ("@N", _numCommande));
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            // The cursor is reset here because this return skips the reset after the try block.
            Bdd.TransactionAnnule();
            Cursor = Cursors.Default;
            Outils.Erreur("La réception n'a pas pu être enregistrée : rien n'a été modifié." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        Cursor = Cursors.Default;
        // OK tells Receptionne that a reception was saved.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Réceptionne la commande fournisseur donnée après contrôle des droits, du paramétrage, de l'état
    /// de la commande et de son verrou. Retourne vrai si une réception a été enregistrée.
    /// </summary>
    public static bool Receptionne(IWin32Window? parent, long numCommande)
    {
        // Every check returns false without writing anything. The method returns true only when
        // the dialog closes with OK.
        if (!Droits.Autorise("CF_RECEPTION")) return false;
        if (!FenPiece.ControleParametrage(zonePoste: false)) return false;
        var fiche = Bdd.LitRecherchePremier("COMMANDEFOURNISSEUR", "NUMCOMMANDE", numCommande);
        if (fiche is null) { Outils.Info("Impossible de se positionner sur la commande sélectionnée."); return false; }
        // Per the messages below, state 3 means fully received and 1 means pending; every other
        // state may be received.
        int etat = (int)Dec(fiche["ETATCOMMANDE"]);
        if (etat == 3) { Outils.Info("Cette commande a déjà été intégralement réceptionnée."); return false; }
        if (etat == 1) { Outils.Info("Vous ne pouvez pas réceptionner une commande dont le statut est <En attente>."); return false; }
        long utilisateur = Globales.gnUtilisateur;
        // When SOCIETE has a nonzero SCANCBUTILISATEURPC, the acting user comes from
        // Popup_VerrouilleCBUser instead of the logged-in user, and that user's CF_RECEPTION right
        // is checked. A 0 from the popup cancels.
        if (Dec(Bdd.Valeur("SELECT FIRST 1 SCANCBUTILISATEURPC FROM SOCIETE")) != 0)
        {
            utilisateur = Popup_VerrouilleCBUser.Ouvre(parent);
            if (utilisateur == 0) return false;
            if (!Droits.VerifGroupware("CF_RECEPTION", utilisateur))
            { Outils.Info("Vous n'avez pas les droits nécessaires pour réaliser cette action."); return false; }
        }
        // The order is locked before the dialog opens. If another workstation holds the lock, its
        // name is shown and nothing opens.
        if (!Verrous.Bloque("COMMANDEFOURNISSEUR", numCommande, out var occupant))
        { Outils.Info("Cette commande est actuellement en cours d'utilisation sur le poste : " + occupant + "."); return false; }
        // The finally releases the lock whether the dialog is validated, cancelled or throws.
        try
        {
            using var fen = new Fen_ReceptionCommande(numCommande, Txt(fiche["NUMEROPIECE"]), utilisateur);
            if (fen.ShowDialog(parent) != DialogResult.OK) return false;
        }
        finally { Verrous.Debloque("COMMANDEFOURNISSEUR", numCommande); }
        Outils.Info("La réception de la commande s'est bien déroulée.");
        return true;
    }
}
