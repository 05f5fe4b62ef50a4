/*
 * Reads the first row of the SOCIETE table and turns it into a shared header: company name, logo
 * bytes, and a multi-line block of contact and legal details. Lit returns an empty instance when
 * the table has no row.
 */
using System.Data;
using ZalriTix.Commun;

namespace ZalriTix.Etats;

// L'entete partagee des sorties d'etat : le nom, le logo et les
// coordonnees de la societe.
public sealed class EnteteSociete
{
    public string Nom = "";
    public string Coordonnees = "";
    public byte[]? Logo;

    public static EnteteSociete Lit()
    {
        // Joins only non-empty pieces with one space, so a missing field leaves no doubled space.
        string J(List<string> l) => string.Join(" ", l.Where(x => x != ""));

        var e = new EnteteSociete();
        DataTable D = Bdd.Requete("SELECT FIRST 1 * FROM SOCIETE");
        if (D.Rows.Count == 0) return e;

        DataRow r = D.Rows[0];
        // Maps DBNull to "" and trims, so every emptiness test below compares against "".
        string T(string g) => r[g] is DBNull ? "" : Convert.ToString(r[g])!.Trim();

        e.Nom = T("NOMSOCIETE");
        // The cast yields null when the column is DBNull rather than a byte array.
        e.Logo = r["LOGO"] as byte[];

        var ligne1 = new List<string>
        {
            T("ADRESSE").Replace("\r", " ").Replace("\n", " "),
            T("CODEPOSTAL"), T("VILLE")
        };
        if (T("TELEPHONE") != "") ligne1.Add("Tél : " + T("TELEPHONE"));

        var ligne2 = new List<string> { T("SITEWEB"), T("EMAIL") };

        var legales = new List<string>();
        if (T("SIRET") != "") legales.Add("SIRET " + T("SIRET"));
        if (T("RCS") != "") legales.Add("R.C.S. " + T("RCS"));
        if (T("NAF") != "") legales.Add("Code NAF " + T("NAF"));
        if (T("TVAINTRA") != "") legales.Add("N° TVA Intracommunautaire " + T("TVAINTRA"));

        // Lines are joined with newlines, and fully blank ones are dropped. For example, with no
        // website or email, line two disappears.
        e.Coordonnees = string.Join("\n",
            new[] { J(ligne1), J(ligne2), J(legales), T("DIVERS") }
            .Where(x => x.Trim() != ""));

        return e;
    }
}
