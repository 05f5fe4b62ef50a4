/*
 * Edits the company's single SOCIETE row: contact details for printed documents, a logo kept as
 * bytes, and operating options (tube offcut updates, mandatory badge scan, login mode on PC and
 * Android). Ouvre chooses Création or Modif from the row count. Lit fills the controls from the
 * first row and keeps its name in _nomActuel. Valide checks the name and the badge requirement,
 * then inserts the row or updates the one matched by that old name. The logo goes through
 * ChoisitLogo or the Aucun button into AfficheLogo, which sets the _logo bytes that Valide saves.
 */
using System.Data;
using ZalriTix.Commun;
using static ZalriTix.Commun.Bdd;
using static ZalriTix.Commun.Outils;

namespace ZalriTix.Fenetres;

/// <summary>
/// Paramétrage des coordonnées de votre entreprise : la ligne unique de SOCIETE, son logo
/// et le mode de fonctionnement (chutes, scan du badge, mode de connexion).
/// </summary>
public class Fiche_Societe : FicheSimple
{
    /// <summary>
    /// Bytes saved in LOGO; null when there is no logo, and then stored as DBNull.
    /// </summary>
    private byte[]? _logo;
    /// <summary>
    /// Name read by Lit; Modif uses it to find the row, so renaming the company still updates the
    /// right row.
    /// </summary>
    private string _nomActuel = "";

    private readonly ChampSaisie NomSociete;
    private readonly ChampSaisie Adresse;
    private readonly ChampSaisie CodePostal;
    private readonly ChampSaisie Ville;
    private readonly ChampSaisie Pays;
    private readonly ChampSaisie Telephone;
    private readonly ChampSaisie EMail;
    private readonly ChampSaisie SiteWeb;
    private readonly ChampSaisie Siret;
    private readonly ChampSaisie Naf;
    private readonly ChampSaisie Rcs;
    private readonly ChampSaisie TvaIntra;
    private readonly ChampSaisie Divers;
    private readonly ChampSaisie DeviseAffichee;
    /// <summary>
    /// Shows the logo zoomed; AfficheLogo disposes and replaces its Image.
    /// </summary>
    private readonly PictureBox Img_Logo;
    private readonly CheckBox GestionChute, ScanCBUtilisateurPC, ScanCBUtilisateurAndroid;
    private readonly ComboBox ChoixLoginPC, ChoixLoginAndroid;
    /// <summary>
    /// Order matters: the selected index plus one is what the CHOIXLOGIN columns store, so 1 is
    /// password, 2 badge and 3 either.
    /// </summary>
    private static readonly string[] Logins = { "Mot de passe", "Code-barres (badge)", "Mot de passe ou code-barres" };

