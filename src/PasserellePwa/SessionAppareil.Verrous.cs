using FirebirdSql.Data.FirebirdClient;

namespace PasserellePwa;

public sealed partial class SessionAppareil
{
    /// <summary>Poste qui tient la pièce ouverte sur le logiciel PC (table VERROU, écrite par ses Verrous) ;
    /// "" quand elle est libre.</summary>
    private string TenuePar(string table, long num)
    {
        using var cmd = Cmd("SELECT FIRST 1 POSTE FROM VERROU WHERE FICHIER = @F AND IDENREG = @I", ("@F", table), ("@I", num.ToString(Inv)));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return "";
        var poste = S(r, 0);
        return poste == "" ? "?" : poste;
    }
}
