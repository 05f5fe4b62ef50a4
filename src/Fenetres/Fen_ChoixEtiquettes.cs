/*
 * Builds a dialog that lists candidate barcode labels from a database query, lets the user tick
 * rows and set a count for each, and passes the ticked rows to Popup_Etiquette for printing. Each
 * public static entry point checks a permission and runs its own query returning L1, L2, CODE and
 * QTE, plus CODEPERSO for products, before opening the dialog. The constructor adds a boolean
 * CHOIX column to that table. The grid, the filter and the tick-all buttons all work through the
 * table's DefaultView, so filtering hides rows without losing their ticks. Imprime reads every row
 * of the table, not only the visible ones.
 */
using System.Data;
using ZalriTix.Commun;
using ZalriTix.Etats;

namespace ZalriTix.Fenetres;

/// <summary>
/// Liste des étiquettes possibles pour produits, destinataires ou collaborateurs :
/// cochez ce que vous voulez, renseignez le nombre, filtrez, puis imprimez.
/// </summary>
public class Fen_ChoixEtiquettes : FenetreTitre
{
    /// <summary>
    /// Query result behind the grid; its DefaultView is the data source and carries the row filter,
    /// while its rows keep the CHOIX and QTE values the user edits.
    /// </summary>
    private readonly DataTable _t;
    private readonly DataGridView _liste;
    private readonly TextBox _filtre;
    /// <summary>
    /// Visible only for products; at print time they choose between the CODE and CODEPERSO columns.
    /// </summary>
    private readonly RadioButton _interne, _perso;

