/*
 * Lets the user enter or correct a stock movement for one product. Creation() and Lit() both read
 * the product's PMP and name first, then fill in the fields. Creation() sets today's date, the PMP
 * as the price, the workstation zone and the starting direction. Lit() loads a saved movement and
 * locks its direction. Valide() checks the fields and gets the validating person, then saves in a
 * transaction. A new movement goes through Mouvements.Ajoute. An edit updates the row in place and
 * moves PRODUIT.QSTOCK by the change in quantity.
 */
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fiche de saisie d'un mouvement de stock (entrée ou sortie) d'un produit dans une zone de stockage.
/// Une entrée est enregistrée au prix d'achat saisi, une sortie au PMP du produit ;
/// le PMP du produit est recalculé à la validation.
/// </summary>
public class Fiche_MVTSTOCK : FicheSimple
{
    /// <summary>
    /// French culture for formatting numbers, so decimals use a comma.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private readonly string _reference;
    /// <summary>
    /// 2 means a stock exit (sortie); any other value is stored as 1, an entry.
    /// </summary>
    private readonly int _sensInitial;
    /// <summary>
    /// Product PMP, read by LitProduit; a new exit is priced at this value.
    /// </summary>
    private decimal _pmp;
    /// <summary>
    /// Signed quantity of the saved movement, as stored; an exit is negative.
    /// </summary>
    private decimal _ancienneQuantite;
    /// <summary>
    /// Saved price; an edited exit keeps it instead of the displayed value.
    /// </summary>
    private decimal _ancienPrix;

    private readonly RadioButton Entree, Sortie;
    private readonly ChampDate Sai_Date;
    private readonly ChampSaisie Sai_Quantite, Sai_PrixAchat, Sai_Observation;
    private readonly ChampCombo COMBO_ZONE;
    private readonly Label LibProduit, LibStock, LibPar;

