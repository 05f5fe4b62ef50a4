/*
 * Dialog for creating or editing one destination in the DESTINATAIRE table, plus a helper shared
 * with the supplier form that fills the town from a five-digit postcode. The constructor builds
 * the fields and hooks that helper. Lit, Creation and Valide override FicheSimple hooks: they load
 * the row whose CODE is Id, show a placeholder code, and check then insert or update the row.
 * Valide stores the resulting key in CodeEnregistre, which Ouvre returns after checking rights and
 * the demo limit. Supprime refuses to delete a destination that still has delivery notes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>
    /// Comportements communs des champs « Code postal » / « Ville », identiques sur les fiches
    /// destinataire et fournisseur : la saisie du code postal à 5 chiffres quitte le champ en
    /// remplissant la ville si celle-ci est vide.
    /// </summary>
    internal static class Coordonnees
    {
        /// <summary>
        /// Adds a Leave handler to the postcode's input control, so each call adds one more handler
        /// and a form should call it once. The lookup runs only when the trimmed postcode is
        /// exactly five digits and the town is blank, so a town already typed is never overwritten:
        /// " 75001 " trims to "75001" and triggers it, while "7500" or "2A004" do not. Any
        /// exception from the lookup is swallowed, so leaving the field never fails.
        /// </summary>
        public static void VilleParCodePostal(IWin32Window parent, ChampSaisie cp, ChampSaisie ville)
        {
            cp.Saisie.Leave += (_, _) =>
            {
                string texte = cp.Valeur.Trim();
                if (texte.Length != 5 || !texte.All(char.IsDigit) || ville.Valeur.Trim() != "")
                    return;
                try
                {
                    CodesPostauxFrance.Recherche(parent, cp, ville, true);
                }
                catch (Exception)
                {
                    // Pas de quoi interrompre la saisie : on laisse saisir la ville à la main.
                }
            };
        }
    }

    /// <summary>Gestion des destinataires d'un envoi.</summary>
    public class Fiche_Destinataire : FicheSimple
    {
        /// <summary>
        /// Read-only display of the record key, which the user never types.
        /// </summary>
        private readonly ChampSaisie SAI_Code;
        private readonly ChampSaisie Sai_Nom;
        private readonly ChampSaisie Sai_Prenom;
        private readonly ChampSaisie Sai_Adresse;
        private readonly ChampSaisie Sai_CP;
        private readonly ChampSaisie Sai_Ville;
        private readonly ChampSaisie Sai_Pays;
        private readonly ChampSaisie Sai_Telephone;
        private readonly ChampSaisie Sai_Mobile;
        private readonly ChampSaisie Sai_Email;
        private readonly ChampSaisie Sai_Web;
        private readonly ChampSaisie Sai_CodeBarre;
        private readonly ChampSaisie Sai_Observations;

        /// <summary>
        /// Set only after a successful insert or update in Valide, and stays 0 otherwise; Ouvre
        /// returns this value.
        /// </summary>
        public long CodeEnregistre { get; private set; }

        /// <summary>
        /// Mode is "Création" or "Modif"; code is the key of the destination to edit. Each Champ
        /// call gives label, x, y, width, maximum length and label width.
        /// </summary>
        public Fiche_Destinataire(string mode = "Création", long code = 0)
            : base("Gestion des destinataires", 700, 520, mode, code, 606, 44)
        {
            SAI_Code = Champ("Code", 16, 44, 220, 20, 100);
            SAI_Code.LectureSeule = true;
            Sai_Nom = Champ("Nom", 16, 80, 576, 250, 100);
            Sai_Prenom = Champ("Prénom", 16, 114, 576, 50, 100);
            Sai_Adresse = Champ("Adresse", 16, 158, 576, 250, 100);
            Sai_CP = Champ("Code postal", 16, 192, 220, 10, 100);
            Sai_Ville = Champ("Ville", 246, 192, 346, 100, 50);
            Sai_Pays = Champ("Pays", 16, 226, 576, 100, 100);
            Sai_Telephone = Champ("Téléphone", 16, 270, 286, 20, 100);
            Sai_Mobile = Champ("Mobile", 312, 270, 280, 20, 70);
            Sai_Email = Champ("E-mail", 16, 304, 576, 250, 100);
            Sai_Web = Champ("Site web", 16, 338, 576, 250, 100);
            Sai_CodeBarre = Champ("Code-barres", 16, 382, 400, 50, 100);
            Sai_CodeBarre.Indication = "Scannez le badge ou l'étiquette du destinataire";
            // Observations is built directly rather than through Champ because it is multiline,
            // with a 1000-character limit and its own height.
            Sai_Observations = Ajoute(new ChampSaisie
            {
                Libelle = "Observations",
                LargeurLibelle = 100,
                Location = new Point(16, 416),
                Size = new Size(576, 94),
                MaxLength = 1000,
                Multiligne = true,
            });
            // Only this link between the postcode and town fields is wired here; the other fields
            // have no event handling.
            Coordonnees.VilleParCodePostal(this, Sai_CP, Sai_Ville);
            // Nom is the first field set as ChampInitial, since the Code field above it is
            // read-only.
            ChampInitial = Sai_Nom;
        }

        protected override bool Lit()
        {
            // Returns false when no DESTINATAIRE row has CODE equal to Id, leaving the fields
            // unchanged; the barcode field maps to the GENCODE column.
            DataRow r = Bdd.LitRecherchePremier("DESTINATAIRE", "CODE", Id);
            if (r == null) return false;
            SAI_Code.Valeur = Txt(r["CODE"]);
            Sai_Nom.Valeur = Txt(r["NOM"]);
            Sai_Prenom.Valeur = Txt(r["PRENOM"]);
            Sai_Adresse.Valeur = Txt(r["ADRESSE"]);
            Sai_CP.Valeur = Txt(r["CODEPOSTAL"]);
            Sai_Ville.Valeur = Txt(r["VILLE"]);
            Sai_Pays.Valeur = Txt(r["PAYS"]);
            Sai_Telephone.Valeur = Txt(r["TELEPHONE"]);
            Sai_Mobile.Valeur = Txt(r["MOBILE"]);
            Sai_Email.Valeur = Txt(r["EMAIL"]);
            Sai_Web.Valeur = Txt(r["WEB"]);
            Sai_CodeBarre.Valeur = Txt(r["GENCODE"]);
            Sai_Observations.Valeur = Txt(r["OBSERVATIONS"]);
            return true;
        }

        protected override void Creation()
        {
            // The real key only exists once Bdd.AjouteId runs in Valide, so creation shows this
            // text in its place.
            SAI_Code.Valeur = "(attribué à l'enregistrement)";
        }

        protected override bool Valide()
        {
            // Refuse returns true when the name is empty, which stops the save before any database
            // query.
            if (Obligatoire.Refuse(Sai_Nom, "Le nom du destinataire est obligatoire."))
                return false;

            // The trimmed barcode is used both for the duplicate checks and as the stored GENCODE
            // value.
            string code = Sai_CodeBarre.Valeur.Trim();
            if (code != "")
            {
                // Avertit si le code-barres est déjà celui d'un autre destinataire ou d'un produit.
                object doublonDest = Bdd.Valeur("SELECT FIRST 1 NOM FROM DESTINATAIRE WHERE GENCODE = @C AND CODE <> @I",
                    ("@C", code), ("@I", Id));
                // A product clashes if the code matches either of its two barcode columns.
                object doublonProd = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODE = @C OR GENCODEPERSO = @C",
                    ("@C", code));
                // A clash with another destination wins over a product clash, so only one owner is
                // named. The "is string" patterns fail on a null or non-string result, which means
                // no clash was found.
                string qui = doublonDest is string nom ? "du destinataire « " + nom + " »"
                    : doublonProd is string reference ? "du produit « " + reference.Trim() + " »" : null;
                // Answering no puts focus back on the barcode and cancels the save; answering yes
                // saves the duplicate anyway.
                if (qui != null && !Outils.OuiNon("Le code-barres « " + code + " » est déjà celui " + qui + "."
                    + Environment.NewLine + "Au scan, un seul des deux sera trouvé." + Environment.NewLine
                    + Environment.NewLine + "Voulez-vous l'enregistrer quand même ?"))
                {
                    Sai_CodeBarre.Saisie.Focus();
                    return false;
                }
            }

            // NOM is required and saved trimmed, while every optional field goes through
            // VideEnNull.
            var f = new Dictionary<string, object?>
            {
                ["NOM"] = Sai_Nom.Valeur.Trim(),
                ["PRENOM"] = VideEnNull(Sai_Prenom.Valeur),
                ["ADRESSE"] = VideEnNull(Sai_Adresse.Valeur),
                ["CODEPOSTAL"] = VideEnNull(Sai_CP.Valeur),
                ["VILLE"] = VideEnNull(Sai_Ville.Valeur),
                ["PAYS"] = VideEnNull(Sai_Pays.Valeur),
                ["TELEPHONE"] = VideEnNull(Sai_Telephone.Valeur),
                ["MOBILE"] = VideEnNull(Sai_Mobile.Valeur),
                ["EMAIL"] = VideEnNull(Sai_Email.Valeur),
                ["WEB"] = VideEnNull(Sai_Web.Valeur),
                ["GENCODE"] = VideEnNull(code),
                ["OBSERVATIONS"] = VideEnNull(Sai_Observations.Valeur),
            };
            try
            {
                // In creation the new key returned by AjouteId becomes Id; in any other mode the
                // existing row keyed by Id is updated.
                if (ModeOuverture == "Création")
                    Id = Bdd.AjouteId("DESTINATAIRE", f, "CODE");
                else
                    Bdd.Modifie("DESTINATAIRE", f, "CODE", Id);
            }
            catch (Exception ex)
            {
                // The database error text is shown and false is returned, so CodeEnregistre keeps
                // its previous value.
                Outils.Info((ModeOuverture == "Création" ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement")
                    + Environment.NewLine + ex.Message);
                return false;
            }
            CodeEnregistre = Id;
            return true;
        }

        /// <summary>Ouvre la fiche. Retourne le code du destinataire si un enregistrement a eu lieu (0 sinon).</summary>
        public static long Ouvre(IWin32Window parent, string mode, long code = 0)
        {
            // Any mode other than "Modif" is checked against the creation right, and also against
            // the demo limit below.
            if (!Droits.Autorise(mode == "Modif" ? "M_DESTINATAIRE" : "C_DESTINATAIRE")) return 0;
            // En démo, pas plus de 10 destinataires (contrôlé à la création seulement).
            if (mode != "Modif" && !Globales.gbActivé
                && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DESTINATAIRE")) > 9)
            {
                // With 10 destinations already stored the count is 10, which is more than 9, so an
                // 11th is refused.
                Outils.Info("Vous ne pouvez plus créer de destinataires dans cette version DEMO");
                return 0;
            }
            using var f = new Fiche_Destinataire(mode, code);
            // The using disposes the form once the dialog closes; only an OK result returns the
            // saved key.
            return f.ShowDialog(parent) == DialogResult.OK ? f.CodeEnregistre : 0;
        }

        /// <summary>Supprime un destinataire, s'il n'a aucun bon de livraison.</summary>
        public static bool Supprime(long code)
        {
            if (!Droits.Autorise("S_DESTINATAIRE")) return false;
            // Delivery notes point to their destination through their CODE column.
            int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM BL WHERE CODE = @C", ("@C", code)));
            if (nb > 0)
            {
                Outils.Info("Ce destinataire a " + nb + " bon(s) de livraison : il ne peut pas être supprimé"
                    + " (ses bons de livraison et les mouvements de stock qui vont avec ne seraient plus rattachés à personne).");
                return false;
            }
            if (!Outils.OuiNon("Voulez-vous vraiment supprimer le destinataire ?")) return false;
            // Execute returns the number of deleted rows; 0 means the row no longer existed.
            int n = Bdd.Execute("DELETE FROM DESTINATAIRE WHERE CODE = @C", ("@C", code));
            if (n == 0) // a pu être supprimé sur un autre poste
                Outils.Info("Impossible de de trouver le destinataire sélectionné."
                    + Environment.NewLine + Environment.NewLine + "Il a dû être supprimé sur un autre poste.");
            // True is returned even when no row was deleted.
            return true;
        }

        /// <summary>
        /// Gives every single-line field the same height of 28 and passes the maximum length last.
        /// </summary>
        private ChampSaisie Champ(string libelle, int x, int y, int largeur, int max, int largeurLibelle = 100)
        {
            return Saisie(libelle, x, y, largeur, 28, largeurLibelle, max);
        }
    }
}
