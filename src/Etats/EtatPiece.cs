/*
 * Builds a one-page-layout PDF for a delivery note, a loan note or a supplier order with QuestPDF.
 * A static factory, BL or Commandes, reads the header row and its lines from the database and
 * flattens them into display strings. Compose then lays out the page from those fields: the
 * company block and recipient in Entete, the line table in Corps, and Style.Pied at the bottom.
 * The Genre value picked by the factory drives every branch of the layout, so instances must come
 * from a factory.
 */
using System.Data;
using System.Text.Json;
using ZalriTix.Commun;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

/// <summary>
/// Bon de livraison, bon de prêt et commande fournisseur — un seul composeur
/// </summary>
public sealed class EtatPiece : IDocument
{
    /// <summary>
    /// Pret is a delivery note that also shows a returned-quantity column. The two Commande kinds
    /// differ only in whether prices and totals are shown.
    /// </summary>
    public enum Genre { BL, Pret, CommandeValorisee, CommandeNonValorisee }

    private readonly Genre _genre;
    private readonly EnteteSociete _s;
    /// <summary>
    /// Every text field starts as an empty string rather than null. Entete compares against "" and
    /// calls Trim, which would fail on null.
    /// </summary>
    private string _numero = "", _date = "", _code = "", _commentaire = "", _livraison = "";
    private string _nom = "", _adresse = "", _cpVille = "";
    /// <summary>
    /// Sum of the rounded line amounts of an order. It is summed for both order kinds but printed
    /// only for CommandeValorisee.
    /// </summary>
    private decimal _total;
    /// <summary>
    /// One string array per table row, already formatted, in the order of the Corps column titles
    /// for the same Genre.
    /// </summary>
    private readonly List<string[]> _lignes = new();

    /// <summary>
    /// The company header is read once per document and reused by Entete and the footer.
    /// </summary>
    private EtatPiece(Genre genre) { _genre = genre; _s = EnteteSociete.Lit(); }
    private bool Commande => _genre is Genre.CommandeValorisee or Genre.CommandeNonValorisee;

    public static EtatPiece BL(long numBL, bool pret)
    {
        var e = new EtatPiece(pret ? Genre.Pret : Genre.BL);
        // A missing delivery note stops construction with an exception instead of producing an
        // empty document.
        var bl = Bdd.LitRecherchePremier("BL", "NUMBL", numBL) ?? throw new InvalidOperationException("Bon de livraison introuvable.");
        e._numero = "Bon de livraison N° " + Txt(bl["NUMEROPIECE"]);
        e._date = "Date : " + (bl["DATEBL"] is DateTime d ? d.ToString("dd/MM/yyyy", Style.Fr) : "");
        e._code = "Code destinataire : " + Txt(bl["CODE"]);
        e._commentaire = Txt(bl["OBSERVATIONS"]);
        e._nom = Txt(bl["NOM"]); e._adresse = Txt(bl["ADRESSE"]);
        // Trim drops the separating space when the postcode or city is empty, so Entete can skip
        // the line entirely.
        e._cpVille = (Txt(bl["CODEPOSTAL"]) + " " + Txt(bl["VILLE"])).Trim();
        // ORDER BY on the line id keeps rows in the order they were entered.
        foreach (DataRow l in Bdd.Requete("SELECT REFERENCE, LIBPROD, UNITE, QUANTITE, QRETOUR FROM LIGNEBL WHERE NUMBL = @N ORDER BY IDLIGNEBL", ("@N", numBL)).Rows)
        {
            var ligne = new List<string> { Txt(l["REFERENCE"]).Trim(), Txt(l["LIBPROD"]), Txt(l["UNITE"]), Style.N(Dec(l["QUANTITE"])) };
            // A zero returned quantity, including a null read as 0 by Dec, leaves the cell blank
            // rather than showing "0".
            if (pret) ligne.Add(Dec(l["QRETOUR"]) == 0 ? "" : Style.N(Dec(l["QRETOUR"])));
            e._lignes.Add(ligne.ToArray());
        }
        return e;
    }

