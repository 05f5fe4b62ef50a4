/*
 * Handles storage zones and the link between this PC and one zone. ZonePoste keeps that link as
 * one value in ZONESTOCKAGE.INI in the data folder. Fiche_ZONESTOCKAGE edits a zone name and moves
 * the link along when the linked zone is renamed. Fen_ZoneTableau adds a button under the grid
 * that links the selected zone to this PC. Its deletion warns about the zone's stock movements,
 * deletes the zone, recomputes QSTOCK for each affected product from the movements that remain,
 * and clears the link if it pointed to that zone.
 */
using ZalriTix;
using ZalriTix.Commun;
using FirebirdSql.Data.FirebirdClient;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;
using System.Data;
using System.Collections.Generic;

namespace ZalriTix.Fenetres
{
    /// <summary>
    ///  La zone de stockage de ce poste, lue dans ZONESTOCKAGE.INI.
    /// </summary>
    public static class ZonePoste
    {
        private static string Fichier => Path.Combine(Globales.RepDossier, "ZONESTOCKAGE.INI");

        /// <summary>La zone du poste (vide = ce PC n'est lie a aucune zone)</summary>
        public static string Nom
        {
            // Missing file or key reads as "" after trimming, meaning no linked zone.
            get => Outils.IniLit("ZONESTOCKAGE", "ZONESTOCKAGE", "", Fichier).Trim();
            // Null is written as "", which unlinks the PC.
            set => Outils.IniEcrit("ZONESTOCKAGE", "ZONESTOCKAGE", value ?? "", Fichier);
        }
    }

    /// <summary>Fiche zone de stockage : cle NOMZONE</summary>
    public class Fiche_ZONESTOCKAGE : FicheParametre
    {
        private readonly ChampSaisie SAI_ZONESTOCKAGE;
        /// <summary>
        /// The key passed at opening; "" in creation.
        /// </summary>
        private readonly string _ancien;        // l'ancien nom, a la modification

        public Fiche_ZONESTOCKAGE(string mode = "Création", string cle = "") : base("Gestion des Zones de Stockage", 460, 119, mode, cle, "ZONESTOCKAGE", "NOMZONE", 367, 39)
        {
            _ancien        = cle ?? "";
            SAI_ZONESTOCKAGE = SaisieEnHaut("Nom de la zone de stockage", 12, 40, 340, 52, 250);
        }

        protected override bool Controle() => !Obligatoire.Refuse(SAI_ZONESTOCKAGE, "Vous n'avez pas saisi un nom de zone de stockage.");

        protected override Dictionary<string, object?> EcranVersFichier() => new() { ["NOMZONE"] = SAI_ZONESTOCKAGE.Valeur.Trim() };

        protected override void FichierVersEcran(DataRow r) => SAI_ZONESTOCKAGE.Valeur = Txt(r["NOMZONE"]);

        /// <summary>
        /// Runs the base save first and touches the INI only after it succeeds. Valeur is the saved
        /// name, e.g. a PC linked to "reserve" whose zone "RESERVE" is renamed "Réserve B" is
        /// relinked, since the comparison ignores case.
        /// </summary>
        protected override bool Valide()
        {
            if (!base.Valide()) return false;
            // zone de ce PC renommee : on met le lien du PC a jour
            if (ModeOuverture != "Création" && _ancien != "" && ZonePoste.Nom.Equals(_ancien, StringComparison.OrdinalIgnoreCase))
                ZonePoste.Nom = Valeur;
            return true;
        }
    }

    /// <summary>Tableau des zones de stockage</summary>
    public class Fen_ZoneTableau : TableauNom
    {
        private readonly BoutonCampinGest BT_LierZoneStockage;

