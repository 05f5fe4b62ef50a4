using System;
using System.Data;
using System.Windows.Forms;
using ZalriTix.Commun;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;

namespace ZalriTix.Fenetres;

/// <summary>
/// Socle des fenêtres-tableaux de tarifs : même bandeau de liste
/// avec ses boutons Nouveau / Modifier / Supprimer, même reconstruction de la grille avec
/// conservation de la ligne sélectionnée quand l'opération n'a pas eu lieu. Les fenêtres en
/// dérivent et fournissent les primitives spécifiques de leur table.
/// </summary>
public abstract class TableauTarif : FenetreTitre
{
    /// <summary>Grille affichée ; construite par les fenêtres via TableTarif.</summary>
    protected SfDataGrid TABLE;
    /// <summary>Boutons de la liste (créés par Boutons).</summary>
    protected Button NOUVEAU, MODIFIER, SUPPRIME;

    private readonly string _cle;

    /// <summary>Relit la table.</summary>
    protected abstract DataTable Lit();
    /// <summary>Ouvre la fiche de la ligne donnée (null : nouvel enregistrement) et renvoie la clé à
    /// sélectionner si l'opération a eu lieu, null sinon.</summary>
    protected abstract object Fiche(DataRow ligne);
    /// <summary>Supprime la ligne. Sans catch : SUPPRIME_Clic s'en charge.</summary>
    protected abstract void Supprime(DataRow ligne);
    /// <summary>Message affiché quand la suppression est refusée pour cause d'intégrité.</summary>
    protected abstract string MessageIntegrite { get; }

    protected TableauTarif(string titre, int largeur, int hauteur, string cle) : base(titre, largeur, hauteur, false)
    {
        _cle = cle;
        BoutonsTitre(true, true);
    }

    /// <summary>Crée les boutons Nouveau / Modifier / Supprimer et branche les événements de la liste.</summary>
    protected void Boutons(int x, int y)
    {
        NOUVEAU = BoutonAction("&Nouveau", "IA_nouveau_gris_24.png", x, y, 110, 45);
        MODIFIER = BoutonAction("&Modifier", "IA_modifier_gris_24.png", x, y + 56, 110, 45);
        SUPPRIME = BoutonAction("Supprimer", "IA_supprimer_gris_24.png", x, y + 112, 110, 45);
        foreach (Button b in new[] { NOUVEAU, MODIFIER, SUPPRIME }) b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // TABLE must already be built, normally through TableTarif, before Boutons is called.
        TABLE.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        // If Fiche returns null (cancelled), AfficheTable falls back to the row that was already
        // selected.
        NOUVEAU.Click += (_, _) => Protege(() => AfficheTable(Fiche(null)));
        MODIFIER.Click += (_, _) => Protege(MODIFIER_Clic);
        SUPPRIME.Click += (_, _) => Protege(SUPPRIME_Clic);
        // Only data rows react. A double-click on the header does not open a form.
        TABLE.CellDoubleClick += (_, e) => { if (e.DataRow.RowType == RowType.DefaultRow) Protege(MODIFIER_Clic); };
        Load += (_, _) => Protege(() => AfficheTable());
    }

    /// <summary>Traitement relayé aux gestionnaires d'événements : les remontées de la base ou de la
    /// fiche passent par JournalErreurs.Affiche au lieu de s'abattre.</summary>
    protected static void Protege(Action traitement)
    {
        try { traitement(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }

    /// <summary>Ligne sélectionnée dans la liste, null si aucune.</summary>
    protected DataRow LigneSelectionnee => (TABLE.SelectedItem as DataRowView)?.Row;

    /// <summary>Relit la liste et place la sélection sur la ligne de la clé donnée ; sans clé, celle
    /// déjà sélectionnée, le cas échéant. Une liste sans lignes reste sans sélection, sans lever.</summary>
    protected void AfficheTable(object cleASelectionner = null)
    {
        // The key is captured before Lit replaces the DataSource, because rebinding loses the
        // current selection.
        object cle = cleASelectionner ?? LigneSelectionnee?[_cle];
        DataTable tab = Lit();
        TABLE.DataSource = tab;
        if (cle == null) return;
        // The first row whose _cle value matches through Outils.ValeursEgales is selected. With no
        // match, nothing is selected.
        foreach (DataRowView v in tab.DefaultView)
            if (Outils.ValeursEgales(v[_cle], cle)) { TABLE.SelectedItem = v; return; }
    }

    private void MODIFIER_Clic()
    {
        DataRow ligne = LigneSelectionnee;
        if (ligne == null) return;
        // The key is read before Fiche runs, so a cancelled edit reselects the same row.
        object cle = ligne[_cle];
        AfficheTable(Fiche(ligne) ?? cle);
    }

    private void SUPPRIME_Clic()
    {
        DataRow ligne = LigneSelectionnee;
        if (ligne == null) return;
        if (!Outils.OuiNon("Voulez-vous supprimer l'enregistrement ?")) return;
        try { Supprime(ligne); }
        catch (Exception ex)
        {
            // Only a message containing "FOREIGN KEY" gets the window's integrity text. Any other
            // failure shows its raw message.
            if (ex.Message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase)) Outils.Erreur(MessageIntegrite);
            else Outils.Erreur(ex.Message);
            // On failure the list is not reloaded and stays as it was.
            return;
        }
        AfficheTable();
    }

    /// <summary>Grille de la liste avec la hauteur d'en-tête des tableaux de tarifs.</summary>
    protected SfDataGrid TableTarif(int x, int y, int l, int h, params (string titre, string rub, int largeur, string format, HorizontalAlignment align)[] colonnes)
    {
        SfDataGrid grille = Table("TABLE", x, y, l, h, colonnes);
        grille.HeaderRowHeight = EchelleEcran.Px(42);
        return grille;
    }
}
