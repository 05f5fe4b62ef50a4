using MiniExcelLibs;

namespace ZalriTix.Commun;

/// <summary>Écriture d'un classeur Excel (.xlsx) : les titres en ligne 1, puis une ligne par enregistrement.</summary>
public static class ExportExcel
{
    /// <summary>
    /// Les nombres restent des nombres et les dates des dates ; DBNull donne une case vide. Un
    /// fichier existant est remplacé ; un fichier verrouillé lève une IOException.
    /// </summary>
    public static void Ecrit(string chemin, IReadOnlyList<string> titres, IEnumerable<object[]> lignes)
    {
        var t = new DataTable();
        foreach (var titre in titres) t.Columns.Add(titre, typeof(object));
        foreach (var l in lignes) t.Rows.Add(l);
        MiniExcel.SaveAs(chemin, t, overwriteFile: true);
    }
}