    /// <summary>
    /// Loads a supplier order and its lines. The valorisee flag decides whether three price columns
    /// are added and whether the total is printed.
    /// </summary>
    public static EtatPiece Commandes(long numCommande, bool valorisee)
    {
        var e = new EtatPiece(valorisee ? Genre.CommandeValorisee : Genre.CommandeNonValorisee);
        var c = Bdd.LitRecherchePremier("COMMANDEFOURNISSEUR", "NUMCOMMANDE", numCommande) ?? throw new InvalidOperationException("Commande introuvable.");
        e._numero = "Bon de commande N° " + Txt(c["NUMEROPIECE"]);
        e._date = "Date : " + (c["DATECOMMANDE"] is DateTime d1 ? d1.ToString("dd/MM/yyyy", Style.Fr) : "");
        // Stays empty when there is no delivery date, so the third cell of the title band is
        // blank.
        e._livraison = c["DATELIVRAISON"] is DateTime d2 ? "Livraison souhaitée le " + d2.ToString("dd/MM/yyyy", Style.Fr) : "";
        e._commentaire = Txt(c["OBSERVATIONS"]);
        e._nom = Txt(c["NOMFOURNISSEUR"]); e._adresse = Txt(c["ADRESSE"]);
        e._cpVille = (Txt(c["CODEPOSTAL"]) + " " + Txt(c["VILLE"])).Trim();
        foreach (DataRow l in Bdd.Requete("SELECT REFERENCE, LIBPROD, UNITE, QUANTITE, CONDITIONNEMENT, PRIXACHAT, REMISE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N ORDER BY IDLIGNECDEFOURNISSEUR", ("@N", numCommande)).Rows)
        {
            decimal q = Dec(l["QUANTITE"]), pu = Dec(l["PRIXACHAT"]), rem = Dec(l["REMISE"]);
            // The discount is a percentage. With q = 3, pu = 12.50 and rem = 10, ht = 3 × 12.50 ×
            // 0.90 = 33.75. Decimal Math.Round uses banker's rounding, so 0.125 becomes 0.12.
            decimal ht = Math.Round(q * pu * (1 - rem / 100), 2);
            e._total += ht;
            var cells = new List<string> { Txt(l["REFERENCE"]).Trim(), Txt(l["LIBPROD"]), Txt(l["UNITE"]), Style.N(q), Style.N(Dec(l["CONDITIONNEMENT"])) };
            // The unit price shows two to four decimals, for example 1.5 gives "1,50" and 0.1234
            // gives "0,1234". A zero discount prints as an empty cell.
            if (valorisee) cells.AddRange(new[] { pu.ToString("#,##0.00##", Style.Fr), rem == 0 ? "" : Style.N(rem) + " %", Style.Euro(ht) });
            e._lignes.Add(cells.ToArray());
        }
        return e;
    }

    /// <summary>
    /// DBNull and null both become "". Other values are converted with French culture, which
    /// controls the decimal comma.
    /// </summary>
    private static string Txt(object v) => v is DBNull || v == null ? "" : Convert.ToString(v, Style.Fr) ?? "";

    /// <summary>
    /// DBNull and null read as 0, so missing quantities, prices or discounts count as zero in the
    /// totals.
    /// </summary>
    private static decimal Dec(object v) => v is DBNull || v == null ? 0 : Convert.ToDecimal(v);

