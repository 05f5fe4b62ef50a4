/*
 * Lists the devices connected right now, marks this machine, and shows their count with a licence
 * note. It reads once on Load and again on every Actualiser click.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>Licences flottantes : les postes et téléphones connectés en ce moment (ce dossier, et en client/serveur
/// les autres dossiers du PC serveur), chacun compté une fois.</summary>
public class Fen_PostesConnectes : FenetreTitre
{
    private readonly ListBox LST_Postes;
    private readonly Label LIB_Nombre;

    public Fen_PostesConnectes() : base("Licences flottantes : postes connectés", 520, 400)
    {
        Libelle("Postes et téléphones connectés :", 23, 48, 474, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        LST_Postes = new ListBox { Name = "LST_Postes", Bounds = new Rectangle(23, 72, 474, 220), Font = Theme.Police, ForeColor = Theme.Texte, IntegralHeight = false };
        Controls.Add(LST_Postes);
        LIB_Nombre = Libelle("", 23, 300, 474, 36, ContentAlignment.TopLeft, null);
        LIB_Nombre.Name = "LIB_Nombre";
        var actualiser = BoutonAction("Actualiser", "IA_modifier_gris_24.png", 124, 342, 130, 45);
        var fermer = BoutonAction("Fermer", "IA_annuler_gris_24.png", 266, 342, 130, 45);
        actualiser.Click += (s, e) => Remplit();
        fermer.Click += (s, e) => Close();
        CancelButton = fermer;
        Load += (s, e) => Remplit();
    }

    private void Remplit()
    {
        List<PostesConnectes.Poste> postes;
        // If the read fails, the error is shown and the previous list and count are kept.
        try { postes = Licence.PostesTousDossiers(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "La liste des postes connectés n'a pas pu être lue"); return; }
        LST_Postes.Items.Clear();
        // Each entry shows its label, and " (ce poste)" when it is this device.
        foreach (var p in postes) LST_Postes.Items.Add(p.Libelle + (p.CetAppareil ? "   (ce poste)" : ""));
        // The second line depends on whether the software is activated, not on how many devices
        // are connected.
        LIB_Nombre.Text = postes.Count + " poste(s) connecté(s)." + Environment.NewLine +
            (Globales.gbActivé ? "Chaque poste ou téléphone connecté utilise une licence flottante." : "Version DEMO : aucune licence flottante n'est enregistrée.");
    }
}
