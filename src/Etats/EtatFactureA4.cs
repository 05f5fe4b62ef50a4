using ZalriTix.Commun;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace ZalriTix.Etats;

// ------------------------------------------------------------------
//  Le document QuestPDF : la page se decrit avec Page.Header() pour
//  l'en tete repetee sur chaque page, Page.Content() pour le corps et
//  Page.Footer() pour le pied. QuestPDF pagine tout seul.
// ------------------------------------------------------------------
public sealed class EtatFactureA4 : IDocument
{
    private readonly DonneesFactureA4 D;
    private readonly ModeleFactureA4 M;

    public EtatFactureA4(DonneesFactureA4 donnees, ModeleFactureA4 modele)
    {
        D = donnees;
        M = modele;
    }

    /// <summary>
    /// The PDF title joins the model name and the document label.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = M.Nom + " " + D.LibPiece,
        Creator = "SOFTYGESTSTOCK"
    };

    public DocumentSettings GetSettings() => DocumentSettings.Default;

    public void Compose(IDocumentContainer document)
    {
        document.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(5, Unit.Millimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(8));

            page.Header().Element(HautDePage);
            page.Content().Column(col =>
            {
                // les lignes de facture
                foreach (var l in D.Lignes)
                    col.Item().Element(c => Ligne(c, l));

                // le corps complementaire s'etire pour occuper le reste
                // de la page : c'est lui qui porte la bordure laterale.
                col.Item().Extend().Decoration(dec =>
                {
                    dec.Content().Extend().Element(CorpsComplementaire);
                    dec.After().Element(FinDocument);
                });
            });
            page.Footer().Element(BasDePage);
        });
    }

    #region En-tete de page

    private void HautDePage(IContainer c)
    {
        c.Column(col =>
        {
            // bloc societe + client
            col.Item().Element(new BlocEtat(78, 200)
                .Texte(0, 0, 200, 10, D.Societe, 16, true, CadrageH.Centre)
                .Image(0, 10, 50, 23, D.Logo)
                .Texte(113.66f, 29.76f, 80.79f, 7.08f, D.NomClient, 12, true)
                .Texte(113.66f, 36.80f, 80.79f, 6.38f, D.Adresse, 10, dy: DyClient)
                .Texte(113.66f, 43.18f, 18.74f, 6.38f, D.CodePostal, 10)
                .Texte(132.27f, 43.18f, 62.18f, 6.38f, D.Ville, 10)
                .Texte(113.66f, 49.56f, 80.79f, 6.62f, D.Pays, 10)
                .Texte(113.66f, 56.18f, 80.79f, 6.62f, D.Siren, 10)
                .Texte(113.66f, 62.79f, 80.79f, 6.62f, D.Intracom, 10)
                .Compose);

            // bloc des libelles
            (string, string, string)[] ligne =
            [
                (D.LibDate, D.LibPiece, D.LibCodeClient),
                (D.LibDelai, D.LibEcheance, D.LibModePaiement)
            ];
            foreach (var l in ligne)
                col.Item().Height(6, Unit.Millimetre).Row(r =>
                {
                    // Two 66.66 mm cells; the third takes the remaining 66.68 mm and closes the
                    // frame on the right.
                    Cellule(r.ConstantItem(66.66f, Unit.Millimetre)
                        .BorderTop(Cadre).BorderLeft(Cadre), l.Item1, CadrageH.Gauche);
                    Cellule(r.ConstantItem(66.66f, Unit.Millimetre)
                        .BorderTop(Cadre).BorderLeft(Cadre), l.Item2, CadrageH.Gauche);
                    Cellule(r.RelativeItem().BorderTop(Cadre).BorderLeft(Cadre)
                        .BorderRight(Cadre), l.Item3, CadrageH.Gauche);
                });

            // commentaire (en bleu)
            if (D.Commentaire != "")
                col.Item().BorderTop(Cadre).BorderLeft(Cadre).BorderRight(Cadre)
                    .PaddingTop(1.22f, Unit.Millimetre).PaddingBottom(0.90f, Unit.Millimetre)
                    .Element(e => BlocEtat.TexteDans(e, D.Commentaire, 8, true,
                        CadrageH.Gauche, CadrageV.Haut, 0, couleur: Bleu));
            else
                col.Item().BorderTop(Cadre).BorderLeft(Cadre).BorderRight(Cadre)
                    .Height(2, Unit.Millimetre);

            // les titres de colonnes
            string[] titres = M.Titres;
            // Uses the same Colonne widths as the lines so titles and cells align. M.Titres must
            // not hold more than 8 entries, or Largeurs[i] is out of range.
            col.Item().Height(6, Unit.Millimetre).Row(r =>
            {
                for (int i = 0; i < titres.Length; i++)
                    Cellule(Colonne(r, i).Background(Colors.Black),
                        titres[i], CadrageH.Centre, Colors.White);
            });
        });
    }

    // une ligne de la liste des articles
    private void Ligne(IContainer c, (string Ref, string Lib, string Unite, decimal Pu,
        decimal Qte, decimal Rem, decimal Tva, decimal Mt) l)
    {
        // les cases se construisent en chaine de caracteres ; un taux
        // de TVA nul laisse sa case vide.
        var t = new[]
        {
            l.Ref, l.Lib, l.Unite,
            l.Pu.ToString("#,##0." + new string('0', M.DecimalesPU), BlocEtat.Fr),
            BlocEtat.Nombre(l.Qte), BlocEtat.Montant(l.Rem),
            l.Tva==0m?"":BlocEtat.Montant(l.Tva), BlocEtat.Montant(l.Mt)
        };
        // One alignment per cell of t. Both arrays must keep the 8 entries of Largeurs.
        CadrageH[] cadrages = { CadrageH.Gauche, CadrageH.Gauche, CadrageH.Centre,
            CadrageH.Centre, CadrageH.Centre, CadrageH.Centre, CadrageH.Centre, CadrageH.Droite };

        c.Height(6, Unit.Millimetre).Row(r =>
        {
            for (int i = 0; i < t.Length; i++)
            {
                var conteneur = Colonne(r, i).BorderLeft(Cadre);
                // Only the last cell draws a right border. Each other cell's right edge is the
                // next cell's left border, so no line is doubled.
                if (i == t.Length - 1)
                    conteneur = conteneur.BorderRight(Cadre);
                Cellule(conteneur, t[i], cadrages[i]);
            }
        });
    }

    // les colonnes vides qui prolongent le cadre des lignes jusqu'au
    // bas du corps, fermees par un trait en bas.
    private static void CorpsComplementaire(IContainer c)
    {
        c.Row(r =>
        {
            // Same column split as the lines, so the vertical rules continue the frame.
            for (int i = 0; i < Largeurs.Length; i++)
            {
                var conteneur = Colonne(r, i).BorderLeft(Cadre).BorderBottom(Cadre);
                if (i == Largeurs.Length - 1) conteneur = conteneur.BorderRight(Cadre);
                conteneur.Text("");
            }
        });
    }

    // les recapitulatifs, les totaux et les infos legales, sous le corps.
    private void FinDocument(IContainer c)
    {
        // les recapitulatifs mesurent 6 mm par ligne, en-tete compris :
        // on allonge d'autant le bloc des totaux pour que les deux
        // varient sans jamais se chevaucher, et on decale la suite.
        float hTva = 6 * (1 + D.Tva.Count);
        float hRegl = 6 * (1 + D.Reglements.Count);
        // Each recap grows 6 mm per entry plus its header. Two entries fit the 12 mm of Total HT
        // and Total TVA. With 3 VAT rates, hTva = 24 and extra = 12, which pushes Total TTC, the
        // rows below it and the legal text down by 12 mm.
        float extra = Math.Max(0, Math.Max(hTva, hRegl) - 12);

        // The fixed height grows by the same extra, so the absolutely placed layers stay inside
        // the block.
        c.Height(35.23f + extra, Unit.Millimetre).Layers(couches =>
        {
            // QuestPDF needs exactly one primary layer; this empty one only gives the layers their
            // size.
            couches.PrimaryLayer();
            // Places a child by absolute mm coordinates from the block's top-left. Unconstrained
            // lets it keep its own width and height.
            IContainer abs(float x, float y, float l, float h) =>
                couches.Layer().Unconstrained()
                    .TranslateX(x, Unit.Millimetre).TranslateY(y, Unit.Millimetre)
                    .Width(l, Unit.Millimetre).Height(h, Unit.Millimetre);

            // Les recapitulatifs prennent la partie haute gauche.
            Tableau(abs(0, 1, 60, hTva), new[] { 18f, 20f, 22f },
                new[] { "Taux", "Total HT", "TVA" },
                D.Tva.Select(v => new[] { BlocEtat.Montant(v.Taux),
                    BlocEtat.Montant(v.Ht), BlocEtat.Montant(v.Tva) }),
                new[] { CadrageH.Centre, CadrageH.Droite, CadrageH.Droite });

            // Starts at x=66, 6 mm after the 60 mm VAT recap, and ends at 126, before the totals
            // at x=133.
            Tableau(abs(66, 1, 60, hRegl), new[] { 36f, 24f },
                new[] { "Mode de paiement", "Montant" },
                D.Reglements.Select(v => new[] { v.Libelle, BlocEtat.Montant(v.Montant) }),
                new[] { CadrageH.Centre, CadrageH.Droite });

            // les zones des totaux : libelle sur fond noir, montant encadre
            void total(float y, string libelle, decimal montant)
            {
                Cellule(abs(133, y, 30, 6).Background(Colors.Black),
                    libelle, CadrageH.Gauche, Colors.White);
                // The label at 133 to 163 and the amount at 163 to 200 line up with the last three
                // line columns.
                Cellule(abs(163, y, 37, 6).Border(Cadre), BlocEtat.Euro(montant), CadrageH.Droite);
            }

            // Total HT and Total TVA stay fixed; only the three totals below follow extra.
            total(1, "Total HT", D.TotHT);
            total(7, "Total TVA", D.TotTVA);
            total(13 + extra, "Total TTC", D.TotTTC);
            total(20 + extra, "Règlements", D.TotAcompte);
            total(26 + extra, "Net à régler", D.NetARegler);

            // les textes legaux
            var zone = abs(0, 21.49f + extra, 132.32f, 13.76f)
                .TranslateY(0, Unit.Millimetre);
            BlocEtat.TexteDans(zone, D.InfosLegales, 6, false,
                CadrageH.Gauche, CadrageV.Centre, police: M.PoliceInfos);
        });
    }

    /// <summary>
    /// Column widths in mm. The seven fixed ones total 163 and the last takes the rest of the 200
    /// mm content width (A4 210 mm minus two 5 mm margins), so it is 37 mm, matching the total
    /// amounts at x=163.
    /// </summary>
    private static readonly float[] Largeurs = { 18f, 75f, 10f, 16f, 14f, 15f, 15f, 37f };

    // un tableau : une ligne de titres sur fond noir, puis une ligne
    // encadree par entree
    private static void Tableau(IContainer c, float[] largeurs, string[] titres,
        IEnumerable<string[]> lignes, CadrageH[] cadrages)
    {
        c.Column(col =>
        {
            col.Item().Height(6, Unit.Millimetre).Row(r =>
            {
                // largeurs must have at least as many entries as titres, and as each entry of
                // lignes, and cadrages as each entry too.
                for (int i = 0; i < titres.Length; i++)
                    Cellule(r.ConstantItem(largeurs[i], Unit.Millimetre)
                        .Background(Colors.Black), titres[i], CadrageH.Centre, Colors.White);
            });
            foreach (var l in lignes)
                col.Item().Height(6, Unit.Millimetre).Row(r =>
                {
                    for (int i = 0; i < l.Length; i++)
                        Cellule(r.ConstantItem(largeurs[i], Unit.Millimetre).Border(Cadre),
                            l[i], cadrages[i]);
                });
        });
    }
    #endregion

    #region Pied de page

    // le pied : un trait, les coordonnees et le numero de page.
    private void BasDePage(IContainer c)
    {
        c.Height(17.11f, Unit.Millimetre).Layers(couches =>
        {
            couches.PrimaryLayer();

            // le trait au-dessus des coordonnees
            couches.Layer()
                .TranslateY(0.895f, Unit.Millimetre)
                .Height(0.21f, Unit.Millimetre)
                .Background(Colors.Black);

            // les coordonnees
            BlocEtat.TexteDans(couches.Layer().Unconstrained().TranslateY(1, Unit.Millimetre)
                .Width(200.05f, Unit.Millimetre).Height(16.25f, Unit.Millimetre),
                D.Coordonnees, 7, false, CadrageH.Centre, CadrageV.Centre);

            // le numero de page
            couches.Layer().Unconstrained().TranslateX(167.02f, Unit.Millimetre)
                .TranslateY(M.YNumeroPage + DyPage, Unit.Millimetre)
                .Width(31.98f, Unit.Millimetre).Height(5.2f, Unit.Millimetre)
                .PaddingRight(0.87f, Unit.Millimetre)
                .AlignMiddle().AlignRight()
                .Text(t =>
                {
                    // Prints the page number as "current/total", in Arial 9, separate from the
                    // page's default Arial 8.
                    t.DefaultTextStyle(s => s.FontFamily("Arial").FontSize(9));
                    t.CurrentPageNumber();
                    t.Span("/");
                    t.TotalPages();
                });
        });
    }
    #endregion

    #region Outillage

    /// <summary>
    /// The last column is relative, so rows fill the width whatever is left after the fixed ones.
    /// </summary>
    private static IContainer Colonne(RowDescriptor r, int i) =>
        i == Largeurs.Length - 1
            ? r.RelativeItem()                               // la derniere colonne prend le reste
            : r.ConstantItem(Largeurs[i], Unit.Millimetre);

    // une cellule de tableau : Arial 8 en gras, centree verticalement.
    private static void Cellule(IContainer c, string texte, CadrageH cadrage,
        string? couleur = null, float dy = 0)
    {
        // A zero shift skips the translation entirely.
        var zone = dy == 0 ? c : c.TranslateY(dy, Unit.Millimetre);
        BlocEtat.TexteDans(zone, texte, 8, true, cadrage,
            CadrageV.Centre, 1, police: "Arial", couleur: couleur);
    }

    // les traits fins des cadres du document, en points.
    private const float Cadre = 0.24f;
    private const string Bleu = "#0000C0";

    private const float DyClient = -0.27f;
    private const float DyTitres = 0;
    private const float DyLignes = 0;
    private const float DyTotaux = 0;
    private const float DyInfos = 0;
    private const float DyCoordonnees = 0;
    private const float DyPage = 0;
    #endregion
}