    public DocumentMetadata GetMetadata() => new() { Title = _numero, Creator = "SoftyGest Stock" };
    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer document)
    {
        document.Page(page =>
        {
            Style.PageA4(page);
            page.Header().Element(Entete);
            page.Content().PaddingTop(8).Element(Corps);
            page.Footer().Element(c => Style.Pied(c, _s));
        });
    }

    /// <summary>
    /// Draws the company logo and name on the left and a fixed 85 mm address box on the right.
    /// Below them come the number, date and code band, then the loan notice and free comment when
    /// they apply.
    /// </summary>
    private void Entete(IContainer c)
    {
        c.Column(col =>
        {
            col.Item().Row(r =>
            {
                r.RelativeItem().Column(g =>
                {
                    // The logo is drawn only when bytes are present, with its height capped at 22
                    // mm and scaled to fit.
                    if (_s.Logo != null && _s.Logo.Length > 0) g.Item().Height(22, Unit.Millimetre).AlignLeft().Image(_s.Logo).FitArea();
                    g.Item().Text(_s.Nom).FontSize(14).Bold().FontColor(Style.Titre);
                });
                r.ConstantItem(85, Unit.Millimetre).Border(0.5f).BorderColor(Style.Trait).Padding(8).Column(d =>
                {
                    d.Item().Text(Commande ? "Fournisseur" : "Destinataire").FontSize(7).FontColor(Style.Gris);
                    d.Item().Text(_nom).FontSize(11).Bold();
                    if (_adresse != "") d.Item().Text(_adresse);
                    if (_cpVille != "") d.Item().Text(_cpVille);
                });
            });
            col.Item().PaddingTop(10).Background(Style.FondTitre).Padding(6).Row(r =>
            {
                r.RelativeItem().Text(_numero).FontSize(12).Bold().FontColor(Style.Titre);
                r.RelativeItem().AlignCenter().AlignMiddle().Text(_date);
                // For orders the third cell holds the requested delivery date. For delivery and
                // loan notes it holds the recipient code.
                r.RelativeItem().AlignRight().AlignMiddle().Text(Commande ? _livraison : _code);
            });
            if (_genre == Genre.Pret)
                col.Item().PaddingTop(2).Text("Bon de prêt : le matériel reste notre propriété et doit nous être retourné.").FontSize(8).Italic().FontColor(Style.Gris);
            // A comment made only of whitespace is not printed.
            if (_commentaire.Trim() != "")
                col.Item().PaddingTop(6).Text(_commentaire);
        });
    }

    /// <summary>
    /// Picks the column titles and relative widths for the Genre. The two arrays must have the same
    /// length, and each row in _lignes is read by the same index.
    /// </summary>
    private void Corps(IContainer c)
    {
        string[] titres;
        float[] largeurs;
        switch (_genre)
        {
            case Genre.BL:
                titres = new[] { "Référence", "Désignation", "Unité", "Quantité" };
                largeurs = new[] { 22f, 100f, 12f, 20f }; break;
            case Genre.Pret:
                titres = new[] { "Référence", "Désignation", "Unité", "Quantité", "Retourné" };
                largeurs = new[] { 22f, 88f, 12f, 18f, 18f }; break;
            case Genre.CommandeValorisee:
                titres = new[] { "Référence", "Désignation", "Unité", "Colis", "Cond.", "PU HT colis", "Remise", "Total HT" };
                largeurs = new[] { 20f, 64f, 10f, 12f, 12f, 20f, 14f, 22f }; break;
            default:
                titres = new[] { "Référence", "Désignation", "Unité", "Colis", "Cond." };
                largeurs = new[] { 22f, 100f, 12f, 16f, 16f }; break;
        }
        // Only the first three columns (reference, description, unit) are left-aligned.
        // Quantities, prices and amounts from index 3 onward are right-aligned.
        bool[] droite = titres.Select((t, i) => i >= 3).ToArray();

        c.Column(col =>
        {
            col.Item().Table(t =>
            {
                // Widths are relative. For a BL they sum to 154, so the description takes 100/154,
                // about 65 % of the width.
                t.ColumnsDefinition(cd => { foreach (var l in largeurs) cd.RelativeColumn(l); });
                t.Header(h =>
                {
                    for (int i = 0; i < titres.Length; i++)
                    {
                        IContainer cell = h.Cell().Element(Style.CelluleTitre);
                        (droite[i] ? cell.AlignRight() : cell).Text(titres[i]).Bold().FontColor(Style.Titre);
                    }
                });
                foreach (var ligne in _lignes)
                    for (int i = 0; i < titres.Length; i++)
                    {
                        // A row shorter than the titles is padded with empty cells, keeping the
                        // table grid aligned.
                        IContainer cell = t.Cell().Element(Style.Cellule);
                        (droite[i]
                            ? cell.AlignRight()
                            : cell).Text(i < ligne.Length ? ligne[i] : "");
                    }
            });
            // The total appears only on priced orders, under the table and right-aligned.
            if (_genre == Genre.CommandeValorisee)
                col.Item().PaddingTop(6).AlignRight().Text("Total HT : " + Style.Euro(_total)).FontSize(11).Bold().FontColor(Style.Titre);
            // A loan note ends with an 80 × 28 mm box for the recipient's date and signature,
            // pushed to the right by an empty relative item.
            if (_genre == Genre.Pret)
                col.Item().PaddingTop(20).Row(r =>
                {
                    r.RelativeItem();
                    r.ConstantItem(80, Unit.Millimetre).Height(28, Unit.Millimetre).Border(0.5f).BorderColor(Style.Trait).Padding(4).Text("Date et signature du destinataire").FontSize(8).FontColor(Style.Gris);
                });
        });
    }
}
