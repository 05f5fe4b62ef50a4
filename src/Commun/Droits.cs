namespace ZalriTix.Commun;

/// <summary>
/// Droits des collaborateurs : sans groupe (PERSONNE.IDGROUPWARE vide), tout est permis ; sinon la
/// colonne du droit dans GROUPWARE décide (1 = permis). Les codes qui ne sont pas des colonnes
/// (P_PERSONNE, P_GROUPWARE, P_PASSWORD) sont réservés aux collaborateurs sans groupe.
/// </summary>
public static class Droits
{
    /// <summary>Droit du collaborateur (0 : celui qui est connecté), sans message.</summary>
    public static bool VerifGroupware(string code, long personne = 0)
    {
        if (personne == 0) personne = Globales.gnUtilisateur;
        var groupe = Bdd.Valeur("SELECT COALESCE(IDGROUPWARE, 0) FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", personne));
        if (groupe == null || Convert.ToInt64(groupe) == 0) return true;
        var ligne = Bdd.LitRecherchePremier("GROUPWARE", "IDGROUPWARE", Convert.ToInt64(groupe));
        if (ligne == null) return false;
        var colonne = ligne.Table.Columns.Cast<DataColumn>().FirstOrDefault(c => string.Equals(c.ColumnName.Trim(), code, StringComparison.OrdinalIgnoreCase));
        return colonne != null && ligne[colonne] is not DBNull && Convert.ToInt32(ligne[colonne]) == 1;
    }

    /// <summary>Droit du collaborateur connecté ; un refus est dit à l'utilisateur.</summary>
    public static bool Autorise(string code)
    {
        if (VerifGroupware(code)) return true;
        Outils.Info("Vous n'avez pas les droits pour cette opération." + Environment.NewLine + Environment.NewLine +
                    "Demandez à un responsable de modifier votre groupe de droits (" + code + ").");
        return false;
    }
}
