/*
 * Form for a collaborator's PERSONNE record: contact fields and a badge barcode on one tab, a
 * comment on a second, and the access profile chosen from GROUPWARE. Lit copies columns into the
 * controls, and Valide gathers them into a column dictionary for an insert or an update. An empty
 * profile choice is stored as a NULL IDGROUPWARE, which the labels call "Superviseur".
 * EstDernierSuperviseur counts such rows so that Valide can refuse to give a profile to the last
 * one. The button beside the profile combo opens the groupware list, then reloads the combo and
 * reapplies the previous choice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

public class Fiche_Personne : FicheSimple
{
    /// <summary>
    /// Index i is stored as CIVILITE i + 1, so this order fixes the meaning of stored codes 1 to 3.
    /// </summary>
    private static readonly string[] Civilites = { "Madame", "Mademoiselle", "Monsieur" };
    private readonly ComboBox Combo_Civilite;
    private readonly ChampSaisie SAI_NOMPRENOM; private readonly ChampSaisie EMail; private readonly ChampSaisie Adresse; private readonly ChampSaisie CodePostal;
    private readonly ChampSaisie Ville; private readonly ChampSaisie Pays; private readonly ChampSaisie Telephone1; private readonly ChampSaisie Telephone2;
    private readonly ChampSaisie Mobile; private readonly ChampSaisie Commentaire;
    // Le profil de groupware est sélectionné ici, dans la fiche personne. L'absence de groupware signifie "Superviseur".
    private readonly ChampCombo Combo_Groupware;
    private readonly OngletTelralor ONG_Onglet1;
    // Badge : le collaborateur se connecte (et peut signer un BL) en scannant ce code-barres.
    private readonly ChampSaisie CodeBarre;

    public Fiche_Personne(string mode = "Création", long id = 0)
        : base("Gestion des collaborateurs", 614, 577, mode, id, 520, 38)
    {
        // Converts a form-level coordinate to one relative to the tab page; for example, (21, 128)
        // becomes (6, 16).
        static Point PositionOnglet(int x, int y) => new Point(x - 15, y - 112);
        // Adds a control to a tab page and returns it with its own type, so each field can be
        // built and assigned in one expression.
        static T Pose<T>(TabPage v, T c) where T : Control { v.Controls.Add(c); return c; }
        // Rappel qu'un seul compte "Superviseur" (sans groupware) doit subsister.
        Ajoute(new Label { Text = "ATTENTION : pensez à laisser au moins une personne en mode \"Superviseur\"", Location = new Point(15, 44), Size = new Size(496, 20), ForeColor = Color.Red, Font = Theme.Police });
        ONG_Onglet1 = Ajoute(new OngletTelralor { Location = new Point(15, 86), Size = new Size(586, 477) });
        var t1 = new TabPage("Coordonnées") { BackColor = Color.White };
        var t2 = new TabPage("Commentaire") { BackColor = Color.White };
        ONG_Onglet1.TabPages.AddRange(new[] { t1, t2 });
        // Onglet 1 : Coordonnées
        Pose(t1, new Label { Text = "Civilité", Location = PositionOnglet(21, 128), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        Combo_Civilite = Pose(t1, new ComboTelralor { Location = PositionOnglet(91, 123), Width = 195 });
        Combo_Civilite.Items.AddRange(Civilites);
        SAI_NOMPRENOM = Champ("Nom", 21, 153, 572, 32, 50); Bulle.SetToolTip(SAI_NOMPRENOM, "Nom + prénom du collaborateur");
        EMail = Champ("E-Mail", 21, 214, 572, 32, 250);
        Adresse = Champ("Adresse", 21, 244, 572, 90, 250); Adresse.Multiligne = true;
        CodePostal = Champ("CP", 21, 334, 163, 32, 10);
        // Ville, Telephone2 and CodeBarre share a row with another field, so they get explicit
        // positions and label widths instead of going through Champ.
        Ville = Pose(t1, new ChampSaisie { Libelle = "Ville", LargeurLibelle = 40, Location = PositionOnglet(184, 334), Size = new Size(409, 32), MaxLength = 100 });
        Pays = Champ("Pays", 21, 364, 572, 32, 100);
        Telephone1 = Champ("Tél. (1)", 21, 394, 279, 32, 20);
        Telephone2 = Pose(t1, new ChampSaisie { Libelle = "Tél. (2)", LargeurLibelle = 70, Location = PositionOnglet(301, 394), Size = new Size(292, 32), MaxLength = 20 });
        Mobile = Champ("Mobile", 21, 424, 279, 32, 20);
        CodeBarre = Pose(t1, new ChampSaisie { Libelle = "Code-barres", LargeurLibelle = 90, Location = PositionOnglet(301, 119), Size = new Size(292, 32), MaxLength = 50 });
        Bulle.SetToolTip(CodeBarre, "Code-barres du badge du collaborateur (connexion ou signature d'un bon de livraison par scan)");
        // Droits par GROUPWARE — le combo remplace le cochage de chaque droit volet par volet.
        Pose(t1, new Label { Text = "Droits utilisateur - Sélectionnez un profil de groupware" + Environment.NewLine + "Sans groupware, le collaborateur est \"Superviseur\", c'est à dire avec tous les droits.", Location = PositionOnglet(20, 470), Size = new Size(573, 36), Font = Theme.Police, ForeColor = Theme.Texte });
        Combo_Groupware = Pose(t1, new ChampCombo { Libelle = "Groupware", LargeurLibelle = 80, Location = PositionOnglet(21, 509), Size = new Size(265, 24) });
        // Must run after Combo_Groupware is assigned, because it fills that combo.
        RemplitGroupwares();
        var btnGest = Pose(t1, new BoutonCampinGest { Location = PositionOnglet(290, 509), Size = new Size(26, 24), Image = ImagesCampinGest.Charge("IA_Modifier_Bleu_16.png") });
        if (btnGest.Image == null) btnGest.Text = "...";
        Bulle.SetToolTip(btnGest, "Gérer les Groupwares");
        btnGest.Click += (s, e) => Protege(() =>
        {
            // Without P_GROUPWARE, the click does nothing further here.
            if (!Droits.Autorise("P_GROUPWARE")) return;   // création/modif/suppression des profils = P_GROUPWARE (le SELECT non)
            // Saves the current selection so that it can be reapplied after the list is reloaded.
            object avant = Combo_Groupware.Valeur;
            using (var f = new Fen_GroupwareTableau()) f.ShowDialog(this);
            // Reloads the combo to pick up profiles that were created, renamed or deleted in the
            // dialog.
            RemplitGroupwares();
            Combo_Groupware.Valeur = avant;
        });
        Commentaire = Pose(t2, new ChampSaisie { Libelle = "Commentaire", LibelleEnHaut = true, Multiligne = true, Location = PositionOnglet(21, 122), Size = new Size(540, 420), MaxLength = 500 });

        // Helper for the usual first-tab field: label width 70, with the position passed through
        // PositionOnglet.
        ChampSaisie Champ(string libelle, int x, int y, int l, int h, int max) =>
            Pose(t1, new ChampSaisie { Libelle = libelle, LargeurLibelle = 70, Location = PositionOnglet(x, y), Size = new Size(l, h), MaxLength = max });
    }

    /// <summary>
    /// Shows NOMGROUPWARE sorted by name, with IDGROUPWARE as the value behind each entry.
    /// </summary>
    private void RemplitGroupwares() => Combo_Groupware.Remplit(Bdd.Requete(
        "SELECT IDGROUPWARE, NOMGROUPWARE FROM GROUPWARE ORDER BY " + Bdd.Alpha("NOMGROUPWARE")), "NOMGROUPWARE", "IDGROUPWARE");

    /// <summary>Vrai si ce collaborateur est le seul "Superviseur" restant : enlever son groupware bloque le logiciel.</summary>
    public static bool EstDernierSuperviseur(long id)
    {
        object v = Bdd.Valeur("SELECT IDGROUPWARE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id));
        // A non-null, non-DBNull result means the person already has a profile. A missing row
        // (null) is treated the same as having no profile.
        if (v != null && v != DBNull.Value) return false;   // il a déjà un groupware
        // Counts the other profile-less persons, and zero means this one is the last. For example,
        // if one other person has no profile, the count is 1 and the result is false.
        return Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE IS NULL AND PECLEUNIK <> @P", ("@P", id))) == 0;
    }

    protected override void Creation()
    {
        Combo_Civilite.SelectedIndex = -1;
        ChampInitial = SAI_NOMPRENOM;
    }

    protected override bool Lit()
    {
        DataRow? row = Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", Id);
        if (row == null) return false;
        // A NULL CIVILITE becomes 0, and like any value outside 1 to 3 it leaves the combo with no
        // selection.
        int civ = row["CIVILITE"] is DBNull ? 0 : Convert.ToInt32(row["CIVILITE"]);
        Combo_Civilite.SelectedIndex = civ >= 1 && civ <= 3 ? civ - 1 : -1;
        SAI_NOMPRENOM.Valeur = Txt(row["NOMPRENOM"]);
        // 0L means no profile, matching the ValeurId of 0 that Valide turns back into NULL.
        Combo_Groupware.Valeur = row["IDGROUPWARE"] is DBNull ? 0L : Convert.ToInt64(row["IDGROUPWARE"]);
        EMail.Valeur = Txt(row["EMAIL"]); Adresse.Valeur = Txt(row["ADRESSE"]); CodePostal.Valeur = Txt(row["CODEPOSTAL"]);
        Ville.Valeur = Txt(row["VILLE"]); Pays.Valeur = Txt(row["PAYS"]); Telephone1.Valeur = Txt(row["TELEPHONE1"]);
        Telephone2.Valeur = Txt(row["TELEPHONE2"]); Mobile.Valeur = Txt(row["MOBILE"]); Commentaire.Valeur = Txt(row["COMMENTAIRE"]);
        // The window title shows the loaded name, trimmed.
        Text = "Gestion de : " + SAI_NOMPRENOM.Valeur.Trim();
        CodeBarre.Valeur = Txt(row["CODEBARRE"]);
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(SAI_NOMPRENOM, "Veuillez indiquer le nom/prénom du collaborateur.")) return false;
        long grp = Combo_Groupware.ValeurId;
        // This check applies only when a profile is being assigned to an existing record; a new
        // person has no row yet, so it is skipped.
        if (grp != 0 && ModeOuverture != "Création" && EstDernierSuperviseur(Id))
        {
            Outils.Info("Ce collaborateur est le dernier \"Superviseur\" (sans groupware) : laissez-le sans groupware.");
            Combo_Groupware.Combo.Focus();
            return false;
        }
        // With no civility selected, SelectedIndex is -1 and stores 0, which Lit reads back as no
        // selection.
        var v = new Dictionary<string, object?>
        {
            ["NOMPRENOM"] = SAI_NOMPRENOM.Valeur.Trim(),
            ["CIVILITE"] = Combo_Civilite.SelectedIndex + 1,
            ["IDGROUPWARE"] = grp == 0 ? DBNull.Value : (object)grp,
            ["EMAIL"] = EMail.Valeur, ["ADRESSE"] = Adresse.Valeur, ["CODEPOSTAL"] = CodePostal.Valeur,
            ["VILLE"] = Ville.Valeur, ["PAYS"] = Pays.Valeur, ["TELEPHONE1"] = Telephone1.Valeur,
            ["TELEPHONE2"] = Telephone2.Valeur, ["MOBILE"] = Mobile.Valeur, ["COMMENTAIRE"] = Commentaire.Valeur,
            ["CODEBARRE"] = CodeBarre.Valeur.Trim()
        };
        // Creation inserts the row and keeps the new PECLEUNIK in Id; any other mode updates the
        // row for Id.
        if (ModeOuverture == "Création")
        {
            Id = Bdd.AjouteId("PERSONNE", v, "PECLEUNIK");
        }
        else Bdd.Modifie("PERSONNE", v, "PECLEUNIK", Id);
        return true;
    }
}