    public Fiche_MVTSTOCK(string mode, long idMvt, string reference, int sens)
        : base("Gestion des mouvements de stock de : " + reference, 620, 430, mode, idMvt, 526, 44)
    {
        _reference = reference ?? "";
        _sensInitial = sens == 2 ? 2 : 1;

        LibProduit = Ajoute(new Label
        { Location = new(16, 44), Size = new(496, 24), Font = new("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = Look.TexteTitre, UseMnemonic = false, AutoEllipsis = true });
        LibStock = Ajoute(new Label { Location = new(16, 70), Size = new(496, 20), Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false });

        Entree = Ajoute(new RadioButton { Text = "Entrée en stock", Location = new(122, 104), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });
        Sortie = Ajoute(new RadioButton { Text = "Sortie de stock", Location = new(262, 104), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });
        Ajoute(new Label { Text = "Mouvement", Location = new(16, 106), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });

        Sai_Date = Ajoute(new ChampDate { Libelle = "Date", LargeurLibelle = 106, Location = new(16, 136), Size = new(260, 28) });
        Sai_Quantite = Saisie("Quantité", 16, 172, 260, 28, 106, 20);
        Sai_Quantite.AlignementDroite = true;
        Sai_PrixAchat = Saisie("Prix d'achat unit.", 16, 208, 260, 28, 106, 20);
        Sai_PrixAchat.AlignementDroite = true;
        COMBO_ZONE = Ajoute(new ChampCombo { Libelle = "Zone", LargeurLibelle = 106, Location = new(16, 244), Size = new(380, 26) });
        COMBO_ZONE.Remplit(Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")), "NOMZONE", "NOMZONE");
        Sai_Observation = Ajoute(new ChampSaisie { Libelle = "Observations", LargeurLibelle = 106, Location = new(16, 280), Size = new(496, 76), MaxLength = 250, Multiligne = true });

        var bTexteMetier = Ajoute(new BoutonCampinGest { Text = "Ajouter un texte métier...", Location = new(122, 362), Size = new(180, 24) });
        bTexteMetier.Click += (_, _) => Protege(() => Sai_Observation.Valeur = Popup_Commentaire.Ouvre(this, Sai_Observation.Valeur));
        LibPar = Ajoute(new Label { Location = new(16, 398), Size = new(496, 20), Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false });

        Sortie.CheckedChanged += (_, _) =>
        {
            // An exit has no purchase price of its own. In creation, the field is reset to the PMP
            // so it shows the price Ajoute will store.
            Sai_PrixAchat.LectureSeule = Sortie.Checked;
            if (Sortie.Checked && ModeOuverture == "Création") Sai_PrixAchat.Valeur = Nombre(_pmp);
            AfficheStock();
        };
        Entree.CheckedChanged += (_, _) => AfficheStock();
        COMBO_ZONE.SelectionLigne += (_, _) => AfficheStock();
        // The field is replaced by its absolute value, so a typed -3 becomes 3. The sign only
        // comes from the radio buttons in Valide.
        Sai_Quantite.Saisie.Leave += (_, _) => { if (Sai_Quantite.Valeur.Trim() != "") Sai_Quantite.Valeur = Nombre(Math.Abs(Outils.Val(Sai_Quantite.Valeur))); };
        // Only reformatted when editable, so the PMP shown for an exit is left as it is.
        Sai_PrixAchat.Saisie.Leave += (_, _) => { if (!Sai_PrixAchat.LectureSeule) Sai_PrixAchat.Valeur = Nombre(Outils.Val(Sai_PrixAchat.Valeur)); };
        ChampInitial = Sai_Quantite;
    }

    /// <summary>
    /// Drops trailing zeros and keeps up to six decimals: 12.50m gives "12,5".
    /// </summary>
    private static string Nombre(decimal v) => v.ToString("0.######", Fr);

    private void AfficheStock()
    {
        string zone = COMBO_ZONE.ValeurTexte;
        // The stock shown is the sum of this product's movements in the selected zone. With no
        // zone, the label is cleared.
        LibStock.Text = zone == "" ? "" :
            "Stock actuel dans la zone " + zone + " : " + Mouvements.StockZone(_reference, zone).ToString("#,##0.##", Fr);
    }

    private bool LitProduit()
    {
        // Returns false when the reference no longer exists in PRODUIT. Lit and Creation both rely
        // on this.
        DataRow? r = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", _reference);
        if (r == null) return false;
        _pmp = Mouvements.Dec(r["PMP"]);
        LibProduit.Text = _reference + "  ·  " + Mouvements.Txt(r["LIBPROD"]);
        return true;
    }

    protected override bool Lit()
    {
        if (!LitProduit()) return false;
        DataRow? r = Bdd.LitRecherchePremier("MVTSTOCK", "IDMVTSTOCK", Id);
        if (r == null) return false;
        _ancienneQuantite = Mouvements.Dec(r["QUANTITE"]);
        _ancienPrix = Mouvements.Dec(r["PRIXACHAT"]);
        (Mouvements.Dec(r["ENTREESORTIE"]) == 2 ? Sortie : Entree).Checked = true;
        // Once a movement exists its direction is fixed, so both radio buttons are disabled.
        Entree.Enabled = Sortie.Enabled = false;
        Sai_Date.Valeur = r["DATEMVT"] is DateTime d ? d : DateTime.Today;
        // The stored quantity is signed; the field shows it without the sign.
        Sai_Quantite.Valeur = Nombre(Math.Abs(_ancienneQuantite));
        Sai_PrixAchat.Valeur = Nombre(_ancienPrix);
        COMBO_ZONE.Valeur = Mouvements.Txt(r["NOMZONE"]);
        Sai_Observation.Valeur = Mouvements.Txt(r["OBSERVATIONS"]);
        // A null PECLEUNIK is queried as 0. If no name string comes back, the "Fait par" line
        // stays empty.
        object nomPrenom = Bdd.Valeur("SELECT NOMPRENOM FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", r["PECLEUNIK"] is DBNull ? 0L : r["PECLEUNIK"]));
        LibPar.Text = nomPrenom is string ns ? "Fait par " + ns : "";
        AfficheStock();
        return true;
    }

    protected override void Creation()
    {
        if (!LitProduit())
        {
            // The product was deleted after the list was shown, so the form closes instead of
            // creating an orphan movement.
            Outils.Info("Le produit " + _reference + " n'existe plus.");
            Close();
            return;
        }
        Sai_Date.Valeur = DateTime.Today;
        Sai_PrixAchat.Valeur = Nombre(_pmp);
        COMBO_ZONE.Valeur = ZonePoste.Nom;
        (_sensInitial == 2 ? Sortie : Entree).Checked = true;
        AfficheStock();
    }

    protected override bool Valide()
    {
        // The sign is ignored here too; a zero or unreadable quantity is refused.
        decimal quantite = Math.Abs(Outils.Val(Sai_Quantite.Valeur));
        if (quantite == 0) return Refuse(Sai_Quantite.Saisie, "Vous n'avez pas saisi de quantité.");
        if (Sai_Date.Valeur == null) { Outils.Info("La date du mouvement est obligatoire."); return false; }
        string zone = COMBO_ZONE.ValeurTexte;
        if (zone == "") { Outils.Info("Choisissez la zone de stockage."); return false; }

        bool sortie = Sortie.Checked;
        // For example, an exit of 5 is stored as -5.
        decimal quantiteSignee = sortie ? -quantite : quantite;
        // Creation and modification check different rights. A return of 0 (scan cancelled or
        // rights refused) stops before any write.
        long personne = Mouvements.PersonneQuiValide(this, ModeOuverture == "Création" ? "C_MVSTOCK" : "M_MVSTOCK");
        if (personne == 0) return false;

        Bdd.TransactionDebut();
        try
        {
            if (ModeOuverture == "Création")
            {
                // Ajoute inserts the row and adds the signed quantity to QSTOCK. It recalculates
                // the PMP only for a positive quantity.
                Mouvements.Ajoute(_reference, quantiteSignee, sortie ? _pmp : Outils.Val(Sai_PrixAchat.Valeur),
                    zone, Sai_Date.Valeur.Value, Sai_Observation.Valeur, personne);
            }
            else
            {
                var modif = new Dictionary<string, object?>
                {
                    ["QUANTITE"] = quantiteSignee,
                    ["DATEMVT"] = Sai_Date.Valeur.Value.Date,
                    ["PRIXACHAT"] = sortie ? _ancienPrix : Outils.Val(Sai_PrixAchat.Valeur),
                    ["NOMZONE"] = zone,
                    ["OBSERVATIONS"] = Sai_Observation.Valeur.Trim() == "" ? DBNull.Value : (object)Sai_Observation.Valeur.Trim()
                };
                // The author is replaced only when a badge scan is required; otherwise the
                // original PECLEUNIK is kept.
                if (Mouvements.ScanBadgeObligatoire()) modif["PECLEUNIK"] = personne;
                // Re-reads the quantity inside the transaction with a row lock. A null means
                // another station deleted the movement, so nothing is written.
                object? ancienneSaisie = Bdd.Valeur("SELECT QUANTITE FROM MVTSTOCK WHERE IDMVTSTOCK = @I WITH LOCK", ("@I", Id));
                if (ancienneSaisie == null)
                {
                    Bdd.TransactionAnnule();
                    Outils.Info("Ce mouvement a été supprimé sur un autre poste entre-temps.");
                    return false;
                }
                Bdd.Modifie("MVTSTOCK", modif, "IDMVTSTOCK", Id);
                // QSTOCK moves by the difference: an exit changed from -5 to -8 adds -3, and an
                // entry changed from 10 to 4 adds -6.
                Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) + @Q WHERE REFERENCE = @R",
                    ("@Q", quantiteSignee - Mouvements.Dec(ancienneSaisie)), ("@R", _reference));
                // Unlike Ajoute, an edit always recalculates the PMP, whatever the direction.
                FenPiece.RecalculePMP(_reference);
            }
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            // Any failure rolls back the whole transaction, so the movement row and QSTOCK stay
            // consistent.
            Bdd.TransactionAnnule();
            Outils.Erreur("Le mouvement n'a pas pu être enregistré : rien n'a été modifié." + Environment.NewLine + Environment.NewLine + ex.Message);
            return false;
        }
        return true;
    }
}
