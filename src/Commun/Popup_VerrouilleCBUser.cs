/*
 * Asks for a collaborator's badge. A scanned or typed code, ended by Enter, goes to Cherche, which
 * looks up the trimmed code against the trimmed PERSONNE.CODEBARRE. On a match it stores PECLEUNIK
 * and closes with OK, and Ouvre returns that value, otherwise 0. A code that matches nobody beeps,
 * shows a message and puts the focus back in the box for another scan.
 */
using System;
using System.Drawing;
using System.Media;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Demande le badge du collaborateur qui valide : son code-barres est scanné (ou tapé, puis
/// Entrée) et cherché dans PERSONNE.CODEBARRE. Rend son PECLEUNIK, 0 si l'on annule.
/// </summary>
public class Popup_VerrouilleCBUser : FenetreTitre
{
    private readonly TextBox _badge;
    private long _personne;

    private Popup_VerrouilleCBUser() : base("Validation par badge", 420, 190)
    {
        BackColor = Look.Fond;
        Libelle("Scannez votre badge (code-barres utilisateur) pour valider l'opération.", 20, 44, 380, 40, ContentAlignment.MiddleLeft, Theme.PoliceTitre);
        // UseSystemPasswordChar keeps the scanned code hidden on screen.
        _badge = new TextBox { Bounds = new Rectangle(20, 94, 380, 26), Font = new Font("Segoe UI", 10f), UseSystemPasswordChar = true, PlaceholderText = "▥ Badge" };
        _badge.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            try { Cherche(); }
            catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
        };
        Controls.Add(_badge);
        BoutonCampinGest annuler = new() { Text = "Annuler", Bounds = new Rectangle(310, 140, 90, 30) };
        annuler.Click += (_, _) => Close();
        Controls.Add(annuler);
        CancelButton = annuler;
        ActiveControl = _badge;
    }

    public static long Ouvre(IWin32Window owner)
    {
        using Popup_VerrouilleCBUser f = new();
        return f.ShowDialog(owner) == DialogResult.OK ? f._personne : 0;
    }

    private void Cherche()
    {
        string code = _badge.Text.Trim();
        // The box is emptied before the lookup, so a rejected badge leaves it ready for the next
        // scan.
        _badge.Text = "";
        if (code == "") return;
        // TRIM on the column lets codes stored with padding spaces still match; FIRST 1 keeps a
        // single result if several people share the same code.
        object id = Bdd.Valeur("SELECT FIRST 1 PECLEUNIK FROM PERSONNE WHERE TRIM(CODEBARRE) = @C", ("@C", code));
        // null means no row was found; DBNull means the matching row has no PECLEUNIK. Both are
        // refused.
        if (id is null or DBNull)
        {
            SystemSounds.Hand.Play();
            Outils.Info("Ce badge n'est celui d'aucun collaborateur.");
            _badge.Focus();
            return;
        }
        _personne = Convert.ToInt64(id);
        DialogResult = DialogResult.OK;
        Close();
    }
}
