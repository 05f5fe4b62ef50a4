/*
 * Reads the current setting with SauvegardeAuto.Parametre and fills the read-only directory field,
 * the day interval and a line showing the last backup. The folder button is the only way to change
 * the directory. OK passes the field's directory to Valide, and Aucune passes "". Valide writes
 * both values with SauvegardeAuto.Regle and closes with OK only when that succeeds.
 */
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Réglage de la sauvegarde automatique d'un dossier client/serveur : le répertoire (sur ce poste) et
/// l'intervalle en jours. Ouverte par le menu, ou à la fermeture quand la sauvegarde automatique a échoué.
/// </summary>
public class FEN_SauvegardeAuto : FenetreTitre
{
    private readonly ChampSaisie SAI_Repertoire, SAI_Jours;

    /// <param name="apresEchec">Ouverte à la fermeture, après l'échec d'une sauvegarde automatique.</param>
    public FEN_SauvegardeAuto(bool apresEchec) : base("Répertoire de sauvegarde automatique", 620, 300)
    {
        Libelle(apresEchec
                ? "La sauvegarde automatique n'a pas pu se faire : choisissez un autre répertoire."
                : "Sauvegarde automatique du dossier « " + Globales.gsNomBase + " », faite par ce poste à la fermeture du logiciel.",
            23, 50, 570, 40, ContentAlignment.TopLeft, Theme.PoliceTitre);
        SAI_Repertoire = new ChampSaisie { Name = "SAI_Repertoire", Location = new Point(23, 100), Size = new Size(530, 31), Libelle = "Répertoire :", LargeurLibelle = 90, LectureSeule = true };
        Controls.Add(SAI_Repertoire);
        var sel = new Button { Name = "BTN_SEL", Location = new Point(557, 96), Size = new Size(40, 40) };
        Theme.StyleBoutonImage(sel, "IA_recherche_fichier_disque_gris_24.png");
        Controls.Add(sel);
        SAI_Jours = new ChampSaisie { Name = "SAI_Jours", Location = new Point(23, 143), Size = new Size(330, 31), Libelle = "Sauvegarde tous les (jours) :", LargeurLibelle = 260 };
        Controls.Add(SAI_Jours);
        var etat = Libelle("", 23, 188, 570, 20, ContentAlignment.TopLeft, null);

        var p = SauvegardeAuto.Parametre();
        SAI_Repertoire.Valeur = SauvegardeAuto.Dossier(p);
        // With no stored setting, or a null SAUVEJOURS, the interval shows 1.
        SAI_Jours.Valeur = p == null || p["SAUVEJOURS"] is DBNull ? "1" : Convert.ToString(p["SAUVEJOURS"]);
        // Convert.ToString turns a null SAUVEPOSTE into "", so Trim cannot fail; with no setting
        // at all the station is "".
        var poste = p == null ? "" : Convert.ToString(p["SAUVEPOSTE"]).Trim();
        // Example: a SAUVEDATE of 3 March at 18:05 by station PC2 reads "le 03/03/… à 18:05, par
        // le poste PC2"; a null date gives the "never done" sentence.
        etat.Text = p != null && p["SAUVEDATE"] is DateTime d ? "Dernière sauvegarde automatique : le " + d.ToString("dd/MM/yyyy à HH:mm") + (poste != "" ? ", par le poste " + poste : "")
            : "Aucune sauvegarde automatique n'a encore été faite.";

        var ok = BoutonAction("OK", "IA_ok_gris_24.png", 130, 235, 106, 45);
        var aucune = BoutonAction("Aucune", "IA_supprimer_gris_24.png", 242, 235, 130, 45);
        var annuler = BoutonAction("Annuler", "IA_annuler_gris_24.png", 378, 235, 106, 45);
        sel.Click += (s, e) => Choisit();
        ok.Click += (s, e) => Valide(SAI_Repertoire.Valeur);
        aucune.Click += (s, e) => Valide("");
        annuler.Click += (s, e) => Close();
        CancelButton = annuler;
    }

    private void Choisit()
    {
        using var f = new FolderBrowserDialog { Description = "Répertoire des sauvegardes automatiques", SelectedPath = SAI_Repertoire.Valeur };
        // An empty selected path leaves the current directory unchanged.
        if (f.ShowDialog(this) == DialogResult.OK && f.SelectedPath != "") SAI_Repertoire.Valeur = f.SelectedPath;
    }

    private void Valide(string repertoire)
    {
        // "" skips the existence check, so Aucune always reaches Regle with an empty directory.
        if (repertoire != "" && !Directory.Exists(repertoire)) { Outils.Info("Choisissez un répertoire existant."); return; }
        try
        {
            SauvegardeAuto.Regle(repertoire, (int)Outils.Val(SAI_Jours.Valeur));
        }
        catch (Exception ex)
        {
            // On failure the window stays open with its values, so the user can correct them and
            // try again.
            JournalErreurs.Affiche(ex, "Le réglage n'a pas pu être enregistré");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }
}