    public Fiche_Societe(string mode)
        : base("Paramétrage des coordonnées de votre entreprise et du mode de fonctionnement",
            980, 640, mode, 0L, 886, 44)
    {
        Ajoute(new Label
        {
            Text = "Les informations saisies ci-dessous seront reprises sur les imprimés (bons de livraison, commandes...).",
            Location = new Point(16, 44), AutoSize = true,
            Font = Theme.Police, ForeColor = Theme.Gris
        });

        NomSociete = Champ("Société", 16, 70, 500, 250);
        Adresse = Ajoute(new ChampSaisie { Libelle = "Adresse", LargeurLibelle = 100, Location = new Point(16, 104), Size = new Size(500, 56), MaxLength = 250, Multiligne = true });
        CodePostal = Champ("Code postal", 16, 166, 210, 10);
        Ville = Champ("Ville", 236, 166, 280, 100, 50);
        Pays = Champ("Pays", 16, 200, 500, 100);
        Telephone = Champ("Téléphone", 16, 244, 250, 20);
        EMail = Champ("E-mail", 16, 278, 500, 250);
        SiteWeb = Champ("Site web", 16, 312, 500, 250);
        Siret = Champ("Siret", 16, 356, 250, 20);
        Naf = Champ("Code NAF", 276, 356, 240, 20, 70);
        Rcs = Champ("R.C.S.", 16, 390, 250, 50);
        TvaIntra = Champ("N° Intracom", 276, 390, 240, 50, 70);
        Divers = Ajoute(new ChampSaisie { Libelle = "Divers", LargeurLibelle = 100, Location = new Point(16, 424), Size = new Size(500, 56), MaxLength = 250, Multiligne = true });
        DeviseAffichee = Champ("Devise affichée", 16, 498, 250, 7, 100);
        DeviseAffichee.Indication = "€ si vide";
        Coordonnees.VilleParCodePostal(this, CodePostal, Ville);

        // Logo (imprimés) à droite
        Ajoute(new Label { Text = "Logo de la société", Location = new Point(540, 70), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
        Img_Logo = Ajoute(new PictureBox { Location = new Point(540, 92), Size = new Size(330, 130), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Zoom });
        Ajoute(new BoutonCampinGest { Text = "Choisir le logo...", Location = new Point(540, 228), Size = new Size(150, 24) }).Click += (_, _) => Protege(ChoisitLogo);
        // Clears the display and _logo, so saving writes DBNull into LOGO.
        Ajoute(new BoutonCampinGest { Text = "Aucun", Location = new Point(698, 228), Size = new Size(90, 24) }).Click += (_, _) => AfficheLogo(null);

        // Mode de fonctionnement (droite, sous le logo)
        CheckBox Case(string texte, int y) => Ajoute(new CheckBox { Text = texte, Location = new Point(540, y), Size = new Size(420, 24), Font = Theme.Police, ForeColor = Theme.Texte });

        ComboBox ComboConnexion(string libelle, int y)
        {
            Ajoute(new Label { Text = libelle, Location = new Point(540, y + 4), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Gris });
            // DropDownList limits the choice to the three Logins entries, and index 0 is the
            // default for a new row.
            var combo = Ajoute(new ComboBox { Location = new Point(700, y), Size = new Size(260, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Police });
            combo.Items.AddRange(Logins);
            combo.SelectedIndex = 0;
            return combo;
        }

        GestionChute = Case("Mettre à jour les chutes de tubes lors des sorties et déstockages", 272);

        Ajoute(new Label
        {
            Text = "Pour imposer le scan d'un code-barres utilisateur (badge) pour tout mouvement de stock :",
            Location = new Point(540, 310), Size = new Size(420, 36),
            Font = Theme.Police, ForeColor = Theme.Gris
        });
        ScanCBUtilisateurPC = Case("Sur PC", 346);
        ScanCBUtilisateurAndroid = Case("Sur Android (tablette portative)", 372);
        ChoixLoginPC = ComboConnexion("Connexion sur PC", 416);
        ChoixLoginAndroid = ComboConnexion("Connexion sur Android", 450);

        ChampInitial = NomSociete;
    }

    private void ChoisitLogo()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "Sélectionnez le logo de votre société...",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tous les fichiers|*.*"
        };
        // Cancelling the dialog keeps the current logo.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The catch covers reading the file and making the thumbnail, because AfficheLogo swallows
        // its own decoding errors.
        try { AfficheLogo(Fiche_Produit.Vignette(File.ReadAllBytes(dlg.FileName), 800, 200000)); }
        catch { Outils.Info("Ce fichier n'est pas une image lisible."); }
    }

    /// <summary>Affiche un logo dans la PictureBox. FromStream lève ArgumentException sur un
    /// fichier qui n'est pas une image (ex. .txt ou corruption) : le logo reste alors vide.</summary>
    private void AfficheLogo(byte[]? octets)
    {
        // An empty array counts as no logo.
        _logo = octets != null && octets.Length > 0 ? octets : null;
        // The previous image is disposed before it is replaced, which frees its GDI+ resources.
        Img_Logo.Image?.Dispose();
        Img_Logo.Image = null;
        // The decoded image is copied into a new Bitmap because an Image from FromStream needs its
        // stream open for its lifetime, and both the stream and the source are disposed here.
        if (_logo != null)
            try { using var ms = new MemoryStream(_logo); using var source = Image.FromStream(ms); Img_Logo.Image = new Bitmap(source); }
            catch { /* fichier non-image : on laisse le logo vide */ }
    }

    protected override bool Lit()
    {
        // FIRST 1 without ORDER BY reads one row of SOCIETE; an empty table gives false.
        var dt = Requete("SELECT FIRST 1 * FROM SOCIETE");
        if (dt.Rows.Count == 0) return false;
        DataRow s = dt.Rows[0];
        _nomActuel = Txt(s["NOMSOCIETE"]);
        NomSociete.Valeur = _nomActuel;
        Adresse.Valeur = Txt(s["ADRESSE"]);
        CodePostal.Valeur = Txt(s["CODEPOSTAL"]);
        Ville.Valeur = Txt(s["VILLE"]);
        Pays.Valeur = Txt(s["PAYS"]);
        Telephone.Valeur = Txt(s["TELEPHONE"]);
        EMail.Valeur = Txt(s["EMAIL"]);
        SiteWeb.Valeur = Txt(s["SITEWEB"]);
        Siret.Valeur = Txt(s["SIRET"]);
        Naf.Valeur = Txt(s["NAF"]);
        Rcs.Valeur = Txt(s["RCS"]);
        TvaIntra.Valeur = Txt(s["TVAINTRA"]);
        Divers.Valeur = Txt(s["DIVERS"]);
        DeviseAffichee.Valeur = Txt(s["DEVISEAFFICHEE"]);
        // Flags are stored as 1 or 0, and any nonzero value reads as checked.
        GestionChute.Checked = Dec(s["GESTIONCHUTE"]) != 0;
        ScanCBUtilisateurPC.Checked = Dec(s["SCANCBUTILISATEURPC"]) != 0;
        ScanCBUtilisateurAndroid.Checked = Dec(s["SCANCBUTILISATEURANDROID"]) != 0;
        // Stored codes are 1-based and clamped into the list: 3 gives index 2, 0 gives -1 and then
        // index 0, and 7 gives index 2.
        ChoixLoginPC.SelectedIndex = Math.Clamp((int)Dec(s["CHOIXLOGINPC"]) - 1, 0, 2);
        ChoixLoginAndroid.SelectedIndex = Math.Clamp((int)Dec(s["CHOIXLOGINANDROID"]) - 1, 0, 2);
        // LOGO reads as bytes, or as null when the column holds no byte array, which AfficheLogo
        // treats as no logo.
        AfficheLogo(s["LOGO"] as byte[]);
        return true;
    }

    protected override bool Valide()
    {
        if (Obligatoire.Refuse(NomSociete, "Le nom de votre société est obligatoire.")) return false;

        // Si le scan-badge est imposé, il faut d'abord des collaborateurs qui ont un code-barres
        // (sinon personne ne pourra jamais pointer et l'utilisateur serait coincé).
        if (ScanCBUtilisateurPC.Checked || ChoixLoginPC.SelectedIndex == 1 || ScanCBUtilisateurAndroid.Checked)
        {
            // The count runs when badge scan is forced on PC or Android, or when PC login is badge
            // only (index 1); a barcode made only of spaces does not count.
            var nbBadges = Convert.ToInt32(Valeur(
                "SELECT COUNT(*) FROM PERSONNE WHERE COALESCE(TRIM(CODEBARRE), '') <> ''"));
            if (nbBadges == 0)
            {
                Outils.Info(
                    "Aucun collaborateur n'a de code-barres (badge) : renseignez-le d'abord dans Paramétrage, Collaborateurs.");
                // Returning false here saves nothing.
                return false;
            }
        }

        // Checkboxes become 1 or 0, and combo indexes go back to 1-based codes, which mirrors Lit.
        var champs = new Dictionary<string, object?>
        {
            ["NOMSOCIETE"] = NomSociete.Valeur.Trim(),
            ["ADRESSE"] = VideEnNull(Adresse.Valeur),
            ["CODEPOSTAL"] = VideEnNull(CodePostal.Valeur),
            ["VILLE"] = VideEnNull(Ville.Valeur),
            ["PAYS"] = VideEnNull(Pays.Valeur),
            ["TELEPHONE"] = VideEnNull(Telephone.Valeur),
            ["EMAIL"] = VideEnNull(EMail.Valeur),
            ["SITEWEB"] = VideEnNull(SiteWeb.Valeur),
            ["SIRET"] = VideEnNull(Siret.Valeur),
            ["NAF"] = VideEnNull(Naf.Valeur),
            ["RCS"] = VideEnNull(Rcs.Valeur),
            ["TVAINTRA"] = VideEnNull(TvaIntra.Valeur),
            ["DIVERS"] = VideEnNull(Divers.Valeur),
            ["DEVISEAFFICHEE"] = VideEnNull(DeviseAffichee.Valeur),
            ["LOGO"] = (object?)_logo ?? DBNull.Value,
            ["GESTIONCHUTE"] = GestionChute.Checked ? 1 : 0,
            ["SCANCBUTILISATEURPC"] = ScanCBUtilisateurPC.Checked ? 1 : 0,
            ["SCANCBUTILISATEURANDROID"] = ScanCBUtilisateurAndroid.Checked ? 1 : 0,
            ["CHOIXLOGINPC"] = ChoixLoginPC.SelectedIndex + 1,
            ["CHOIXLOGINANDROID"] = ChoixLoginAndroid.SelectedIndex + 1
        };
        // A database error is shown with its message and makes Valide return false instead of
        // propagating.
        try
        {
            // Création inserts, while Modif updates the SOCIETE row whose NOMSOCIETE equals the
            // name read by Lit.
            if (ModeOuverture == "Création") Bdd.Ajoute("SOCIETE", champs);
            else Modifie("SOCIETE", champs, "NOMSOCIETE", _nomActuel);
        }
        catch (Exception ex) { Outils.Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement") + Environment.NewLine + ex.Message); return false; }
        return true;
    }

    public static bool Ouvre(IWin32Window parent)
    {
        if (!Droits.Autorise("A_SOCIETE")) return false;
        // The mode follows the SOCIETE row count.
        using var f = new Fiche_Societe(Convert.ToInt32(Valeur("SELECT COUNT(*) FROM SOCIETE")) == 0 ? "Création" : "Modif");
        // True only when the dialog closes with OK; without the right, this returns false and
        // shows no form.
        return f.ShowDialog(parent) == DialogResult.OK;
    }

    /// <summary>
    /// Wraps Saisie with a fixed 28 and a label width of 100 unless one is given; max is passed as
    /// its last argument.
    /// </summary>
    private ChampSaisie Champ(string libelle, int x, int y, int l, int max, int largeurLibelle = 100) => Saisie(libelle, x, y, l, 28, largeurLibelle, max);
}