        public Fen_ZoneTableau() : base("Tableau des Zones de Stockage", 420, 320, $"SELECT NOMZONE FROM ZONESTOCKAGE ORDER BY {Bdd.Alpha("NOMZONE")}", "NOMZONE", ("NOMZONE", "Zone de stockage", 0))
        {
            // le bouton « lier cette zone a ce PC » sous le tableau
            Height += 56;
            // The window grows by 56 and the grid shrinks by 56, freeing a strip under the grid
            // for the 44 px button and its 10 px gap.
            TABLE.Height -= 56;
            // Anchored bottom-left so it stays under the grid when the window is resized.
            BT_LierZoneStockage = new BoutonCampinGest { Location = new(14, TABLE.Bottom + 10), Size = new(420, 44), Anchor = AnchorStyles.Left | AnchorStyles.Bottom, Principal = true };
            BT_LierZoneStockage.Click += (s, e) => Protege(LieZone);
            Controls.Add(BT_LierZoneStockage);

            // The label depends only on ZonePoste.Nom, not on the selected row.
            TABLE.SelectionChanged += (s, e) => LibelleLien();
            Load += (s, e) => LibelleLien();
        }

        /// <summary>
        /// Two lines: the current link, or its absence, followed by the instruction.
        /// </summary>
        private void LibelleLien()
        {
            string zone = ZonePoste.Nom;
            BT_LierZoneStockage.Text = (zone == "" ? "Ce PC n'est lié à aucune zone de stockage." : $"Ce PC est lié à la zone de stockage : {zone}")
                + Environment.NewLine + "Cliquez ici pour le lier à la zone sélectionnée";
        }

        private void LieZone()
        {
            // Nothing selected does nothing; otherwise the INI is rewritten and Modifie tells the
            // caller to refresh.
            string zone = CleSelectionnee;
            if (zone == "") return;
            ZonePoste.Nom = zone;
            Modifie = true;
            LibelleLien();
            Outils.Info("La zone de stockage sélectionnée est dorénavant liée à ce PC.");
        }

        protected override void Nouveau() => OuvreFiche(new Fiche_ZONESTOCKAGE());

        protected override void Modifier() { if (CleSelectionnee != "") OuvreFiche(new Fiche_ZONESTOCKAGE("Modif", CleSelectionnee)); }

        protected override void Supprimer()
        {
            string zone = CleSelectionnee;
            if (zone == "") return;
            // supprimer une zone emporte ses mouvements de stock
            int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK WHERE NOMZONE = @Z", ("@Z", zone)));
            // The references are gathered before the DELETE, so the affected products are known
            // even if the zone's movements no longer exist afterwards.
            var produits = Bdd.Requete("SELECT DISTINCT REFERENCE FROM MVTSTOCK WHERE NOMZONE = @Z", ("@Z", zone)).Rows.Cast<DataRow>().Select(r => Convert.ToString(r["REFERENCE"])!).ToList();
            // With 0 movements the plain prompt is used; otherwise, e.g. with 12 movements over 3
            // references, both counts are named.
            if (!Outils.OuiNon(nb == 0 ? "Voulez-vous supprimer l'enregistrement ?"
                : $"Supprimer la zone de stockage « {zone} » ?{Environment.NewLine}{Environment.NewLine}Ses {nb} mouvement(s) de stock seront supprimés avec elle, et le stock de {produits.Count} produit(s) sera recalculé sur les mouvements des autres zones.")) return;
            // A Firebird error stops here, before any stock recompute or link change.
            try { Bdd.Execute("DELETE FROM ZONESTOCKAGE WHERE NOMZONE = @Z", ("@Z", zone)); }
            catch (FbException) { Outils.Erreur("Impossible de supprimer cette zone de stockage."); return; }
            // Each product's stock becomes the sum of all its remaining MVTSTOCK quantities, or 0
            // when none remain.
            foreach (string r in produits) Bdd.Execute("UPDATE PRODUIT SET QSTOCK = COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = @R), 0) WHERE REFERENCE = @R", ("@R", r));
            // Case-insensitive, as in Fiche_ZONESTOCKAGE, so the PC is unlinked whatever the
            // stored case.
            if (ZonePoste.Nom.Equals(zone, StringComparison.OrdinalIgnoreCase)) ZonePoste.Nom = "";
            Modifie = true;
            Affiche();
            // Refreshes the link text, which may have just been cleared.
            LibelleLien();
        }
    }
}
