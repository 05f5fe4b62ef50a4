/*
 * Shows a filterable list of delivery notes or supplier orders, opened through the static Affiche
 * for all pieces, for one recipient's delivery notes or for one supplier's orders. The radio
 * buttons switch between the two modes, and each switch rebuilds the columns, the state choices
 * and the list. Every filter change calls Relance. Remplit assembles a parameterized WHERE clause
 * from the dates, the state and the search words, loads at most the 3000 newest rows and derives a
 * text state for each row. Opening, return/reception and printing act on the current row's ID, and
 * Modifie tells the caller whether any child window saved something.
 */
using ZalriTix.Commun;
using System;
using System.Data;
using System.Windows.Forms;

namespace ZalriTix.Fenetres;

// Consultation de l'ensemble des bons de livraison ou des commandes fournisseur.
public class FEN_PiecesCommerciales : FenListe
{
    private readonly RadioButton _bl, _cde;
    private readonly ChampDate Du, Au;
    private readonly TextBox _mots;
    private readonly ChampCombo _etat;
    private readonly long _code;
    private readonly string _fournisseur;

    public bool Modifie { get; private set; }

    /// <summary>
    /// A nonzero codeDestinataire selects that recipient's delivery notes and puts the recipient's
    /// name in the title; otherwise a nonempty supplier selects that supplier's orders; with
    /// neither, the general title is used and both modes are offered.
    /// </summary>
    private FEN_PiecesCommerciales(bool commandes, long codeDestinataire, string fournisseur)
        : base(codeDestinataire != 0 ? "Bons de livraison de " + Txt(Bdd.Valeur("SELECT NOM FROM DESTINATAIRE WHERE CODE = @C", ("@C", codeDestinataire))) : fournisseur != "" ? "Commandes de " + fournisseur : "Consultation de l'ensemble des pièces commerciales", 1140, 700, 48)
    {
        _code = codeDestinataire;
        _fournisseur = fournisseur ?? "";
        _bl = new RadioButton { Text = "Bons de livraison", Location = new Point(10, 13), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte, Checked = !commandes };
        _cde = new RadioButton { Text = "Commandes fournisseur", Location = new Point(150, 13), AutoSize = true, Font = Theme.PoliceTitre, ForeColor = Theme.Texte, Checked = commandes };
        // The mode buttons appear only in the general view; otherwise the mode stays as set by
        // commandes, and the filters start at x 10 instead of 330.
        _bl.Visible = _cde.Visible = codeDestinataire == 0 && _fournisseur == "";
        int x0 = _bl.Visible ? 330 : 10;
        Du = new ChampDate { Libelle = "Du", LargeurLibelle = 26, Location = new Point(x0, 9), Size = new Size(160, 28) };
        Au = new ChampDate { Libelle = "au", LargeurLibelle = 26, Location = new Point(x0 + 166, 9), Size = new Size(160, 28) };
        _etat = new ChampCombo { Libelle = "État", LargeurLibelle = 36, Location = new Point(x0 + 340, 10), Size = new Size(200, 26) };
        const int largeurFiltres = 1068;
        // The search box fills the width up to 1068 minus a 10 pixel margin: with the radio
        // buttons shown it starts at 884 and is 174 wide, otherwise it starts at 564 and is 494
        // wide.
        _mots = new TextBox { Location = new Point(x0 + 340 + 200 + 14, 11), Size = new Size(largeurFiltres - (x0 + 340 + 200 + 14) - 10, 26), Font = Theme.Police, PlaceholderText = "N° de pièce, nom, ville..." };
        CroixEffacer.Ajoute(_mots);
        Filtres.Controls.AddRange(new Control[] { _bl, _cde, Du, Au, _etat, _mots });
        RemplitEtats();

        // Switching modes fires CheckedChanged on both buttons; reacting only to the button that
        // becomes checked rebuilds and reloads once instead of twice.
        _bl.CheckedChanged += (_, _) => { if (_bl.Checked) { Colonnes(); RemplitEtats(); Relance(); } };
        _cde.CheckedChanged += (_, _) => { if (_cde.Checked) { Colonnes(); RemplitEtats(); Relance(); } };
        Du.Modification += (_, _) => Relance();
        Au.Modification += (_, _) => Relance();
        _etat.SelectionLigne += (_, _) => Relance();
        _mots.TextChanged += (_, _) => Relance();
        // Negative row indexes, such as the header row, are ignored.
        Liste.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Protege(Ouvrir); };
        BoutonBas("Ouvrir", 100, Ouvrir, true);
        BoutonBas("Retour / réception", 140, RetourOuReception, false);
        // Prints the current piece using the layout of the active mode; nothing happens without a
        // selection.
        BoutonBas("Imprimer la pièce", 130, () => { long id = Choisie(); if (id != 0) { if (Commandes) Etats.ImpressionsStock.Commande(this, id); else Etats.ImpressionsStock.BL(this, id); } }, false);
        Colonnes();
    }

    private bool Commandes => _cde.Checked;

    /// <summary>
    /// Rebuilt on each mode switch because the values mean different things. For orders, 1 to 3
    /// match stored ETATCOMMANDE values and 4 means not yet settled; for delivery notes, Remplit
    /// turns them into conditions. Any other value adds no state condition.
    /// </summary>
    private void RemplitEtats()
    {
        DataTable t = new();
        t.Columns.Add("V", typeof(int)); t.Columns.Add("L", typeof(string));
        if (Commandes) { t.Rows.Add(1, "En attente"); t.Rows.Add(2, "Validées"); t.Rows.Add(3, "Soldées"); t.Rows.Add(4, "Non soldées"); }
        else { t.Rows.Add(1, "En attente"); t.Rows.Add(2, "Validés"); t.Rows.Add(3, "Avec produits dehors"); }
        _etat.Remplit(t, "L", "V", "Tous les états");
    }

    private void Colonnes()
    {
        // The data source is detached before the columns are rebuilt; Remplit sets it again.
        Liste.DataSource = null;
        Liste.Columns.Clear();
        Colonne("NUMEROPIECE", "N°", 90);
        Colonne("DATEP", "Date", 90, "dd/MM/yyyy");
        if (Commandes) { Colonne("NOM", "Fournisseur"); Colonne("DATELIVRAISON", "Livraison", 90, "dd/MM/yyyy"); Colonne("TOTALHT", "Total HT", 110, Globales.FormatMontant, true); Colonne("ETAT", "État", 110); }
        else { Colonne("NOM", "Destinataire"); Colonne("VILLE", "Ville", 160); Colonne("NBL", "Lignes", 60, null, true); Colonne("ETAT", "État", 150); }
        Colonne("PAR", "Par", 140);
    }

    protected override void Remplit()
    {
        // Conditions are joined with AND, and every user value is passed as a parameter.
        // RechercheMots.Condition adds its own parameters under the "M" prefix, and an empty
        // result adds nothing.
        var p = new List<(string, object)>();
        var w = new List<string>();
        DataTable t;
        if (!Commandes)
        {
            if (_code != 0) { w.Add("B.CODE = @C"); p.Add(("@C", _code)); }
            // Only the date part of each bound is used, and both bounds are inclusive.
            if (Du.Valeur is { } du) { w.Add("B.DATEBL >= @DU"); p.Add(("@DU", du.Date)); }
            if (Au.Valeur is { } au) { w.Add("B.DATEBL <= @AU"); p.Add(("@AU", au.Date)); }
            long etat = _etat.ValeurId;
            // A null ENATTENTE counts as not waiting. State 3 keeps validated notes that still
            // have at least one line whose quantity minus returned quantity is nonzero.
            if (etat == 1) w.Add("COALESCE(B.ENATTENTE, 0) = 1");
            else if (etat == 2) w.Add("COALESCE(B.ENATTENTE, 0) = 0");
            else if (etat == 3) w.Add("COALESCE(B.ENATTENTE, 0) = 0 AND EXISTS (SELECT 1 FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL AND COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) <> 0)");
            string cond = RechercheMots.Condition(_mots.Text, p, "M", "B.NUMEROPIECE", "B.NOM", "B.VILLE", "B.OBSERVATIONS");
            if (cond != "") w.Add(cond);
            // NBL counts all lines, NBR the lines with any return and NBD the lines still out;
            // rows are sorted newest first, and ties are broken by descending number.
            t = Bdd.Requete("SELECT FIRST 3000 B.NUMBL AS ID, B.NUMEROPIECE, B.DATEBL AS DATEP, B.NOM, B.VILLE, B.ENATTENTE, PE.NOMPRENOM AS PAR, (SELECT COUNT(*) FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL) AS NBL, (SELECT COUNT(*) FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL AND COALESCE(L.QRETOUR, 0) <> 0) AS NBR, (SELECT COUNT(*) FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL AND COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) <> 0) AS NBD FROM BL B LEFT JOIN PERSONNE PE ON PE.PECLEUNIK = B.PECLEUNIK" + (w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "") + " ORDER BY B.DATEBL DESC, B.NUMBL DESC", p.ToArray());
            t.Columns.Add("ETAT", typeof(string));
            // Example: a validated note with 3 lines, one of them fully returned, has NBR 1 and
            // NBD 2, so it shows "Retour partiel"; once every line is returned, NBD is 0 and it
            // shows "Tout est revenu".
            foreach (DataRow r in t.Rows) r["ETAT"] = Dec(r["ENATTENTE"]) == 1 ? "En attente" : Dec(r["NBR"]) == 0 ? "Validé" : Dec(r["NBD"]) == 0 ? "Tout est revenu" : "Retour partiel";
        }
        else
        {
            if (_fournisseur != "") { w.Add("C.NOMFOURNISSEUR = @F"); p.Add(("@F", _fournisseur)); }
            if (Du.Valeur is { } du) { w.Add("C.DATECOMMANDE >= @DU"); p.Add(("@DU", du.Date)); }
            if (Au.Valeur is { } au) { w.Add("C.DATECOMMANDE <= @AU"); p.Add(("@AU", au.Date)); }
            long etat = _etat.ValeurId;
            // States 1 to 3 filter on the stored value; state 4 keeps anything below 3, with a
            // null state counting as 1.
            if (etat is 1 or 2 or 3) { w.Add("C.ETATCOMMANDE = @E"); p.Add(("@E", etat)); }
            else if (etat == 4) w.Add("COALESCE(C.ETATCOMMANDE, 1) < 3");
            string cond = RechercheMots.Condition(_mots.Text, p, "M", "C.NUMEROPIECE", "C.NOMFOURNISSEUR", "C.OBSERVATIONS");
            if (cond != "") w.Add(cond);
            t = Bdd.Requete("SELECT FIRST 3000 C.NUMCOMMANDE AS ID, C.NUMEROPIECE, C.DATECOMMANDE AS DATEP, C.NOMFOURNISSEUR AS NOM, C.DATELIVRAISON, C.TOTALHT, C.ETATCOMMANDE, PE.NOMPRENOM AS PAR FROM COMMANDEFOURNISSEUR C LEFT JOIN PERSONNE PE ON PE.PECLEUNIK = C.PECLEUNIK" + (w.Count > 0 ? " WHERE " + string.Join(" AND ", w) : "") + " ORDER BY C.DATECOMMANDE DESC, C.NUMCOMMANDE DESC", p.ToArray());
            t.Columns.Add("ETAT", typeof(string));
            foreach (DataRow r in t.Rows)
                r["ETAT"] = (int)Dec(r["ETATCOMMANDE"]) switch { 1 => "En attente", 2 => "Validée", 3 => "Soldée", _ => "" };
        }
        Liste.DataSource = t;
        // A count of exactly 3000 means the FIRST limit may have cut off older rows, so the user
        // is asked to narrow the filters.
        Total.Text = t.Rows.Count + (Commandes ? " commande(s)" : " bon(s) de livraison") + (t.Rows.Count == 3000 ? " (les 3 000 plus récents : précisez les filtres)" : "");
    }

    /// <summary>
    /// Returns 0 when there is no current row; every action treats 0 as no selection.
    /// </summary>
    private long Choisie() => Liste.CurrentRow?.DataBoundItem is DataRowView v ? Convert.ToInt64(v["ID"]) : 0;

    private void Ouvrir()
    {
        long id = Choisie(); if (id == 0) return;
        bool ok = Commandes ? Fen_CommandeFournisseur.Modifie(this, id) : Fen_BL.Modifie(this, id);
        // Modifie accumulates over the whole session and becomes the return value of Affiche.
        // Opening always reloads the list, while RetourOuReception reloads only when the child window
        // reports a change.
        Modifie |= ok;
        Remplit();
    }

    private void RetourOuReception()
    {
        long id = Choisie(); if (id == 0) return;
        // Orders go to reception and delivery notes to the return window; the list is reloaded
        // only when that window returns true.
        bool ok = Commandes ? Fen_ReceptionCommande.Receptionne(this, id) : Fen_RetourBL.Ouvre(this, id, false);
        Modifie |= ok;
        if (ok) Remplit();
    }

    /// <summary>
    /// Returns false without opening the window when the A_PIECE right is refused; otherwise
    /// returns whether anything was saved while the window was open.
    /// </summary>
    public static bool Affiche(IWin32Window parent, bool commandes = false, long codeDestinataire = 0, string fournisseur = "")
    {
        if (!Droits.Autorise("A_PIECE")) return false;
        using var f = new FEN_PiecesCommerciales(commandes, codeDestinataire, fournisseur ?? "");
        f.ShowDialog(parent);
        return f.Modifie;
    }
}
