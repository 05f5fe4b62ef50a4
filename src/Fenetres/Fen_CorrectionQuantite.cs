/*
 * Lets a user lower the quantity received on a supplier order, or returned on a delivery note, for
 * one product reference. The two public static entry points check a right, total the piece's lines
 * for the reference, stop when nothing was received or returned, and open the dialog. The dialog
 * prefills the current total; Valide checks the new value, asks for confirmation and for the
 * validating person, then applies the correction inside one database transaction. A receipt
 * correction trims order lines and writes a compensating stock exit. A return correction trims BL
 * lines and return movements, lowers stock and recalculates the PMP.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Correction à la baisse d'une quantité reçue sur une commande fournisseur ou
/// retournée sur un BL : les lignes de la pièce, les mouvements de stock et le
/// stock sont corrigés du même montant
/// </summary>
public class Fen_CorrectionQuantite : FicheSimple
{
    private readonly bool _commande;
    private readonly long _numPiece;
    private readonly string _numero;
    private readonly string _reference;
    /// <summary>
    /// Current total received (in packages) or returned, summed over all lines of the piece for
    /// this reference; it is the upper bound of the new value.
    /// </summary>
    private readonly decimal _actuel;
    /// <summary>
    /// Units per package, only used to turn packages into stock units on a receipt; the return
    /// entry point passes 1.
    /// </summary>
    private readonly decimal _conditionnement;
    private readonly ChampSaisie Sai_Nouvelle;
    /// <summary>
    /// Person returned by PersonneQuiValide in Valide, written into the compensating movement, so
    /// it must be set before the correction runs.
    /// </summary>
    private long _utilisateur;

    // Formatage des nombres à la française
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    private Fen_CorrectionQuantite(bool commande, long numPiece, string numero,
        string reference, decimal actuel, decimal commandeOuLivre, decimal conditionnement)
        : base(commande ? "Correction de la quantité reçue" : "Correction de la quantité retournée",
            560, 230, "Création", 0L, 466, 44)
    {
        _commande = commande; _numPiece = numPiece; _numero = numero; _reference = reference;
        _actuel = actuel; _conditionnement = conditionnement;
        string libelle = Mouvements.Txt(Bdd.Valeur("SELECT LIBPROD FROM PRODUIT WHERE REFERENCE = @R",
            ("@R", reference)));
        // UseMnemonic is off so an '&' in the reference or label is shown as is rather than as an
        // access key.
        Ajoute(new Label { Text = reference + "  ·  " + libelle, Location = new Point(16, 44),
            Size = new Size(436, 24), Font = Theme.PoliceTitre, ForeColor = Look.TexteTitre,
            UseMnemonic = false, AutoEllipsis = true });
        Ajoute(new Label { Text = (commande ? "Commande " : "Bon de livraison ") + numero + " :  "
            + (commande ? "commandé " : "livré ") + commandeOuLivre.ToString("#,##0.##", Fr)
            + (commande ? " colis,  reçu " : ",  retourné ") + actuel.ToString("#,##0.##", Fr)
            + (commande ? " colis" : ""), Location = new Point(16, 72), Size = new Size(436, 22),
            Font = Theme.Police, ForeColor = Theme.Gris, UseMnemonic = false });

        Sai_Nouvelle = Saisie(commande ? "Reçu en réalité" : "Retourné en réalité",
            16, 108, 300, 28, 150, 20);
        Sai_Nouvelle.AlignementDroite = true;

        Ajoute(new Label { Text = "La quantité ne peut que diminuer (pour en ajouter : "
            + (commande ? "réception" : "retour de BL") + ").",
            Location = new Point(16, 146), Size = new Size(436, 40),
            Font = Theme.Police, ForeColor = Theme.Gris });
    }

    /// <summary>
    /// Nothing to load: every value shown comes from the constructor arguments.
    /// </summary>
    protected override bool Lit() => true;

    protected override void Creation()
    {
        // Prefills the current total so the user only has to lower it.
        Sai_Nouvelle.Valeur = _actuel.ToString("0.##", Fr);
    }

    protected override bool Valide()
    {
        decimal nouveau = Outils.Val(Sai_Nouvelle.Valeur);
        // Only decreases are allowed: with a current total of 5, any value from 0 to 5 passes.
        if (nouveau < 0 || nouveau > _actuel)
            return Refuse(Sai_Nouvelle.Saisie, "La quantité doit être comprise entre 0 et "
                + _actuel.ToString("#,##0.##", Fr) + ".");
        // Example: current 5, entered 3, so 2 is removed from the lines, movements and stock.
        decimal aRetirer = _actuel - nouveau;
        if (aRetirer == 0)
            return Refuse(Sai_Nouvelle.Saisie, "Vous n'avez pas saisi de quantité à corriger.");
        if (!Outils.OuiNon("Etes vous certain de vouloir modifier les quantités saisies ?"
            + Environment.NewLine + Environment.NewLine
            + "ATTENTION : " + (_commande ? "la commande fournisseur" : "le Bon de Livraison")
            + ", l'historique des mouvements de stocks et les stocks seront modifiés en conséquence."))
            return false;
        // Asks for the person who validates, under the same right that the entry point checked; 0
        // means none was given and nothing is written.
        _utilisateur = Mouvements.PersonneQuiValide(this, _commande ? "CF_MODIFQ" : "M_QRETOUR");
        if (_utilisateur == 0) return false;

        // Every update of the correction runs in one transaction, so on any exception the rollback
        // leaves lines, movements and stock unchanged.
        Bdd.TransactionDebut();
        try
        {
            if (_commande) CorrigeReception(aRetirer);
            else CorrigeRetour(aRetirer);
            Bdd.TransactionFin();
            return true;
        }
        catch (Exception erreur)
        {
            Bdd.TransactionAnnule();
            Outils.Erreur("La correction n'a pas pu être enregistrée : rien n'a été modifié."
                + Environment.NewLine + Environment.NewLine + erreur.Message);
            return false;
        }
    }

    /// <summary>Les lignes de BL qui ont eu un retour perdent ce qui dépasse le nouveau total,
    /// les mouvements de retour sont rabotés du plus récent, et le stock corrigé du même montant</summary>
    private void CorrigeRetour(decimal aRetirer)
    {
        // Le plus récent d'abord
        decimal reste = aRetirer;
        foreach (DataRow ligne in Bdd.Requete(
            "SELECT IDLIGNEBL, COALESCE(QRETOUR, 0) AS Q FROM LIGNEBL WHERE NUMBL = @N AND REFERENCE = @R AND COALESCE(QRETOUR, 0) > 0 ORDER BY IDLIGNEBL DESC",
            ("@N", _numPiece), ("@R", _reference)).Rows)
        {
            if (reste <= 0) break;
            decimal dispo = Mouvements.Dec(ligne["Q"]);
            decimal ote = Math.Min(reste, dispo);
            Bdd.Execute("UPDATE LIGNEBL SET QRETOUR = QRETOUR - @Q WHERE IDLIGNEBL = @I",
                ("@Q", ote), ("@I", ligne["IDLIGNEBL"]));
            reste -= ote;
        }
        // The counter restarts for the movements, so the stock change below follows what was taken
        // from movements, not from lines.
        reste = aRetirer;
        foreach (DataRow mv in Bdd.Requete(
            "SELECT IDMVTSTOCK, QUANTITE FROM MVTSTOCK WHERE NUMBL = @N AND REFERENCE = @R AND ENTREESORTIE = 1 ORDER BY IDMVTSTOCK DESC",
            ("@N", _numPiece), ("@R", _reference)).Rows)
        {
            if (reste <= 0) break;
            decimal dispo = Mouvements.Dec(mv["QUANTITE"]);
            decimal ote = Math.Min(reste, dispo);
            // A movement consumed in full is deleted; a partly consumed one keeps its remainder.
            if (ote == dispo)
                Bdd.Execute("DELETE FROM MVTSTOCK WHERE IDMVTSTOCK = @I", ("@I", mv["IDMVTSTOCK"]));
            else
                Bdd.Execute("UPDATE MVTSTOCK SET QUANTITE = QUANTITE - @Q WHERE IDMVTSTOCK = @I",
                    ("@Q", ote), ("@I", mv["IDMVTSTOCK"]));
            reste -= ote;
        }
        // aRetirer - reste is what the movements actually absorbed: removing 2 when only 1.5 was
        // found in return movements lowers stock by 1.5.
        Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) - @Q WHERE REFERENCE = @R",
            ("@Q", aRetirer - reste), ("@R", _reference));
        FenPiece.RecalculePMP(_reference);
    }

    /// <summary>Les lignes de commande reçues perdent ce qui dépasse le nouveau total, la sortie
    /// de stock est un mouvement de compensation du même montant que l'entrée saisie à tort</summary>
    private void CorrigeReception(decimal aRetirerColis)
    {
        decimal reste = aRetirerColis;
        string zone = "";
        foreach (DataRow ligne in Bdd.Requete(
            "SELECT IDLIGNECDEFOURNISSEUR, COALESCE(QLIVREE, 0) AS Q, NOMZONE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N AND REFERENCE = @R AND COALESCE(QLIVREE, 0) > 0 ORDER BY IDLIGNECDEFOURNISSEUR DESC",
            ("@N", _numPiece), ("@R", _reference)).Rows)
        {
            if (reste <= 0) break;
            decimal ote = Math.Min(reste, Mouvements.Dec(ligne["Q"]));
            Bdd.Execute("UPDATE LIGNECDEFOURNISSEUR SET QLIVREE = QLIVREE - @Q WHERE IDLIGNECDEFOURNISSEUR = @I",
                ("@Q", ote), ("@I", ligne["IDLIGNECDEFOURNISSEUR"]));
            // Keeps the zone of the newest line that has a non-empty zone, used for the
            // compensating movement.
            if (zone == "") zone = Mouvements.Txt(ligne["NOMZONE"]);
            reste -= ote;
        }
        // With no zone found on the lines, the workstation's zone is used.
        if (zone == "") zone = ZonePoste.Nom;
        // Lines count packages and stock counts units: 2 packages with 12 per package give 24
        // units to take out. A conditionnement of 0 is treated as 1.
        decimal aSortir = (aRetirerColis - reste) * (_conditionnement == 0 ? 1m : _conditionnement);
        decimal pmp = Mouvements.Dec(Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R",
            ("@R", _reference)));
        // Receipt movements are not edited: a new exit movement with a negative quantity, valued
        // at the current PMP, offsets the wrong entry.
        Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object?>
        {
            ["REFERENCE"] = _reference,
            ["QUANTITE"] = -aSortir,
            ["DATEMVT"] = DateTime.Today,
            ["PRIXACHAT"] = pmp,
            ["ENTREESORTIE"] = 2,
            ["OBSERVATIONS"] = "Sortie de Stock suite à erreur de saisi de réception de marchandise sur la commande fournisseur n° " + _numero,
            ["NUMBL"] = DBNull.Value,
            ["NUMCOMMANDE"] = _numPiece,
            ["NOMZONE"] = zone,
            ["PECLEUNIK"] = _utilisateur
        });
        Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE(QSTOCK, 0) - @Q WHERE REFERENCE = @R",
            ("@Q", aSortir), ("@R", _reference));
        // La réception revenue en arrière empêche la commande d'être « soldée »
        Bdd.Execute("UPDATE COMMANDEFOURNISSEUR SET ETATCOMMANDE = 2 WHERE NUMCOMMANDE = @N AND ETATCOMMANDE = 3",
            ("@N", _numPiece));
    }

    /// <summary>
    /// Returns true only when the dialog closed with OK after a saved correction.
    /// </summary>
    public static bool CorrigeRetour(IWin32Window? parent, long numBL, string reference)
    {
        // The right is checked before any query, so a user without it gets no dialog.
        if (!Droits.Autorise("M_QRETOUR")) return false;
        // Sums over every line of the BL for the reference, with COALESCE returning 0 when no line
        // matches.
        DataTable tot = Bdd.Requete(
            "SELECT COALESCE(SUM(QUANTITE), 0) AS Q, COALESCE(SUM(QRETOUR), 0) AS R FROM LIGNEBL WHERE NUMBL = @N AND REFERENCE = @R",
            ("@N", numBL), ("@R", reference));
        decimal livre = Mouvements.Dec(tot.Rows[0]["Q"]);
        decimal actuel = Mouvements.Dec(tot.Rows[0]["R"]);
        // With nothing returned there is nothing to correct, so the dialog is not opened.
        if (actuel == 0) { Outils.Info("Il n'y a pas eu de retour de marchandise pour le produit sélectionné."); return false; }
        string numero = Mouvements.Txt(Bdd.Valeur("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", ("@N", numBL)));
        // Returns have no package size, so 1 is passed as the conditionnement.
        using var f = new Fen_CorrectionQuantite(false, numBL, numero, reference, actuel, livre, 1);
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    public static bool CorrigeReception(IWin32Window? parent, long numCommande, string reference)
    {
        if (!Droits.Autorise("CF_MODIFQ")) return false;
        // The package size is the largest one on the lines; NULLIF and COALESCE turn a 0 or
        // missing value into 1.
        DataTable tot = Bdd.Requete(
            "SELECT COALESCE(SUM(QUANTITE), 0) AS Q, COALESCE(SUM(QLIVREE), 0) AS L, MAX(COALESCE(NULLIF(CONDITIONNEMENT, 0), 1)) AS C FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N AND REFERENCE = @R",
            ("@N", numCommande), ("@R", reference));
        decimal commande = Mouvements.Dec(tot.Rows[0]["Q"]);
        decimal actuel = Mouvements.Dec(tot.Rows[0]["L"]);
        if (actuel == 0) { Outils.Info("Il n'y a pas eu de réception de marchandise pour le produit sélectionné."); return false; }
        string numero = Mouvements.Txt(Bdd.Valeur("SELECT NUMEROPIECE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N",
            ("@N", numCommande)));
        // The dialog is created with the order key, its displayed number, the totals ordered and
        // received, and the package size.
        using var f = new Fen_CorrectionQuantite(true, numCommande, numero, reference, actuel, commande,
            Mouvements.Dec(tot.Rows[0]["C"]));
        return f.ShowDialog(parent) == DialogResult.OK;
    }
}
