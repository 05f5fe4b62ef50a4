/*
 * Builds the cards of the right-hand panel for the current selection. Each Detail method reads one
 * row and returns no cards when that row is gone. Otherwise it returns a summary card with action
 * buttons, then cards of recent movements or pieces capped at PiecesAffichees, each list ending
 * with a link that carries the full count. The BL and order lists share state with the rest of the
 * form: _blChoisi and _cdeChoisie keep the user's last click, while _blAffiche and _cdeAffichee
 * are recomputed here as the piece the menus and buttons act on. DetailACommander sums up the rows
 * now visible in _table and appends the selected product's cards.
 */
using System.Data;
using System.Globalization;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Commun;
using ZalriTix.Etats;
using static ZalriTix.Commun.Theme;

namespace ZalriTix.Fenetres;

/// <summary>
/// Fiches du panneau de droite : le produit (stock par zone, derniers mouvements), le
/// destinataire (derniers BL), le fournisseur (dernières commandes) et les produits à commander.
/// </summary>
public partial class Fen_Demarrage
{
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Null et DBNull donnent "" ; les nombres s'écrivent à la française.</summary>
    private static string Txt(object? v) => v is null or DBNull ? "" : Convert.ToString(v, Fr) ?? "";

    /// <summary>Null et DBNull valent 0.</summary>
    private static decimal Dec(object? v) => v is null or DBNull ? 0 : Convert.ToDecimal(v, CultureInfo.InvariantCulture);

    /// <summary>
    /// At most two decimals, rounded, with French separators: 1234.5 gives "1 234,5" and 2.456
    /// gives "2,46".
    /// </summary>
    private static string Nombre(decimal v) => v.ToString("#,##0.##", Fr);

    /// <summary>Sélectionne la première ligne de la liste (aucune si elle est vide).</summary>
    private static void SelectionnePremiereLigne(SfDataGrid table)
    {
        // The first row is taken from DefaultView, so it follows the grid's current sort and
        // filter.
        if (table.DataSource is DataTable t && t.DefaultView.Count > 0)
            table.SelectedItem = t.DefaultView[0];
    }

    // --- produit --------------------------------------------------------------

