/*
 * Serves two modes chosen by the constructor flag. In choice mode an Ajouter button and a
 * double-click pick the selected text, and Ouvre appends it to the caller's text. In management
 * mode a double-click opens the edit form instead. In both modes Nouveau, Modifier and Supprimer
 * work through the nested Fiche_Commentaire form or a DELETE, then Affiche reloads the list and
 * reselects an id. Each list item is an ElementChoix whose Nom holds the text and whose Valeur
 * holds IDCOMMENTAIRE as a string, which IdChoisi parses back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Les textes métier (table COMMENTAIRE) : Ouvre en choisit un, ajouté à la fin du texte en
/// cours ; Gere les crée, modifie et supprime. Les deux passent par la même liste.
/// </summary>
public class Popup_Commentaire : FenetreTitre
{
    private readonly ListBox _liste;

    /// <summary>Le texte choisi, "" si aucun.</summary>
    private string _choisi = "";

    private Popup_Commentaire(bool choix) : base(choix ? "Ajouter un texte métier" : "Textes métier (commentaires)", 620, 440)
    {
        BackColor = Look.Fond;
        Panel carte = new() { Bounds = new Rectangle(16, 44, 468, 380) };
        Look.Carte(carte);
        _liste = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, Font = Theme.Police, ForeColor = Theme.Texte };
        carte.Controls.Add(_liste);
        Controls.Add(carte);

        // The local function Bouton captures y: each call places a button at y and moves it 38 px
        // down, so the order of the calls sets the order of the buttons from top to bottom.
        int y = 44;
        BoutonCampinGest Bouton(string texte, Action a, bool principal = false)
        {
            BoutonCampinGest b = new() { Text = texte, Bounds = new Rectangle(496, y, 108, 30), Principal = principal };
            b.Click += (_, _) => Protege(a);
            Controls.Add(b);
            y += 38;
            return b;
        }
        if (choix)
        {
            Bouton("Ajouter", Choisit, true);
            _liste.DoubleClick += (_, _) => Protege(Choisit);
        }
        else _liste.DoubleClick += (_, _) => Protege(Modifier);
        Bouton("Nouveau...", Nouveau);
        Bouton("Modifier...", Modifier);
        Bouton("Supprimer", Supprimer);
        // Leaves an extra 12 px gap above the closing button.
        y += 12;
        // Escape triggers the closing button, whose action is a plain Close with no OK result, so
        // Ouvre then returns the caller's text unchanged.
        CancelButton = Bouton(choix ? "Annuler" : "Fermer", Close);
        // Passing 0 at load keeps the current selection, and there is none yet.
        Load += (_, _) => Protege(() => Affiche(0));
    }

    /// <summary>Ajoute un texte métier choisi au texte actuel (à la ligne) ; Annuler le rend tel quel.</summary>
    public static string Ouvre(IWin32Window owner, string texteActuel)
    {
        using Popup_Commentaire f = new(true);
        // The choice can also be "" when the selected text trims to nothing; the caller's text is
        // then returned as it came.
        if (f.ShowDialog(owner) != DialogResult.OK || f._choisi == "") return texteActuel;
        // Example: "Fragile  " with the choice "Livrer avant 10h" gives "Fragile", a new line,
        // then "Livrer avant 10h"; a null or blank text gives the choice alone, with no leading
        // line break.
        string avant = (texteActuel ?? "").TrimEnd();
        return avant == "" ? f._choisi : avant + Environment.NewLine + f._choisi;
    }

    /// <summary>Gestion des textes métier.</summary>
    public static void Gere(IWin32Window owner)
    {
        using Popup_Commentaire f = new(false);
        f.ShowDialog(owner);
    }

    /// <summary>
    /// Returns 0 when nothing is selected; every caller treats 0 as no selection.
    /// </summary>
    private long IdChoisi => _liste.SelectedItem is ElementChoix e ? long.Parse(e.Valeur) : 0;

    private void Affiche(long garder)
    {
        // garder 0 means keep the current selection. It must be read before Items.Clear, which
        // drops the selection.
        if (garder == 0) garder = IdChoisi;
        _liste.Items.Clear();
        foreach (DataRow r in Bdd.Requete("SELECT IDCOMMENTAIRE, LIBCOMMENTAIRE FROM COMMENTAIRE ORDER BY " + Bdd.Alpha("LIBCOMMENTAIRE")).Rows)
        {
            ElementChoix e = new() { Nom = FicheSimple.Txt(r["LIBCOMMENTAIRE"]), Valeur = Convert.ToString(r["IDCOMMENTAIRE"]) };
            _liste.Items.Add(e);
            // An id that is no longer in the table, such as one just deleted, leaves the list with
            // nothing selected.
            if (long.Parse(e.Valeur) == garder) _liste.SelectedItem = e;
        }
    }

    private void Choisit()
    {
        if (_liste.SelectedItem is not ElementChoix e) { Outils.Info("Sélectionnez un texte métier dans la liste."); return; }
        _choisi = e.Nom.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Nouveau()
    {
        using Fiche_Commentaire f = new("Création", 0);
        // In creation mode, Valide stores the generated id in f.Id, so the new text is selected
        // after the reload.
        if (f.ShowDialog(this) == DialogResult.OK) Affiche(f.Id);
    }

    private void Modifier()
    {
        long id = IdChoisi;
        // With nothing selected the button does nothing, without any message.
        if (id == 0) return;
        using Fiche_Commentaire f = new("Modif", id);
        if (f.ShowDialog(this) == DialogResult.OK) Affiche(id);
    }

    private void Supprimer()
    {
        long id = IdChoisi;
        if (id == 0 || !Outils.OuiNon("Voulez-vous supprimer le texte métier sélectionné ?")) return;
        Bdd.Execute("DELETE FROM COMMENTAIRE WHERE IDCOMMENTAIRE = @I", ("@I", id));
        // IdChoisi still holds the deleted id, which is no longer found, so the list reloads with
        // nothing selected.
        Affiche(0);
    }

    private void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>Fiche d'un texte métier.</summary>
    private sealed class Fiche_Commentaire : FicheSimple
    {
        private readonly ChampSaisie _texte;

        public Fiche_Commentaire(string mode, long id) : base("Texte métier", 560, 170, mode, id, 466, 44)
        {
            // MaxLength 250 caps what can be typed into the multi-line field.
            _texte = Ajoute(new ChampSaisie { Libelle = "Texte", LibelleEnHaut = true, Multiligne = true, MaxLength = 250, Location = new Point(16, 40), Size = new Size(434, 116) });
        }

        protected override bool Lit()
        {
            // A null row, for a text deleted in the meantime, makes Lit return false.
            DataRow r = Bdd.LitRecherchePremier("COMMENTAIRE", "IDCOMMENTAIRE", Id);
            if (r == null) return false;
            _texte.Valeur = Txt(r["LIBCOMMENTAIRE"]);
            return true;
        }

        protected override bool Valide()
        {
            // Refuse returns true when the field is empty, which stops the save.
            if (Obligatoire.Refuse(_texte, "Vous n'avez pas saisi de texte.")) return false;
            Dictionary<string, object> v = new() { ["LIBCOMMENTAIRE"] = _texte.Valeur.Trim() };
            // Only the mode string "Création", as passed by Nouveau, inserts and captures the new
            // IDCOMMENTAIRE; any other mode, such as "Modif", updates the row at Id.
            if (ModeOuverture == "Création") Id = Bdd.AjouteId("COMMENTAIRE", v, "IDCOMMENTAIRE");
            else Bdd.Modifie("COMMENTAIRE", v, "IDCOMMENTAIRE", Id);
            return true;
        }
    }
}
