using ZalriTix.Commun;
using System.Data;
using System.Globalization;
using System.Media;

namespace ZalriTix.Fenetres;

/// <summary>Base commune des fenêtres de pièces commerciales :
/// saisie avec la douchette — scan inscrit une ligne quantité 1, recherche par référence
/// ou libellé avec affichage en direct sous la colonne Référence, sélection de la zone de
/// stockage par ligne, modification des quantités et déplacement des lignes.</summary>
public abstract class FenPiece : FenetreTitre
{
    protected const string ColRef = "REF";
    protected const string ColLib = "LIB";
    protected const string ColZone = "ZONE";
    protected const string ColUnite = "UNITE";
    protected const string ColQte = "QTE";
    protected const string ColonnesProduit = "REFERENCE, LIBPROD, UNITE, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, PRIXACHATHT, PMP";

    protected readonly string ZonePosteNom;
    protected readonly List<string> Zones;
    protected readonly DataGridView Table;
    protected readonly TextBox SAI_ChampCB;
    protected bool Modifiee;
    protected readonly ToolTip Bulle = new();

    private readonly Popup_ProduitparRef popup;
    private TextBox? saisieRef;

    /// <summary>Remplit une ligne de la pièce avec le produit trouvé.</summary>
    protected abstract void RemplitLigne(DataGridViewRow ligne, DataRow produit);

    /// <summary>Inscrit le produit scanné dans la pièce.</summary>
    protected abstract void Scanne(DataRow produit);

