/*
 * A quick-entry form for "chute" stock items (offcuts). It validates the dimensions, quantity,
 * zone, reference and barcode the user enters. It then writes a PRODUIT row flagged as an offcut
 * and, when a quantity is given, a stock movement, both in one transaction. The reference is
 * either typed by the user or generated from the user number, a counter and the dimensions. The
 * counter is raised until no existing product reference matches, ignoring case. The form is opened
 * through the static Ouvre, which checks rights first. The static SupprimeUtilisees deletes
 * offcuts whose stock movements add up to zero.
 */
using ZalriTix.Commun;
using ZalriTix.Etats;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;


namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Form built on FicheSimple: the constructor lays out the fields and fills the combos, Lit has
    /// nothing to load, and Valide does all checking and saving before the dialog closes with the
    /// new Reference set.
    /// </summary>
    public class Fiche_Chutes : FicheSimple
    {
        // Référence générée comme SelviVia Stock WinDev :
        // C + n° utilisateur + U + compteur + LO longueur + LA largeur + E épaisseur
        private readonly RadioButton RefAuto;
        private readonly RadioButton RefSaisie;
        private readonly ChampSaisie Sai_Reference;
        private readonly ChampSaisie Sai_Libelle;
        private readonly ChampSaisie Sai_GenCodePerso;
        private readonly ChampSaisie SAI_PrixNetAchatProduit;
        private readonly ChampSaisie SAI_LONGUE;
        private readonly ChampSaisie SAI_LARGE;
        private readonly ChampSaisie SAI_EPAISSE;
        private readonly ChampSaisie SAI_EMPLACE;
        private readonly ChampSaisie SAI_Etat;
        private readonly ChampSaisie Sai_Quantite;
        private readonly ChampCombo CB_Fournisseur;
        private readonly ChampCombo CB_FamilleProduit;
        private readonly ChampCombo CB_SousFamilleProduit;
        private readonly ChampCombo CB_MATIERE;
        private readonly ChampCombo CB_COLORIS;
        private readonly ChampCombo COMBO_ZONE;
        private readonly PictureBox IMG_Photo;
        /// <summary>
        /// Resized image bytes written to the PHOTO column; null means no photo, and AffichePhoto
        /// keeps it in step with the picture box.
        /// </summary>
        private byte[] _photo;

        // Affichage en français (séparateur décimal virgule et non point)
        private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

        // Référence de la chute créée
        public string Reference { get; private set; }

        /// <summary>
        /// Private so the form is only reached through Ouvre, after the rights and product-count
        /// checks.
        /// </summary>
        private Fiche_Chutes()
            : base("Création rapide d'une chute", 760, 560, "Création", 0L, 664, 44)
        {
            // bouton « + » à droite d'un champ
            void PlusDuChamp(int x, int y, string aide, Action clic) => Plus(x, y + 2, aide, clic);

            // Méthode de calcul de la référence
            RefAuto = Ajoute(new RadioButton { Text = "Référence automatique", Location = new Point(132, 46), AutoSize = true, Checked = true, Font = Theme.Police, ForeColor = Theme.Texte });
            RefSaisie = Ajoute(new RadioButton { Text = "Référence saisie :", Location = new Point(312, 46), AutoSize = true, Font = Theme.Police, ForeColor = Theme.Texte });
            Sai_Reference = Champ("", 448, 42, 200, 50, 0);
            Sai_Reference.Enabled = false;
            // The two radio buttons are exclusive, so this handler runs when either one is picked:
            // the reference box is enabled only for a typed reference, and it receives focus then.
            RefSaisie.CheckedChanged += (s, e) =>
            {
                Sai_Reference.Enabled = RefSaisie.Checked;
                if (RefSaisie.Checked) { Sai_Reference.Saisie.Focus(); }
            };
            Bulle.SetToolTip(RefAuto, "C + n° utilisateur + U + compteur + LO longueur + LA largeur + E épaisseur (comme SelviVia Stock WinDev)");

            // Libellé : laissé vide, le libellé reste CHUTE + matière + dimensions
            Sai_Libelle = Champ("Libellé", 12, 78, 636, 250, largeurLibelle: 120);
            Bulle.SetToolTip(Sai_Libelle.Saisie, "Laissé vide : CHUTE, la matière et les dimensions");

            // dimensions
            SAI_LONGUE = Chiffres("Longueur", 12, 116, 240);
            SAI_LARGE = Chiffres("Largeur", 12, 150, 240);
            SAI_EPAISSE = Chiffres("Épaisseur", 12, 184, 240);
            Sai_Quantite = Chiffres("Quantité", 270, 116, 200, 80);
            Sai_Quantite.Valeur = "1";
            COMBO_ZONE = Combo("Zone", 270, 150, 260, 80);

            // tableaux cliquables de chutes
            CB_MATIERE = Combo("Matière", 12, 222, 450);
            // After the table window closes, Tableau reloads the combo from the same table and
            // puts the previous choice back.
            PlusDuChamp(468, 222, "Tableau des matières", () => Tableau(new Fen_MatiereTableau(), CB_MATIERE, "MATIERE", "MATIERE"));
            CB_COLORIS = Combo("Coloris", 12, 256, 450);
            PlusDuChamp(468, 256, "Tableau des coloris", () => Tableau(new Fen_ColorisTableau(), CB_COLORIS, "COLORIS", "COLORIS"));
            CB_FamilleProduit = Combo("Famille", 12, 290, 450);
            // A family edited in its table may change which sub-families exist, so the sub-family
            // list is rebuilt right after.
            PlusDuChamp(468, 290, "Tableau des familles", () => { Tableau(new Fen_FamilleTableau(), CB_FamilleProduit, "FAMILLE", "FAMILLE"); RemplitSousFamilles(); });
            CB_SousFamilleProduit = Combo("Sous-famille", 12, 324, 450);
            PlusDuChamp(468, 324, "Tableau des sous-familles", () =>
            {
                // Sub-families are tied to a family, so the table cannot be opened until a family
                // is chosen.
                if (CB_FamilleProduit.ValeurTexte == "")
                {
                    Outils.Info("Vous devez d'abord sélectionner ou créer une famille pour ce produit.");
                    return;
                }
                using (Fen_SousFamilleTableau f = new(CB_FamilleProduit.ValeurTexte))
                {
                    f.ShowDialog(this);
                }
                RemplitSousFamilles();
            });
            // Picking another family rebuilds the sub-family list, so a sub-family from the old
            // family cannot stay selected.
            CB_FamilleProduit.SelectionLigne += (s, e) => Protege(RemplitSousFamilles);
            CB_Fournisseur = Combo("Fournisseur", 12, 358, 450);
            PlusDuChamp(468, 358, "Nouveau fournisseur", () =>
            {
                // A null name means the supplier form was cancelled, and the combo is left as it
                // was.
                string nom = Fiche_Fournisseur.Ouvre(this, "Création", "");
                if (nom is null) { return; }
                // The list is reloaded so the new supplier is present before it is selected by
                // name on the next line.
                CB_Fournisseur.Remplit(Bdd.Requete("SELECT NOMFOURNISSEUR FROM FOURNISSEUR ORDER BY " + Bdd.Alpha("NOMFOURNISSEUR")), "NOMFOURNISSEUR", "NOMFOURNISSEUR", "");
                CB_Fournisseur.Valeur = nom;
            });
            SAI_PrixNetAchatProduit = Chiffres("Prix d'achat HT", 12, 392, 240);
            Sai_GenCodePerso = Champ("Code-barres", 262, 392, 232, 50, 90);
            Sai_GenCodePerso.Indication = "Scannez ou saisissez";
            SAI_EMPLACE = Champ("Emplacement", 12, 426, 482, 50);
            // Free multi-line text limited to 200 characters; stored trimmed in ETAT, or as NULL
            // when empty.
            SAI_Etat = Ajoute(new ChampSaisie { Libelle = "État", LargeurLibelle = 120, Location = new Point(12, 460), Size = new Size(482, 56), MaxLength = 200, Multiligne = true });

            // l'image à droite et les valeurs par défaut
            IMG_Photo = Ajoute(new PictureBox { Location = new Point(510, 222), Size = new Size(230, 160), BorderStyle = BorderStyle.FixedSingle, BackColor = Look.Fond, SizeMode = PictureBoxSizeMode.Zoom });
            // Draws a placeholder text only while no image is shown; once an image is set, the
            // control paints it as usual.
            IMG_Photo.Paint += (s, e) =>
            {
                if (IMG_Photo.Image is not null) { return; }
                TextRenderer.DrawText(e.Graphics, "Aucune photo", Theme.Police, IMG_Photo.ClientRectangle, Color.FromArgb(159, 179, 200), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            Ajoute(new BoutonCampinGest { Text = "Choisir une photo...", Location = new Point(510, 388), Size = new Size(140, 24) }).Click += (s, e) => Protege(ChoisitPhoto);
            // Clears the photo: AffichePhoto(null) empties both the picture box and _photo, so
            // nothing is saved.
            Ajoute(new BoutonCampinGest { Text = "Aucune", Location = new Point(658, 388), Size = new Size(82, 24) }).Click += (s, e) => Protege(() => AffichePhoto(null));
            CB_Fournisseur.Remplit(Bdd.Requete("SELECT NOMFOURNISSEUR FROM FOURNISSEUR ORDER BY " + Bdd.Alpha("NOMFOURNISSEUR")), "NOMFOURNISSEUR", "NOMFOURNISSEUR", "");
            CB_FamilleProduit.Remplit(Bdd.Requete("SELECT FAMILLE FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")), "FAMILLE", "FAMILLE", "");
            CB_MATIERE.Remplit(Bdd.Requete("SELECT MATIERE FROM MATIERE ORDER BY " + Bdd.Alpha("MATIERE")), "MATIERE", "MATIERE", "");
            CB_COLORIS.Remplit(Bdd.Requete("SELECT COLORIS FROM COLORIS ORDER BY " + Bdd.Alpha("COLORIS")), "COLORIS", "COLORIS", "");
            COMBO_ZONE.Remplit(Bdd.Requete("SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY " + Bdd.Alpha("NOMZONE")), "NOMZONE", "NOMZONE", null);
            // The zone defaults to the one set for this workstation; the user may change it before
            // validating.
            COMBO_ZONE.Valeur = ZonePoste.Nom;
            // Run after the family combo is filled; with no family chosen, the sub-family combo
            // stays empty and disabled.
            RemplitSousFamilles();
            // Entry starts on the length, the first dimension that Valide checks.
            ChampInitial = SAI_LONGUE;
        }

        // tableau ouvert : le combo est rafraîchi et sa valeur conservée
        private void Tableau(Form f, ChampCombo c, string table, string col)
        {
            // The window is modal and disposed here, so the combo is only reloaded after the user
            // has finished editing the table.
            using (f) { f.ShowDialog(this); }
            // The current selection is read before the reload and written back after, so the
            // user's choice survives the new list.
            object val = c.Valeur;
            c.Remplit(Bdd.Requete($"SELECT {col} FROM {table} ORDER BY " + Bdd.Alpha(col)), col, col, "");
            c.Valeur = val;
        }

        // Le combo des sous-familles ne contient que les sous-familles de la famille courante
        private void RemplitSousFamilles()
        {
            string famille = CB_FamilleProduit.ValeurTexte;
            // The @F parameter limits the list to the current family; with an empty family no rows
            // are expected, and the next line disables the combo.
            CB_SousFamilleProduit.Remplit(Bdd.Requete("SELECT CAST(IDSSFAMILLE AS BIGINT) AS IDSSFAMILLE, SOUSFAMILLE FROM SOUSFAMILLE WHERE FAMILLE = @F ORDER BY " + Bdd.Alpha("SOUSFAMILLE"), ("@F", famille)), "SOUSFAMILLE", "IDSSFAMILLE", "");
            // Valide reads the sub-family only while this combo is enabled, so with no family the
            // product gets NULL.
            CB_SousFamilleProduit.Enabled = famille != "";
        }

        // La photo est toujours redimensionnée : ce serait aberrant de garder
        // une image haute définition/qualité de 4 à 7 Mo dans la base de ZalriTix
        private void ChoisitPhoto()
        {
            using OpenFileDialog d = new() { Title = "Sélectionnez l'image souhaitée...", Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|Tous les fichiers|*.*" };
            // Cancelling the file dialog changes nothing and keeps the current photo.
            if (d.ShowDialog(this) != DialogResult.OK) { return; }
            try
            {
                // The file is read, then shrunk by Fiche_Produit.Vignette before display and
                // storage; any failure, whether reading or resizing, shows one message and keeps
                // the previous photo.
                AffichePhoto(Fiche_Produit.Vignette(File.ReadAllBytes(d.FileName), 400, 50000));
            }
            catch (Exception)
            {
                Outils.Info("Ce fichier n'est pas une image lisible.");
            }
        }

        private void AffichePhoto(byte[] octets)
        {
            // An empty array is treated like null, so a zero-length photo is never saved.
            _photo = octets is not null && octets.Length > 0 ? octets : null;
            // The old image is detached from the control before it is disposed, so the control
            // never paints a disposed image.
            Image ancienne = IMG_Photo.Image;
            IMG_Photo.Image = null;
            ancienne?.Dispose();
            if (_photo is not null)
            {
                try
                {
                    using MemoryStream flux = new(_photo);
                    using Image source = Image.FromStream(flux);
                    // Copying into a new Bitmap lets the stream and the source image be disposed
                    // at the end of this block while the copy stays displayed.
                    IMG_Photo.Image = new Bitmap(source);
                }
                catch (Exception)
                {
                }
            }
            // Forces a repaint, so the "Aucune photo" placeholder shows as soon as the image is
            // removed.
            IMG_Photo.Invalidate();
        }

        /// <summary>
        /// Always creation mode: no existing record is read into the form.
        /// </summary>
        protected override bool Lit() => true;

        /// <summary>
        /// Invariant culture with up to six decimals and no trailing zeros, e.g. 1200.50 gives
        /// "1200.5" and 600 gives "600"; used for both references and labels.
        /// </summary>
        private static string Nb(decimal v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        // vérifications, puis création du produit et de son stock
        protected override bool Valide()
        {
            // Each field is parsed by Outils.Val; a zero is taken as "not entered" by the checks
            // below.
            decimal l = Outils.Val(SAI_LONGUE.Valeur);
            decimal la = Outils.Val(SAI_LARGE.Valeur);
            decimal ep = Outils.Val(SAI_EPAISSE.Valeur);
            decimal qte = Outils.Val(Sai_Quantite.Valeur);
            // Rounded to six decimals and used for both PRIXACHATHT and PMP, and as the movement
            // price.
            decimal pa = Math.Round(Outils.Val(SAI_PrixNetAchatProduit.Valeur), 6);
            // Only one of length or width is needed; the thickness may be zero.
            if (l == 0 && la == 0)
            {
                return Refuse(SAI_LONGUE.Saisie, "Il faut au moins saisir une dimension largeur ou longueur.");
            }
            if (RefSaisie.Checked && Sai_Reference.Valeur.Trim() == "")
            {
                return Refuse(Sai_Reference.Saisie, "Vous devez impérativement donner une référence à votre chute.");
            }
            // A quantity of zero is allowed: the product is created with no stock movement, no
            // zone required and no label prompt.
            if (qte < 0)
            {
                return Refuse(Sai_Quantite.Saisie, "La quantité ne peut pas être négative.");
            }
            // une zone est exigée dès qu'une quantité est saisie
            string zone = COMBO_ZONE.ValeurTexte;
            if (qte != 0 && zone == "")
            {
                return Refuse(COMBO_ZONE.Combo, "Choisissez la zone de stockage de la chute.");
            }

            // référence : saisie ou calculée comme WinDev, compteur au premier libre
            string reference, gencode, matiere, libelle;
            long ssfamille;
            if (RefSaisie.Checked)
            {
                reference = Sai_Reference.Valeur.Trim();
                // Checked ignoring case, so "abc" is refused when "ABC" exists.
                if (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", reference))) > 0)
                {
                    return Refuse(Sai_Reference.Saisie, "La référence « " + reference + " » existe déjà.");
                }
            }
            else
            {
                // Example: user 3, length 1200.5, width 600, thickness 0 gives
                // "C3U0LO1200.5LA600E0"; if that is taken, "C3U1LO1200.5LA600E0" is tried, and so
                // on until a free reference is found.
                int u = 0;
                do
                {
                    reference = "C" + Globales.gnUtilisateur.ToString() + "U" + (u++).ToString() + "LO" + Nb(l) + "LA" + Nb(la) + "E" + Nb(ep);
                } while (Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", reference))) > 0);
            }

            // Le code-barres doit être unique sur toute la base (GENCODE/GENCODEPERSO)
            gencode = Sai_GenCodePerso.Valeur.Trim();
            if (gencode != "")
            {
                // Checked against both barcode columns, so a typed code cannot clash with a
                // generated one either; the matching reference is named in the message.
                string pris = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODEPERSO = @C OR GENCODE = @C", ("@C", gencode)) as string;
                if (pris is not null)
                {
                    return Refuse(Sai_GenCodePerso.Saisie, "Ce code-barres est déjà celui du produit « " + pris + " ».");
                }
            }
            matiere = CB_MATIERE.ValeurTexte;
            libelle = Sai_Libelle.Valeur.Trim();
            // Example: matière "chêne", 1200 × 600 × 19 gives "CHUTE CHÊNE 1200 X 600 X 19"; with
            // no matière, the double space is reduced to one, giving "CHUTE 1200 X 600 X 19".
            if (libelle == "")
            {
                // comme SelviVia Stock WinDev : CHUTE + matière + dimensions
                libelle = ("CHUTE " + matiere + " " + Nb(l) + " X " + Nb(la) + (ep != 0 ? " X " + Nb(ep) : "")).Replace("  ", " ").ToUpperInvariant();
            }
            // A disabled combo means no family, so 0 is stored as NULL below.
            ssfamille = CB_SousFamilleProduit.Enabled ? CB_SousFamilleProduit.ValeurId : 0;

            // produit + stock en une transaction
            Bdd.TransactionDebut();
            // Any failure in the insert or the movement cancels both, so a product without its
            // opening stock is never kept.
            try
            {
                // A generated barcode is always stored in GENCODE; the typed one, if any, goes in
                // GENCODEPERSO. QSTOCK starts at 0 here, and any stock comes from the movement
                // below.
                Bdd.Ajoute("PRODUIT", new Dictionary<string, object>
                {
                    ["REFERENCE"] = reference,
                    ["LIBPROD"] = libelle,
                    ["GENCODE"] = Fiche_Produit.NouveauGenCode(),
                    ["GENCODEPERSO"] = VideEnNull(gencode),
                    ["NOMFOURNISSEUR"] = VideEnNull(CB_Fournisseur.ValeurTexte),
                    ["FAMILLE"] = VideEnNull(CB_FamilleProduit.ValeurTexte),
                    ["IDSSFAMILLE"] = ssfamille == 0 ? (object)DBNull.Value : ssfamille,
                    ["PRIXACHATHT"] = pa,
                    ["PMP"] = pa,
                    ["STOCKMINI"] = 0m,
                    ["UNITE"] = DBNull.Value,
                    ["PLUSAUTILISER"] = 0,
                    ["CUMULPASBL"] = 1,
                    ["CONDITIONNEMENT"] = 1m,
                    ["CONSOMME"] = 1,
                    ["QSTOCK"] = 0m,
                    ["PHOTO"] = _photo ?? (object)DBNull.Value,
                    ["ADIMENSIONS"] = 1,
                    ["LONGUE"] = l,
                    ["LARGE"] = la,
                    ["EPAISSE"] = ep,
                    ["MATIERE"] = VideEnNull(matiere),
                    ["COLORIS"] = VideEnNull(CB_COLORIS.ValeurTexte),
                    ["EMPLACE"] = VideEnNull(SAI_EMPLACE.Valeur.Trim()),
                    ["ETAT"] = VideEnNull(SAI_Etat.Valeur.Trim()),
                    ["NEUFCHUTE"] = 2 // 2 : chute
                });
                // The movement carries the zone and the purchase price and is dated today.
                if (qte != 0)
                {
                    Mouvements.Ajoute(reference, qte, pa, zone, DateTime.Today, "Entrée en stock manuelle suite à création rapide de chutes", Globales.gnUtilisateur, true);
                }
                Bdd.TransactionFin();
            }
            catch (Exception ex)
            {
                // Returns false after the rollback and the message, so nothing is saved and
                // Reference stays unset.
                Bdd.TransactionAnnule();
                Outils.Erreur("La transaction n'a pas pu se terminer correctement : par sécurité, la chute n'a pas été enregistrée." + Environment.NewLine + Environment.NewLine + ex.Message);
                return false;
            }
            // Set only after a successful commit; Ouvre returns it to the caller.
            Reference = reference;
            // Labels are offered only for a positive quantity, once the data is already saved.
            if (qte > 0 && Outils.OuiNon("La création de la chute s'est bien déroulée." + Environment.NewLine + Environment.NewLine + "Souhaitez-vous imprimer les étiquettes code-barres associées ?"))
            {
                // The generated GENCODE is read back from the database.
                string genere = Convert.ToString(Bdd.Valeur("SELECT GENCODE FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference))) ?? "";
                // The typed barcode is preferred on the label. The label count is the quantity
                // rounded up, e.g. 2.3 gives 3.
                Popup_Etiquette.Ouvre(this, new List<Etiquette> { new(reference, libelle, gencode != "" ? gencode : genere.Trim(), (int)Math.Ceiling(qte)) });
            }
            return true;
        }

        // Ouvre la création d'une chute. Rend la référence créée, sinon null.
        public static string Ouvre(IWin32Window parent)
        {
            // Without the creation right the form is not opened at all and the result is null.
            if (!Droits.Autorise("C_PRODUIT"))
            {
                return null;
            }
            // version de démonstration limitée à 200 produits
            if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT")) > 200)
            {
                Outils.Info("Vous ne pouvez plus créer de produits dans cette version DEMO");
                return null;
            }
            using Fiche_Chutes f = new();
            // Null unless the dialog ends with OK, which happens only after Valide has saved the
            // product.
            return f.ShowDialog(parent) == DialogResult.OK ? f.Reference : null;
        }

        // Supprime les chutes dont le stock (toutes zones) est à 0, donc déjà utilisées
        public static int SupprimeUtilisees()
        {
            // Returns -1 both when the right is missing and when the user declines, and 0 when
            // nothing matches, so callers can tell a refusal from an empty result.
            if (!Droits.Autorise("S_PRODUIT"))
            {
                return -1;
            }
            if (!Outils.OuiNon("Voulez-vous vraiment supprimer tous les produits de type chute dont le stock à ce jour pour toutes les zones de stockage est à 0 (chute utilisée donc) ?"))
            {
                return -1;
            }
            // Only offcuts with at least one stock movement can match, because of the join on
            // MVTSTOCK; a product with no movement row is never counted or deleted.
            int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM (SELECT M.REFERENCE FROM MVTSTOCK M JOIN PRODUIT P ON P.REFERENCE = M.REFERENCE WHERE P.NEUFCHUTE = 2 AND P.ADIMENSIONS = 1 GROUP BY M.REFERENCE HAVING SUM(M.QUANTITE) = 0)"));
            // When the count is zero the DELETE is skipped and the user is told.
            if (nb == 0)
            {
                Outils.Info("Aucune chute utilisée (stock à 0) à supprimer.");
                return 0;
            }
            // Uses the same subquery as the count above, so the number shown is the one computed
            // just before the delete.
            Bdd.Execute("DELETE FROM PRODUIT WHERE REFERENCE IN (SELECT M.REFERENCE FROM MVTSTOCK M JOIN PRODUIT P ON P.REFERENCE = M.REFERENCE WHERE P.NEUFCHUTE = 2 AND P.ADIMENSIONS = 1 GROUP BY M.REFERENCE HAVING SUM(M.QUANTITE) = 0)");
            Outils.Info(nb == 1 ? "1 produit de type chute a été supprimé." : nb + " produits de type chute ont été supprimés.");
            return nb;
        }

        // helpers de construction
        private ChampSaisie Champ(string libelle, int x, int y, int largeur, int max, int largeurLibelle = 120) =>
            Ajoute(new ChampSaisie { Libelle = libelle, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(largeur, 28), MaxLength = max });
        private ChampSaisie Chiffres(string libelle, int x, int y, int largeur, int largeurLibelle = 120)
        {
            // Numeric fields allow up to 20 characters and are right-aligned.
            ChampSaisie c = Champ(libelle, x, y, largeur, 20, largeurLibelle);
            c.AlignementDroite = true;
            // On leaving the field the value is parsed and rewritten in French format with up to
            // six decimals, so 12.5 is shown as "12,5".
            c.Saisie.Leave += (s, e) => c.Valeur = Outils.Val(c.Valeur).ToString("0.######", Fr);
            return c;
        }
        private ChampCombo Combo(string libelle, int x, int y, int largeur, int largeurLibelle = 120) =>
            Ajoute(new ChampCombo { Libelle = libelle, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(largeur, 26) });
    }
}
