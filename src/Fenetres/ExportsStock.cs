/*
 * Each public method runs one database query, pairs it with column headings and hands both to
 * Ecrit. Ecrit asks the user where to save an .xlsx workbook, writes the rows and then tries to
 * open the file with the program the shell associates with it. Produits and Destinataires take
 * their headings from Fen_ImportExcel.Colonnes, while Inventaire passes its own four headings.
 */
using System.Diagnostics;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Exports Excel des listes de produits, de destinataires et de l'inventaire par zones.
/// </summary>
public static class ExportsStock
{
    private static void Ecrit(IWin32Window parent, string nom, IReadOnlyList<string> titres, DataTable t)
    {
        // An empty result stops before the save dialog, so no empty workbook is ever created.
        if (t.Rows.Count == 0) { Outils.Info("Il n'y a rien à exporter."); return; }
        using var d = new SaveFileDialog
        {
            Filter = "Classeur Excel (*.xlsx)|*.xlsx",
            FileName = $"{nom} {DateTime.Today:yyyy-MM-dd}.xlsx", OverwritePrompt = true
        };
        if (d.ShowDialog(parent) != DialogResult.OK) return;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            // Each row's ItemArray keeps the SELECT's column order, so the headings list must
            // follow that same order.
            ExportExcel.Ecrit(d.FileName, titres, t.Rows.Cast<DataRow>().Select(r => r.ItemArray));
        }
        catch (IOException ex) { Outils.Erreur("Impossible d'écrire le fichier Excel." + Environment.NewLine + ex.Message); return; }
        finally { Cursor.Current = Cursors.Default; }
        // The workbook is already written at this point, so a failure to open it only reports its
        // path.
        try { Process.Start(new ProcessStartInfo(d.FileName) { UseShellExecute = true }); }
        catch (Exception) { Outils.Info("Le fichier a été créé : " + d.FileName); }
    }

    public static void Produits(IWin32Window parent)
        => Ecrit(parent, "Produits", Fen_ImportExcel.Colonnes(Fen_ImportExcel.Genre.Produits),
            Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, P.PRIXACHATHT, P.STOCKMINI, P.UNITE, P.GENCODEPERSO, P.FAMILLE, S.SOUSFAMILLE, P.CONDITIONNEMENT, P.NOMFOURNISSEUR, P.CONSOMME, P.PLUSAUTILISER, P.CUMULPASBL, P.OBSERVATIONS, P.ADIMENSIONS, P.LONGUE, P.LARGE, P.EPAISSE, P.MATIERE, P.EMPLACE, P.COLORIS, P.ETAT, P.NEUFCHUTE FROM PRODUIT P LEFT JOIN SOUSFAMILLE S ON S.IDSSFAMILLE = P.IDSSFAMILLE ORDER BY " + Bdd.Alpha("P.REFERENCE")));

    public static void Destinataires(IWin32Window parent)
        => Ecrit(parent, "Destinataires", Fen_ImportExcel.Colonnes(Fen_ImportExcel.Genre.Destinataires),
            Bdd.Requete("SELECT NOM, PRENOM, ADRESSE, VILLE, CODEPOSTAL, PAYS, TELEPHONE, MOBILE, WEB, EMAIL, OBSERVATIONS, GENCODE FROM DESTINATAIRE ORDER BY " + Bdd.Alpha("NOM")));

    /// <summary>
    /// Stock is the sum of every movement quantity for one reference in one zone. MAX picks the
    /// single label of that reference, and the LEFT JOIN leaves it null when no product matches.
    /// </summary>
    public static void Inventaire(IWin32Window parent)
        => Ecrit(parent, "Inventaire par zones",
            new[] { "Référence", "Zone de stockage", "Stock", "Libellé" },
            Bdd.Requete("SELECT M.REFERENCE, M.NOMZONE, SUM(M.QUANTITE) AS Q, MAX(P.LIBPROD) AS LIBPROD FROM MVTSTOCK M LEFT JOIN PRODUIT P ON P.REFERENCE = M.REFERENCE GROUP BY M.REFERENCE, M.NOMZONE ORDER BY M.REFERENCE, M.NOMZONE"));
}
