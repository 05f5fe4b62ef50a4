/*
 * Prints delivery notes, supplier orders, grid lists and label sheets through ImpressionsStock,
 * exactly as the program does. It then reads back the PDF each print leaves in the temp folder,
 * using pdftotext and pdfimages, to check pages, text and barcode images. An Excel export is
 * written and read back with ExcelDataReader. Every test starts from a fresh database holding one
 * SOCIETE row, and the answers to the program's prompts are preset through Outils.ReponseChoix.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ExcelDataReader;
using ZalriTix.Etats;

namespace ZalriTix.Tests;

/// <summary>Impression (BL, commande, liste, étiquettes) et export Excel, depuis des données écrites en base.</summary>
public class EtatsTests
{
    /// <summary>
    /// This runs once per test, since xUnit builds a new instance for each one.
    /// </summary>
    public EtatsTests()
    {
        BaseDeTest.Nouvelle();
        Bdd.Ajoute("SOCIETE", new Dictionary<string, object>
        {
            ["NOMSOCIETE"] = "Menuiserie Dupont", ["ADRESSE"] = "12 rue des Lilas", ["CODEPOSTAL"] = "69000",
            ["VILLE"] = "Lyon", ["SIRET"] = "12345678900012"
        });
    }

    /// <summary>Lance une impression comme le programme ; rend le texte de chaque page du PDF produit et son nombre d'images.</summary>
    private static (string[] pages, int images) Imprime(Action impression)
    {
        // The PDF files already in the temp folder are noted so the new one can be told apart.
        var avant = new HashSet<string>(Directory.GetFiles(Path.GetTempPath(), "*.pdf"));
        impression();
        // Single fails the test if the print produced no PDF or more than one.
        var pdf = Directory.GetFiles(Path.GetTempPath(), "*.pdf").Single(f => !avant.Contains(f));
        string Sortie(string outil, string arguments)
        {
            var p = Process.Start(new ProcessStartInfo(outil, arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
            // Standard output is read to its end before waiting, so a full pipe cannot stall the
            // tool.
            var s = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return s;
        }
        // -layout keeps each table row on one line with its columns separated by spaces, which the
        // regexes below match with ' +'; '-' sends the text to standard output.
        var texte = Sortie("pdftotext", $"-layout \"{pdf}\" -");
        // pdfimages -list : deux lignes d'en-tête, puis une ligne par image.
        int images = Sortie("pdfimages", $"-list \"{pdf}\"").Split('\n').Count(l => l.Trim() != "") - 2;
        // The PDF is removed so the next call's before/after comparison sees only its own file.
        File.Delete(pdf);
        // pdftotext finit chaque page par un saut de page.
        return (texte.Split('\f').Take(texte.Count(c => c == '\f')).ToArray(), images);
    }

    [Fact]
    public void UnBonDePretSurDeuxPagesRepeteLEnteteEtPagine()
    {
        // A delivery note with 45 lines, enough to spill onto a second page.
        long bl = Bdd.AjouteId("BL", new Dictionary<string, object>
        {
            ["NUMEROPIECE"] = "BL0042", ["DATEBL"] = new DateTime(2026, 12, 15), ["CODE"] = 7, ["NOM"] = "Chantier Martin", ["VILLE"] = "Villeurbanne"
        }, "NUMBL");
        // Only the last line has a returned quantity, yet the Retourné column is expected on every
        // page.
        for (int i = 1; i <= 45; i++)
            Bdd.Ajoute("LIGNEBL", new Dictionary<string, object>
            {
                ["NUMBL"] = bl, ["REFERENCE"] = "VIS" + i, ["LIBPROD"] = "Vis inox " + i, ["UNITE"] = "U", ["QUANTITE"] = 2.5m,
                ["QRETOUR"] = i == 45 ? 1m : 0m
            });
        Outils.ReponseChoix = 1;   // bon de prêt

        // The owner window passed is null; the print runs without one.
        var (pages, _) = Imprime(() => ImpressionsStock.BL(null!, bl));

        Assert.Equal(2, pages.Length);
        // The heading and the column set repeat on each page.
        Assert.All(pages, p => Assert.Contains("Bon de livraison N° BL0042", p));
        Assert.All(pages, p => Assert.Contains("Retourné", p));
        Assert.Contains("Page 1 / 2", pages[0]);
        Assert.Contains("Page 2 / 2", pages[1]);
        Assert.Contains("Vis inox 1 ", pages[0]);
        // Quantities print with a decimal comma, so 2.5 becomes 2,5, followed by the returned
        // quantity 1.
        Assert.Matches(@"VIS45 +Vis inox 45 +U +2,5 +1", pages[1]);
        // The signature block is expected on the last page.
        Assert.Contains("Date et signature du destinataire", pages[1]);
    }

    [Fact]
    public void UneCommandeValoriseeAfficheLesPrixEtLeTotal()
    {
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "Bois & Co" });
        long cde = Bdd.AjouteId("COMMANDEFOURNISSEUR", new Dictionary<string, object>
        {
            ["NUMEROPIECE"] = "CF0007", ["DATECOMMANDE"] = new DateTime(2026, 12, 15), ["NOMFOURNISSEUR"] = "Bois & Co"
        }, "NUMCOMMANDE");
        // Worked total: 3 × 12.345 = 37.035, and 10 % off gives 33.3315, printed as 33,33 €. The
        // packing of 10 is shown but not multiplied in.
        Bdd.Ajoute("LIGNECDEFOURNISSEUR", new Dictionary<string, object>
        {
            ["NUMCOMMANDE"] = cde, ["REFERENCE"] = "P1", ["LIBPROD"] = "Panneau", ["QUANTITE"] = 3m, ["CONDITIONNEMENT"] = 10m,
            ["PRIXACHAT"] = 12.345m, ["REMISE"] = 10m
        });
        Outils.ReponseChoix = 0;   // valorisée

        var (pages, _) = Imprime(() => ImpressionsStock.Commande(null!, cde));

        var page = Assert.Single(pages);
        Assert.Contains("Bon de commande N° CF0007", page);
        Assert.Contains("Bois & Co", page);
        // The purchase price keeps its three decimals while the amount is rounded to two.
        Assert.Matches(@"P1 +Panneau +3 +10 +12,345 +10 % +33,33 €", page);
        Assert.Matches(@"Total HT : 33,33 €", page);
    }

    [Fact]
    public void LaListeImprimeLesLignesVisiblesDeLaTable()
    {
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "A1", ["LIBPROD"] = "Tasseau" });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "B2", ["LIBPROD"] = "Équerre" });
        using var grille = new DataGridView();
        grille.Columns.Add("REFERENCE", "Référence");
        grille.Columns.Add("LIBPROD", "Libellé");
        foreach (DataRow r in Bdd.Requete("SELECT REFERENCE, LIBPROD FROM PRODUIT ORDER BY REFERENCE").Rows)
            grille.Rows.Add(r["REFERENCE"], r["LIBPROD"]);
        // The first row, A1, is hidden and must not be printed.
        grille.Rows[0].Visible = false;

        // Only the grid's visible rows are printed, under the given title and followed by the
        // total text.
        var page = Assert.Single(Imprime(() => ImpressionsStock.Table(null!, grille, "Produits", total: "1 produit")).pages);

        Assert.Contains("Produits", page);
        Assert.Matches(@"B2 +Équerre", page);
        Assert.DoesNotContain("Tasseau", page);
        Assert.Contains("1 produit", page);
    }

    [Fact]
    public void LesEtiquettesRemplissentLaPlancheOuUnePageParEtiquetteEnRouleau()
    {
        Bdd.Ajoute("ETIQUETTE", new Dictionary<string, object>
        {
            ["NOMFORMAT"] = "3x8", ["LARGEUR"] = 70m, ["HAUTEUR"] = 35m, ["NBLARGEUR"] = 3, ["MARGEH"] = 8m, ["MARGEB"] = 8m,
            ["MARGEG"] = 0m, ["MARGED"] = 0m, ["ESPACEH"] = 0m, ["ESPACEV"] = 0m
        });
        // The format has three labels across, each 70 × 35.
        var format = FormatEtiquette.Lit("3x8")!;
        // 2 places sautées + 23 étiquettes = 25 places, 24 par planche ; « café » n'a pas de Code 128.
        var liste = new List<Etiquette> { new("Vis inox", "Zone A", "VIS1", Copies: 22), new("Café", "Zone B", "café") };

        // On sheets, 2 skipped places plus 22 + 1 labels make 25 places, one more than a sheet of
        // 24, so Café starts the second sheet.
        var (planches, codes) = Imprime(() => ImpressionsStock.Apercu(null!, new EtatEtiquettes(format, liste, false, 3), "Étiquettes"));
        // In roll mode (true) each copy is its own page, so the first label with 3 copies gives 3
        // pages.
        var (rouleau, _) = Imprime(() => ImpressionsStock.Apercu(null!, new EtatEtiquettes(format, liste.Take(1).Select(e => e with { Copies = 3 }), true), "Étiquettes"));

        Assert.Equal(2, planches.Length);
        Assert.Equal(22, Regex.Matches(planches[0], "Vis inox").Count);
        Assert.Contains("Café", planches[1]);
        // There are 22 images: one barcode per Vis inox copy and none for Café.
        Assert.Equal(22, codes);
        Assert.Equal(3, rouleau.Length);
        Assert.All(rouleau, p => Assert.Contains("Vis inox", p));
    }

    [Fact]
    public void EffacerLeFiltreDuChoixDesEtiquettesNeCocheQueLeProduitChoisi()
    {
        foreach (var r in new[] { "AAA", "VIS" })
            Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = r, ["LIBPROD"] = "Produit " + r, ["GENCODE"] = "G" + r });
        string[] coches = null;
        // The callback runs on the Fen_ChoixEtiquettes window that Produit opens and records which
        // rows are ticked.
        CadreTests.Attrape<Fenetres.Fen_ChoixEtiquettes>(f =>
        {
            CadreTests.Tous(f).OfType<TextBox>().First(t => t.Text == "VIS").Text = "";    // la croix du filtre
            var g = CadreTests.Tous(f).OfType<DataGridView>().Single();
            // EndEdit commits any pending cell edit so the checkbox values are current.
            g.EndEdit();
            // Column 0 holds the tick and column 1 the reference.
            coches = g.Rows.Cast<DataGridViewRow>().Where(l => l.Cells[0].Value is true).Select(l => (string)l.Cells[1].Value).ToArray();
        });
        Fenetres.Fen_ChoixEtiquettes.Produit(null, "VIS");
        // Clearing the filter shows every product again, but only the product passed to Produit
        // stays ticked.
        Assert.Equal(new[] { "VIS" }, coches);
    }

    [Fact]
    public void LExportExcelSeRelitAvecLesMemesTitresEtValeurs()
    {
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "A1", ["LIBPROD"] = "Tasseau", ["PRIXACHATHT"] = 12.5m });
        // A unique file name keeps runs from colliding.
        var fichier = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        var t = Bdd.Requete("SELECT REFERENCE, LIBPROD, PRIXACHATHT, OBSERVATIONS FROM PRODUIT");

        // The header row comes first, then one row per DataRow.
        ExportExcel.Ecrit(fichier, new[] { "Référence", "Libellé", "Prix d'achat HT", "Observations" }, t.Rows.Cast<DataRow>().Select(r => r.ItemArray));

        var lues = new List<object?[]>();
        // Every row is read back as raw cell values, the header included.
        using (var flux = File.OpenRead(fichier))
        using (var r = ExcelReaderFactory.CreateReader(flux))
            while (r.Read()) lues.Add(Enumerable.Range(0, r.FieldCount).Select(r.GetValue).ToArray());
        File.Delete(fichier);
        Assert.Equal(new object?[] { "Référence", "Libellé", "Prix d'achat HT", "Observations" }, lues[0]);
        // Numbers come back as double, and the NULL OBSERVATIONS cell comes back as null.
        Assert.Equal(new object?[] { "A1", "Tasseau", 12.5, null }, lues[1]);
        // No extra row may follow the data.
        Assert.Equal(2, lues.Count);
    }
}
