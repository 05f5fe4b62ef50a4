/*
 * Edits the single numbering row of NUMEROPIECE, which holds the next delivery-note (BL) and next
 * order (CDF) numbers. Ouvre counts the rows to choose the mode. With no row, Creation prefills 1
 * and 1 and Valide inserts a row. Otherwise Lit loads the first row by IDNUMEROPIECE into the
 * fields and remembers its id and numbers, and Valide uses those numbers as floors before updating
 * that row.
 */
using ZalriTix.Commun;
using static ZalriTix.Commun.Bdd;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres;

/// <summary>
/// Paramétrage des numéros des pièces commerciales : numéro du prochain BL et de la prochaine
/// commande. Une ligne unique (la première de NUMEROPIECE). En modif, ce numéro des pièces
/// peut augmenter mais jamais diminuer, pour ne pas réutiliser un numéro déjà émis.
/// </summary>
public class Fiche_NumeroPiece : FicheSimple
{
    /// <summary>
    /// Key of the row read by Lit; the UPDATE in Valide targets only this row.
    /// </summary>
    private long _id;
    /// <summary>
    /// Numbers read by Lit; in Modif, Valide refuses any entry below them so a number already
    /// issued is not reused.
    /// </summary>
    private long _numBL;
    private long _numCDF;

    private readonly ChampSaisie SAI_NUMEROBL;
    private readonly ChampSaisie SAI_NUMEROCDE;

    public Fiche_NumeroPiece(string mode)
        : base("Paramétrage des numéros des pièces commerciales", 560, 200, mode, 0L, 466, 44)
    {
        SAI_NUMEROBL = Saisie("Prochain n° de BL", 16, 60, 300, 28, 180, 9);
        SAI_NUMEROCDE = Saisie("Prochain n° de commande", 16, 100, 300, 28, 180, 9);
        SAI_NUMEROBL.AlignementDroite = SAI_NUMEROCDE.AlignementDroite = true;
        Ajoute(new Label
        {
            Text = "Les pièces seront numérotées BL1, BL2... et CDF1, CDF2... à partir de ces numéros.",
            Location = new Point(16, 146), Size = new Size(436, 40),
            Font = Theme.Police, ForeColor = Theme.Gris
        });
    }

    protected override bool Lit()
    {
        var dt = Requete("SELECT FIRST 1 IDNUMEROPIECE, NUMEROBL, NUMEROCDE FROM NUMEROPIECE ORDER BY IDNUMEROPIECE");
        // An empty table gives false and leaves the fields unfilled.
        if (dt.Rows.Count == 0) return false;
        _id = Convert.ToInt64(dt.Rows[0]["IDNUMEROPIECE"]);
        _numBL = (long)Dec(dt.Rows[0]["NUMEROBL"]);
        _numCDF = (long)Dec(dt.Rows[0]["NUMEROCDE"]);
        SAI_NUMEROBL.Valeur = _numBL.ToString(Inv);
        SAI_NUMEROCDE.Valeur = _numCDF.ToString(Inv);
        return true;
    }

    protected override void Creation()
    {
        SAI_NUMEROBL.Valeur = "1";
        SAI_NUMEROCDE.Valeur = "1";
    }

    protected override bool Valide()
    {
        // Trim lets surrounding spaces through, but text, values too large for a long, 0 and
        // negatives are refused, so " 0 " fails and "42" passes.
        if (!long.TryParse(SAI_NUMEROBL.Valeur.Trim(), out long numBL) || numBL < 1)
            return Refuse(SAI_NUMEROBL.Saisie, "Saisissez un numéro de BL (1 ou plus).");
        if (!long.TryParse(SAI_NUMEROCDE.Valeur.Trim(), out long numCDF) || numCDF < 1)
            return Refuse(SAI_NUMEROCDE.Saisie, "Saisissez un numéro de commande (1 ou plus).");

        if (ModeOuverture == "Modif")
        {
            if (numBL < _numBL)
                return Refuse(SAI_NUMEROBL.Saisie, "Le numéro de Bon de Livraison que vous avez saisi est inférieur au dernier utilisé. Veuillez saisir un autre numéro.");
            if (numCDF < _numCDF)
                return Refuse(SAI_NUMEROCDE.Saisie, "Le numéro de commande que vous avez saisi est inférieur au dernier utilisé. Veuillez saisir un autre numéro.");
            // MAXVALUE keeps the larger of the stored and typed numbers, with a null column
            // counted as 0: if the row holds 160 because it changed after Lit read 120, typing 150
            // leaves 160.
            Execute("UPDATE NUMEROPIECE SET NUMEROBL = MAXVALUE(COALESCE(NUMEROBL, 0), @B), NUMEROCDE = MAXVALUE(COALESCE(NUMEROCDE, 0), @C) WHERE IDNUMEROPIECE = @I",
                ("@B", numBL), ("@C", numCDF), ("@I", _id));
        }
        else Bdd.Ajoute("NUMEROPIECE", new Dictionary<string, object?>
        {
            ["NUMEROBL"] = numBL,
            ["NUMEROCDE"] = numCDF
        });
        return true;
    }

    public static void Ouvre(IWin32Window parent)
    {
        if (!Droits.Autorise("A_NUMEROPIECE")) return;
        // With no NUMEROPIECE row the form opens in Création, otherwise in Modif.
        using var f = new Fiche_NumeroPiece(Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM NUMEROPIECE")) == 0 ? "Création" : "Modif");
        f.ShowDialog(parent);
    }
}
