/*
 * Modal search window that lists products whose length, width and thickness are at least the
 * values typed, optionally filtered by material, colour and new-or-offcut type. The constructor
 * lays out the filters left to right with a by-ref Curseur and builds the grid columns. Every
 * filter change runs Cherche through Protege: Enter, leaving a field, a new combo choice or the
 * button. Cherche rebuilds a parameterised query from the current filters and rebinds the grid.
 * Choisit stores the current row's reference and closes with OK, which Ouvre turns into its return
 * value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Recherche d'une chute (ou d'un neuf) par ses dimensions minimum : on indique le produit
/// désiré et on récupère toutes les pièces qui le contiennent.</summary>
public class Fen_RechercheChute : FenetreTitre
{
    /// <summary>Culture française : virgule décimale.</summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private readonly TextBox _lo;
    private readonly TextBox _la;
    private readonly TextBox _ep;
    private readonly ComboBox _matiere;
    private readonly ComboBox _coloris;
    private readonly ComboBox _type;
    private readonly DataGridView _liste;
    private readonly Label _total;

    /// <summary>Référence du produit choisi (null si l'utilisateur a fermé la fenêtre).</summary>
    public string Reference { get; private set; }

    private Fen_RechercheChute() : base("Rechercher une chute", 1100, 640, false)
    {
        BackColor = Look.Fond;
        BoutonsTitre(true, true);

        // Curseur has a single field, so assigning x fully initialises the struct before it is
        // passed by ref. Each helper places its label and input at x, then advances x by the width
        // plus 14: 16 becomes 100 after Longueur, then 106 with the extra 6.
        Curseur curseur;
        curseur.x = 16;
        _lo = Champ("Longueur mini", 70, ref curseur);
        curseur.x += 6;
        _la = Champ("Largeur mini", 70, ref curseur);
        curseur.x += 6;
        _ep = Champ("Épaisseur mini", 70, ref curseur);
        curseur.x += 10;
        // "Toutes" sits at index 0 because Cherche filters only when SelectedIndex > 0, so the
        // first entry means no filter; the other entries come from the MATIERE table, sorted
        // through Bdd.Alpha.
        _matiere = Combo("Matière", 180, new[] { "Toutes" }.Concat(Bdd.Requete("SELECT MATIERE FROM MATIERE ORDER BY "
            + Bdd.Alpha("MATIERE")).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0]))), ref curseur);
        _coloris = Combo("Coloris", 180, new[] { "Tous" }.Concat(Bdd.Requete("SELECT COLORIS FROM COLORIS ORDER BY "
            + Bdd.Alpha("COLORIS")).Rows.Cast<DataRow>().Select(r => Convert.ToString(r[0]))), ref curseur);
        // Cherche sends the selected index itself as NEUFCHUTE, so this order ties "Neufs" to 1
        // and "Chutes" to 2, the value the query labels 'Chute'.
        _type = Combo("Type", 120, new[] { "Tous", "Neufs", "Chutes" }, ref curseur);
        BoutonCampinGest bRecherche = new() { Text = "Rechercher", Location = new Point(curseur.x, 64), Size = new Size(110, 28), Principal = true };
        bRecherche.Click += (_, _) => Protege(Cherche);
        Controls.Add(bRecherche);

        Panel panel = new() { Location = new Point(16, 104), Size = new Size(1068, 470), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        Look.Carte(panel);
        Controls.Add(panel);
        // With AutoGenerateColumns off, only the columns added by Colonne appear, each bound
        // through DataPropertyName to a column name returned by the query.
        _liste = new DataGridView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White, ReadOnly = true,
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false };
        FenPiece.StyleTable(_liste);
        Colonne("Référence", "REFERENCE", 150);
        Colonne("Libellé", "LIBPROD", 230);
        Colonne("Stock", "QSTOCK", 60, nombre: true);
        Colonne("Longueur", "LONGUE", 75, nombre: true);
        Colonne("Largeur", "LARGE", 75, nombre: true);
        Colonne("Épaisseur", "EPAISSE", 75, nombre: true);
        Colonne("Matière", "MATIERE", 110);
        Colonne("Coloris", "COLORIS", 100);
        Colonne("Emplacement", "EMPLACE", 110);
        Colonne("Type", "TYPE", 60);
        // Column 1 (Libellé) absorbs the spare width when the window is resized.
        _liste.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // RowIndex is negative for the header row, so a double-click on a header does not choose
        // anything.
        _liste.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Choisit(); };
        _liste.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Choisit(); } };
        panel.Controls.Add(_liste);

        _total = new Label { Location = new Point(16, 590), Size = new Size(600, 30), Font = Theme.Police, ForeColor = Theme.Gris, BackColor = Look.Fond, Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
        Controls.Add(_total);
        BoutonCampinGest bFermer = new() { Text = "Fermer", Location = new Point(856, 586), Size = new Size(100, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        bFermer.Click += (_, _) => Close();
        BoutonCampinGest bChoisir = new() { Text = "Choisir", Location = new Point(964, 586), Size = new Size(120, 34), Principal = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        bChoisir.Click += (_, _) => Choisit();
        Controls.Add(bFermer);
        Controls.Add(bChoisir);
        // Escape triggers bFermer, which closes without setting OK, so Ouvre returns null.
        CancelButton = bFermer;
        // Index 2 opens the screen on offcuts only. Combo already attached SelectedIndexChanged,
        // so this assignment runs Cherche, once the list and its total exist.
        _type.SelectedIndex = 2;
        // Load runs the search again after the constructor's own run triggered by the index
        // assignment.
        Load += (_, _) => Protege(Cherche);
        Shown += (_, _) => _lo.Focus();
    }

    /// <summary>
    /// Any exception from a search or a choice is shown by JournalErreurs.Affiche instead of
    /// leaving the event handler; the window stays open.
    /// </summary>
    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue."); }
    }

    /// <summary>Liste les produits dont les dimensions réglées sont toutes supérieures ou égales à celles
    /// demandées (n'importe quel sens), du plus petit au plus grand.</summary>
    private void Cherche()
    {
        decimal lo = Outils.Val(_lo.Text);
        decimal la = Outils.Val(_la.Text);
        decimal ep = Outils.Val(_ep.Text);
        // The dimension clause accepts either orientation: a request of 200 × 300 matches a 350 ×
        // 250 piece through the second branch (350 ≥ 300, 250 ≥ 200). A missing dimension counts
        // as 0, so it passes only when the requested minimum is 0 or less.
        List<string> clauses = new()
        {
            "P.ADIMENSIONS = 1",
            "((COALESCE(P.LONGUE, 0) >= @LO AND COALESCE(P.LARGE, 0) >= @LA) OR (COALESCE(P.LONGUE, 0) >= @LA AND COALESCE(P.LARGE, 0) >= @LO))",
            "COALESCE(P.EPAISSE, 0) >= @EP"
        };
        // User values travel only as parameters; only the fixed clause texts are joined into the
        // SQL.
        List<(string, object)> parametres = new()
        {
            ("@LO", lo),
            ("@LA", la),
            ("@EP", ep)
        };
        if (_matiere.SelectedIndex > 0)
        {
            clauses.Add("P.MATIERE = @MA");
            parametres.Add(("@MA", _matiere.Text));
        }
        if (_coloris.SelectedIndex > 0)
        {
            clauses.Add("P.COLORIS = @CO");
            parametres.Add(("@CO", _coloris.Text));
        }
        if (_type.SelectedIndex > 0)
        {
            clauses.Add("P.NEUFCHUTE = @NC");
            parametres.Add(("@NC", _type.SelectedIndex));
        }
        // Rows are sorted by area, then thickness: 100 × 100 (area 10 000) comes before 50 × 300
        // (15 000).
        DataTable tab = Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, P.QSTOCK, P.LONGUE, P.LARGE, P.EPAISSE, P.MATIERE,"
            + " P.COLORIS, P.EMPLACE, CASE WHEN P.NEUFCHUTE = 2 THEN 'Chute' ELSE 'Neuf' END AS TYPE FROM PRODUIT P WHERE "
            + string.Join(" AND ", clauses) + " ORDER BY COALESCE(P.LONGUE, 0) * COALESCE(P.LARGE, 0), P.EPAISSE", parametres.ToArray());
        _liste.DataSource = tab;
        _total.Text = tab.Rows.Count == 0 ? "Aucun produit ne correspond."
            : $"{tab.Rows.Count} produit(s), du plus petit au plus grand. Double-cliquez pour le choisir.";
    }

    private void Choisit()
    {
        // With no current row, or a row not bound to a DataRowView, the method returns and the
        // dialog stays open.
        if (_liste.CurrentRow?.DataBoundItem is not DataRowView drv) return;
        Reference = Convert.ToString(drv["REFERENCE"]);
        // DialogResult is set before Close so that ShowDialog returns OK and Ouvre reads
        // Reference.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>Ouvre la fenêtre modalement et renvoie la référence choisie, ou null si annulée.</summary>
    public static string Ouvre(IWin32Window parent)
    {
        using Fen_RechercheChute f = new();
        // The using declaration disposes the form only after Reference has been read.
        return f.ShowDialog(parent) == DialogResult.OK ? f.Reference : null;
    }

    private struct Curseur { public int x; }

    private TextBox Champ(string lib, int l, ref Curseur curseur)
    {
        Controls.Add(new Label { Text = lib, Location = new Point(curseur.x, 46), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte, BackColor = Look.Fond });
        TextBox t = new() { Location = new Point(curseur.x, 66), Size = new Size(l, 26), Font = Theme.Police, TextAlign = HorizontalAlignment.Right };
        // Enter in any dimension field starts the search; the key press is suppressed so it goes
        // no further.
        t.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(Cherche); } };
        // Leaving a field also searches, so tabbing between minimums refreshes the list.
        t.Leave += (_, _) => Protege(Cherche);
        Controls.Add(t);
        curseur.x += l + 14;
        return t;
    }

    private ComboBox Combo(string lib, int l, IEnumerable<string> valeurs, ref Curseur curseur)
    {
        Controls.Add(new Label { Text = lib, Location = new Point(curseur.x, 46), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte, BackColor = Look.Fond });
        ComboBox c = new() { Location = new Point(curseur.x, 66), Size = new Size(l, 26), Font = Theme.Police, DropDownStyle = ComboBoxStyle.DropDownList };
        c.Items.AddRange(valeurs.Cast<object>().ToArray());
        // The index is set before the handler is attached, so filling the combos in the
        // constructor does not run Cherche while _liste is still null.
        c.SelectedIndex = 0;
        c.SelectedIndexChanged += (_, _) => Protege(Cherche);
        Controls.Add(c);
        curseur.x += l + 14;
        return c;
    }

    private void Colonne(string titre, string rub, int l, bool nombre = false)
    {
        DataGridViewTextBoxColumn col = new() { HeaderText = titre, DataPropertyName = rub, Width = l };
        if (nombre)
        {
            col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // With the French culture, 12.5 shows as "12,5" and 40 as "40", with up to six
            // decimals.
            col.DefaultCellStyle.Format = "0.######";
            col.DefaultCellStyle.FormatProvider = Fr;
        }
        _liste.Columns.Add(col);
    }
}
