/*
 * Shows a fixed explanation of remote access in one tall label. A single OK button closes the
 * window on Enter as well as on Escape.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Explique l'accès distant : travailler hors du bureau sur le dossier du PC serveur, par Internet.</summary>
public class FEN_TIPSACCESDISTANT : FenetreTitre
{
    private static readonly string RC = Environment.NewLine;

    public FEN_TIPSACCESDISTANT() : base("Besoin d'un accès distant ?", 620, 440)
    {
        Libelle("Travailler hors du bureau sur les données du PC serveur", 23, 50, 574, 22, ContentAlignment.TopLeft, Theme.PoliceTitre);
        // Doubled RC pairs put a blank line between paragraphs, and the label's 290 px height is
        // what gives room for the whole text.
        Libelle(
            "Au bureau, les postes et les téléphones se connectent directement au PC serveur, sur le réseau de l'entreprise." + RC + RC +
            "Hors du bureau (chantier, domicile, 4G), l'accès à distance les relie au PC serveur par Internet, à travers " +
            "un relais sécurisé : les données restent sur le PC serveur, rien n'est à ouvrir sur votre box." + RC + RC +
            "• Un PC portable : appairez-le une fois au bureau avec le code donné par le PC serveur ; ensuite, SoftyGest Stock " +
            "passe tout seul par Internet quand le PC serveur n'est pas joignable sur le réseau." + RC +
            "• Un téléphone : cochez « Accès à distance » pour cet appareil sur le PC serveur." + RC + RC +
            "Le PC serveur doit rester allumé, avec le service « SoftyGestStockLicence » démarré. " +
            "La sauvegarde, la restauration et les réglages du dossier se font depuis un poste du bureau." + RC + RC +
            "L'accès à distance est compris dans le contrat de maintenance BELVIDEX : contactez votre revendeur pour l'ouvrir.",
            23, 80, 574, 290, ContentAlignment.TopLeft, null).Name = "LIB_Explication";
        var ok = BoutonAction("OK", "IA_ok_gris_24.png", 257, 380, 106, 45);
        ok.Click += (s, e) => Close();
        AcceptButton = ok;
        CancelButton = ok;
    }
}
