using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalriTix.Commun;

/// <summary>
/// Postes et téléphones connectés à un dossier, pour les licences flottantes : un poste par clé, quel que soit
/// son nombre d'attachements Firebird. Clé d'un téléphone : son identifiant (fin du nom de programme
/// « préfixe-…-identifiant ») ; clé d'un PC : « hôte|utilisateur » de l'attachement. Sans WinForms : la
/// passerelle des téléphones et le service local la compilent aussi.
/// </summary>
public static class PostesConnectes
{
    public sealed class Poste
    {
        /// <summary>Identité du poste (voir la classe) : deux dossiers ouverts sur le même poste ne comptent qu'une fois.</summary>
        public string Cle { get; set; } = "";
        public string Libelle { get; set; } = "";
        /// <summary>Le poste de l'attachement qui a fait la lecture.</summary>
        public bool CetAppareil { get; set; }
        /// <summary>Une ligne pour TELRALOR-POSTES, relue par Lit.</summary>
        public string Ligne => Cle + "\t" + Libelle;
    }

    /// <summary>Les postes d'après MON$ATTACHMENTS (hôte|utilisateur, programme, attachement courant, début) et les
    /// noms connus : ('T', CODETEL, nom du téléphone) et ('P', clé POSTECONNECTE, collaborateur).</summary>
    public static List<Poste> Liste(List<(string hote, string programme, bool courant, DateTime? debut)> attachements,
        List<(string type, string cle, string nom)> noms, string prefixe)
    {
        var postes = new Dictionary<string, Poste>(StringComparer.OrdinalIgnoreCase);
        foreach (var (hote, programme, courant, _) in attachements)
        {
            var cle = Cle(hote, programme, prefixe);
            if (cle == null) continue;
            if (!postes.TryGetValue(cle, out var poste))
            {
                var telephone = EstTelephone(programme, prefixe);
                var nom = Nom(noms, telephone ? "T" : "", cle);
                var libelle = telephone ? "Téléphone " + (nom != "" ? nom : cle.Substring(0, Math.Min(8, cle.Length)))
                    : "Poste " + (hote != "" ? hote.Replace("|", " (") + (hote.Contains("|") ? ")" : "") : programme);
                var qui = Nom(noms, "P", cle);
                postes[cle] = poste = new Poste { Cle = cle, Libelle = libelle + (qui != "" ? " : " + qui : "") };
            }
            poste.CetAppareil |= courant;
        }
        return Trie(postes.Values);
    }

    /// <summary>Les postes du dossier et ceux des autres dossiers, chacun une fois (ceux du dossier l'emportent).</summary>
    public static List<Poste> Fusion(List<Poste> dossier, IEnumerable<Poste> autres)
    {
        var cles = new HashSet<string>(dossier.Select(p => p.Cle), StringComparer.OrdinalIgnoreCase);
        var tous = new List<Poste>(dossier);
        foreach (var p in autres)
            if (cles.Add(p.Cle)) tous.Add(p);
        return Trie(tous);
    }

    /// <summary>Un poste d'une ligne « clé TAB libellé » ; null si la ligne n'en est pas une.</summary>
    public static Poste Lit(string ligne)
    {
        var i = (ligne ?? "").IndexOf('\t');
        if (i <= 0) return null;
        return new Poste { Cle = ligne.Substring(0, i).Trim(), Libelle = ligne.Substring(i + 1).Trim() };
    }

    /// <summary>Clé du poste de l'attachement courant (celle de POSTECONNECTE), null s'il n'est pas dans la liste.</summary>
    public static string CleCourante(List<(string hote, string programme, bool courant, DateTime? debut)> attachements, string prefixe)
    {
        foreach (var (hote, programme, courant, _) in attachements)
            if (courant) return Cle(hote, programme, prefixe);
        return null;
    }

    private static bool EstTelephone(string programme, string prefixe)
        => !string.IsNullOrEmpty(prefixe) && (programme ?? "").StartsWith(prefixe + "-", StringComparison.OrdinalIgnoreCase);

    /// <summary>null : attachement sans poste (tâches internes de Firebird).</summary>
    private static string Cle(string hote, string programme, string prefixe)
    {
        hote = (hote ?? "").Trim(); programme = (programme ?? "").Trim();
        if (EstTelephone(programme, prefixe)) return programme.Substring(programme.LastIndexOf('-') + 1).ToUpperInvariant();
        if (hote != "") return hote;
        return programme == "" ? null : programme;
    }

    private static string Nom(List<(string type, string cle, string nom)> noms, string type, string cle)
        => noms.Where(n => n.type == type && string.Equals(n.cle, cle, StringComparison.OrdinalIgnoreCase)).Select(n => n.nom).FirstOrDefault(n => n != "") ?? "";

    private static List<Poste> Trie(IEnumerable<Poste> postes)
        => postes.OrderBy(p => p.Libelle, StringComparer.CurrentCultureIgnoreCase).ToList();
}