    private List<Control> DetailProduit(string reference)
    {
        var cartes = new List<Control>();
        DataRow? p = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", reference);
        // A product deleted in the meantime yields an empty panel rather than an error.
        if (p == null) return cartes;
        string unite = Txt(p["UNITE"]).Trim();

        var (fiche, lignes) = CarteDetail(reference.Trim(), 200);
        Empile(lignes,
            Ligne(Txt(p["LIBPROD"]), PoliceTitre, Texte, 26),
            Info("Famille", Txt(p["FAMILLE"])),
            Info("Stock toutes zones", (Nombre(Dec(p["QSTOCK"])) + " " + unite).Trim()),
            Info("Stock mini", Nombre(Dec(p["STOCKMINI"]))),
            Info("PMP", Dec(p["PMP"]).ToString(Globales.FormatMontant, Fr)),
            Info("Fournisseur", Txt(p["NOMFOURNISSEUR"])),
            Boutons(("Entrée", () => MouvementProduit(reference, 1), true),
                    ("Sortie", () => MouvementProduit(reference, 2), false),
                    ("Transfert", () => Transfert(reference), false),
                    ("Fiche", ModifieSelection, false)));
        cartes.Add(fiche);

        // Le stock de chaque zone est la somme de ses mouvements.
        var zones = Bdd.Requete("SELECT M.NOMZONE, SUM(M.QUANTITE) AS Q FROM MVTSTOCK M WHERE M.REFERENCE = @R " +
            "GROUP BY M.NOMZONE HAVING SUM(M.QUANTITE) <> 0 ORDER BY " + Bdd.Alpha("M.NOMZONE"), ("@R", reference));
        var (carteZones, listeZones) = CarteDetail("Stock par zone", 60);
        Empile(listeZones, zones.Rows.Count == 0
            ? new[] { Ligne("Aucun stock.", Police, Gris) }
            : zones.Rows.Cast<DataRow>().Select(z => Info(Txt(z["NOMZONE"]), (Nombre(Dec(z["Q"])) + " " + unite).Trim())).ToArray());
        cartes.Add(carteZones);

        // Newest first; IDMVTSTOCK breaks ties between movements on the same date.
        var mvts = Bdd.Requete("SELECT FIRST " + PiecesAffichees + " M.DATEMVT, M.OBSERVATIONS, M.QUANTITE, M.NOMZONE FROM MVTSTOCK M " +
            "WHERE M.REFERENCE = @R ORDER BY M.DATEMVT DESC, M.IDMVTSTOCK DESC", ("@R", reference));
        // A separate COUNT lets the link show the total, even when the list is capped.
        int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK WHERE REFERENCE = @R", ("@R", reference)));
        var (carteMvts, listeMvts) = CarteDetail("Derniers mouvements", 60);
        var lignesMvts = mvts.Rows.Cast<DataRow>().Select(m =>
        {
            decimal q = Dec(m["QUANTITE"]);
            string date = m["DATEMVT"] is DateTime d ? d.ToString("dd/MM/yy", Fr) : "";
            // Only positive quantities get a "+", and negatives already carry their "-": 5 gives
            // "+5", -3 gives "-3" and 0 gives "0". A zero counts as an incoming movement for the
            // last argument.
            return LigneMouvement(date + "  " + Txt(m["NOMZONE"]) + "  " + Txt(m["OBSERVATIONS"]), (q > 0 ? "+" : "") + Nombre(q), q >= 0);
        }).ToList();
        if (lignesMvts.Count == 0) lignesMvts.Add(Ligne("Aucun mouvement.", Police, Gris));
        lignesMvts.Add(LienToutes(nb, "Tous les mouvements du produit", () => TousLesMouvements(reference)));
        Empile(listeMvts, lignesMvts.ToArray());
        cartes.Add(carteMvts);
        return cartes;
    }

    // --- destinataire ------------------------------------------------------------

