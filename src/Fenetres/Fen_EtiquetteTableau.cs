/*
 * Lists the label formats stored in ETIQUETTE in a dialog grid keyed by NOMFORMAT. Create and edit
 * go to a Fiche_ETIQUETTE form, and delete goes to SupprimeLigne. Ouvre is the entry point and
 * checks the A_ETIQUETTE right before it builds the window.
 */
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Tableau des formats d'étiquettes (ETIQUETTE).</summary>
public class Fen_EtiquetteTableau : TableauNom
{
    public Fen_EtiquetteTableau() : base("Formats d'étiquettes", 520, 340,
        "SELECT NOMFORMAT, LARGEUR, HAUTEUR, NBLARGEUR FROM ETIQUETTE ORDER BY " + Bdd.Alpha("NOMFORMAT"),
        "NOMFORMAT",
        ("NOMFORMAT", "Format", 0), ("LARGEUR", "Largeur", 80), ("HAUTEUR", "Hauteur", 80), ("NBLARGEUR", "En largeur", 80)) { }

    protected override void Nouveau() => OuvreFiche(new Fiche_ETIQUETTE("Création"));
    /// <summary>
    /// Does nothing when no row is selected, so an empty key never opens an edit form.
    /// </summary>
    protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_ETIQUETTE("Modif", CleSelectionnee)); }
    protected override void Supprimer() => SupprimeLigne("ETIQUETTE", "Impossible de supprimer ce format d'étiquettes.");

    /// <summary>Ouvre le tableau après contrôle du droit A_ETIQUETTE.</summary>
    public static void Ouvre(IWin32Window? parent)
    {
        if (!Droits.Autorise("A_ETIQUETTE")) return;
        using var fen = new Fen_EtiquetteTableau();
        fen.ShowDialog(parent);
    }
}
