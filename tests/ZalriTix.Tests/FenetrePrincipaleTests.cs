/*
 * Drives the main window Fen_Demarrage as startup shows it, reaching its private fields and
 * methods by reflection. The tests cover the product and recipient detail panels, the filter and
 * barcode field, automatic supplier orders, the periodic refresh and the close confirmation. The
 * constructor builds a fresh database with one zone, piece counters, one supplier and two products
 * stocked through Mouvements, then shows the window. Dispose closes it with the confirmation
 * preset to yes.
 */
using System.Reflection;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>La fenêtre principale telle que la lance le démarrage : sections, fiches du détail, commandes
/// automatiques, rafraîchissement et fermeture.</summary>
public class FenetrePrincipaleTests : IDisposable
{
    /// <summary>
    /// The window under test, opened in the constructor and closed in Dispose.
    /// </summary>
    private readonly Fen_Demarrage _fen;

    public FenetrePrincipaleTests()
    {
        BaseDeTest.Nouvelle();
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Atelier" });
        ZonePoste.Nom = "Atelier";
        Bdd.Ajoute("NUMEROPIECE", new Dictionary<string, object> { ["NUMEROBL"] = 1, ["NUMEROCDE"] = 1 });
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "ACME" });
        // VIS starts below its minimum (3 < 10) and ECROU above it (50 ≥ 10), so only VIS has to
        // be ordered.
        foreach (var (reference, stock, mini) in new[] { ("VIS", 3m, 10m), ("ECROU", 50m, 10m) })
        {
            Bdd.Ajoute("PRODUIT", new Dictionary<string, object>
            {
                ["REFERENCE"] = reference, ["LIBPROD"] = reference, ["PRIXACHATHT"] = 1m, ["PMP"] = 1m, ["QSTOCK"] = 0m,
                ["STOCKMINI"] = mini, ["NOMFOURNISSEUR"] = "ACME", ["CONDITIONNEMENT"] = 1m,
            });
            Bdd.TransactionDebut();
            // Stock comes from an opening movement in zone Atelier, wrapped in a transaction,
            // rather than from QSTOCK, which stays 0.
            Mouvements.Ajoute(reference, stock, 1m, "Atelier", DateTime.Today, "Stock de départ", Globales.gnUtilisateur);
            Bdd.TransactionFin();
        }
        _fen = new Fen_Demarrage();
        _fen.Show();
        // Lets the window's load and first display run before the tests read it.
        Application.DoEvents();
    }

    public void Dispose()
    {
        // Answers yes to the close confirmation so the window really closes.
        Outils.ReponseOuiNon = true;
        // A test may already have closed and disposed the window.
        if (!_fen.IsDisposed) _fen.Close();
        _fen.Dispose();
    }

    /// <summary>
    /// These helpers use reflection on private members, so renaming any of them makes GetMethod or
    /// GetField return null and the test fail.
    /// </summary>
    private object Appelle(string nom, params object[] args) =>
        typeof(Fen_Demarrage).GetMethod(nom, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_fen, args);

    private T Champ<T>(string nom) => (T)typeof(Fen_Demarrage).GetField(nom, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_fen);

    /// <summary>
    /// Section is a private nested enum of Fen_Demarrage; the name is parsed into it before
    /// ChoisitSection is called.
    /// </summary>
    private void Section(string nom) =>
        Appelle("ChoisitSection", Enum.Parse(typeof(Fen_Demarrage).GetNestedType("Section", BindingFlags.NonPublic), nom));

    private DataTable Liste => (DataTable)Champ<SfDataGrid>("_table").DataSource;

    private List<string> TextesDuDetail()
    {
        var textes = new List<string>();
        // Walks the whole control tree under _detail and collects every text.
        void Lit(Control c) { textes.Add(c.Text); foreach (Control e in c.Controls) Lit(e); }
        Lit(Champ<Panel>("_detail"));
        return textes;
    }

    [Fact]
    public void LaFicheDuProduitMontreSonStockParZoneEtSesMouvements()
    {
        Assert.Equal(2, Liste.Rows.Count);
        // ECROU is the row selected when the window opens, and the detail panel shows it.
        Assert.Equal("ECROU", Mouvements.Txt(((DataRowView)Champ<SfDataGrid>("_table").SelectedItem)["REFERENCE"]));
        var textes = TextesDuDetail();
        Assert.Contains("Atelier", textes);
        Assert.Contains("50", textes);
        Assert.Contains(textes, t => t.Contains("Stock de départ"));
    }

    [Fact]
    public void LeFiltreEtLeChampCodeBarresTrouventProduitsEtDestinataires()
    {
        // 'cro' is found inside ECROU despite the difference in case, and VIS is filtered out.
        Champ<TextBox>("SAI_Filtre").Text = "cro";
        Appelle("AfficheListe", true);
        Assert.Equal("ECROU", Mouvements.Txt(Assert.Single(Liste.Rows.Cast<DataRow>())["REFERENCE"]));

        Bdd.Execute("UPDATE PRODUIT SET GENCODE = '3001' WHERE REFERENCE = 'VIS'");
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "CHANTIER", ["GENCODE"] = "D77" }, "CODE");
        var cb = Champ<TextBox>("SAI_ChampCB");
        cb.Text = "D77";
        // A destinataire's GENCODE selects that destinataire in the list.
        Appelle("ChercheCB");
        Assert.Equal(code, Convert.ToInt64(((DataRowView)Champ<SfDataGrid>("_table").SelectedItem)["CODE"]));
        cb.Text = "3001";
        // A product's GENCODE selects that product.
        Appelle("ChercheCB");
        Assert.Equal("VIS", Mouvements.Txt(((DataRowView)Champ<SfDataGrid>("_table").SelectedItem)["REFERENCE"]));
    }

    [Fact]
    public void LaFicheDuDestinataireChoisitSonDernierBLPourLeRetourEtLImpression()
    {
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "CHANTIER" }, "CODE");
        long ancien = Bdd.AjouteId("BL", new Dictionary<string, object> { ["NUMEROPIECE"] = "BL7", ["DATEBL"] = DateTime.Today.AddDays(-3), ["CODE"] = code, ["ENATTENTE"] = 0 }, "NUMBL");
        long dernier = Bdd.AjouteId("BL", new Dictionary<string, object> { ["NUMEROPIECE"] = "BL8", ["DATEBL"] = DateTime.Today, ["CODE"] = code, ["ENATTENTE"] = 0 }, "NUMBL");
        Section("Destinataires");
        // The fiche picks the most recent BL by date, BL8, not the older BL7.
        Assert.Equal(dernier, Champ<long>("_blAffiche"));
        Assert.Contains(TextesDuDetail(), t => t.StartsWith("BL7"));

        // Un double-clic (à la souris, xdotool) sur un autre BL de la fiche le choisit et l'ouvre.
        var bl7 = CadreTests.Tous(Champ<Panel>("_detail")).First(c => c.Text.StartsWith("BL7"));
        // These are the screen coordinates of the BL7 control's centre, used for a real mouse
        // double-click.
        var centre = bl7.PointToScreen(new System.Drawing.Point(bl7.Width / 2, bl7.Height / 2));
        Fen_BL ouvert = null;
        StockTests.Modale<Fen_BL, bool>(() =>
        {
            var souris = System.Diagnostics.Process.Start("xdotool", $"mousemove {centre.X} {centre.Y} click --repeat 2 --delay 100 1");
            // Messages are pumped for up to 10 seconds until the BL window shows up, so the clicks
            // can reach the form.
            for (var fin = DateTime.Now.AddSeconds(10); ouvert == null && DateTime.Now < fin; System.Threading.Thread.Sleep(10)) Application.DoEvents();
            souris.WaitForExit();
            return true;
        }, f => ouvert = f);
        Assert.NotNull(ouvert);
        // The double-clicked BL becomes the displayed one.
        Assert.Equal(ancien, Champ<long>("_blAffiche"));
    }

    [Fact]
    public void LesCommandesAutomatiquesPartentDeLaListeACommander()
    {
        Section("ACommander");
        // Only VIS, which is under its minimum, is listed.
        var ligne = Assert.Single(Liste.Rows.Cast<DataRow>());
        Assert.Equal("VIS", Mouvements.Txt(ligne["REFERENCE"]));
        Assert.Equal(17m, Mouvements.Dec(ligne["PROPOSE"]));     // deux fois le mini, moins le stock

        Outils.ReponseOuiNon = true;
        // CreeCommandes opens a window for each order it creates; this timer closes them so the
        // call can return.
        var minuteur = new Timer { Interval = 50 };
        minuteur.Tick += (_, _) => { foreach (var f in Application.OpenForms.OfType<Fen_CommandeFournisseur>().ToList()) f.Close(); };
        minuteur.Start();
        try { Appelle("CreeCommandes"); }
        finally { minuteur.Dispose(); }

        // The order line carries the proposed 17.
        Assert.Equal(17m, Mouvements.Dec(Bdd.Valeur("SELECT QUANTITE FROM LIGNECDEFOURNISSEUR WHERE REFERENCE = 'VIS'")));
        Assert.Equal(1, Convert.ToInt32(Bdd.Valeur("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR")));
        // Receptionne returns false for this newly created order.
        Assert.False(Fen_ReceptionCommande.Receptionne(null, Convert.ToInt64(Bdd.Valeur("SELECT NUMCOMMANDE FROM COMMANDEFOURNISSEUR"))));
        // Une commande en attente ne compte pas : VIS reste à commander, avec 17 déjà en commande.
        Assert.Equal(0m, Mouvements.Dec(Liste.Rows[0]["PROPOSE"]));
    }

    [Fact]
    public void LeRafraichissementDesTroisSecondesTourneSousMonoEtRechargeLaListe()
    {
        // No dropdown menu counts as open in this window.
        Assert.False((bool)Appelle("MenuDeroulantOuvert"));
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "AUTRE", ["LIBPROD"] = "Ajouté ailleurs" });
        var minuteur = Champ<Timer>("_minuteurModifs");
        // OnTick is invoked directly, which fires the timer's Tick without waiting for the
        // interval.
        typeof(Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(minuteur, new object[] { EventArgs.Empty });
        // The product added after the window opened now shows, giving 2 + 1 rows.
        Assert.Equal(3, Liste.Rows.Count);
    }

    [Fact]
    public void LaFermetureDemandeConfirmationEtMemoriseLaSection()
    {
        Section("Fournisseurs");
        Outils.ReponseOuiNon = false;
        // Answering no to the confirmation cancels the close, and the window stays alive.
        _fen.Close();
        Assert.False(_fen.IsDisposed);
        Outils.ReponseOuiNon = true;
        _fen.Close();
        // The section in view at closing is written to ECRAN.INI under ECRAN / ONGLET.
        Assert.Equal("Fournisseurs", Outils.IniLit("ECRAN", "ONGLET", "", Path.Combine(Globales.RepDossier, "ECRAN.INI")));
    }
}
