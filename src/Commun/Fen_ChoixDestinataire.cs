/*
 * A modal picker over the DESTINATAIRE table. Every change to the filter box reruns the query.
 * Enter, a double-click on a row and the Choisir button all lead to the instance Choisit, which
 * stores the CODE of the current row and closes with OK. The static Choisit shows the window and
 * returns that stored code only when the dialog ends with OK, otherwise 0. Every handler goes
 * through Protege, so a failing query or conversion is shown through JournalErreurs instead of
 * escaping the window.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Choix d'un destinataire dans la liste : un filtre par mots (nom, prénom, ville, code-barres),
/// double-clic ou Choisir. Rend le CODE choisi, 0 si l'on annule.
/// </summary>
public class Fen_ChoixDestinataire : FenetreTitre
{
    private readonly TextBox _mots;
    private readonly DataGridView _liste;
    /// <summary>
    /// Set only by the instance Choisit, just before the OK result; the static Choisit reads it
    /// after ShowDialog returns, while the form is still alive inside its using.
    /// </summary>
    private long _code;

    private Fen_ChoixDestinataire() : base("Choix du destinataire", 640, 520)
    {
        BackColor = Look.Fond;
        _mots = new TextBox { Bounds = new Rectangle(16, 44, 608, 26), Font = Theme.Police, PlaceholderText = "Filtrer (nom, prénom, ville...)" };
        CroixEffacer.Ajoute(_mots);
        // The list follows the filter as it is typed, one query per change.
        _mots.TextChanged += (_, _) => Protege(Affiche);
        // SuppressKeyPress keeps the Enter key from reaching the single-line text box once it has
        // been used to pick the current row.
        _mots.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Protege(Choisit); } };
        Controls.Add(_mots);
        Panel carte = new() { Bounds = new Rectangle(16, 80, 608, 378) };
        Look.Carte(carte);
        _liste = new DataGridView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White, ReadOnly = true,
            AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            EnableHeadersVisualStyles = false, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Theme.GrisClair,
            ColumnHeadersHeight = 30, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing, Font = Theme.Police,
        };
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "NOM", HeaderText = "Nom", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "PRENOM", HeaderText = "Prénom", Width = 150 });
        _liste.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "VILLE", HeaderText = "Ville", Width = 150 });
        _liste.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = Theme.PoliceTitre, SelectionBackColor = Look.FondTitre, SelectionForeColor = Look.TexteTitre };
        // Double-clicking a column header raises the event with RowIndex -1, which must not count
        // as a choice.
        _liste.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Protege(Choisit); };
        carte.Controls.Add(_liste);
        Controls.Add(carte);
        BoutonCampinGest choisir = new() { Text = "Choisir", Bounds = new Rectangle(418, 470, 100, 32), Principal = true };
        choisir.Click += (_, _) => Protege(Choisit);
        BoutonCampinGest annuler = new() { Text = "Annuler", Bounds = new Rectangle(524, 470, 100, 32) };
        annuler.Click += (_, _) => Close();
        Controls.Add(choisir);
        Controls.Add(annuler);
        // Escape closes through the Annuler button; the dialog result is then not OK, so the
        // static Choisit returns 0.
        CancelButton = annuler;
        ActiveControl = _mots;
        // The first fill happens on Load, so an error in that query goes to Protege rather than
        // aborting construction.
        Load += (_, _) => Protege(Affiche);
    }

    public static long Choisit(IWin32Window owner)
    {
        using Fen_ChoixDestinataire f = new();
        return f.ShowDialog(owner) == DialogResult.OK ? f._code : 0;
    }

    private void Affiche()
    {
        List<(string, object)> p = new();
        // Condition appends its parameters to p and returns the SQL fragment; an empty fragment
        // means no filter, and the query then has no WHERE clause.
        string cond = RechercheMots.Condition(_mots.Text, p, "M", "NOM", "PRENOM", "VILLE", "GENCODE");
        // CODE is selected although no column shows it, because Choisit reads it back from the
        // bound row; FIRST 500 caps the list, so narrowing the filter is the way to reach further
        // rows.
        _liste.DataSource = Bdd.Requete("SELECT FIRST 500 CODE, NOM, PRENOM, VILLE FROM DESTINATAIRE" + (cond == "" ? "" : " WHERE " + cond)
            + " ORDER BY " + Bdd.Alpha("NOM"), p.ToArray());
    }

    private void Choisit()
    {
        // On an empty list CurrentRow is null and the pattern fails, so the user gets a message
        // and the window stays open.
        if (_liste.CurrentRow?.DataBoundItem is not DataRowView v) { Outils.Info("Sélectionnez un destinataire dans la liste."); return; }
        _code = Convert.ToInt64(v["CODE"]);
        // Setting DialogResult before Close is what makes ShowDialog return OK.
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }
}