    private List<Control> DetailDestinataire(long code, string nom)
    {
        var cartes = new List<Control>();
        DataRow? d = Bdd.LitRecherchePremier("DESTINATAIRE", "CODE", code);
        if (d == null) return cartes;

        var (fiche, lignes) = CarteDetail(nom, 160);
        Empile(lignes,
            Ligne((Txt(d["NOM"]) + " " + Txt(d["PRENOM"])).Trim(), PoliceTitre, Texte, 26),
            Info("Ville", (Txt(d["CODEPOSTAL"]) + " " + Txt(d["VILLE"])).Trim()),
            Info("Téléphone", Txt(d["TELEPHONE"])),
            Info("Mobile", Txt(d["MOBILE"])),
            Boutons(("Nouveau BL", NouveauBL, true), ("Retour BL", RetourBL, false), ("Fiche", ModifieSelection, false)));
        cartes.Add(fiche);

        // DEHORS counts the lines still out, with nulls read as 0: a line with 4 delivered and 4
        // returned is not counted, while one with 4 delivered and 1 returned is.
        var bls = Bdd.Requete("SELECT FIRST " + PiecesAffichees + " B.NUMBL, B.NUMEROPIECE, B.DATEBL, COALESCE(B.ENATTENTE, 0) AS ENATTENTE, " +
            "(SELECT COUNT(*) FROM LIGNEBL L WHERE L.NUMBL = B.NUMBL AND COALESCE(L.QUANTITE, 0) - COALESCE(L.QRETOUR, 0) <> 0) AS DEHORS " +
            "FROM BL B WHERE B.CODE = @C ORDER BY B.DATEBL DESC, B.NUMBL DESC", ("@C", code));
        int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM BL WHERE CODE = @C", ("@C", code)));
        // Le BL affiché est celui qu'on a choisi s'il est dans la liste, sinon le plus récent.
        var nums = bls.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["NUMBL"])).ToList();
        // FirstOrDefault gives 0 when there is no BL, so nothing is shown as selected.
        _blAffiche = nums.Contains(_blChoisi) ? _blChoisi : nums.FirstOrDefault();

        var (carteBL, listeBL) = CarteDetail("Derniers bons de livraison", 60);
        var menu = MenuBL();
        var lignesBL = new List<Control>();
        foreach (DataRow r in bls.Rows)
        {
            long num = Convert.ToInt64(r["NUMBL"]);
            string date = r["DATEBL"] is DateTime dt ? dt.ToString("dd/MM/yyyy", Fr) : "";
            // The state is chosen in order: a BL on hold first, then the number of lines still
            // out, for example "2 produit(s) dehors", and "rentré" otherwise.
            string etat = Dec(r["ENATTENTE"]) == 1 ? "en attente" : Dec(r["DEHORS"]) > 0 ? Dec(r["DEHORS"]) + " produit(s) dehors" : "rentré";
            var ligne = LigneMouvement(Txt(r["NUMEROPIECE"]) + "  du " + date + "  ·  " + etat, "", true);
            // Both fields are set on a click, so the next rebuild keeps the same BL; a
            // double-click also opens it with ModifieBL.
            RendPiece(ligne, num == _blAffiche, () => _blChoisi = _blAffiche = num, () => { _blChoisi = _blAffiche = num; ModifieBL(); }, menu);
            lignesBL.Add(ligne);
        }
        if (lignesBL.Count == 0) lignesBL.Add(Ligne("Aucun bon de livraison.", Police, Gris));
        // The panel is refreshed only when the full list reports a change.
        lignesBL.Add(LienToutes(nb, "Tous les bons de livraison", () => { if (FEN_PiecesCommerciales.Affiche(this, false, code, "")) ApresMouvement(); }));
        Empile(listeBL, lignesBL.ToArray());
        cartes.Add(carteBL);
        return cartes;
    }

    // --- fournisseur ------------------------------------------------------------

    private static string EtatCommande(int etat) => etat switch { 1 => "en attente", 2 => "validée", 3 => "soldée", _ => "" };

    private List<Control> DetailFournisseur(string nom)
    {
        var cartes = new List<Control>();
        DataRow? f = Bdd.LitRecherchePremier("FOURNISSEUR", "NOMFOURNISSEUR", nom);
        if (f == null) return cartes;

        var (fiche, lignes) = CarteDetail(nom, 160);
        Empile(lignes,
            Info("Ville", (Txt(f["CODEPOSTAL"]) + " " + Txt(f["VILLE"])).Trim()),
            Info("Téléphone", Txt(f["TELEPHONE"])),
            Info("Mail", Txt(f["EMAIL"])),
            Boutons(("Nouvelle cde", NouvelleCommande, true), ("Réception", ReceptionneCommande, false), ("Fiche", ModifieSelection, false)));
        cartes.Add(fiche);

        var cdes = Bdd.Requete("SELECT FIRST " + PiecesAffichees + " C.NUMCOMMANDE, C.NUMEROPIECE, C.DATECOMMANDE, C.ETATCOMMANDE, C.TOTALHT " +
            "FROM COMMANDEFOURNISSEUR C WHERE C.NOMFOURNISSEUR = @F ORDER BY C.DATECOMMANDE DESC, C.NUMCOMMANDE DESC", ("@F", nom));
        int nb = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM COMMANDEFOURNISSEUR WHERE NOMFOURNISSEUR = @F", ("@F", nom)));
        var nums = cdes.Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["NUMCOMMANDE"])).ToList();
        // Same rule as for the BLs: the clicked order if it is still listed, otherwise the most
        // recent one, or 0 when there are none.
        _cdeAffichee = nums.Contains(_cdeChoisie) ? _cdeChoisie : nums.FirstOrDefault();

        var menu = new ContextMenuStrip { Font = Police };
        menu.Items.Add("Nouvelle commande", null!, (_, _) => Protege(NouvelleCommande));
        menu.Items.Add("Modifier la commande", null!, (_, _) => Protege(ModifieCommande));
        menu.Items.Add("Dupliquer la commande", null!, (_, _) => Protege(DupliqueCommande));
        menu.Items.Add("Supprimer la commande", null!, (_, _) => Protege(SupprimeCommande));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Réceptionner la commande", null!, (_, _) => Protege(ReceptionneCommande));
        menu.Items.Add("Annuler le reliquat", null!, (_, _) => Protege(AnnuleReliquat));
        menu.Items.Add(new ToolStripSeparator());
        // The guard skips labels and printing when no order is listed.
        menu.Items.Add("Étiquettes des produits de la commande", null!, (_, _) => Protege(() => { if (_cdeAffichee != 0) Fen_ChoixEtiquettes.Commande(this, _cdeAffichee); }));
        menu.Items.Add("Imprimer la commande", null!, (_, _) => Protege(() => { if (_cdeAffichee != 0) ImpressionsStock.Commande(this, _cdeAffichee); }));

        var (carteCde, listeCde) = CarteDetail("Dernières commandes", 60);
        var lignesCde = new List<Control>();
        foreach (DataRow r in cdes.Rows)
        {
            long num = Convert.ToInt64(r["NUMCOMMANDE"]);
            string date = r["DATECOMMANDE"] is DateTime dt ? dt.ToString("dd/MM/yyyy", Fr) : "";
            var ligne = LigneMouvement(Txt(r["NUMEROPIECE"]) + "  du " + date + "  ·  " + EtatCommande((int)Dec(r["ETATCOMMANDE"])),
                Dec(r["TOTALHT"]).ToString(Globales.FormatMontant, Fr), true);
            RendPiece(ligne, num == _cdeAffichee, () => _cdeChoisie = _cdeAffichee = num, () => { _cdeChoisie = _cdeAffichee = num; ModifieCommande(); }, menu);
            lignesCde.Add(ligne);
        }
        if (lignesCde.Count == 0) lignesCde.Add(Ligne("Aucune commande.", Police, Gris));
        // The same window as for the BLs, opened with the supplier's name in place of a
        // destinataire code.
        lignesCde.Add(LienToutes(nb, "Toutes les commandes", () => { if (FEN_PiecesCommerciales.Affiche(this, true, 0, nom)) ApresMouvement(); }));
        Empile(listeCde, lignesCde.ToArray());
        cartes.Add(carteCde);
        return cartes;
    }

    // --- à commander --------------------------------------------------------------

    private List<Control> DetailACommander()
    {
        var cartes = new List<Control>();
        var t = _table.DataSource as DataTable;
        // Rows are taken from DefaultView, so the counts follow the grid's current filter; a grid
        // with no table gives zero everywhere.
        var lignes = t?.DefaultView.Cast<DataRowView>().Select(v => v.Row).ToList() ?? new List<DataRow>();
        var (resume, liste) = CarteDetail("Produits à commander", 120);
        Empile(liste,
            Info("Produits listés", lignes.Count.ToString(Fr)),
            Info("À proposer", lignes.Count(r => Dec(r["PROPOSE"]) > 0).ToString(Fr)),
            Info("Fournisseurs", lignes.Select(r => Txt(r["NOMFOURNISSEUR"]).Trim()).Where(n => n != "").Distinct().Count().ToString(Fr)),
            Info("Sans fournisseur", lignes.Count(r => Txt(r["NOMFOURNISSEUR"]).Trim() == "").ToString(Fr)),
            Boutons(("Créer les cdes", CreeCommandes, true), ("Imprimer", ImprimeACommander, false)));
        cartes.Add(resume);
        // Le produit choisi : sa fiche, comme dans la section des produits.
        if (_table.SelectedItem is DataRowView ligne)
            cartes.AddRange(DetailProduit(Txt(ligne["REFERENCE"])));
        return cartes;
    }
}
