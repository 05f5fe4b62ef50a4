/*
 * Shows stock movements, either for one product reference or for all, filtered by an optional
 * observations text, a zone and search words. Remplit rebuilds one parameterized query each time a
 * filter changes and fills the grid and its total line. Create, edit and delete are passed to
 * Mouvements; when one succeeds, the window sets Modifie and refreshes the list.
 */
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Liste des mouvements de stock, d'un produit ou de tous, éventuellement filtrés sur les
/// observations (les corrections d'un inventaire) ; création, modification et suppression
/// passent par Mouvements.
/// </summary>
public class Fen_MVTSTOCK : FenListe
{
    private readonly string _reference;
    private readonly string _filtreObservations;
    private readonly ChampCombo _zone;
    private readonly TextBox _mots;

    /// <summary>Vrai dès qu'un mouvement a été créé, modifié ou supprimé.</summary>
    public bool Modifie { get; private set; }

    /// <summary>
    /// The title is the given one; if it is empty, a product title when there is a reference,
    /// otherwise the all-movements title.
    /// </summary>
    public Fen_MVTSTOCK(string reference, string filtreObservations, string titre)
        : base(titre != "" ? titre : reference != "" ? "Mouvements de stock de " + reference.Trim() : "Consultation de tous les mouvements de stock", 1100, 660, 48)
    {
        // Null arguments become "", which Remplit and Nouveau read as "no filter".
        _reference = reference ?? "";
        _filtreObservations = filtreObservations ?? "";
        _zone = ComboZones("Zone", 10, 11, 300, "Toutes les zones");
        _mots = new TextBox { Location = new Point(324, 11), Size = new Size(360, 26), Font = Theme.Police, PlaceholderText = "Référence, libellé, observations..." };
        CroixEffacer.Ajoute(_mots);
        Filtres.Controls.AddRange(new Control[] { _zone, _mots });
        // Any change to the zone or the words reruns the query.
        _zone.SelectionLigne += (_, _) => Relance();
        _mots.TextChanged += (_, _) => Relance();

        Colonne("DATEMVT", "Date", 90, "dd/MM/yyyy");
        Colonne("REFERENCE", "Référence", 130);
        Colonne("LIBPROD", "Libellé", 0);
        Colonne("NOMZONE", "Zone", 130);
        // Shows the sign explicitly: 5 shows as "+5", -2.5 as "-2,5" and zero as "0".
        Colonne("QUANTITE", "Quantité", 80, "+#,##0.##;-#,##0.##;0", droite: true);
        Colonne("PRIXACHAT", "Prix", 80, Globales.FormatMontant, droite: true);
        Colonne("OBSERVATIONS", "Observations", 260);
        Colonne("NOMPRENOM", "Fait par", 120);
        // RowIndex is -1 for the header row, so double-clicking a header does nothing.
        Liste.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Protege(ModifieChoisi); };

        BoutonBas("Supprimer", 100, SupprimeChoisi);
        BoutonBas("Modifier", 100, ModifieChoisi);
        // Sens 2 is an exit and sens 1 an entry, passed unchanged to Mouvements.Nouveau.
        BoutonBas("Sortie", 90, () => Nouveau(2));
        BoutonBas("Entrée", 90, () => Nouveau(1), true);
    }

    protected override string SousTitreImpression() =>
        "Zone : " + (_zone.ValeurTexte == "" ? "toutes" : _zone.ValeurTexte) + (_mots.Text.Trim() == "" ? "" : "     Recherche : " + _mots.Text.Trim());

    protected override void Remplit()
    {
        var conditions = new List<string>();
        var p = new List<(string, object)>();
        if (_reference != "") { conditions.Add("M.REFERENCE = @R"); p.Add(("@R", _reference)); }
        // The observations filter matches anywhere in the text, e.g. "Inventaire" matches
        // "Correction Inventaire 3".
        if (_filtreObservations != "") { conditions.Add("M.OBSERVATIONS LIKE @O"); p.Add(("@O", "%" + _filtreObservations + "%")); }
        if (_zone.ValeurTexte != "") { conditions.Add("M.NOMZONE = @Z"); p.Add(("@Z", _zone.ValeurTexte)); }
        // RechercheMots adds its own parameters to p and returns "" when there are no words, so
        // nothing is added.
        string mots = RechercheMots.Condition(_mots.Text, p, "W", "M.REFERENCE", "P.LIBPROD", "M.OBSERVATIONS");
        if (mots != "") conditions.Add(mots);
        // LEFT JOINs keep movements whose product or person no longer exists; these show blank
        // columns. Ties on the date are broken by the newest id first.
        var t = Bdd.Requete("SELECT M.IDMVTSTOCK, M.DATEMVT, M.REFERENCE, P.LIBPROD, M.NOMZONE, M.QUANTITE, M.PRIXACHAT, M.OBSERVATIONS, " +
            "PE.NOMPRENOM FROM MVTSTOCK M LEFT JOIN PRODUIT P ON P.REFERENCE = M.REFERENCE LEFT JOIN PERSONNE PE ON PE.PECLEUNIK = M.PECLEUNIK" +
            (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
            " ORDER BY M.DATEMVT DESC, M.IDMVTSTOCK DESC", p.ToArray());
        Liste.DataSource = t;
        // Entries add up the positive quantities and exits the negative ones, e.g. +5, +3 and -2
        // give entries 8 and exits -2, shown as 2.
        decimal entrees = t.Rows.Cast<DataRow>().Where(r => Dec(r["QUANTITE"]) > 0).Sum(r => Dec(r["QUANTITE"]));
        decimal sorties = t.Rows.Cast<DataRow>().Where(r => Dec(r["QUANTITE"]) < 0).Sum(r => Dec(r["QUANTITE"]));
        // The totals only make sense for a single product, so they are shown only when a reference
        // is fixed.
        Total.Text = t.Rows.Count + " mouvement(s)" + (_reference == "" ? "" :
            "     Entrées : " + entrees.ToString("#,##0.##", Fr) + "     Sorties : " + (-sorties).ToString("#,##0.##", Fr));
    }

    /// <summary>
    /// Null when no row is current, and each action then returns without doing anything.
    /// </summary>
    private DataRowView? Choisi() => Liste.CurrentRow?.DataBoundItem as DataRowView;

    /// <summary>Nouvelle entrée ou sortie : du produit de la fenêtre, sinon de celui de la ligne choisie.</summary>
    private void Nouveau(int sens)
    {
        // With no fixed product, the reference is taken from the selected row, so an empty list
        // gives nothing to work on.
        string reference = _reference != "" ? _reference : Choisi() is { } r ? Txt(r["REFERENCE"]) : "";
        if (reference == "") { Outils.Info("Sélectionnez d'abord un mouvement du produit concerné."); return; }
        // Modifie is set only when Mouvements reports a change, so callers can tell whether to
        // reload stock.
        if (Mouvements.Nouveau(this, reference, sens)) { Modifie = true; Relance(); }
    }

    private void ModifieChoisi()
    {
        if (Choisi() is not { } r) return;
        if (Mouvements.Modifie(this, Convert.ToInt64(r["IDMVTSTOCK"]))) { Modifie = true; Relance(); }
    }

    private void SupprimeChoisi()
    {
        if (Choisi() is not { } r) return;
        if (Mouvements.Supprime(Convert.ToInt64(r["IDMVTSTOCK"]))) { Modifie = true; Relance(); }
    }
}
