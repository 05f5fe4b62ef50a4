using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Remise à zéro des stocks, de toutes les zones ou d'une seule : chaque stock non nul reçoit un
/// mouvement contraire au PMP du produit, de sorte que le stock reste la somme des mouvements.
/// </summary>
public static class Fen_RAZSTOCK
{
    public const string Observation = "Remise à zéro du stock";

    /// <summary>Demande la zone et confirmation, puis remet les stocks à zéro (droit A_RAZSTOCK) ; vrai si fait.</summary>
    public static bool Ouvre(IWin32Window? parent)
    {
        if (!Droits.Autorise("A_RAZSTOCK")) return false;
        var zones = Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")).Rows.Cast<DataRow>()
            .Select(r => Convert.ToString(r["NOMZONE"]) ?? "").ToList();
        int choix = Outils.Choix("Remise à zéro des stocks : quelle zone de stockage ?", new[] { "Toutes les zones" }.Concat(zones).ToArray());
        if (choix < 0) return false;
        string zone = choix == 0 ? "" : zones[choix - 1];
        if (!Outils.OuiNon("Le stock de tous les produits " + (zone == "" ? "de toutes les zones" : "de la zone " + zone) +
                " va être remis à zéro par des mouvements de stock." + Environment.NewLine + Environment.NewLine +
                "ATTENTION : opération irréversible ! Voulez-vous continuer ?")) return false;
        if (Mouvements.LimiteDemo()) return false;
        long qui = Mouvements.PersonneQuiValide(parent, "A_RAZSTOCK");
        if (qui == 0) return false;
        int n = RemetAZero(zone, qui);
        Outils.Info(n == 0 ? "Aucun stock n'était à remettre à zéro." : n + " stock(s) remis à zéro.");
        return n > 0;
    }

    /// <summary>Un mouvement contraire par produit et zone dont le stock n'est pas nul ; renvoie leur nombre.</summary>
    internal static int RemetAZero(string zone, long qui)
    {
        Bdd.TransactionDebut();
        try
        {
            var stocks = Bdd.Requete("SELECT M.REFERENCE, M.NOMZONE, SUM(M.QUANTITE) AS Q, MAX(P.PMP) AS PMP FROM MVTSTOCK M " +
                "JOIN PRODUIT P ON P.REFERENCE = M.REFERENCE" + (zone == "" ? "" : " WHERE M.NOMZONE = @Z") +
                " GROUP BY M.REFERENCE, M.NOMZONE HAVING SUM(M.QUANTITE) <> 0", ("@Z", zone));
            foreach (DataRow r in stocks.Rows)
                Mouvements.Ajoute(Mouvements.Txt(r["REFERENCE"]), -Mouvements.Dec(r["Q"]), Mouvements.Dec(r["PMP"]),
                    Mouvements.Txt(r["NOMZONE"]), DateTime.Today, Observation, qui, true);
            Bdd.TransactionFin();
            return stocks.Rows.Count;
        }
        catch (Exception ex)
        {
            Bdd.TransactionAnnule();
            Outils.Erreur("La remise à zéro n'a pas pu se faire : rien n'a été modifié." + Environment.NewLine + Environment.NewLine + ex.Message);
            return 0;
        }
    }
}
