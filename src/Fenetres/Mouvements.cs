using System.Data;
using System.Globalization;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Mouvements de stock : un mouvement est l'ajout d'une quantité signée à une zone de stockage ;
/// il impacte le stock du produit (PRODUIT.QSTOCK) dans la même transaction.
/// </summary>
public static class Mouvements
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// DBNull and null both read as 0.
    /// </summary>
    public static decimal Dec(object? v) => v is DBNull or null ? 0 : Convert.ToDecimal(v);

    /// <summary>
    /// DBNull and null both read as an empty string.
    /// </summary>
    public static string Txt(object? v) => v is DBNull or null ? "" : Convert.ToString(v, Fr)!;

    /// <summary>Stock actuel d'un produit dans une zone donnée (somme des mouvements).</summary>
    public static decimal StockZone(string reference, string zone) =>
        Dec(Bdd.Valeur("SELECT COALESCE(SUM(QUANTITE), 0) FROM MVTSTOCK WHERE REFERENCE = @R AND NOMZONE = @Z",
            ("@R", reference), ("@Z", zone)));

    /// <summary>
    /// Insère une ligne mouvement de stock (entrée si quantité positive, sortie si négative)
    /// et met à jour le stock du produit. À appeler dans une transaction de l'écrivain.
    /// </summary>
    public static long Ajoute(string reference, decimal quantite, decimal prix, string zone,
        DateTime date, string observations, long utilisateur, bool recalculPMP = true)
    {
        var c = new Dictionary<string, object?>
        {
            ["REFERENCE"] = reference,
            ["QUANTITE"] = quantite,
            ["DATEMVT"] = date.Date,
            ["PRIXACHAT"] = prix,
            ["ENTREESORTIE"] = quantite >= 0 ? 1 : 2,
            ["OBSERVATIONS"] = (observations ?? "").Trim() == "" ? DBNull.Value : (object)observations!.Trim(),
            ["NUMBL"] = DBNull.Value,
            ["NUMCOMMANDE"] = DBNull.Value,
            ["NOMZONE"] = zone,
            ["PECLEUNIK"] = utilisateur
        };
        // The insert and the QSTOCK update must share the caller's transaction so both persist or
        // neither does.
        long id = Bdd.AjouteId("MVTSTOCK", c, "IDMVTSTOCK");
        // qstock = qstock + quantité signée
        Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) + @Q WHERE REFERENCE = @R",
            ("@Q", quantite), ("@R", reference));
        // Exits do not change the PMP, so only positive quantities trigger the recalculation.
        // Passing false lets the caller recalculate once after several inserts.
        if (recalculPMP && quantite > 0) FenPiece.RecalculePMP(reference);
        return id;
    }

    /// <summary>Une base en DEMO est limitée à 300 mouvements de stock</summary>
    public static bool LimiteDemo()
    {
        // Activated databases are never capped. Creation is refused only once more than 300 rows
        // exist.
        if (Globales.gbActivé || Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK")) <= 300) return false;
        Outils.Info("Vous ne pouvez plus créer de mouvements de stock dans cette version DEMO");
        return true;
    }

    /// <summary>Personne qui valide le mouvement : badge scanné si obligatoire, sinon utilisateur connecté (0 si refusé)</summary>
    public static long PersonneQuiValide(IWin32Window? parent, string droit)
    {
        // Without a mandatory badge, the connected user is returned with no rights check here.
        if (!ScanBadgeObligatoire()) return Globales.gnUtilisateur;
        long id = Popup_VerrouilleCBUser.Ouvre(parent);
        if (id == 0) return 0;
        // The badge holder's own rights are checked, not those of the connected user.
        if (Droits.VerifGroupware(droit, id)) return id;
        Outils.Info("Vous n'avez pas les droits nécessaires pour réaliser cette action.");
        return 0;
    }

    /// <summary>Scan carte utilisateur obligatoire pour valider un mouvement (SOCIETE.SCANCBUTILISATEURPC)</summary>
    public static bool ScanBadgeObligatoire() =>
        Dec(Bdd.Valeur("SELECT FIRST 1 SCANCBUTILISATEURPC FROM SOCIETE")) != 0;

    /// <summary>Un mouvement lié à un BL ou à une commande fournisseur suit la pièce : il ne se corrige pas à la main</summary>
    public static bool LieAUnePiece(DataRow m, string action)
    {
        // A link number of 0 counts as no link.
        if (m["NUMBL"] is not DBNull && Convert.ToInt64(m["NUMBL"]) != 0)
        {
            Outils.Info("Vous ne pouvez pas " + action + " un mouvement de stock lié à un Bon de Livraison." + Environment.NewLine +
                        "Il faut dans ce cas retourner sur le Bon de Livraison lié et faire une correction du Bon de Livraison.");
            return true;
        }
        if (m["NUMCOMMANDE"] is not DBNull && Convert.ToInt64(m["NUMCOMMANDE"]) != 0)
        {
            Outils.Info("Vous ne pouvez pas " + action + " un mouvement de stock lié à une Commande Fournisseur." + Environment.NewLine +
                        "Il faut dans ce cas retourner sur la commande liée et faire une correction des réceptions.");
            return true;
        }
        return false;
    }

    /// <summary>Création d'un mouvement pour un produit</summary>
    public static bool Nouveau(IWin32Window? parent, string reference, int sens)
    {
        // The demo message only appears for users who are allowed to create.
        if (!Droits.Autorise("C_MVSTOCK") || LimiteDemo()) return false;
        if (!FenPiece.ControleParametrage()) return false;
        using var f = new Fiche_MVTSTOCK("Création", 0, reference, sens);
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>Modification d'un mouvement existant</summary>
    public static bool Modifie(IWin32Window? parent, long idMvt)
    {
        if (!Droits.Autorise("M_MVSTOCK")) return false;
        DataRow? r = Bdd.LitRecherchePremier("MVTSTOCK", "IDMVTSTOCK", idMvt);
        if (r == null || LieAUnePiece(r, "modifier")) return false;
        // The direction passed here is overridden by Lit, which reads it again from the row.
        using var f = new Fiche_MVTSTOCK("Modif", idMvt, Txt(r["REFERENCE"]),
            (int)Dec(r["ENTREESORTIE"]));
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>
    /// Suppression d'un mouvement : suppression de la ligne, mise à jour du stock du produit
    /// et recalcul du PMP. Retourne true s'il a été supprimé.
    /// </summary>
    public static bool Supprime(long idMvt)
    {
        if (!Droits.Autorise("S_MVSTOCK")) return false;
        DataRow? r = Bdd.LitRecherchePremier("MVTSTOCK", "IDMVTSTOCK", idMvt);
        if (r == null || LieAUnePiece(r, "supprimer")) return false;
        if (!Outils.OuiNon("Etes vous certain de vouloir supprimer le mouvement sélectionné ?")) return false;

        string reference = Txt(r["REFERENCE"]);
        Bdd.TransactionDebut();
        try
        {
            // The row is locked and its quantity reread inside the transaction, so the reversal
            // uses the stored value. A null result means another workstation already deleted it.
            object? quantite = Bdd.Valeur("SELECT QUANTITE FROM MVTSTOCK WHERE IDMVTSTOCK = @I WITH LOCK", ("@I", idMvt));
            if (quantite == null)
            {
                Bdd.TransactionAnnule();
                Outils.Info("Ce mouvement a déjà été supprimé sur un autre poste.");
                return false;
            }
            Bdd.Execute("DELETE FROM MVTSTOCK WHERE IDMVTSTOCK = @I", ("@I", idMvt));
            // Subtracting the signed quantity reverses it. For example, deleting an exit of -4
            // adds 4 back to QSTOCK.
            Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) - @Q WHERE REFERENCE = @R",
                ("@Q", Dec(quantite)), ("@R", reference));
            // The PMP is recalculated after any deletion, whatever the direction.
            FenPiece.RecalculePMP(reference);
            Bdd.TransactionFin();
        }
        catch
        {
            // Unlike Valide, the error is rethrown after the rollback, so the caller must handle
            // it.
            Bdd.TransactionAnnule(); throw;
        }
        return true;
    }
}
