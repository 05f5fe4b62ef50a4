using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// La ville d'un code postal, prise dans les adresses déjà saisies du dossier (destinataires,
/// fournisseurs, collaborateurs, société). Une seule ville : elle remplit le champ ; plusieurs :
/// l'utilisateur choisit ; aucune : la ville se saisit à la main.
/// </summary>
public static class CodesPostauxFrance
{
    /// <summary>Cherche les villes du code postal de cp et remplit ville. silencieux : pas de message si aucune n'est connue.</summary>
    public static void Recherche(IWin32Window parent, ChampSaisie cp, ChampSaisie ville, bool silencieux)
    {
        string code = cp.Valeur.Trim();
        DataTable t = Bdd.Requete("SELECT VILLE FROM DESTINATAIRE WHERE CODEPOSTAL = @C UNION SELECT VILLE FROM FOURNISSEUR WHERE CODEPOSTAL = @C "
            + "UNION SELECT VILLE FROM PERSONNE WHERE CODEPOSTAL = @C UNION SELECT VILLE FROM SOCIETE WHERE CODEPOSTAL = @C", ("@C", code));
        List<string> villes = t.Rows.Cast<DataRow>().Select(r => FicheSimple.Txt(r["VILLE"]).Trim()).Where(v => v != "")
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (villes.Count == 0)
        {
            if (!silencieux) Outils.Info("Aucune ville n'est encore connue pour le code postal " + code + ".");
            return;
        }
        int i = villes.Count == 1 ? 0 : Outils.Choix("Ville du code postal " + code, villes.ToArray());
        if (i >= 0) ville.Valeur = villes[i];
    }
}
