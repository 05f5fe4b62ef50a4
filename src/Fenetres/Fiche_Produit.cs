/*
 * Edits one PRODUIT row in a two-tab dialog that Ouvre shows after checking rights and, outside
 * Modif mode, the product-count limit. The FicheSimple overrides do the work: Lit loads the row
 * named by _referenceSource, Creation sets defaults, ApresInitialisation draws the barcode, and
 * Valide checks and saves. In Duplication mode Lit copies the row under a suffixed reference but
 * leaves out the barcodes, stock, photo and retired flag. Valide checks that the reference and
 * barcode are unique, derives PMP and packaging, then inserts or updates; a rename in Modif mode
 * is also written into LIGNEBL and LIGNECDEFOURNISSEUR. Picked photos are shrunk by Vignette into
 * _photo, and new products get a time-based internal code from NouveauGenCode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fiche Produit : deux onglets, Détail puis Dimensions / caractéristiques.
/// La photo du produit est stockée dans le champ PHOTO.
/// </summary>
public class Fiche_Produit : FicheSimple
{
    /// <summary>
    /// Every number shown on the form is formatted with this culture, so decimals appear with a
    /// comma.
    /// </summary>
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Reference that Lit reads and that Valide uses as the row key; it stays as passed even after
    /// the user renames the product.
    /// </summary>
    private readonly string _referenceSource;
    private readonly OngletTelralor _onglets;
    private readonly ChampSaisie Sai_Reference, Sai_Libelle, Sai_GenCodePerso, SAI_PrixNetAchatProduit,
        StockMini, Conditionnement, SAI_PMP, Sai_Observations, SAI_LONGUE, SAI_LARGE, SAI_EPAISSE, SAI_EMPLACE, SAI_Etat;
    private readonly ChampCombo CB_Fournisseur, CB_FamilleProduit, CB_SousFamilleProduit, Combo_Unite, CB_MATIERE, CB_COLORIS;
    private readonly CheckBox CumulPasBL, PlusaUtiliser, Int_Consomme;
    private readonly RadioButton Neuf, Chute;
    private readonly PictureBox IMG_Photo, IMG_CodeBarre;

    /// <summary>
    /// Photo bytes that Valide writes to PHOTO; null means no photo and is saved as DBNull.
    /// </summary>
    private byte[]? _photo;
    /// <summary>
    /// Once true, this flag is only set true again by a non-zero dimension or reloaded from
    /// ADIMENSIONS, so clearing all three dimensions does not reset it.
    /// </summary>
    private bool _aDimensions;
    private decimal _qStock;
    /// <summary>
    /// Internal code read from GENCODE; empty for new or duplicated products, which makes the
    /// barcode frame show its placeholder.
    /// </summary>
    private string _genCode = "";

    /// <summary>
    /// Set only after a successful save, so Ouvre returns the final (possibly renamed) reference.
    /// </summary>
    public string Reference { get; private set; } = "";

    public Fiche_Produit(string mode = "Création", string reference = "")
        : base("Gestion des Articles", 900, 600, mode, 0L, 806, 44)
    {
        // A null reference becomes "" so later comparisons and queries never see null.
        _referenceSource = reference ?? "";
        _onglets = Ajoute(new OngletTelralor { Location = new Point(12, 44), Size = new Size(782, 544) });
        var detail = new TabPage("Détail") { BackColor = Color.White };
        var dim = new TabPage("Dimensions / caractéristiques") { BackColor = Color.White };
        _onglets.TabPages.AddRange(new[] { detail, dim });

        // Adds a control to a tab and returns it typed, so each field can be created and stored in
        // one expression.
        static T Pose<T>(TabPage v, T c) where T : Control { v.Controls.Add(c); return c; }
        static ChampSaisie Champ(TabPage v, string lib, int x, int y, int l, int max, int largeurLibelle = 120) => Pose(v,
            new ChampSaisie { Libelle = lib, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(l, 28), MaxLength = max });
        ChampCombo Cbo(TabPage v, string lib, int x, int y, int l) => Pose(v,
            new ChampCombo { Libelle = lib, LargeurLibelle = 120, Location = new Point(x, y), Size = new Size(l, 26) });
        void Plus(TabPage v, int x, int y, string aide, Action clic)
        {
            // Small "+" button that opens a lookup dialog; Protege wraps the click action.
            var g = Pose(v, new BoutonCampinGest { Location = new Point(x, y + 2), Size = new Size(24, 22), Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png") });
            // If the icon cannot be loaded, the button falls back to a "+" caption so it stays
            // visible.
            if (g.Image is null) g.Text = "+";
            Bulle.SetToolTip(g, aide);
            g.Click += (_, _) => Protege(clic);
        }
        static ChampSaisie Chiffres(TabPage v, string lib, int x, int y, int l, int largeurLibelle = 120)
        {
            var c = Champ(v, lib, x, y, l, 20, largeurLibelle);
            c.AlignementDroite = true;
            // On leaving the field, the text is parsed and rewritten in the French format, e.g. a
            // value of 12.5 shows as "12,5" and 3.1234567 shows as "3,123457".
            c.Saisie.Leave += (_, _) => c.Valeur = Nombre(Outils.Val(c.Valeur));
            return c;
        }
        static CheckBox Case(TabPage v, string lib, int x, int y, int h) => Pose(v, new CheckBox
            { Text = lib, Location = new Point(x, y), Size = new Size(250, h), ForeColor = Theme.Texte, Font = Theme.Police, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, CheckAlign = ContentAlignment.MiddleLeft });

        // --- Onglet Détail -----------------------------------------------------------------------
        Sai_Reference = Champ(detail, "Référence", 12, 14, 360, 50);
        Sai_Libelle = Champ(detail, "Libellé", 12, 48, 480, 250);
        // Each combo gets a "+" button beside it; the button's action refreshes that combo after
        // its dialog closes.
        CB_Fournisseur = Cbo(detail, "Fournisseur", 12, 84, 450); Plus(detail, 468, 84, "Nouveau fournisseur", NouveauFournisseur);
        CB_FamilleProduit = Cbo(detail, "Famille", 12, 118, 450); Plus(detail, 468, 118, "Tableau des familles", TableauFamilles);
        CB_SousFamilleProduit = Cbo(detail, "Sous-famille", 12, 152, 450); Plus(detail, 468, 152, "Tableau des sous-familles de la famille", TableauSousFamilles);
        Combo_Unite = Cbo(detail, "Unité", 12, 186, 250); Plus(detail, 268, 186, "Tableau des unités de mesure", TableauUnites);
        Sai_GenCodePerso = Champ(detail, "Code-barres", 12, 220, 400, 50);
        Sai_GenCodePerso.Indication = "Scannez le code-barres ou saisissez-le";
        SAI_PrixNetAchatProduit = Chiffres(detail, "Prix d'achat HT", 12, 254, 240);
        SAI_PMP = Chiffres(detail, "PMP", 262, 254, 230, 70);
        SAI_PMP.LectureSeule = true;                       // calculé : jamais saisi
        Bulle.SetToolTip(SAI_PMP.Saisie, "Prix moyen pondéré, recalculé à chaque entrée en stock");
        StockMini = Chiffres(detail, "Stock mini", 12, 288, 240);
        Conditionnement = Chiffres(detail, "Conditionnement", 262, 288, 230, 110);
        // This handler runs after the Chiffres formatting handler, so an empty or zero entry
        // becomes "1" and a package size is never 0.
        Conditionnement.Saisie.Leave += (_, _) => { if (Outils.Val(Conditionnement.Valeur) == 0) Conditionnement.Valeur = "1"; };
        Bulle.SetToolTip(Conditionnement.Saisie, "Quantité par colis : les quantités à commander sont arrondies à ce multiple");
        Sai_Observations = Pose(detail, new ChampSaisie { Libelle = "Observations", LargeurLibelle = 120, Location = new Point(12, 322), Size = new Size(480, 110), MaxLength = 1000, Multiligne = true });

        // Outside Modif mode the weighted price follows the purchase price; in Modif mode PMP is
        // left as stored.
        SAI_PrixNetAchatProduit.Saisie.Leave += (_, _) => { if (ModeOuverture != "Modif") SAI_PMP.Valeur = SAI_PrixNetAchatProduit.Valeur; };
        // Remplir les sous-familles quand la famille change.
        CB_FamilleProduit.SelectionLigne += (_, _) => Protege(() => RemplitSousFamilles(0));

        // --- Photo et code-barres -----------------------------------------------------------------
        IMG_Photo = Pose(detail, new PictureBox { Location = new Point(512, 14), Size = new Size(250, 170), BorderStyle = BorderStyle.FixedSingle, BackColor = Look.Fond, SizeMode = PictureBoxSizeMode.Zoom });
        // Rappel discret quand aucune photo n'est choisie.
        IMG_Photo.Paint += (_, e) => { if (IMG_Photo.Image is null) TextRenderer.DrawText(e.Graphics, "Aucune photo", Theme.Police, IMG_Photo.ClientRectangle, Color.FromArgb(159, 179, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); };
        Pose(detail, new BoutonCampinGest { Text = "Choisir une photo...", Location = new Point(512, 190), Size = new Size(150, 24) }).Click += (_, _) => Protege(ChoisitPhoto);
        Pose(detail, new BoutonCampinGest { Text = "Aucune", Location = new Point(672, 190), Size = new Size(90, 24) }).Click += (_, _) => Protege(() => AffichePhoto(null));
        Pose(detail, new Label { Text = "Code-barres interne", Location = new Point(512, 226), AutoSize = true, ForeColor = Theme.Gris, Font = Theme.Police });
        IMG_CodeBarre = Pose(detail, new PictureBox { Location = new Point(512, 246), Size = new Size(250, 70), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle });
        // The barcode frame shows a placeholder until a code exists, which for new products
        // happens only at save.
        IMG_CodeBarre.Paint += (_, e) => { if (_genCode == "") TextRenderer.DrawText(e.Graphics, "Créé à l'enregistrement", Theme.Police, IMG_CodeBarre.ClientRectangle, Color.FromArgb(159, 179, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter); };

        CumulPasBL = Case(detail, "Ne pas cumuler le produit sur bon de livraison", 512, 330, 38);
        PlusaUtiliser = Case(detail, "Ce produit n'est plus à utiliser", 512, 372, 24);
        Int_Consomme = Case(detail, "Produit de consommation (ne sera pas pris en compte dans l'analyse des produits non retournés)", 512, 400, 56);

        // --- Onglet Dimensions / caractéristiques --------------------------------------------------
        SAI_LONGUE = Chiffres(dim, "Longueur", 12, 14, 240);
        SAI_LARGE = Chiffres(dim, "Largeur", 12, 48, 240);
        SAI_EPAISSE = Chiffres(dim, "Épaisseur", 12, 82, 240);
        // Any non-zero dimension typed here sets _aDimensions; each handler reads its own field
        // through d.
        foreach (var d in new[] { SAI_LONGUE, SAI_LARGE, SAI_EPAISSE })
            d.Saisie.TextChanged += (_, _) => { if (Outils.Val(d.Valeur) != 0) _aDimensions = true; };

        CB_MATIERE = Cbo(dim, "Matière", 12, 124, 450); Plus(dim, 468, 124, "Tableau des matières", TableauMatieres);
        CB_COLORIS = Cbo(dim, "Coloris", 12, 158, 450); Plus(dim, 468, 158, "Tableau des coloris", TableauColoris);
        SAI_EMPLACE = Champ(dim, "Emplacement", 12, 200, 480, 50);
        SAI_Etat = Pose(dim, new ChampSaisie { Libelle = "État", LargeurLibelle = 120, Location = new Point(12, 234), Size = new Size(480, 70), MaxLength = 200, Multiligne = true });
        Neuf = Pose(dim, new RadioButton { Text = "Produit neuf", Location = new Point(134, 318), AutoSize = true, ForeColor = Theme.Texte, Font = Theme.Police, Checked = true });
        Chute = Pose(dim, new RadioButton { Text = "Chute", Location = new Point(264, 318), AutoSize = true, ForeColor = Theme.Texte, Font = Theme.Police });

        // Lists are filled at the end of the constructor, once every combo exists.
        RemplitCombos();
    }

    /// <summary>
    /// Formats with up to six decimals and no trailing zeros: 2.50 gives "2,5" and 40 gives "40".
    /// </summary>
    private static string Nombre(decimal v) => v.ToString("0.######", Fr);
    private static string Nombre(object? v) => Nombre(Dec(v));

    // =================================================================================================
    // Listes
    // =================================================================================================
    private void RemplitCombos()
    {
        CB_Fournisseur.Remplit(Bdd.Requete($"SELECT NOMFOURNISSEUR FROM FOURNISSEUR ORDER BY {Bdd.Alpha("NOMFOURNISSEUR")}"), "NOMFOURNISSEUR", "NOMFOURNISSEUR");
        CB_FamilleProduit.Remplit(Bdd.Requete($"SELECT FAMILLE FROM FAMILLE ORDER BY {Bdd.Alpha("FAMILLE")}"), "FAMILLE", "FAMILLE");
        Combo_Unite.Remplit(Bdd.Requete($"SELECT UNITE FROM UNITEMESURE ORDER BY {Bdd.Alpha("UNITE")}"), "UNITE", "UNITE");
        CB_MATIERE.Remplit(Bdd.Requete($"SELECT MATIERE FROM MATIERE ORDER BY {Bdd.Alpha("MATIERE")}"), "MATIERE", "MATIERE");
        CB_COLORIS.Remplit(Bdd.Requete($"SELECT COLORIS FROM COLORIS ORDER BY {Bdd.Alpha("COLORIS")}"), "COLORIS", "COLORIS");
        // The sub-family list depends on the chosen family, so it is filled last.
        RemplitSousFamilles(0);
    }

    /// <summary>Sous-familles de la famille choisie, identifiant lu en BIGINT.</summary>
    private void RemplitSousFamilles(long garde)
    {
        // Family name that filters SOUSFAMILLE; an empty name also disables the sub-family combo
        // at the end.
        var famille = CB_FamilleProduit.ValeurTexte;
        // A garde of 0 means keep the sub-family currently chosen, but only once the combo has
        // been filled; on the first fill there is none to keep.
        if (garde == 0) garde = CB_SousFamilleProduit.Combo.DataSource is null ? 0 : CB_SousFamilleProduit.ValeurId;
        var t = Bdd.Requete(
            "SELECT CAST(IDSSFAMILLE AS BIGINT) AS IDSSFAMILLE, SOUSFAMILLE FROM SOUSFAMILLE WHERE FAMILLE = @F" +
            $" ORDER BY {Bdd.Alpha("SOUSFAMILLE")}", ("@F", famille));
        CB_SousFamilleProduit.Remplit(t, "SOUSFAMILLE", "IDSSFAMILLE");
        // Reselects the kept id; Lit passes the stored IDSSFAMILLE here so the right sub-family
        // appears after loading.
        CB_SousFamilleProduit.Valeur = garde;
        CB_SousFamilleProduit.Enabled = famille != "";
    }

    /// <summary>Rafraîchit un combo après un passage dans un tableau, en gardant la valeur en cours.</summary>
    private static void Recharge(ChampCombo c, string sql, string rub, object? valeur)
    {
        // A null valeur keeps the current choice; NouveauFournisseur passes the new name instead
        // so it is selected.
        var garde = valeur ?? c.Valeur;
        c.Remplit(Bdd.Requete(sql), rub, rub);
        c.Valeur = garde;
    }

    private void TableauFamilles()
    {
        // The dialog can add or rename families, so the list and then the sub-families are rebuilt
        // after it closes.
        using (var t = new Fen_FamilleTableau()) t.ShowDialog(this);
        Recharge(CB_FamilleProduit, $"SELECT FAMILLE FROM FAMILLE ORDER BY {Bdd.Alpha("FAMILLE")}", "FAMILLE", null);
        RemplitSousFamilles(0);
    }

    private void TableauSousFamilles()
    {
        var famille = CB_FamilleProduit.ValeurTexte;
        // Sub-families belong to a family, so this dialog is refused until a family is chosen.
        if (famille == "") { Outils.Info("Vous devez d'abord sélectionner ou créer une famille pour ce produit."); CB_FamilleProduit.Combo.Focus(); return; }
        using (var t = new Fen_SousFamilleTableau(famille)) t.ShowDialog(this);
        RemplitSousFamilles(0);
    }

    private void TableauUnites()
    {
        using (var t = new Fen_UniteTableau()) t.ShowDialog(this);
        Recharge(Combo_Unite, $"SELECT UNITE FROM UNITEMESURE ORDER BY {Bdd.Alpha("UNITE")}", "UNITE", null);
    }

    private void TableauMatieres()
    {
        using (var t = new Fen_MatiereTableau()) t.ShowDialog(this);
        Recharge(CB_MATIERE, $"SELECT MATIERE FROM MATIERE ORDER BY {Bdd.Alpha("MATIERE")}", "MATIERE", null);
    }

    private void TableauColoris()
    {
        using (var t = new Fen_ColorisTableau()) t.ShowDialog(this);
        Recharge(CB_COLORIS, $"SELECT COLORIS FROM COLORIS ORDER BY {Bdd.Alpha("COLORIS")}", "COLORIS", null);
    }

    private void NouveauFournisseur()
    {
        var cree = Fiche_Fournisseur.Ouvre(this, "Création");
        // Null means the supplier dialog was cancelled, so the list is left unchanged.
        if (cree is null) return;
        Recharge(CB_Fournisseur, $"SELECT NOMFOURNISSEUR FROM FOURNISSEUR ORDER BY {Bdd.Alpha("NOMFOURNISSEUR")}", "NOMFOURNISSEUR", cree);
    }

    // =================================================================================================
    // Photo du produit : lue, réduite, placée dans le champ PHOTO.
    // =================================================================================================
    private void ChoisitPhoto()
    {
        using var ofd = new OpenFileDialog { Title = "Sélectionnez l'image souhaitée...", Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tous les fichiers|*.*" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        byte[] octets;
        // Any failure to read or decode the file, including a non-image, ends with a message and
        // keeps the current photo.
        try { octets = Vignette(File.ReadAllBytes(ofd.FileName)); }
        catch (Exception) { Outils.Info("Ce fichier n'est pas une image lisible."); return; }
        AffichePhoto(octets);
    }

    /// <summary>Réduction de l'image pour stockage : taille max côté, puis redimensionnement réel,
    /// ré-encodage JPEG, 4 qualités décroissantes jusqu'à passer sous la limite.
    /// Les images déjà sous les seuils repartent telles quelles.</summary>
    internal static byte[] Vignette(byte[] source, int cote = 400, int limite = 50000)
    {
        using var mem = new MemoryStream(source);
        using var orig = Image.FromStream(mem);
        // Small images are kept byte for byte in their own format, e.g. a 300×200 PNG of 40 000
        // bytes is stored unchanged.
        if (source.Length <= limite && orig.Width <= cote && orig.Height <= cote) return source;
        // The longer side is scaled to cote, never enlarged: 1600×1200 gives ratio 0.25 and
        // 400×300; a 350×350 file over the size limit keeps ratio 1 and is only re-encoded.
        var ratio = Math.Min(1.0, (double)cote / Math.Max(orig.Width, orig.Height));
        var (w, h) = (Math.Max(1, (int)Math.Round(orig.Width * ratio)), Math.Max(1, (int)Math.Round(orig.Height * ratio)));
        using var dest = new Bitmap(w, h);
        using (var g = Graphics.FromImage(dest))
        {
            // A white background replaces transparency, since JPEG cannot store it.
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(orig, 0, 0, w, h);
        }
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        byte[]? sortie = null;
        // Tries each quality in turn and stops at the first result under limite. If even quality
        // 40 is too big, that last encoding is returned anyway, so the result can exceed limite.
        foreach (var qualité in new long[] { 85, 70, 55, 40 })
        {
            using var p = new EncoderParameters(1);
            p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, qualité);
            using var flux = new MemoryStream();
            dest.Save(flux, codec, p);
            sortie = flux.ToArray();
            if (sortie.Length <= limite) break;
        }
        // The loop always runs at least once, so sortie is set here.
        return sortie!;
    }

    private void AffichePhoto(byte[]? octets)
    {
        // An empty array counts as no photo, like null.
        _photo = octets is { Length: > 0 } ? octets : null;
        var ancienne = IMG_Photo.Image;
        IMG_Photo.Image = null;                            // libère l'image partagée avant le Dispose
        ancienne?.Dispose();
        if (_photo is not null)
            try { using var flux = new MemoryStream(_photo); using var source = Image.FromStream(flux); IMG_Photo.Image = new Bitmap(source); }
            catch (Exception) { /* photo illisible : cadre vide */ }
        IMG_Photo.Invalidate();
    }

    private void AfficheCodeBarre()
    {
        var ancienne = IMG_CodeBarre.Image;
        // The new image is assigned before the old one is disposed, so the control never holds a
        // disposed image.
        IMG_CodeBarre.Image = _genCode == "" ? null : CodeBarre128.Dessine(_genCode, IMG_CodeBarre.ClientSize.Width, IMG_CodeBarre.ClientSize.Height);
        ancienne?.Dispose();
        IMG_CodeBarre.Invalidate();
    }

    /// <summary>Génère 1yyMMddHHmmssCC (15 chiffres), en s'assurant de l'unicité au besoin.</summary>
    internal static string NouveauGenCode()
    {
        // Code = "1", the 12 digits of yyMMddHHmmss, then two digits of hundredths of a second
        // (456 ms gives "45"), 15 digits in all.
        var t = DateTime.Now;
        for (var essai = 0; essai < 1000; essai++)
        {
            var code = "1" + t.ToString("yyMMddHHmmss", Inv) + (t.Millisecond / 10).ToString("00", Inv);
            // Only GENCODE is checked; on a clash the time moves forward 10 ms, giving the next
            // hundredth, for at most 1000 tries (10 seconds) before failing.
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE GENCODE = @G", ("@G", code))) == 0) return code;
            t = t.AddMilliseconds(10);
        }
        throw new InvalidOperationException("Impossible de créer un code-barres interne unique.");
    }

    // =================================================================================================
    // Contrat FicheSimple
    // =================================================================================================
    protected override bool Lit()
    {
        // Returns false when no PRODUIT row has this reference.
        var r = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", _referenceSource);
        if (r is null) return false;
        var duplication = ModeOuverture == "Duplication";
        // Duplication suggests "<reference>_1"; Valide still checks that this new reference is
        // free.
        Sai_Reference.Valeur = Txt(r["REFERENCE"]) + (duplication ? "_1" : "");
        Sai_Libelle.Valeur = Txt(r["LIBPROD"]);
        CB_Fournisseur.Valeur = Txt(r["NOMFOURNISSEUR"]);
        CB_FamilleProduit.Valeur = Txt(r["FAMILLE"]);
        // The stored sub-family id is passed as garde so it survives the refill for the family
        // just set.
        RemplitSousFamilles(r["IDSSFAMILLE"] is DBNull ? 0L : Convert.ToInt64(r["IDSSFAMILLE"]));
        Combo_Unite.Valeur = Txt(r["UNITE"]);
        SAI_PrixNetAchatProduit.Valeur = Nombre(r["PRIXACHATHT"]);
        // A duplicate starts with its PMP equal to the purchase price rather than the source's
        // weighted price.
        SAI_PMP.Valeur = Nombre(duplication ? r["PRIXACHATHT"] : r["PMP"]);
        StockMini.Valeur = Nombre(r["STOCKMINI"]);
        Conditionnement.Valeur = Nombre(r["CONDITIONNEMENT"]);
        Sai_Observations.Valeur = Txt(r["OBSERVATIONS"]);
        CumulPasBL.Checked = Dec(r["CUMULPASBL"]) != 0;
        Int_Consomme.Checked = Dec(r["CONSOMME"]) != 0;
        SAI_LONGUE.Valeur = Nombre(r["LONGUE"]);
        SAI_LARGE.Valeur = Nombre(r["LARGE"]);
        SAI_EPAISSE.Valeur = Nombre(r["EPAISSE"]);
        // Read after the dimension fields, so the stored flag overrides any value their change
        // handlers set while loading.
        _aDimensions = Dec(r["ADIMENSIONS"]) != 0;
        CB_MATIERE.Valeur = Txt(r["MATIERE"]);
        CB_COLORIS.Valeur = Txt(r["COLORIS"]);
        SAI_EMPLACE.Valeur = Txt(r["EMPLACE"]);
        SAI_Etat.Valeur = Txt(r["ETAT"]);
        (Dec(r["NEUFCHUTE"]) == 2 ? Chute : Neuf).Checked = true;
        // Barcodes, the retired flag, stock, internal code and photo are copied only when editing,
        // not when duplicating.
        if (!duplication)
        {
            Sai_GenCodePerso.Valeur = Txt(r["GENCODEPERSO"]);
            PlusaUtiliser.Checked = Dec(r["PLUSAUTILISER"]) != 0;
            _genCode = Txt(r["GENCODE"]).Trim();
            _qStock = Dec(r["QSTOCK"]);
            AffichePhoto(r["PHOTO"] as byte[]);
        }
        return true;
    }

    /// <summary>
    /// A new product starts with a package size of 1.
    /// </summary>
    protected override void Creation() => Conditionnement.Valeur = "1";

    protected override void ApresInitialisation()
    {
        // Draws the barcode from _genCode, or shows the placeholder when it is empty.
        AfficheCodeBarre();
        if (ModeOuverture == "Duplication") ChampInitial = Sai_Reference;   // l'utilisateur ajuste la référence
    }

    protected override bool Valide()
    {
        // Each refusal switches back to the Détail tab, where the failing field is.
        if (Obligatoire.Refuse(Sai_Reference, "La référence Produit est obligatoire.")) { _onglets.SelectedIndex = 0; return false; }
        if (Obligatoire.Refuse(Sai_Libelle, "Le libellé Produit est obligatoire.")) { _onglets.SelectedIndex = 0; return false; }
        var reference = Sai_Reference.Valeur.Trim();
        // Duplication counts as creation here: it is inserted with a new code, and its PMP is
        // reset to the price.
        var creation = ModeOuverture != "Modif";
        // Duplication : Lit() avait pré-rempli "<reference>_1"; en Modif, renommer déclenche la répercussion
        var renomme = !creation && !reference.Equals(_referenceSource, StringComparison.Ordinal);
        // Uniqueness is case-insensitive; in Modif mode a case-only rename such as "abc" to "ABC"
        // skips this check but still counts as a rename below.
        if (creation || !reference.Equals(_referenceSource, StringComparison.OrdinalIgnoreCase))
            if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", reference))) > 0)
                { _onglets.SelectedIndex = 0; return Refuse(Sai_Reference.Saisie, $"La référence « {reference} » existe déjà."); }

        var code = Sai_GenCodePerso.Valeur.Trim();
        if (code != "")
        {
            // Code-barres déjà utilisé : on demande confirmation au lieu d'interdire.
            var autre = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE (GENCODEPERSO = @C OR GENCODE = @C) AND REFERENCE <> @R", ("@C", code), ("@R", _referenceSource));
            // Bdd.Valeur may return null or DBNull when nothing matches; a shared code is saved
            // only if the user answers yes.
            if (autre is not null and not DBNull && !Outils.OuiNon(
                "Le code-barres « " + code + " » est déjà celui du produit « " + Txt(autre) + " »." + Environment.NewLine +
                "Au scan, un seul des deux sera trouvé." + Environment.NewLine + Environment.NewLine +
                "Voulez-vous l'enregistrer quand même ?"))
            { _onglets.SelectedIndex = 0; Sai_GenCodePerso.Saisie.Focus(); return false; }
        }

        var prix = Outils.Val(SAI_PrixNetAchatProduit.Valeur);
        var pmp = Outils.Val(SAI_PMP.Valeur);
        // On creation PMP always equals the price; in Modif mode a zero PMP takes the price, e.g.
        // price 12.5 and PMP 0 give 12.5.
        if (creation) pmp = prix;
        else if (prix != 0 && pmp == 0) pmp = prix;
        var colis = Outils.Val(Conditionnement.Valeur);
        if (colis == 0) colis = 1;
        // The flag is also set here so a value that never fired a change handler still counts.
        if (Outils.Val(SAI_LONGUE.Valeur) != 0 || Outils.Val(SAI_LARGE.Valeur) != 0 || Outils.Val(SAI_EPAISSE.Valeur) != 0) _aDimensions = true;

        // Column values for the insert or update; VideEnNull turns empty text into a database
        // null.
        var c = new Dictionary<string, object?>
        {
            ["REFERENCE"] = reference,
            ["LIBPROD"] = Sai_Libelle.Valeur.Trim(),
            ["NOMFOURNISSEUR"] = VideEnNull(CB_Fournisseur.ValeurTexte),
            ["FAMILLE"] = VideEnNull(CB_FamilleProduit.ValeurTexte),
            ["IDSSFAMILLE"] = CB_SousFamilleProduit.ValeurId == 0 ? DBNull.Value : CB_SousFamilleProduit.ValeurId,
            ["UNITE"] = VideEnNull(Combo_Unite.ValeurTexte),
            ["GENCODEPERSO"] = VideEnNull(code),
            ["PRIXACHATHT"] = prix,
            ["PMP"] = pmp,
            ["STOCKMINI"] = Outils.Val(StockMini.Valeur),
            ["CONDITIONNEMENT"] = colis,
            ["OBSERVATIONS"] = VideEnNull(Sai_Observations.Valeur),
            ["CUMULPASBL"] = CumulPasBL.Checked ? 1 : 0,
            ["PLUSAUTILISER"] = PlusaUtiliser.Checked ? 1 : 0,
            ["CONSOMME"] = Int_Consomme.Checked ? 1 : 0,
            ["LONGUE"] = Outils.Val(SAI_LONGUE.Valeur),
            ["LARGE"] = Outils.Val(SAI_LARGE.Valeur),
            ["EPAISSE"] = Outils.Val(SAI_EPAISSE.Valeur),
            ["ADIMENSIONS"] = _aDimensions ? 1 : 0,
            ["MATIERE"] = VideEnNull(CB_MATIERE.ValeurTexte),
            ["COLORIS"] = VideEnNull(CB_COLORIS.ValeurTexte),
            ["EMPLACE"] = VideEnNull(SAI_EMPLACE.Valeur),
            ["ETAT"] = VideEnNull(SAI_Etat.Valeur),
            ["NEUFCHUTE"] = Chute.Checked ? 2 : 1,     // Neuf = 1, Chute = 2
            ["PHOTO"] = _photo ?? (object)DBNull.Value,
        };
        // Errors from code generation and from the database both end in the message below, and the
        // form is not closed.
        try
        {
            if (creation)
            {
                // GENCODE and QSTOCK are set only on insert; an update's dictionary carries
                // neither.
                c["GENCODE"] = NouveauGenCode();
                c["QSTOCK"] = 0m;   // le stock ne naît qu'avec des mouvements de stock
                Bdd.Ajoute("PRODUIT", c);
            }
            else
            {
                // The row is found by its old reference, so a renamed REFERENCE is written into
                // the same row.
                Bdd.Modifie("PRODUIT", c, "REFERENCE", _referenceSource);
                // Only the lines of delivery notes and supplier orders are updated to the new
                // reference.
                if (renomme)
                {
                    // Cohérence : les documents pointent la référence en chaîne et non par identifiant.
                    Bdd.Execute("UPDATE LIGNEBL SET REFERENCE = @N WHERE REFERENCE = @A", ("@N", reference), ("@A", _referenceSource));
                    Bdd.Execute("UPDATE LIGNECDEFOURNISSEUR SET REFERENCE = @N WHERE REFERENCE = @A", ("@N", reference), ("@A", _referenceSource));
                }
            }
        }
        catch (Exception ex) { Outils.Info((creation ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement") + Environment.NewLine + ex.Message); return false; }
        Reference = reference;
        return true;
    }

    // =================================================================================================
    // Ouverture et suppression
    // =================================================================================================
    private static bool LimiteDemo()
    {
        // Once activated there is no limit; otherwise creation is allowed while the count is at
        // most 200, so a 201st product can still be added.
        if (Globales.gbActivé || Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT")) <= 200) return false;
        Outils.Info("Vous ne pouvez plus créer de produits dans cette version DEMO");
        return true;
    }

    public static string? Ouvre(IWin32Window? parent, string mode, string reference = "")
    {
        // Modif mode needs M_PRODUIT; creation and duplication need C_PRODUIT.
        if (!Droits.Autorise(mode == "Modif" ? "M_PRODUIT" : "C_PRODUIT")) return null;
        if (mode != "Modif" && LimiteDemo()) return null;
        using var f = new Fiche_Produit(mode, reference);
        // Returns the saved reference on OK, or null if the dialog was cancelled or refused.
        return f.ShowDialog(parent) == DialogResult.OK ? f.Reference : null;
    }

    public static bool Supprime(string reference)
    {
        // Needs S_PRODUIT, then the user's confirmation.
        if (!Droits.Autorise("S_PRODUIT")) return false;
        if (!Outils.OuiNon("Voulez-vous vraiment supprimer le produit « " + reference + " » ?" + Environment.NewLine + Environment.NewLine +
            "ATTENTION : les mouvements de stock seront supprimés en conséquence." + Environment.NewLine + Environment.NewLine +
            "NB : Il peut être préférable de le cocher comme n'étant plus à utiliser.")) return false;
        // Deletes the row whose reference matches exactly.
        Bdd.Execute("DELETE FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference));
        return true;
    }
}
