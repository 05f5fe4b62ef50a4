/*
 * Edits and lists units of measure using the shared bases. The form maps the UNITE code and
 * LIBELLE description to and from a UNITEMESURE row, and the list shows both, keyed on UNITE.
 */
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;
using System.Data;
using System.Collections.Generic;

namespace ZalriTix.Fenetres
{
    // ----------------------------------------------------------
    //  Personnalisations : les Unites de Mesure
    // ----------------------------------------------------------

    /// <summary>Fiche unite de mesure : cle UNITE, descriptif LIBELLE</summary>
    public class Fiche_UNITEMESURE : FicheParametre
    {
        private readonly ChampSaisie Sai_UNITE, SAI_LIBELLE;

        /// <summary>
        /// The table and key column given here let the base read and save the row; Modif opens the
        /// existing key.
        /// </summary>
        public Fiche_UNITEMESURE(string mode = "Création", string cle = "") : base("Gestion des Unités de Mesure", 420, 150, mode, cle, "UNITEMESURE", "UNITE", 327, 39)
        {
            Sai_UNITE   = SaisieEnHaut("Unité", 12, 40, 100, 52, 3);
            SAI_LIBELLE = SaisieEnHaut("Descriptif", 12, 92, 300, 52, 30);
        }

        /// <summary>
        /// The &amp;&amp; stops at the first refusal, so only one message is shown and the
        /// description is checked only when a unit is entered.
        /// </summary>
        protected override bool Controle() => !Obligatoire.Refuse(Sai_UNITE, "Vous n'avez pas saisi d'unité.") && !Obligatoire.Refuse(SAI_LIBELLE, "Vous n'avez pas saisi de descriptif.");

        /// <summary>
        /// Both values are trimmed before saving, matching the trimmed key comparison used by the
        /// list.
        /// </summary>
        protected override Dictionary<string, object?> EcranVersFichier() => new()
        {
            ["UNITE"]   = Sai_UNITE.Valeur.Trim(),
            ["LIBELLE"] = SAI_LIBELLE.Valeur.Trim()
        };

        protected override void FichierVersEcran(DataRow r)
        {
            Sai_UNITE.Valeur   = Txt(r["UNITE"]);
            SAI_LIBELLE.Valeur = Txt(r["LIBELLE"]);
        }
    }

    /// <summary>Tableau des unites de mesure</summary>
    public class Fen_UniteTableau : TableauNom
    {
        /// <summary>
        /// The code column is fixed at 90 px, and the description, with width 0, fills the rest.
        /// </summary>
        public Fen_UniteTableau() : base("Tableau des Unités de Mesure", 400, 360, $"SELECT UNITE, LIBELLE FROM UNITEMESURE ORDER BY {Bdd.Alpha("UNITE")}", "UNITE", ("UNITE", "Unité", 90), ("LIBELLE", "Descriptif", 0)) { }
        protected override void Nouveau() => OuvreFiche(new Fiche_UNITEMESURE());
        protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_UNITEMESURE("Modif", CleSelectionnee)); }
        protected override void Supprimer() => SupprimeLigne("UNITEMESURE", "Impossible de supprimer cette Unité de Mesure.");
    }
}