    protected FenPiece(string titre, int largeur, int hauteur) : base(titre, largeur, hauteur, false)
    {
        // The station zone is captured once, so a change in setup does not affect an open window.
        ZonePosteNom = ZonePoste.Nom;
        // The zone list is read once at construction. Zones created later appear only through
        // ZoneConnue. A NULL name becomes "".
        Zones = Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["NOMZONE"]) ?? "").ToList();
        BackColor = Look.Fond;
        BoutonsTitre(false, false);

        // Douchette
        SAI_ChampCB = new TextBox { Size = new Size(300, 26), Font = new Font("Segoe UI", 10f), PlaceholderText = "Scannez un produit" };
        // SuppressKeyPress keeps Enter from reaching the TextBox after the search.
        SAI_ChampCB.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(ChercheCB); } };

        Table = new DataGridView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackgroundColor = Color.White,
            GridColor = Theme.GrisClair,
            AllowUserToAddRows = true,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = 32,
            EnableHeadersVisualStyles = false,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            Font = Theme.Police,
        };
        StyleTable(Table);
        Table.RowTemplate.Height = 28;
        Table.EditingControlShowing += Table_EditingControlShowing;
        Table.CellBeginEdit += Table_CellBeginEdit;
        Table.CellEndEdit += (_, e) => Protege(() => Table_CellEndEdit(e));
        // Negative row indexes belong to the header and are ignored. Any change counts as a
        // modification, including values written by code.
        Table.CellValueChanged += (_, e) => { if (e.RowIndex >= 0) { Modifiee = true; ApresModificationCellule(e.RowIndex, Table.Columns[e.ColumnIndex].Name); } };
        // Liste déroulante de zone : la valeur est validée dès la sélection.
        Table.CurrentCellDirtyStateChanged += (_, _) => { if (Table.CurrentCell?.OwningColumn.Name == ColZone && Table.IsCurrentCellDirty) Table.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Filet de sécurité : aucune donnée en erreur ne doit faire tomber l'application.
        Table.DataError += (_, e) => e.ThrowException = false;
        // Leaving the grid hides the suggestions so they do not float over other controls.
        Table.Leave += (_, _) => popup.Masque();

        popup = new Popup_ProduitparRef(ZonePosteNom);
        popup.Choisi += reference => Protege(() => PrendProduit(reference));

        // The popup lives as long as the window and is disposed with it.
        FormClosed += (_, _) => popup.Dispose();
        // Nouvelle fenêtre ouverte par-dessus : la liste ne doit pas rester ouverte derrière.
        Move += (_, _) => popup.Masque();
        Shown += (_, _) => FocusCB();
        // F2 during a cell edit is left to the grid. Otherwise it returns to the scan field.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F2 && !Table.IsCurrentCellInEditMode) { e.Handled = true; FocusCB(); } };
    }

    /// <summary>Styles communs des grilles : en-tête aux couleurs du titre,
    /// texte aéré, sélection d'un bleu très doux.</summary>
    public static void StyleTable(DataGridView t)
    {
        t.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre,
            SelectionBackColor = Look.FondTitre, SelectionForeColor = Look.TexteTitre,
        };
        t.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = Theme.Texte, Font = t.Font,
            SelectionBackColor = Color.FromArgb(220, 232, 245), SelectionForeColor = Theme.Texte,
            Padding = new Padding(4, 0, 4, 0),
        };
    }

    protected Panel Carte(int x, int y, int l, int h, AnchorStyles ancre = AnchorStyles.Top | AnchorStyles.Left)
    {
        var carte = new Panel { Location = new Point(x, y), Size = new Size(l, h), Anchor = ancre };
        Look.Carte(carte);
        var contenu = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        carte.Controls.Add(contenu);
        Controls.Add(carte);
        return contenu;
    }

    /// <summary>Bandeau code-barres : champ de saisie avec sa douchette et aide.</summary>
    protected void BandeauScan(int x, int y, int l)
    {
        var carte = Carte(x, y, l, 44);
        carte.Controls.Add(new Label { Text = "▥  Code-barres (F2)", Location = new Point(12, 12), AutoSize = true,
            Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre, BackColor = Color.White });
        SAI_ChampCB.Location = new Point(150, 9);
        carte.Controls.Add(SAI_ChampCB);
        carte.Controls.Add(new Label
        {
            Text = "ou, dans la dernière ligne vide, tapez une référence ou des morceaux du libellé dans la colonne Référence",
            Location = new Point(466, 13), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris, BackColor = Color.White,
        });
    }

    /// <summary>
    /// With fr-FR, 1234.5 is displayed as "1 234,5", and at most two decimals are shown.
    /// </summary>
    protected static DataGridViewCellStyle StyleNombre(string format = "#,##0.##") => new()
    { Alignment = DataGridViewContentAlignment.MiddleRight, Format = format, FormatProvider = Fr };

    protected void ColonneTexte(string nom, string titre, int largeur, int max, bool lectureSeule = false)
    {
        var col = new DataGridViewTextBoxColumn { Name = nom, HeaderText = titre, MaxInputLength = max, ReadOnly = lectureSeule, SortMode = DataGridViewColumnSortMode.NotSortable };
        // A width of zero or less makes the column fill the remaining space.
        if (largeur > 0) col.Width = largeur; else col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        if (lectureSeule) col.DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Theme.Gris };
        Table.Columns.Add(col);
    }

    protected void ColonneNombre(string nom, string titre, int largeur, bool lectureSeule = false, string format = "#,##0.##")
    {
        var style = StyleNombre(format);
        if (lectureSeule) style.ForeColor = Theme.Gris;
        Table.Columns.Add(new DataGridViewTextBoxColumn { Name = nom, HeaderText = titre, Width = largeur, ReadOnly = lectureSeule, ValueType = typeof(decimal), DefaultCellStyle = style, SortMode = DataGridViewColumnSortMode.NotSortable });
    }

    /// <summary>Colonne de sélection de la zone de stockage.</summary>
    protected void ColonneZone()
    {
        var col = new DataGridViewComboBoxColumn
        {
            Name = ColZone, HeaderText = "Zone de stockage", Width = 160, FlatStyle = FlatStyle.Flat,
            DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing, SortMode = DataGridViewColumnSortMode.NotSortable,
        };
        col.Items.AddRange(Zones.Cast<object>().ToArray());
        Table.Columns.Add(col);
    }

    /// <summary>Ajoute à la liste une zone chargée depuis un document existant
    /// si elle n'y figure pas encore.</summary>
    protected void ZoneConnue(string zone)
    {
        var col = (DataGridViewComboBoxColumn)Table.Columns[ColZone];
        // A combo cell whose value is not in Items raises DataError, so a zone read from a saved
        // document must be added before the line is loaded. Empty zones are never added.
        if (zone != "" && !col.Items.Contains(zone)) col.Items.Add(zone);
    }

    /// <summary>Bouton de la fenêtre : action protégée (message si erreur au lieu d'un plantage).</summary>
    protected BoutonCampinGest Bouton(string texte, int x, int y, int l, int h, string aide, Action a, bool principal = false, AnchorStyles ancre = AnchorStyles.Top | AnchorStyles.Left)
    {
        var b = new BoutonCampinGest { Text = texte, Location = new Point(x, y), Size = new Size(l, h), Principal = principal, Anchor = ancre };
        if (aide != "") Bulle.SetToolTip(b, aide);
        b.Click += (_, _) => Protege(a);
        Controls.Add(b);
        return b;
    }

    protected void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    protected void FocusCB()
    {
        popup.Masque();
        SAI_ChampCB.Text = "";
        SAI_ChampCB.Focus();
    }

    /// <summary>Masque la liste de suggestions (par exemple avant l'enregistrement).</summary>
    protected void MasqueListe() => popup.Masque();

    /// <summary>
    /// Null and DBNull give "". Numbers use French format, for example 2.5 gives "2,5".
    /// </summary>
    protected static string Txt(object? v) => v is DBNull || v == null ? "" : Convert.ToString(v, Fr)!;
    /// <summary>
    /// Null and DBNull count as 0.
    /// </summary>
    protected static decimal Dec(object? v) => v is DBNull || v == null ? 0 : Convert.ToDecimal(v);
    /// <summary>
    /// Null, empty or blank text becomes DBNull. Anything else is stored trimmed.
    /// </summary>
    protected static object VideEnNull(string? v) => (v ?? "").Trim() == "" ? DBNull.Value : v!.Trim();

    /// <summary>Les lignes remplies de la pièce (ligne de saisie vide exclue).</summary>
    protected IEnumerable<DataGridViewRow> Lignes() => Table.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && Txt(r.Cells[ColRef].Value).Trim() != "");

    /// <summary>La ligne propre à sélectionner pour une action (déplacer, afficher la fiche...) :
    /// la ligne de la cellule courante. Null si la cellule courante est la ligne de saisie
    /// vide ou si aucune cellule n'est en cours (l'action ne porte alors sur aucune ligne).</summary>
    protected DataGridViewRow? LigneChoisie()
    {
        var l = Table.CurrentCell?.OwningRow;
        // The new-row placeholder and a line with an empty REF are never returned.
        return l != null && !l.IsNewRow && Txt(l.Cells[ColRef].Value).Trim() != "" ? l : null;
    }

    protected static void ErreurTransaction(Exception ex) => Outils.Erreur(
        "Lors de l'enregistrement de données sur les bases, une transaction est mise en place pour valider" +
        " que l'enregistrement s'est bien déroulé (cycle complet)."
        + Environment.NewLine + Environment.NewLine
        + "La transaction n'a pas pu se terminer correctement (problème de base, rupture connexion, problème PC, etc...)."
        + Environment.NewLine + Environment.NewLine
        + "Par sécurité, votre traitement n'a pas été enregistré."
        + Environment.NewLine + Environment.NewLine
        + "Relancez à nouveau le traitement souhaité."
        + Environment.NewLine + Environment.NewLine
        + "Si le problème persiste, contactez votre service de maintenance du logiciel."
        + Environment.NewLine + Environment.NewLine + ex.Message);

    /// <summary>Code de la personne autorisée à valider, si elle n'est pas déjà connectée.</summary>
    protected long PersonneQuiValide(string droit) => Mouvements.PersonneQuiValide(this, droit);

    /// <summary>Peut-on ajouter une ligne (saisie ou scan) ?</summary>
    protected virtual bool PeutAjouter() => true;

    /// <summary>Peut-on modifier la colonne de cette ligne ?</summary>
    protected virtual bool PeutModifier(DataGridViewRow ligne, string colonne) => true;

    /// <summary>Traçabilité : appelée après la modification d'une cellule.</summary>
    protected virtual void ApresModificationCellule(int ligne, string colonne) { }

    protected virtual string? MessageSansProduit(string colonne) => colonne == ColQte ? "Avant de saisir des quantités, vous devez saisir un code article." : colonne == ColUnite ? "Avant de sélectionner une unité, vous devez saisir un code article." : null;

    // ----------------------------------------------------- saisie

    private void Table_CellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        var ligne = Table.Rows[e.RowIndex];
        var col = Table.Columns[e.ColumnIndex].Name;
        if (col == ColRef)
        {
            // REF is the only column editable on an empty line, and only when adding is allowed.
            if (!PeutAjouter()) e.Cancel = true;
            return;
        }
        if (Txt(ligne.Cells[ColRef].Value).Trim() == "")
        {
            // Any other column needs a product first. Only quantity and unit produce a message;
            // the rest are refused silently.
            e.Cancel = true;
            string? message = MessageSansProduit(col);
            // Posted so the message box does not open while the grid is still starting the edit.
            if (message != null) BeginInvoke(new Action(() => Outils.Info(message)));
            return;
        }
        if (!PeutModifier(ligne, col)) e.Cancel = true;
    }

    private void Table_EditingControlShowing(object? sender, DataGridViewEditingControlShowingEventArgs e)
    {
        // The grid reuses one editing TextBox for every text cell, so the handler must be removed
        // each time. Otherwise typing a quantity would also trigger reference suggestions.
        if (saisieRef != null) { saisieRef.TextChanged -= SaisieRef_TextChanged; saisieRef = null; }
        if (Table.CurrentCell?.OwningColumn.Name != ColRef) return;
        if (e.Control is TextBox tb)
        {
            saisieRef = tb;
            tb.TextChanged += SaisieRef_TextChanged;
        }
    }

    /// <summary>Affichage en direct de la liste sous la cellule pendant la saisie d'une référence.</summary>
    private void SaisieRef_TextChanged(object? sender, EventArgs e)
    {
        if (saisieRef == null || Table.CurrentCell == null) return;
        string texte = saisieRef.Text.Trim();
        if (texte == "") { popup.Masque(); return; }
        var r = Table.GetCellDisplayRectangle(Table.CurrentCell.ColumnIndex, Table.CurrentCell.RowIndex, false);
        var bas = Table.PointToScreen(new Point(r.Left, r.Bottom));
        var haut = Table.PointToScreen(new Point(r.Left, r.Top));
        Protege(() => popup.Liste(texte, this, bas, haut, Screen.FromControl(this).WorkingArea));
    }

    /// <summary>Flèches, Entrée et Échap pendant la saisie de la référence : déplacer la surbrillance,
    /// valider ou fermer la liste sans quitter la cellule ni la fenêtre (le Échap sur la grille
    /// annulerait la modification et le Échap sur la fenêtre fermerait la pièce).</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Keys are intercepted only while the suggestions are shown and the reference editor has
        // focus. Enter or Tab with no highlighted entry falls through to normal grid handling.
        if (popup.Visible && saisieRef != null && saisieRef.Focused)
        {
            switch (keyData)
            {
                case Keys.Down: popup.Deplace(1); return true;
                case Keys.Up: popup.Deplace(-1); return true;
                case Keys.PageDown: popup.Deplace(8); return true;
                case Keys.PageUp: popup.Deplace(-8); return true;
                case Keys.Enter or Keys.Tab:
                    if (popup.Selection is string sel) { popup.Masque(); Protege(() => PrendProduit(sel)); return true; }
                    break;
                case Keys.Escape: popup.Masque(); return true;
            }
        }
        // Outside edit mode the first Échap closes an open list and only the next one cancels the
        // window.
        if (keyData == Keys.Escape && !Table.IsCurrentCellInEditMode)
        {
            if (popup.Visible) popup.Masque(); else Annule();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void Table_CellEndEdit(DataGridViewCellEventArgs e)
    {
        var col = Table.Columns[e.ColumnIndex].Name;

        // Nombres : la saisie est convertie en valeur décimale.
        if (Table.Columns[e.ColumnIndex].ValueType == typeof(decimal))
        {
            var c = Table.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // Typed text is parsed into a decimal so the column keeps its decimal ValueType. The
            // text is converted with French formatting, as it is displayed.
            if (c.Value is not decimal) c.Value = Outils.Val(Convert.ToString(c.Value, Fr)!);
        }

        if (col != ColRef) return;
        popup.Masque();
        var ligne = Table.Rows[e.RowIndex];
        if (ligne.Cells[ColRef].ReadOnly) return;
        // Deferred until the grid has finished ending the edit, because changing the current cell
        // or removing rows from inside CellEndEdit raises an exception (and Mono raises
        // CellEndEdit before the typed text reaches the cell, so it is read there too). The line
        // object is captured now, so RemplitLigneRef re-checks that it is still in the grid.
        BeginInvoke(new Action(() => Protege(() =>
        {
            string saisi = Txt(ligne.Cells[ColRef].Value).Trim();
            if (saisi != "") RemplitLigneRef(ligne, saisi);
        })));
    }

    /// <summary>Choix dans la liste déroulante : la saisie de la cellule est interrompue et
    /// la ligne est traitée comme si la référence avait été tapée en entier.</summary>
    private void PrendProduit(string reference)
    {
        if (Table.CurrentCell == null) return;
        var ligne = Table.CurrentCell.OwningRow;
        // The handler is detached before the text is set, so writing the chosen reference does not
        // reopen the suggestion list.
        if (saisieRef != null) { saisieRef.TextChanged -= SaisieRef_TextChanged; saisieRef.Text = reference; saisieRef = null; }
        // EndEdit raises CellEndEdit, which queues another RemplitLigneRef for this reference.
        // That call runs after the fill below, finds REF read-only and does nothing.
        Table.EndEdit();
        // Ligne de saisie : la dernière ligne encore modifiable est reprise,
        // sinon une nouvelle ligne est ajoutée.
        if (ligne.Index < 0 || ligne.IsNewRow)
            ligne = Table.Rows.Cast<DataGridViewRow>().LastOrDefault(r => !r.IsNewRow && !r.Cells[ColRef].ReadOnly)
                    ?? Table.Rows[Table.Rows.Add()];
        RemplitLigneRef(ligne, reference);
    }

    private void RemplitLigneRef(DataGridViewRow ligne, string reference)
    {
        // Ligne retirée de la grille ou déjà remplie entre-temps : rien à faire.
        if (ligne.Index < 0 || ligne.DataGridView == null || ligne.Cells[ColRef].ReadOnly) return;
        var dt = Bdd.Requete("SELECT REFERENCE, LIBPROD, UNITE, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, PRIXACHATHT, PMP" +
                             " FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", reference.Trim()));
        // A reference is matched regardless of case. PLUSAUTILISER = 1 is treated like an unknown
        // reference, except for the extra message. A typed line is removed, while the new-row
        // placeholder cannot be removed and is left as is.
        if (dt.Rows.Count == 0 || Dec(dt.Rows[0]["PLUSAUTILISER"]) == 1)
        {
            SystemSounds.Beep.Play();
            if (dt.Rows.Count > 0) Outils.Info("Un produit avec la référence que vous avez saisie a été trouvé mais il est coché comme à ne plus utiliser.");
            if (!ligne.IsNewRow) Table.Rows.Remove(ligne);
            FocusCB();
            return;
        }
        RemplitLigne(ligne, dt.Rows[0]);
        // A read-only REF marks the line as filled. Lignes, PrendProduit and the guard above rely
        // on it, and it stops the reference being changed afterwards.
        ligne.Cells[ColRef].ReadOnly = true;
        Modifiee = true;
        // The cursor goes straight to the quantity in edit mode, ready for typing.
        Table.CurrentCell = ligne.Cells[ColQte];
        Table.BeginEdit(true);
    }

    /// <summary>Ajoute une ligne non modifiable depuis un document existant.</summary>
    protected int AjouteLigne(params object[] valeurs)
    {
        int i = Table.Rows.Add(valeurs);
        Table.Rows[i].Cells[ColRef].ReadOnly = true;
        return i;
    }

    /// <summary>Scan d'un code-barres : recherche par GENCODE puis GENCODEPERSO, inscrit une
    /// ligne (quantité 1) si le produit existe sans être marqué comme à ne plus utiliser.</summary>
    private void ChercheCB()
    {
        string cb = SAI_ChampCB.Text.Trim();
        if (cb == "") return;
        if (!PeutAjouter()) { FocusCB(); return; }
        // Only the first match is used, and there is no ORDER BY, so a barcode present on several
        // products gives whichever row the database returns. GENCODEPERSO is tried only when
        // GENCODE finds nothing.
        var dt = Bdd.Requete("SELECT FIRST 1 REFERENCE, LIBPROD, UNITE, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, PRIXACHATHT, PMP" +
                             " FROM PRODUIT WHERE GENCODE = @C", ("@C", cb));
        if (dt.Rows.Count == 0)
            dt = Bdd.Requete("SELECT FIRST 1 REFERENCE, LIBPROD, UNITE, PLUSAUTILISER, CUMULPASBL, CONDITIONNEMENT, PRIXACHATHT, PMP" +
                             " FROM PRODUIT WHERE GENCODEPERSO = @C", ("@C", cb));
        if (dt.Rows.Count == 0) { SystemSounds.Hand.Play(); Outils.Info("Le produit scanné n'a pas été trouvé."); FocusCB(); return; }
        var p = dt.Rows[0];
        if (Dec(p["PLUSAUTILISER"]) == 1)
        {
            SystemSounds.Hand.Play();
            Outils.Info("Le produit " + Txt(p["REFERENCE"]).Trim() + " n'est plus proposé à l'utilisation.");
            FocusCB();
            return;
        }
        SystemSounds.Beep.Play();
        Scanne(p);
        // Set after Scanne, so a failure inside Scanne (caught by Protege) leaves the flag
        // unchanged.
        Modifiee = true;
        FocusCB();
    }

    /// <summary>Ligne déjà présente pour ce produit dans cette zone (pour cumuler le scan).</summary>
    protected DataGridViewRow? LigneDuProduit(string reference, string zone) =>
        Lignes().FirstOrDefault(l => Txt(l.Cells[ColRef].Value).Trim().Equals(reference, StringComparison.OrdinalIgnoreCase) && Txt(l.Cells[ColZone].Value) == zone);

    /// <summary>Monter (-1) ou descendre (+1) la ligne courante.</summary>
    protected void Deplace(int sens)
    {
        Table.EndEdit();
        var ligne = LigneChoisie();
        if (ligne == null) { FocusCB(); return; }
        int idx = ligne.Index;
        int dest = idx + sens;
        // A line cannot move past the new-row placeholder, which must stay last.
        if (dest < 0 || dest >= Table.Rows.Count || Table.Rows[dest].IsNewRow) { FocusCB(); return; }
        // The column is read before the removal, because removing the row moves the current cell.
        int col = Table.CurrentCell.ColumnIndex;
        // The same row object is reinserted, so its values and its read-only REF are kept.
        Table.Rows.RemoveAt(idx);
        Table.Rows.Insert(dest, ligne);
        Table.CurrentCell = Table.Rows[dest].Cells[col];
        Modifiee = true;
    }

    protected void VoirProduit()
    {
        var ligne = LigneChoisie();
        if (ligne == null) { Outils.Info("Vous n'avez pas sélectionné de produit dans la pièce."); FocusCB(); return; }
        Fiche_Produit.Ouvre(this, "Modif", Txt(ligne.Cells[ColRef].Value).Trim());
        FocusCB();
    }

    /// <summary>Contrôle commun de validité de l'enregistrement : chaque ligne doit avoir une zone.</summary>
    protected bool ControleZones(List<DataGridViewRow> lignes)
    {
        // Focus goes to the first line without a zone so it can be fixed directly.
        var sans = lignes.FirstOrDefault(l => Txt(l.Cells[ColZone].Value) == "");
        if (sans == null) return true;
        Outils.Info("Chaque ligne doit avoir une zone de stockage.");
        Table.CurrentCell = sans.Cells[ColZone];
        return false;
    }

    /// <summary>Échap : avertit s'il y a des lignes saisies non enregistrées.</summary>
    protected void Annule()
    {
        Table.EndEdit();
        popup.Masque();
        // Confirmation is asked only when something changed and at least one filled line exists;
        // an empty document closes silently.
        if (Modifiee && Lignes().Any() && !Outils.OuiNon("Les modifications de cette pièce ne seront pas enregistrées." + Environment.NewLine + Environment.NewLine + "Voulez-vous vraiment quitter ?")) return;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>Incrémente atomiquement un compteur de NUMEROPIECE et renvoie la valeur attribuée.</summary>
    protected static long NumeroSuivant(string colonne)
    {
        // The single UPDATE … RETURNING raises the counter and reads the previous value in one
        // statement, so two windows cannot receive the same number. Example: a counter at 41
        // becomes 42 and 41 is returned. A NULL counter counts as 0, so it returns 0 and stores 1.
        // Only the row with the smallest IDNUMEROPIECE is used. colonne is pasted into the SQL
        // text, so it must be an existing column name of NUMEROPIECE.
        var v = Bdd.Valeur($"UPDATE NUMEROPIECE SET {colonne} = COALESCE({colonne}, 0) + 1 " +
                           $"WHERE IDNUMEROPIECE = (SELECT MIN(IDNUMEROPIECE) FROM NUMEROPIECE) RETURNING COALESCE(OLD.{colonne}, 0)");
        // With no NUMEROPIECE row, nothing is updated and RETURNING gives no value, which lands
        // here.
        if (v == null || v is DBNull) throw new InvalidOperationException("Les numéros des pièces commerciales ne sont pas paramétrés.");
        return Convert.ToInt64(v);
    }

    /// <summary>Préalables communs aux pièces commerciales (zone de stockage du poste + numérotation).</summary>
    public static bool ControleParametrage(bool zonePoste = true)
    {
        // Checks run in order (station zone, numbering, products) and stop at the first failure.
        // zonePoste = false skips the first check.
        if (zonePoste && ZonePoste.Nom == "")
        {
            Outils.Info("Vous devez d'abord paramétrer la zone de stockage de ce PC." + Environment.NewLine + Environment.NewLine + "Menu Paramétrage puis Paramétrage des zones de stockage.");
            return false;
        }
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM NUMEROPIECE")) == 0)
        {
            Outils.Info("Vous n'avez pas encore paramétré les numéros des pièces commerciales." + Environment.NewLine + Environment.NewLine + "Réalisez ce paramétrage pour accéder à la gestion des pièces commerciales.");
            return false;
        }
        if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT")) == 0)
        {
            Outils.Info("Vous n'avez pas encore créé vos produits." + Environment.NewLine + Environment.NewLine + "Réalisez ce paramétrage pour accéder à la gestion des pièces commerciales.");
            return false;
        }
        return true;
    }

    /// <summary>Recalcule le PMP d'un produit comme moyenne pondérée à l'entrée sur tout l'historique.</summary>
    public static void RecalculePMP(string reference) => Bdd.Execute(
        "UPDATE PRODUIT P SET P.PMP = COALESCE((SELECT SUM(M.QUANTITE * M.PRIXACHAT) / NULLIF(SUM(M.QUANTITE), 0)" +
        " FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.ENTREESORTIE = 1), 0) WHERE P.REFERENCE = @R", ("@R", reference));

    protected static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
}
