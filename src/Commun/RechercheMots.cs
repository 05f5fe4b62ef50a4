using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTix.Commun;

/// <summary>Recherche par mots : chaque mot saisi doit se trouver dans l'une des colonnes (sans casse).
/// Sans WinForms : la passerelle des téléphones la compile aussi.</summary>
public static class RechercheMots
{
    /// <summary>Condition SQL « chaque mot dans au moins une colonne » ; "" quand le texte n'a aucun mot.
    /// Un paramètre par mot est ajouté à p, nommé « @ » + préfixe + un numéro.</summary>
    public static string Condition(string texte, List<(string, object)> p, string prefixe, params string[] colonnes)
    {
        var mots = (texte ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0 || colonnes == null || colonnes.Length == 0) return "";
        var parMot = new List<string>();
        foreach (var mot in mots)
        {
            var nom = "@" + prefixe + p.Count;
            p.Add((nom, mot));
            parMot.Add("(" + string.Join(" OR ", colonnes.Select(c => c + " CONTAINING " + nom)) + ")");
        }
        return "(" + string.Join(" AND ", parMot) + ")";
    }
}