    private Fen_ChoixEtiquettes(string titre, DataTable t, bool produits, bool tousCoches) : base(titre, 820, 620, false)
    {
        _t = t;
        // CHOIX is added only once, so a table that already has it keeps the column and only has
        // its values reset below.
        if (!_t.Columns.Contains("CHOIX"))
        {
            _t.Columns.Add("CHOIX", typeof(bool));
        }
        // Clearing ReadOnly on every column lets the grid write CHOIX and QTE back into the rows
        // whatever flags the query left.
        foreach (DataColumn c in _t.Columns)
        {
            c.ReadOnly = false;
        }
        foreach (DataRow r in _t.Rows)
        {
            r["CHOIX"] = tousCoches;
        }

        BackColor = Look.Fond;
        BoutonsTitre(false, true);

        _filtre = new TextBox { Location = new Point(16, 44), Size = new Size(380, 26), Font = Theme.Police, PlaceholderText = "Filtrer (mots du libellé, référence...)" };
        CroixEffacer.Ajoute(_filtre);
        // The filter is rebuilt on every keystroke.
        _filtre.TextChanged += delegate { Filtre(); };
        Controls.Add(_filtre);
        _interne = new RadioButton { Text = "Code-barres interne", Location = new Point(420, 46), AutoSize = true, Font = Theme.Police, Checked = true, Visible = produits };
        _perso = new RadioButton { Text = "Code-barres perso (fournisseur)", Location = new Point(570, 46), AutoSize = true, Font = Theme.Police, Visible = produits };
        Controls.Add(_interne);
        Controls.Add(_perso);

        var carte = new Panel { Location = new Point(16, 80), Size = new Size(788, 470), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Look.Carte(carte);
        Controls.Add(carte);

        // AutoGenerateColumns is off, so only the five columns declared below are shown and
        // CODEPERSO stays hidden; EditOnEnter lets a click go straight into editing.
        _liste = new DataGridView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
            GridColor = Theme.GrisClair, AutoGenerateColumns = false,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, EditMode = DataGridViewEditMode.EditOnEnter, SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false, EnableHeadersVisualStyles = false, Font = Theme.Police,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, ColumnHeadersHeight = 30,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        FenPiece.StyleTable(_liste);
        _liste.RowTemplate.Height = 26;
        _liste.Columns.Add(new DataGridViewCheckBoxColumn { DataPropertyName = "CHOIX", HeaderText = "", Width = 36 });
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "L1", HeaderText = produits ? "Référence" : "Nom", Width = 160, ReadOnly = true });
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "L2", HeaderText = produits ? "Libellé" : "", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "CODE", HeaderText = "Code-barres", Width = 140, ReadOnly = true });
        // Apart from the checkbox, Nombre is the only editable column; the other three are
        // ReadOnly.
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "QTE", HeaderText = "Nombre", Width = 70, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = Color.FromArgb(255, 251, 234) } });
        _liste.DataSource = _t.DefaultView;
        // A value the grid cannot push into the row, such as letters in Nombre, does not raise an
        // exception.
        _liste.DataError += (s, e) => { e.ThrowException = false; };
        _liste.CurrentCellDirtyStateChanged += delegate
        {
            // A checkbox click only marks the cell dirty; committing at once writes CHOIX to the
            // row, so a filter or a print that follows sees the tick.
            if (_liste.IsCurrentCellDirty && _liste.CurrentCell is DataGridViewCheckBoxCell)
            {
                _liste.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        _liste.CellEndEdit += delegate (object? s, DataGridViewCellEventArgs e)
        {
            if (_liste.Columns[e.ColumnIndex].DataPropertyName == "QTE")
            {
                // Saisir un nombre coche la ligne.
                if (_liste.Rows[e.RowIndex].DataBoundItem is DataRowView rv && Mouvements.Dec(rv["QTE"]) > 0)
                {
                    // For example, typing 3 ticks the row, while typing 0 leaves the tick as it
                    // was.
                    rv["CHOIX"] = true;
                }
            }
        };
        carte.Controls.Add(_liste);

        AjouteBouton("Tout cocher", 16, 110, () => Coche(true));
        AjouteBouton("Tout décocher", 134, 120, () => Coche(false));
        AjouteBouton("Annuler", 576, 100, Close);
        AjouteBouton("Imprimer...", 684, 120, Imprime, true);
    }

    private void Filtre()
    {
        // The text is escaped for a DataView RowFilter. Quotes are doubled, and [ is bracketed
        // first so the brackets added around * and % are not escaped again. For example, "ab*"
        // becomes "ab[*]". Words are combined with AND, and each word may match L1, L2 or CODE. An
        // empty filter shows every row. A pending cell edit is ended first, so that it stays on its
        // own row.
        _liste.EndEdit();
        var items = _filtre.Text.Trim().Replace("'", "''").Replace("[", "[[]").Replace("*", "[*]").Replace("%", "[%]")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(m => $"(L1 LIKE '*{m}*' OR L2 LIKE '*{m}*' OR CODE LIKE '*{m}*')");
        // RowFilter only hides rows from the view; ticks on hidden rows stay in the table and are
        // still printed.
        _t.DefaultView.RowFilter = string.Join(" AND ", items);
    }

    private void Coche(bool oui)
    {
        _liste.EndEdit();
        // Only rows visible through the current filter change; hidden rows keep their state.
        foreach (DataRowView rv in _t.DefaultView)
        {
            rv["CHOIX"] = oui;
        }
    }

    private void Imprime()
    {
        _liste.EndEdit();
        // Only the product queries return CODEPERSO; without it, CODE is used even if the perso
        // option is checked.
        var perso = _perso.Checked && _t.Columns.Contains("CODEPERSO");
        // A row is printed only if it is ticked and its number is above 0; the cast to int drops
        // any fraction, so 2.7 prints 2 labels.
        var etiquettes = _t.Rows.Cast<DataRow>()
            .Where(r => r["CHOIX"] is true && Mouvements.Dec(r["QTE"]) > 0)
            .Select(r => new Etiquette(Mouvements.Txt(r["L1"]), Mouvements.Txt(r["L2"]), Mouvements.Txt(perso ? r["CODEPERSO"] : r["CODE"]).Trim(), (int) Mouvements.Dec(r["QTE"])))
            .ToList();
        // Codes are trimmed above, so a code made only of spaces counts as missing.
        var sansCode = etiquettes.Count(e => e.Code == "");
        // Answering no cancels the print and leaves the selection as it is.
        if (sansCode > 0 && !Outils.OuiNon(sansCode + " ligne(s) cochée(s) n'ont pas de code-barres" + (perso ? " perso" : "") + " : leurs étiquettes n'auront que le texte." + Environment.NewLine + Environment.NewLine + "Continuer ?"))
        {
            return;
        }
        Popup_Etiquette.Ouvre(this, etiquettes);
    }

    private static void Affiche(IWin32Window? parent, string titre, DataTable t, bool produits, bool tousCoches)
    {
        // The empty check comes before the dialog is built, so the table gets no CHOIX column in
        // that case.
        if (t.Rows.Count == 0)
        {
            Outils.Info("Il n'y a rien à imprimer.");
            return;
        }
        using var f = new Fen_ChoixEtiquettes(titre, t, produits, tousCoches);
        f.ShowDialog(parent);
    }

    /// <summary>
    /// The where clause is added to the SQL as is, and the parameters are passed along; each
    /// product starts with a number of 1.
    /// </summary>
    private static DataTable Produits(string where, params (string, object?)[] p) =>
        Bdd.Requete("SELECT TRIM(P.REFERENCE) AS L1, P.LIBPROD AS L2, P.GENCODE AS CODE, P.GENCODEPERSO AS CODEPERSO, CAST(1 AS INTEGER) AS QTE FROM PRODUIT P " + where + " ORDER BY " + Bdd.Alpha("P.REFERENCE"), p);

    /// <summary>Étiquettes des produits encore utilisés, le produit désigné étant coché.</summary>
    public static void Produit(IWin32Window? parent, string? referenceChoisie)
    {
        if (!Droits.Autorise("I_ETIQUETTEPRODUIT"))
        {
            return;
        }
        // Products whose PLUSAUTILISER flag is set are excluded. This entry point does not go
        // through Affiche, so the dialog opens even when no product is returned.
        var t = Produits("WHERE COALESCE(P.PLUSAUTILISER, 0) = 0");
        using var f = new Fen_ChoixEtiquettes("Étiquettes codes-barres des produits", t, true, false);
        var reference = (referenceChoisie ?? "").Trim();
        foreach (DataRow r in t.Rows)
        {
            // Every row starts unticked except the one whose trimmed reference matches; with no
            // reference given, nothing is ticked.
            r["CHOIX"] = Mouvements.Txt(r["L1"]) == reference;
        }
        if (reference != "")
        {
            // Setting the text fires the filter, which keeps rows containing the reference
            // anywhere, so "AB1" also shows "AB12", which stays unticked.
            f._filtre.Text = reference;
        }
        f.ShowDialog(parent);
    }

    /// <summary>Étiquettes des produits d'une commande fournisseur : une par unité commandée.</summary>
    public static void Commande(IWin32Window? parent, long numCommande)
    {
        if (!Droits.Autorise("I_ETIQUETTEPRODUIT"))
        {
            return;
        }
        // The number of labels is the quantity times the packaging, rounded up; a packaging of 0
        // or null counts as 1. For example, 2.5 × 12 gives 30, and 1.5 with no packaging gives 2.
        var t = Bdd.Requete(
            "SELECT TRIM(L.REFERENCE) AS L1, L.LIBPROD AS L2, P.GENCODE AS CODE, P.GENCODEPERSO AS CODEPERSO, CAST(CEILING(COALESCE(L.QUANTITE, 0) * COALESCE(NULLIF(L.CONDITIONNEMENT, 0), 1)) AS INTEGER) AS QTE FROM LIGNECDEFOURNISSEUR L JOIN PRODUIT P ON P.REFERENCE = L.REFERENCE WHERE L.NUMCOMMANDE = @N ORDER BY L.IDLIGNECDEFOURNISSEUR",
            ("@N", numCommande));
        // Every line of the order starts ticked, and the title uses the order's NUMEROPIECE.
        Affiche(parent, "Étiquettes codes-barres de la commande " + Mouvements.Txt(Bdd.Valeur("SELECT NUMEROPIECE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", numCommande))), t, true, true);
    }

    /// <summary>Étiquettes internes de tout ce qui est en stock dans la zone du poste.</summary>
    public static void Inventaire(IWin32Window? parent)
    {
        if (!Droits.Autorise("I_ETIQUETTEPRODUIT"))
        {
            return;
        }
        // The zone comes from this workstation's settings; stock is counted only in that zone.
        var zone = ZonePoste.Nom;
        if (zone == "")
        {
            Outils.Info("Vous devez d'abord paramétrer la zone de stockage de ce PC.");
            return;
        }
        // Stock is the sum of the zone's movements, rounded up; the outer query drops products at
        // 0 or below. For example, movements of +5 and -2.5 give 2.5, so 3 labels.
        var t = Bdd.Requete(
            "SELECT * FROM (SELECT TRIM(P.REFERENCE) AS L1, P.LIBPROD AS L2, P.GENCODE AS CODE, P.GENCODEPERSO AS CODEPERSO, CAST(CEILING((SELECT COALESCE(SUM(M.QUANTITE), 0) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @Z)) AS INTEGER) AS QTE FROM PRODUIT P) X WHERE X.QTE > 0 ORDER BY " + Bdd.Alpha("X.L1"),
            ("@Z", zone));
        Affiche(parent, "Étiquettes codes-barres internes sur inventaire (zone " + zone + ")", t, true, true);
    }

    public static void Destinataires(IWin32Window? parent)
    {
        if (!Droits.Autorise("I_ETIQUETTEDESTINATAIRE"))
        {
            return;
        }
        var t = Bdd.Requete("SELECT D.NOM AS L1, D.VILLE AS L2, D.GENCODE AS CODE, CAST(1 AS INTEGER) AS QTE FROM DESTINATAIRE D WHERE COALESCE(TRIM(D.GENCODE), '') <> '' ORDER BY " + Bdd.Alpha("D.NOM"));
        // The specific message is shown here, before the general empty check in Affiche.
        if (t.Rows.Count == 0)
        {
            Outils.Info("Aucun destinataire avec code-barre renseigné." + Environment.NewLine + Environment.NewLine + "Traitement abandonné.");
            return;
        }
        Affiche(parent, "Étiquettes codes-barres des destinataires", t, false, true);
    }

    public static void Utilisateurs(IWin32Window? parent)
    {
        if (!Droits.Autorise("I_ETIQUETTEUTILISATEUR"))
        {
            return;
        }
        // L2 is an empty constant, so the column still exists for the grid and the filter.
        var t = Bdd.Requete("SELECT P.NOMPRENOM AS L1, CAST('' AS VARCHAR(10)) AS L2, P.CODEBARRE AS CODE, CAST(1 AS INTEGER) AS QTE FROM PERSONNE P WHERE COALESCE(TRIM(P.CODEBARRE), '') <> '' ORDER BY " + Bdd.Alpha("P.NOMPRENOM"));
        if (t.Rows.Count == 0)
        {
            Outils.Info("Aucun collaborateur avec code-barre renseigné.");
            return;
        }
        Affiche(parent, "Badges codes-barres des collaborateurs", t, false, true);
    }

    /// <summary>
    /// t is the caption, x the left position and l the width; principal marks the main button.
    /// </summary>
    private void AjouteBouton(string t, int x, int l, Action a, bool principal = false)
    {
        // Buttons left of x = 400 stay on the left corner and the others on the right, so they
        // follow the bottom edge when the window is resized.
        var b = new BoutonCampinGest { Text = t, Location = new Point(x, 566), Size = new Size(l, 34), Principal = principal, Anchor = AnchorStyles.Bottom | (x < 400 ? AnchorStyles.Left : AnchorStyles.Right) };
        b.Click += delegate
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                // An exception from the action is shown as an error message instead of leaving the
                // click handler.
                Outils.Erreur(ex.Message);
            }
        };
        Controls.Add(b);
    }
}
