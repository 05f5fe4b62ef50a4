/*
 * Builds a read-only information window out of labels: the name, the assembly version, the licence
 * state read from Globales.gbActivé, and the open dossier with its mode and current collaborator.
 * A single OK button closes it on Enter as well as on Escape.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>À propos : le logiciel, sa version, le dossier ouvert et l'état de la licence.</summary>
public class FEN_APropos : FenetreTitre
{
    private static readonly string RC = Environment.NewLine;

    public FEN_APropos() : base("A propos de SoftyGest Stock®", 480, 300)
    {
        Libelle("SoftyGest Stock®", 23, 50, 434, 30, ContentAlignment.MiddleCenter, new Font(Theme.PoliceTitre.FontFamily, 14f, FontStyle.Bold));
        // The version comes from the running assembly's metadata, not from the database.
        Libelle("Version " + typeof(FEN_APropos).Assembly.GetName().Version, 23, 82, 434, 20, ContentAlignment.MiddleCenter, null).Name = "LIB_Version";
        var licence = Libelle(Globales.gbActivé ? "Version enregistrée" : "Version DEMO (licence non enregistrée)", 23, 110, 434, 20, ContentAlignment.MiddleCenter, Theme.PoliceTitre);
        licence.Name = "LIB_Licence";
        // Only the unregistered state is drawn in the warning colour.
        if (!Globales.gbActivé) licence.ForeColor = Theme.Bordeaux;
        Libelle("Dossier : " + Globales.gsNomBase + RC +
                (Globales.ModeFonctionnement == "CS" ? "Mode Client/Serveur, PC serveur : " + Globales.gsAdresseServeur : "Mode monoposte <bases locales>") + RC +
                "Collaborateur : " + Globales.gsGPWPersonne,
            23, 142, 434, 60, ContentAlignment.MiddleCenter, null).Name = "LIB_Dossier";
        var ok = BoutonAction("OK", "IA_ok_gris_24.png", 187, 230, 106, 45);
        ok.Click += (s, e) => Close();
        AcceptButton = ok;
        CancelButton = ok;
    }
}
