/*
 * Edits one ETIQUETTE row: a format name plus nine numeric sizes in millimetres. The overrides
 * load the row, seed defaults for a new format, check the entry and build the values to save. The
 * load and save paths walk the same Champs list, so each field is paired with its column in one
 * place.
 */
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using System.Globalization;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fiche d'un format d'impression d'étiquettes (ETIQUETTE).
/// </summary>
public class Fiche_ETIQUETTE : FicheParametre
{
    /// <summary>
    /// Field names match the ETIQUETTE columns they edit. NOMFORMAT is also the key column name
    /// passed to the base form.
    /// </summary>
    readonly ChampSaisie NOMFORMAT, LARGEUR, HAUTEUR, NBLARGEUR, ESPACEH, ESPACEV,
                         MARGEH, MARGEB, MARGEG, MARGED;

    public Fiche_ETIQUETTE(string mode = "Création", string cle = "")
        : base("Format d'étiquettes", 620, 330, mode, cle, "ETIQUETTE", "NOMFORMAT", 526, 44)
    {
        NOMFORMAT = Saisie("Nom du format", 16, 44, 494, 28, 150, 50);
        LARGEUR     = Dimension("Largeur d'une étiquette", 16,  92, 150);
        HAUTEUR     = Dimension("Hauteur d'une étiquette", 16, 126, 150);
        NBLARGEUR   = Dimension("Étiquettes en largeur",   16, 160, 150);
        ESPACEH     = Dimension("Espace horizontal",       16, 194, 150);
        ESPACEV     = Dimension("Espace vertical",         16, 228, 150);
        MARGEH      = Dimension("Marge haute",  270,  92, 110);
        MARGEB      = Dimension("Marge basse",  270, 126, 110);
        MARGEG      = Dimension("Marge gauche", 270, 160, 110);
        MARGED      = Dimension("Marge droite", 270, 194, 110);
        Ajoute(new Label { Text = "Tailles en millimètres. Marges et espaces servent aux planches A4 ; pour un rouleau, seules la largeur et la hauteur comptent.",
            Location = new Point(16, 270), Size = new Size(494, 40), Font = Theme.Police, ForeColor = Theme.Gris });
    }

    /// <summary>Les champs numériques du format, dans leur ordre a l'écran / sauvegarde.</summary>
    private IEnumerable<(ChampSaisie champ, string colonne)> Champs()
    {
        // A new numeric column needs a field and one pair here. NOMFORMAT is handled separately
        // because it is text.
        yield return (LARGEUR, "LARGEUR"); yield return (HAUTEUR, "HAUTEUR"); yield return (NBLARGEUR, "NBLARGEUR");
        yield return (ESPACEH, "ESPACEH"); yield return (ESPACEV, "ESPACEV");
        yield return (MARGEH, "MARGEH"); yield return (MARGEB, "MARGEB"); yield return (MARGEG, "MARGEG"); yield return (MARGED, "MARGED");
    }

    protected override void FichierVersEcran(DataRow f)
    {
        NOMFORMAT.Valeur = Txt(f["NOMFORMAT"]);
        // Numbers are shown with at most two decimals in French form, so 38.5 appears as "38,5"
        // and 10 as "10".
        foreach (var (champ, col) in Champs())
            champ.Valeur = Dec(f[col]).ToString("0.##", CultureInfo.GetCultureInfo("fr-FR"));
    }

    protected override void Creation()
    {
        LARGEUR.Valeur   = "38";
        HAUTEUR.Valeur   = "21";
        NBLARGEUR.Valeur = "5";
        ESPACEH.Valeur   = "0";
        ESPACEV.Valeur   = "0";
        MARGEH.Valeur    = "10";
        MARGEB.Valeur    = "10";
        MARGEG.Valeur    = "5";
        MARGED.Valeur    = "5";
    }

    protected override bool Controle()
    {
        if (Obligatoire.Refuse(NOMFORMAT, "Vous n'avez pas saisi de nom de format.")) return false;
        // Both sizes must be above zero, and the focus goes to the width field in either case.
        if (Outils.Val(LARGEUR.Valeur) <= 0 || Outils.Val(HAUTEUR.Valeur) <= 0)
            return Refuse(LARGEUR.Saisie, "Saisissez la largeur et la hauteur d'une étiquette.");
        // NBLARGEUR must be at least 1. A value such as 1.5 passes here and is stored as 1.
        if (Outils.Val(NBLARGEUR.Valeur) < 1)
            return Refuse(NBLARGEUR.Saisie, "Il faut au moins une étiquette en largeur.");
        return true;
    }

    protected override Dictionary<string, object?> EcranVersFichier()
    {
        // The name is trimmed before saving.
        var v = new Dictionary<string, object?> { ["NOMFORMAT"] = NOMFORMAT.Valeur.Trim() };
        foreach (var (champ, col) in Champs())
            v[col] = col == "NBLARGEUR" ? (object?)(int)Outils.Val(champ.Valeur) : Outils.Val(champ.Valeur);
        return v;
    }

    /// <summary>Dimension en millimètres - décimales, cadrée à droite comme les nombres.</summary>
    private ChampSaisie Dimension(string libelle, int x, int y, int largeurLibelle = 150)
    {
        // The whole field is 80 wider than its label column. Right alignment lines the sizes up
        // like numbers.
        var champ = Saisie(libelle, x, y, largeurLibelle + 80, 28, largeurLibelle, 8);
        champ.AlignementDroite = true;
        return champ;
    }
}
