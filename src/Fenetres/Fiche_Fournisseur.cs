/*
 * Dialog for creating or editing a supplier whose key is its name, NOMFOURNISSEUR, built on
 * FicheParametre with the table and key column passed to the base. FichierVersEcran and
 * EcranVersFichier copy a row to the fields and back. Controle requires a name and rejects a
 * case-insensitive duplicate, and Valide then saves through the base and carries a rename over to
 * products. _ancienNom, the name at opening, is shared by these checks. Supprime refuses suppliers
 * with orders and detaches their products in the same transaction as the deletion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;

namespace ZalriTix.Fenetres
{
    /// <summary>Gestion des fournisseurs (paramètres).</summary>
    public class Fiche_Fournisseur : FicheParametre
    {
        /// <summary>
        /// The name the form was opened with: empty in creation, with null turned into "".
        /// </summary>
        private readonly string _ancienNom;

        private readonly ChampSaisie Sai_NomFournisseur;
        private readonly ChampSaisie Sai_Adresse;
        private readonly ChampSaisie Sai_CP;
        private readonly ChampSaisie Sai_Ville;
        private readonly ChampSaisie Sai_Pays;
        private readonly ChampSaisie Sai_Telephone;
        private readonly ChampSaisie Sai_Email;
        private readonly ChampSaisie Sai_Web;
        private readonly ChampSaisie Sai_Observations;

        public Fiche_Fournisseur(string mode = "Création", string nom = "")
            : base("Gestion des fournisseurs", 700, 440, mode, nom, "FOURNISSEUR", "NOMFOURNISSEUR", 606, 44)
        {
            _ancienNom = nom ?? "";
            Sai_NomFournisseur = Champ("Fournisseur", 16, 44, 576, 50, 100);
            Sai_Adresse = Champ("Adresse", 16, 88, 576, 250, 100);
            Sai_CP = Champ("Code postal", 16, 122, 220, 10, 100);
            Sai_Ville = Champ("Ville", 246, 122, 346, 100, 50);
            Sai_Pays = Champ("Pays", 16, 156, 576, 100, 100);
            Sai_Telephone = Champ("Téléphone", 16, 200, 286, 20, 100);
            Sai_Email = Champ("E-mail", 16, 234, 576, 250, 100);
            Sai_Web = Champ("Site web", 16, 268, 576, 250, 100);
            Sai_Observations = Ajoute(new ChampSaisie
            {
                Libelle = "Observations",
                LargeurLibelle = 100,
                Location = new Point(16, 312),
                Size = new Size(576, 110),
                MaxLength = 1000,
                Multiligne = true,
            });
            // Uses the same postcode-to-town behaviour as the destination form.
            Coordonnees.VilleParCodePostal(this, Sai_CP, Sai_Ville);
        }

        protected override void FichierVersEcran(DataRow r)
        {
            Sai_NomFournisseur.Valeur = Txt(r["NOMFOURNISSEUR"]);
            Sai_Adresse.Valeur = Txt(r["ADRESSE"]);
            Sai_CP.Valeur = Txt(r["CODEPOSTAL"]);
            Sai_Ville.Valeur = Txt(r["VILLE"]);
            Sai_Pays.Valeur = Txt(r["PAYS"]);
            Sai_Telephone.Valeur = Txt(r["TELEPHONE"]);
            Sai_Email.Valeur = Txt(r["EMAIL"]);
            // The supplier table names this column SITEWEB, where DESTINATAIRE uses WEB.
            Sai_Web.Valeur = Txt(r["SITEWEB"]);
            Sai_Observations.Valeur = Txt(r["OBSERVATIONS"]);
        }

        protected override Dictionary<string, object?> EcranVersFichier() => new()
        {
            ["NOMFOURNISSEUR"] = Sai_NomFournisseur.Valeur.Trim(),
            ["ADRESSE"] = VideEnNull(Sai_Adresse.Valeur),
            ["CODEPOSTAL"] = VideEnNull(Sai_CP.Valeur),
            ["VILLE"] = VideEnNull(Sai_Ville.Valeur),
            ["PAYS"] = VideEnNull(Sai_Pays.Valeur),
            ["TELEPHONE"] = VideEnNull(Sai_Telephone.Valeur),
            ["EMAIL"] = VideEnNull(Sai_Email.Valeur),
            ["SITEWEB"] = VideEnNull(Sai_Web.Valeur),
            ["OBSERVATIONS"] = VideEnNull(Sai_Observations.Valeur),
        };

        /// <summary>
        /// Steps run in order, so an empty name is reported before any database query.
        /// </summary>
        protected override bool Controle()
        {
            // 1 - le nom est obligatoire
            if (Obligatoire.Refuse(Sai_NomFournisseur, "Vous devez impérativement donner un nom à votre fournisseur."))
                return false;
            // 2 - le fournisseur n'existe pas déjà (comparaison insensible à la casse)
            string nom = Sai_NomFournisseur.Valeur.Trim();
            // The lookup is skipped when the name equals the original one ignoring case. Renaming
            // "dupont" to "DUPONT" therefore never counts the supplier's own row as a duplicate.
            if (!nom.Equals(_ancienNom, StringComparison.OrdinalIgnoreCase)
                && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM FOURNISSEUR WHERE UPPER(NOMFOURNISSEUR) = UPPER(@N)",
                    ("@N", nom))) > 0)
                return Refuse(Sai_NomFournisseur.Saisie, "Le fournisseur « " + nom + " » existe déjà.");
            return true;
        }

        protected override bool Valide()
        {
            // Products are only renamed after the base save succeeds. The != test is
            // case-sensitive, so a change of case alone is also carried over to products.
            if (!base.Valide()) return false;
            // Répercute un changement de nom du fournisseur sur les produits qui le portent.
            if (ModeOuverture == "Modif" && Valeur != _ancienNom)
                Bdd.Execute("UPDATE PRODUIT SET NOMFOURNISSEUR = @N WHERE NOMFOURNISSEUR = @A",
                    ("@N", Valeur), ("@A", _ancienNom));
            return true;
        }

        /// <summary>Ouvre la fiche. Retourne le fournisseur (nom) s'il y a eu un enregistrement.</summary>
        public static string? Ouvre(IWin32Window parent, string mode, string nom = "")
        {
            // Unlike destinations, suppliers have no demo limit here.
            if (!Droits.Autorise(mode == "Modif" ? "M_FOUR" : "C_FOUR")) return null;
            using var f = new Fiche_Fournisseur(mode, nom);
            // Returns the saved name from Valeur on OK and null otherwise.
            return f.ShowDialog(parent) == DialogResult.OK ? f.Valeur : null;
        }

        /// <summary>Supprime un fournisseur s'il n'a aucune commande ; ses produits sont
        /// détachés de lui dans la même transaction.</summary>
        public static bool Supprime(string nom)
        {
            if (!Droits.Autorise("S_FOUR")) return false;
            // Orders refer to their supplier by name, so the count uses the name rather than a
            // numeric key.
            int nb = Convert.ToInt32(Bdd.Valeur(
                "SELECT COUNT(*) FROM COMMANDEFOURNISSEUR WHERE NOMFOURNISSEUR = @N", ("@N", nom)));
            if (nb > 0)
            {
                Outils.Info("Ce fournisseur a " + nb + " commande(s) : il ne peut pas être supprimé.");
                return false;
            }
            if (!Outils.OuiNon("Voulez-vous vraiment supprimer le fournisseur ?")) return false;
            // Products are detached first, then the supplier row is deleted. On any error both
            // changes are rolled back and the exception is rethrown to the caller.
            Bdd.TransactionDebut();
            try
            {
                Bdd.Execute("UPDATE PRODUIT SET NOMFOURNISSEUR = NULL WHERE NOMFOURNISSEUR = @N", ("@N", nom));
                Bdd.Execute("DELETE FROM FOURNISSEUR WHERE NOMFOURNISSEUR = @N", ("@N", nom));
                Bdd.TransactionFin();
            }
            catch (Exception)
            {
                Bdd.TransactionAnnule();
                throw;
            }
            // True is returned even if no supplier row matched the name.
            return true;
        }

        /// <summary>
        /// Same sizing rule as the destination form: fixed height 28, maximum length passed last.
        /// </summary>
        private ChampSaisie Champ(string libelle, int x, int y, int largeur, int max, int largeurLibelle = 100)
        {
            return Saisie(libelle, x, y, largeur, 28, largeurLibelle, max);
        }
    }
}
