/*
 * Drives the program's stock windows end to end against a freshly built database, then checks the
 * rules those windows rely on. The constructor seeds two zones with the post in Atelier, piece
 * counters, one supplier and two products with no stock: VIS (barcode 111) and ECROU (222). Each
 * test opens a real form through Modale, which acts inside the modal window from a timer. Champ
 * and Appelle reach private controls and methods by reflection, while Scanne, Saisit and Refuse
 * imitate the barcode reader and grid typing. Results are read back by SQL, and most tests end
 * with Coherent.
 */
using System.Reflection;
using System.Windows.Forms;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>Les travaux de stock de la fenêtre principale, par les fenêtres du programme, puis les règles
/// sur lesquelles ils reposent. Prix moyens sous 9,22 : Firebird 3 déborde au-delà dans le recalcul du PMP.</summary>
public class StockTests
{
    /// <summary>
    /// Current user's id, read after the database is rebuilt and recorded as author of the
    /// movements that Entree and the offcut test add directly.
    /// </summary>
    private readonly long _moi;

    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts from this same seeded
    /// database and these same default answers.
    /// </summary>
    public StockTests()
    {
        // Must run first: the rows below must land in the new database, and _moi must be read
        // after it exists.
        BaseDeTest.Nouvelle();
        _moi = Globales.gnUtilisateur;
        // Outils.ReponseOuiNon answers the program's yes/no prompts and ReponseChoix its choice
        // prompts. Tests change them before the call that would ask, and several set them back
        // afterwards.
        Outils.ReponseOuiNon = true;
        Outils.ReponseChoix = 0;
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Atelier" });
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Dépôt" });
        // The post's zone: BL scans, flash scans, transfers and inventories work in Atelier. One
        // test empties it to show the inventory then refuses to open.
        ZonePoste.Nom = "Atelier";
        // Both counters start at 1, so the first BL is numbered BL1 and the first order CDF1.
        // After two BLs, NUMEROBL reads 3.
        Bdd.Ajoute("NUMEROPIECE", new Dictionary<string, object> { ["NUMEROBL"] = 1, ["NUMEROCDE"] = 1 });
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "ACME" });
        // Produit writes the price both as purchase price and as PMP. Stock starts at 0, so every
        // quantity asserted later comes from movements.
        Produit("VIS", "111", 2m);
        Produit("ECROU", "222", 1m);
    }

    // ------------------------------------------------------------------ aides

    private static void Produit(string reference, string gencode, decimal prix, decimal mini = 0) =>
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object>
        {
            ["REFERENCE"] = reference, ["LIBPROD"] = "Produit " + reference, ["GENCODE"] = gencode, ["PRIXACHATHT"] = prix,
            ["PMP"] = prix, ["QSTOCK"] = 0m, ["STOCKMINI"] = mini, ["NOMFOURNISSEUR"] = "ACME", ["CONDITIONNEMENT"] = 1m,
        });

    /// <summary>
    /// Wraps Mouvements.Ajoute in a database transaction, as the offcut test does for its
    /// withdrawal. A positive q is an entry; the offcut test passes -1 for a withdrawal.
    /// </summary>
    private void Entree(string reference, decimal q, decimal prix, string zone = "Atelier")
    {
        Bdd.TransactionDebut();
        Mouvements.Ajoute(reference, q, prix, zone, DateTime.Today, "Stock de départ", _moi);
        Bdd.TransactionFin();
    }

    /// <summary>
    /// Stock and Pmp read the values stored on PRODUIT, not a sum of movements. This is why
    /// Coherent can catch a stored stock that drifted from MVTSTOCK. Mouvements.Dec turns the raw
    /// column into a decimal.
    /// </summary>
    private static decimal Stock(string reference) => Mouvements.Dec(Bdd.Valeur("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));
    private static decimal Pmp(string reference) => Mouvements.Dec(Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));
    /// <summary>
    /// Nombre turns a scalar into an int. It serves both for COUNT queries and for reading
    /// ETATCOMMANDE.
    /// </summary>
    private static int Nombre(string sql, params (string, object)[] p) => Convert.ToInt32(Bdd.Valeur(sql, p));

    /// <summary>Le stock de chaque produit est la somme de ses mouvements, toutes zones.</summary>
    private static void Coherent() =>
        Assert.Equal(0, Nombre("SELECT COUNT(*) FROM PRODUIT P WHERE COALESCE(P.QSTOCK, 0) <> COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE), 0)"));

    private static T Cree<T>(params object[] args) where T : Form =>
        (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);

    /// <summary>
    /// Walks from the runtime type up through each base class and asks each one only for the fields
    /// it declares. GetField does not return private fields of a base class, so this walk is needed
    /// to reach controls declared on a parent form.
    /// </summary>
    private static object Champ(object o, string nom)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetField(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } f) return f.GetValue(o);
        // A missing field fails with its name and type rather than a null cast further on.
        throw new MissingFieldException(o.GetType().Name, nom);
    }

    /// <summary>
    /// Same walk for methods: the most derived type that declares the name wins. Overloads of one
    /// name in a single type would make GetMethod throw an ambiguity exception instead.
    /// </summary>
    private static object Appelle(object o, string nom, params object[] args)
    {
        for (var t = o.GetType(); t != null; t = t.BaseType)
            if (t.GetMethod(nom, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } m) return m.Invoke(o, args);
        throw new MissingMethodException(o.GetType().Name, nom);
    }

    /// <summary>Scan d'un code dans le champ code-barres d'une fenêtre, comme la douchette (texte puis Entrée).</summary>
    private static void Scanne(Form f, string code, string methode = "ChercheCB")
    {
        ((TextBox)Champ(f, "SAI_ChampCB")).Text = code;
        // Most forms react to a scan through ChercheCB; Fen_Flash is called with its own Scanne
        // instead.
        Appelle(f, methode);
    }

    /// <summary>Frappe d'une valeur dans une case de grille (la case passe en saisie, comme sous les doigts).</summary>
    private static void Saisit(DataGridView g, DataGridViewCell c, string texte)
    {
        // The cell must be current before BeginEdit. BeginEdit(true) selects the existing text, so
        // the typed value replaces it.
        g.CurrentCell = c;
        if (!g.IsCurrentCellInEditMode) g.BeginEdit(true);
        // When the grid gives no editing control, the value is written straight into the cell so
        // that the check below still applies.
        if (g.EditingControl != null)
        {
            g.EditingControl.Text = texte;
            // Marking the cell dirty makes EndEdit commit the text and run the grid's validation,
            // as a keystroke would.
            g.NotifyCurrentCellDirty(true);
            g.EndEdit();
        }
        else c.Value = decimal.Parse(texte);
        // Proves the value was kept. For example, typing "1" in a return grid must read back 1.
        Assert.Equal(decimal.Parse(texte), Convert.ToDecimal(c.Value));
    }

    /// <summary>Frappe d'une valeur que la grille refuse (message) : la case garde sa valeur d'avant.</summary>
    private static void Refuse(DataGridView g, DataGridViewCell c, string texte)
    {
        // The value before typing, compared afterwards. For example, when 2 screws are out, typing
        // 3 as returned must leave the cell as it was.
        var avant = Mouvements.Dec(c.Value);
        g.CurrentCell = c;
        // Unlike Saisit, this always enters edit mode and assumes an editing control exists;
        // without one, setting Text would throw.
        g.BeginEdit(true);
        g.EditingControl.Text = texte;
        g.NotifyCurrentCellDirty(true);
        g.EndEdit();
        Assert.Equal(avant, Mouvements.Dec(c.Value));
    }

    /// <summary>Lance une ouverture modale du programme et agit dans sa fenêtre F dès qu'elle est visible,
    /// puis la ferme si l'action ne l'a pas fait.</summary>
    internal static R Modale<F, R>(Func<R> ouvre, Action<F> agir) where F : Form
    {
        // The action runs inside the modal loop of ouvre, so its exception is kept here and
        // rethrown after ouvre returns, wrapped with the form's type name.
        Exception erreur = null;
        F vue = null;
        // A Windows Forms timer ticks on the UI thread through the message loop that ShowDialog
        // runs. This lets the callback act while ouvre is still blocked in that dialog.
        var minuteur = new Timer { Interval = 50 };
        minuteur.Tick += (_, _) =>
        {
            // The most recently opened form of type F. For nested calls, this lets the inner
            // Modale find the popup opened over the outer form.
            var f = Application.OpenForms.OfType<F>().LastOrDefault();
            // Elle doit être vue à deux tours de suite : son chargement (Load, Shown) est alors fini.
            if (f == null || !f.Visible) { vue = null; return; }
            if (f != vue) { vue = f; return; }
            // Stopped before acting, so agir runs only once even when it pumps messages itself,
            // for example by opening a nested dialog.
            minuteur.Stop();
            try { agir(f); }
            catch (Exception ex) { erreur = ex; }
            // Closes the form only if agir left it open without a DialogResult. Closing a modal
            // form ends its ShowDialog, so ouvre can return.
            if (!f.IsDisposed && f.Visible && f.DialogResult == DialogResult.None) f.Close();
        };
        // Les messages laissés par les fenêtres des tests précédents sont traités avant d'ouvrir
        // celle-ci : sinon, sous Mono, une fermeture en attente peut la refermer aussitôt.
        Application.DoEvents();
        minuteur.Start();
        // ouvre blocks until the dialog ends. Its value, such as a saved piece number or a success
        // flag, is passed back to the test.
        try { return ouvre(); }
        finally
        {
            // Disposed in finally so that no timer outlives this call, even when ouvre throws.
            minuteur.Dispose();
            // Thrown from finally: if ouvre itself also threw, this exception replaces that one.
            if (erreur != null) throw new Exception("Dans la fenêtre " + typeof(F).Name, erreur);
        }
    }

    /// <summary>
    /// Inserts a delivery recipient and returns its generated CODE, which the BL windows need.
    /// </summary>
    private long Destinataire() => Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "CHANTIER NORD" }, "CODE");

    /// <summary>BL validé par Fen_BL : deux VIS scannées dans la zone du poste.</summary>
    private long BLDeDeuxVis(long code)
    {
        Outils.ReponseOuiNon = false;          // pas d'impression proposée à la fin
        // Scanning 111 twice is expected to give a single line of quantity 2, as the first BL test
        // checks. Fen_BL.Nouveau returns the saved BL's number, and other tests expect 0 when it
        // refuses.
        long num = Modale<Fen_BL, long>(() => Fen_BL.Nouveau(null, code), f => { Scanne(f, "111"); Scanne(f, "111"); Appelle(f, "Enregistre", false); });
        Outils.ReponseOuiNon = true;
        return num;
    }

    /// <summary>Commande fournisseur validée par Fen_CommandeFournisseur : q colis de VIS.</summary>
    private long CommandeDeVis(decimal q, decimal prix = 4m)
    {
        // The scan creates row 0. Quantity and unit price are then written directly into the cell
        // values, without grid editing. The default price of 4 lets the PMP tests work out (10 × 2
        // + 10 × 4) / 20 = 3.
        return Modale<Fen_CommandeFournisseur, long>(() => Fen_CommandeFournisseur.Nouvelle(null, "ACME"), f =>
        {
            Scanne(f, "111");
            var ligne = ((DataGridView)Champ(f, "Table")).Rows[0];
            ligne.Cells["QTE"].Value = q;
            ligne.Cells["PUHT"].Value = prix;
            Appelle(f, "Enregistre", false);
        });
    }

    // ------------------------------------------------------------------ un test par travail

    [Fact]
    public void UnBLValideSortLeStockDeLaZoneDuPoste()
    {
        // 10 in, then a BL of 2 out of the post's zone: 8 remain, both in total and in Atelier.
        Entree("VIS", 10, 2);
        long num = BLDeDeuxVis(Destinataire());

        Assert.NotEqual(0, num);
        // BL1 comes from the NUMEROBL counter the constructor seeded at 1.
        Assert.Equal("BL1", Bdd.Valeur("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", ("@N", num)));
        Assert.Equal(2m, Mouvements.Dec(Bdd.Valeur("SELECT QUANTITE FROM LIGNEBL WHERE NUMBL = @N", ("@N", num))));
        Assert.Equal(8m, Stock("VIS"));
        Assert.Equal(8m, Mouvements.StockZone("VIS", "Atelier"));
        Coherent();
    }

    [Fact]
    public void UnRetourDeBLRameneLeStockEtReduitCeQuiEstDehors()
    {
        // 10 in, 2 sent out on the BL, 1 returned: stock goes back to 9, and the BL line records 1
        // returned.
        Entree("VIS", 10, 2);
        long code = Destinataire();
        long num = BLDeDeuxVis(code);

        Assert.True(Modale<Fen_RetourBL, bool>(() => Fen_RetourBL.Ouvre(null, num), f =>
        {
            var g = (DataGridView)Champ(f, "Table_Reception");
            Saisit(g, g.Rows[0].Cells["Q"], "1");
            Appelle(f, "Valide");
        }));

        Assert.Equal(9m, Stock("VIS"));
        Assert.Equal(1m, Mouvements.Dec(Bdd.Valeur("SELECT QRETOUR FROM LIGNEBL WHERE NUMBL = @N", ("@N", num))));
        // Validating the return releases the BL's lock: BloquePar gives an empty text and VERROU
        // has no rows left.
        Assert.Equal("", Verrous.BloquePar("BL", num));
        Assert.Equal(0, Nombre("SELECT COUNT(*) FROM VERROU"));
        Coherent();

        // Sa copie (Dupliquer BL) part sans rien de retourné.
        Outils.ReponseOuiNon = false;
        // Opens Fen_BL directly with the source BL's number to build a copy, then reads
        // NumBLEnregistre once ShowDialog ends. The copy's line starts with nothing returned.
        long copie = Modale<Fen_BL, long>(() => { using var f = new Fen_BL(0, code, num); f.ShowDialog(); return f.NumBLEnregistre; }, f => Appelle(f, "Enregistre", false));
        Assert.Equal(0m, Mouvements.Dec(Bdd.Valeur("SELECT QRETOUR FROM LIGNEBL WHERE NUMBL = @N", ("@N", copie))));
    }

    [Fact]
    public void UneValeurRefuseeDansLesGrillesDesPiecesNEstPasGardee()
    {
        // A price of one cent keeps the PMP recalculation inside the range noted on the class.
        Entree("VIS", 10, 0.01m);
        long bl = BLDeDeuxVis(Destinataire());
        Assert.True(Modale<Fen_RetourBL, bool>(() => Fen_RetourBL.Ouvre(null, bl), f =>
        {
            var g = (DataGridView)Champ(f, "Table_Reception");
            Refuse(g, g.Rows[0].Cells["Q"], "3");           // 2 seulement sont dehors
            // After the refused 3, a valid 1 is accepted and validated, so the BL later has 1
            // returned.
            Saisit(g, g.Rows[0].Cells["Q"], "1");
            Appelle(f, "Valide");
        }));
        Outils.ReponseOuiNon = false;
        Modale<Fen_BL, bool>(() => Fen_BL.Modifie(null, bl), f =>
        {
            var g = (DataGridView)Champ(f, "Table");
            Refuse(g, g.Rows[0].Cells["QTE"], "0");         // sous le 1 retourné
            Appelle(f, "Enregistre", false);
        });
        // The BL line keeps its 2 because the 0 typed below the returned quantity was refused.
        Assert.Equal(2m, Mouvements.Dec(Bdd.Valeur("SELECT QUANTITE FROM LIGNEBL WHERE NUMBL = @N", ("@N", bl))));

        // An order of 10 at one cent, received below as 4 after -1 is refused.
        long cde = CommandeDeVis(10, 0.01m);
        Assert.True(Modale<Fen_ReceptionCommande, bool>(() => Fen_ReceptionCommande.Receptionne(null, cde), f =>
        {
            var g = (DataGridView)Champ(f, "Table_Reception");
            Refuse(g, g.Rows[0].Cells["Q"], "-1");
            Saisit(g, g.Rows[0].Cells["Q"], "4");
            Appelle(f, "Valide");
        }));
        Modale<Fen_CommandeFournisseur, bool>(() => Fen_CommandeFournisseur.Modifie(null, cde), f =>
        {
            var g = (DataGridView)Champ(f, "Table");
            Refuse(g, g.Rows[0].Cells["QTE"], "3");         // 4 déjà reçus
            Refuse(g, g.Rows[0].Cells["REMISE"], "150");
            Appelle(f, "Enregistre", false);
        });
        Outils.ReponseOuiNon = true;
        // Refused edits leave the order line at 10 and its discount at 0.
        Assert.Equal(10m, Mouvements.Dec(Bdd.Valeur("SELECT QUANTITE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", cde))));
        Assert.Equal(0m, Mouvements.Dec(Bdd.Valeur("SELECT REMISE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", cde))));
        // Stock: 10 in, 2 out on the BL, 1 returned, 4 received, giving 13.
        Assert.Equal(13m, Stock("VIS"));
        Coherent();
    }

    [Fact]
    public void UneCommandeReceptionneeMonteLeStockRecalculeLePMPEtSeSolde()
    {
        Entree("VIS", 10, 2);
        long num = CommandeDeVis(10);
        // After saving, the order is in state 2, the validated state named in the reliquat test.
        // After full reception it moves to state 3.
        Assert.Equal(2, Nombre("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));
        Assert.Equal("CDF1", Bdd.Valeur("SELECT NUMEROPIECE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));

        // Valide without typing any quantity receives all 10 parcels, as the stock of 20 shows.
        Assert.True(Modale<Fen_ReceptionCommande, bool>(() => Fen_ReceptionCommande.Receptionne(null, num), f => Appelle(f, "Valide")));

        Assert.Equal(20m, Stock("VIS"));
        Assert.Equal(3m, Pmp("VIS"));                    // (10 × 2 + 10 × 4) / 20
        Assert.Equal(3, Nombre("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));
        Coherent();
    }

    [Fact]
    public void UnTransfertDeplaceLeStockSansChangerLeTotal()
    {
        Entree("VIS", 10, 2);
        // Moves 4 VIS out of Atelier, the post's zone, into Dépôt.
        Assert.True(Modale<Fen_TransfertInterZone, bool>(() => Fen_TransfertInterZone.Ouvre(null, "VIS"), f =>
        {
            ((ChampCombo)Champ(f, "COMBO_ZONEENTREE")).Valeur = "Dépôt";
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "4";
            Appelle(f, "Transfere");
            // If the form did not record a transfer, this throws with its product, zones, quantity
            // and post zone. Modale rethrows it with the form's name.
            if (!f.Modifie) throw new Exception("Transfert refusé : produit=" + (Champ(f, "_produit") == null ? "null" : "ok") + " sortie=" + ((ChampCombo)Champ(f, "COMBO_ZONESORTIE")).ValeurTexte
                + " entree=" + ((ChampCombo)Champ(f, "COMBO_ZONEENTREE")).ValeurTexte + " q=" + ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur + " zp=" + ZonePoste.Nom);
        }));

        // 6 stay in Atelier and 4 reach Dépôt; the total of 10 is unchanged.
        Assert.Equal(6m, Mouvements.StockZone("VIS", "Atelier"));
        Assert.Equal(4m, Mouvements.StockZone("VIS", "Dépôt"));
        Assert.Equal(10m, Stock("VIS"));
        Coherent();
    }

    [Fact]
    public void UnScanFlashEntreOuSortUneUniteEtUnCodeInconnuNeFaitRien()
    {
        // With false, each scan of 111 enters one unit and the unknown 999 adds nothing. With
        // true, one scan takes one unit out. Net result: 2 − 1 = 1, over 3 movements.
        Assert.True(Modale<Fen_Flash, bool>(() => Fen_Flash.Ouvre(null, false), f => { Scanne(f, "111", "Scanne"); Scanne(f, "111", "Scanne"); Scanne(f, "999", "Scanne"); }));
        Assert.True(Modale<Fen_Flash, bool>(() => Fen_Flash.Ouvre(null, true), f => Scanne(f, "111", "Scanne")));

        Assert.Equal(1m, Mouvements.StockZone("VIS", "Atelier"));
        Assert.Equal(3, Nombre("SELECT COUNT(*) FROM MVTSTOCK"));
        Coherent();
    }

    [Fact]
    public void UnInventaireEnregistreLesEcartsDeLaZoneQueSuitLeSuivi()
    {
        // Atelier holds VIS 10 and ECROU 5, and Dépôt holds VIS 3. The inventory covers only the
        // post's zone.
        Entree("VIS", 10, 2);
        Entree("ECROU", 5, 1);
        Entree("VIS", 3, 2, "Dépôt");
        Assert.True(Modale<Fen_Inventaire, bool>(() => Fen_Inventaire.Ouvre(null), f =>
        {
            // Rows of the form's count table, found through its default view by reference.
            var produits = (DataTable)Champ(f, "_produits");
            // Saisi comme la grille le fait : le total est refait pendant l'édition de la ligne.
            var vis = produits.DefaultView.Cast<DataRowView>().First(v => Mouvements.Txt(v["REFERENCE"]) == "VIS");
            // COMPTE is set while the row is still being edited, and AfficheTotal must already
            // count that pending value as one difference.
            vis.BeginEdit(); vis["COMPTE"] = 7m;
            Appelle(f, "AfficheTotal");
            Assert.EndsWith("dont 1 avec un écart", ((Label)Champ(f, "_total")).Text);
            vis.EndEdit();
            Appelle(f, "Scanne", "222");                // ECROU scanné : 1 compté (au lieu de 5)
            // Valide returns true once the counts are recorded.
            Assert.True((bool)Appelle(f, "Valide"));
        }));

        Assert.Equal(7m, Mouvements.StockZone("VIS", "Atelier"));
        // Dépôt keeps its 3, which shows only the post's zone was counted.
        Assert.Equal(3m, Mouvements.StockZone("VIS", "Dépôt"));
        Assert.Equal(1m, Mouvements.StockZone("ECROU", "Atelier"));
        string date = DateTime.Today.ToString("dd/MM/yyyy");
        // Two exits carry today's date in their remark: VIS 10 to 7 and ECROU 5 to 1. Both counts
        // were below the stock.
        Assert.Equal(2, Nombre("SELECT COUNT(*) FROM MVTSTOCK WHERE OBSERVATIONS = @O", ("@O", "Sortie de stock suite à inventaire du " + date)));
        Coherent();

        // Le suivi des inventaires ouvre la liste des corrections de cet inventaire.
        using var liste = new Fen_MVTSTOCK("", "suite à inventaire du " + date, "Corrections");
        liste.Show();
        Assert.Equal(2, ((DataGridView)Champ(liste, "Liste")).Rows.Count);
    }

    [Fact]
    public void LaRemiseAZeroAnnuleLesStocksParDesMouvementsContraires()
    {
        // Atelier holds VIS 10, and Dépôt holds VIS 3 and ECROU 5.
        Entree("VIS", 10, 2);
        Entree("VIS", 3, 2, "Dépôt");
        Entree("ECROU", 5, 1, "Dépôt");

        Outils.ReponseChoix = 2;                         // la zone Dépôt
        Assert.True(Fen_RAZSTOCK.Ouvre(null));
        // Clearing Dépôt removes 3 VIS and 5 ECROU, leaving the 10 VIS in Atelier.
        Assert.Equal(10m, Stock("VIS"));
        Assert.Equal(0m, Stock("ECROU"));

        Outils.ReponseChoix = 0;                         // toutes les zones
        Assert.True(Fen_RAZSTOCK.Ouvre(null));
        Assert.Equal(0m, Stock("VIS"));
        Assert.False(Fen_RAZSTOCK.Ouvre(null));          // plus rien à remettre à zéro
        Coherent();
    }

    [Fact]
    public void LeRecalculDesStocksLesRemetALaSommeDesMouvements()
    {
        // The stored stock is set wrong, 4 instead of 10 for VIS and NULL for ECROU, so it
        // disagrees with the movements.
        Entree("VIS", 10, 2);
        Bdd.Execute("UPDATE PRODUIT SET QSTOCK = 4 WHERE REFERENCE = 'VIS'");
        Bdd.Execute("UPDATE PRODUIT SET QSTOCK = NULL WHERE REFERENCE = 'ECROU'");

        Outils.ReponseOuiNon = false;
        // When the confirmation is answered no, the recalculation returns false and leaves the
        // stored 4 in place.
        Assert.False(Fen_ControleStock.RecalculeAvecConfirmation());
        Assert.Equal(4m, Stock("VIS"));
        Outils.ReponseOuiNon = true;
        Assert.True(Fen_ControleStock.RecalculeAvecConfirmation());
        Assert.Equal(10m, Stock("VIS"));
        // NULL becomes a real 0, not an absent value.
        Assert.Equal(0m, Mouvements.Dec(Bdd.Valeur("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'ECROU' AND QSTOCK IS NOT NULL")));
        // A second run has nothing left to correct and returns false.
        Assert.False(Fen_ControleStock.RecalculeAvecConfirmation());
    }

    [Theory]
    [InlineData(Fen_ImportExcel.Genre.Produits, "Référence;Libellé;Prix\nBOULON;Boulon de 8;1,5\n")]
    [InlineData(Fen_ImportExcel.Genre.Destinataires, "Nom;Prénom\nDupont;Jean\n")]
    [InlineData(Fen_ImportExcel.Genre.Inventaire, "Référence;Zone;Compté\nvis;atelier;4\n")]
    [InlineData(Fen_ImportExcel.Genre.Entrees, "Référence;Zone;Quantité\nVIS;Atelier;5\n")]
    [InlineData(Fen_ImportExcel.Genre.Sorties, "Référence;Zone;Quantité\nVIS;Atelier;5\n")]
    public void UnImportExcelDeChaqueGenre(Fen_ImportExcel.Genre genre, string csv)
    {
        Entree("VIS", 10, 2);
        // A unique file name in the temp folder, written as UTF-8 so the accented headers read
        // correctly. It is deleted in finally, even when the import fails.
        string fichier = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(fichier, csv, System.Text.Encoding.UTF8);
        try
        {
            Assert.True(Modale<Fen_ImportExcel, bool>(() => Fen_ImportExcel.Ouvre(null, genre), f =>
            {
                ((TextBox)Champ(f, "_fichier")).Text = fichier;
                Appelle(f, "Lit");
                Appelle(f, "Importe");
            }));
        }
        finally { File.Delete(fichier); }

        // Each kind checks its own effect. Products: the label is stored in upper case and a price
        // of 1,5 becomes a PMP of 1.5. Recipients: the name is stored in upper case. Inventory:
        // lowercase vis and atelier are still matched, and a count of 4 sets the stock from 10 to
        // 4. Entries: 10 + 5 = 15. Exits: 10 − 5 = 5.
        switch (genre)
        {
            case Fen_ImportExcel.Genre.Produits:
                Assert.Equal("BOULON DE 8", Bdd.Valeur("SELECT LIBPROD FROM PRODUIT WHERE REFERENCE = 'BOULON'"));
                Assert.Equal(1.5m, Pmp("BOULON"));
                break;
            case Fen_ImportExcel.Genre.Destinataires:
                Assert.Equal(1, Nombre("SELECT COUNT(*) FROM DESTINATAIRE WHERE NOM = 'DUPONT'"));
                break;
            case Fen_ImportExcel.Genre.Inventaire:
                Assert.Equal(4m, Stock("VIS"));
                break;
            case Fen_ImportExcel.Genre.Entrees:
                Assert.Equal(15m, Stock("VIS"));
                break;
            default:
                Assert.Equal(5m, Stock("VIS"));
                break;
        }
        Coherent();
    }

    [Fact]
    public void UneChuteCreeeSeRetrouveParSesDimensionsEtSeSupprimeUneFoisUtilisee()
    {
        // Answering no skips the labels offered after the offcut is created.
        Outils.ReponseOuiNon = false;                    // pas d'étiquettes
        // Fiche_Chutes returns the reference of the product it creates, here one offcut of 1200 ×
        // 600 × 19 in Atelier.
        string reference = Modale<Fiche_Chutes, string>(() => Fiche_Chutes.Ouvre(null), f =>
        {
            ((ChampSaisie)Champ(f, "SAI_LONGUE")).Valeur = "1200";
            ((ChampSaisie)Champ(f, "SAI_LARGE")).Valeur = "600";
            ((ChampSaisie)Champ(f, "SAI_EPAISSE")).Valeur = "19";
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "1";
            ((ChampCombo)Champ(f, "COMBO_ZONE")).Valeur = "Atelier";
            ((Button)Champ(f, "BoutonOK")).PerformClick();
        });
        Assert.NotNull(reference);
        Assert.Equal(1m, Stock(reference));

        // Recherche d'une pièce d'au moins 500 × 1000 : la chute (1200 × 600) convient, dans l'autre sens.
        Assert.Equal(reference, Modale<Fen_RechercheChute, string>(() => Fen_RechercheChute.Ouvre(null), f =>
        {
            ((TextBox)Champ(f, "_lo")).Text = "500";
            ((TextBox)Champ(f, "_la")).Text = "1000";
            Appelle(f, "Cherche");
            Assert.Equal(1, ((DataGridView)Champ(f, "_liste")).Rows.Count);
            Appelle(f, "Choisit");
        }));
        // The search must not have written ERREURS.LOG into the program's folder.
        Assert.False(File.Exists(Path.Combine(Globales.RepDossier, "ERREURS.LOG")));

        Outils.ReponseOuiNon = true;
        // An offcut with stock left is not deleted. After the withdrawal of 1 its stock is 0, so
        // exactly one is removed, along with its product row.
        Assert.Equal(0, Fiche_Chutes.SupprimeUtilisees());
        Bdd.TransactionDebut();
        Mouvements.Ajoute(reference, -1, 0, "Atelier", DateTime.Today, "Chute utilisée", _moi);
        Bdd.TransactionFin();
        Assert.Equal(1, Fiche_Chutes.SupprimeUtilisees());
        Assert.Equal(0, Nombre("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));
    }

    // ------------------------------------------------------------------ les règles

    [Fact]
    public void UnMouvementSaisiModifieOuSupprimeGardeLeStockEtLePMP()
    {
        Entree("VIS", 10, 2);
        // The last argument 1 creates an entry; the exit below passes 2. 10 at 4 on top of 10 at 2
        // gives 20, with a PMP of (10 × 2 + 10 × 4) / 20 = 3.
        using (var f = new Fiche_MVTSTOCK("Création", 0, "VIS", 1))
        {
            f.Show();
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "10";
            ((ChampSaisie)Champ(f, "Sai_PrixAchat")).Valeur = "4";
            Assert.True((bool)Appelle(f, "Valide"));
        }
        Assert.Equal(20m, Stock("VIS"));
        Assert.Equal(3m, Pmp("VIS"));

        // The highest id is the movement just created.
        long id = Convert.ToInt64(Bdd.Valeur("SELECT MAX(IDMVTSTOCK) FROM MVTSTOCK"));
        // Changing that entry to 30 gives 40 in stock, and the PMP is recalculated.
        using (var f = new Fiche_MVTSTOCK("Modif", id, "VIS", 1))
        {
            f.Show();
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "30";
            Assert.True((bool)Appelle(f, "Valide"));
        }
        Assert.Equal(40m, Stock("VIS"));
        Assert.Equal(3.5m, Pmp("VIS"));                  // (10 × 2 + 30 × 4) / 40

        // Une sortie se fait au PMP et ne le change pas.
        using (var f = new Fiche_MVTSTOCK("Création", 0, "VIS", 2))
        {
            f.Show();
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "5";
            Assert.True((bool)Appelle(f, "Valide"));
        }
        Assert.Equal(35m, Stock("VIS"));
        Assert.Equal(3.5m, Pmp("VIS"));
        // The 5 came out of Atelier, the post's zone: 35 − 40 = −5.
        Assert.Equal(-5m, Mouvements.StockZone("VIS", "Atelier") - 40m);

        // Deleting the 30-unit entry leaves 35 − 30 = 5, and the PMP falls back to 2.
        Assert.True(Mouvements.Supprime(id));
        Assert.Equal(5m, Stock("VIS"));
        Assert.Equal(2m, Pmp("VIS"));
        Coherent();
    }

    [Fact]
    public void UnMouvementLieAUnBLNeSeModifieNiNeSeSupprimeALaMain()
    {
        Entree("VIS", 10, 2);
        BLDeDeuxVis(Destinataire());
        // The BL's movement is the one linked to a BL number. It can be neither edited nor deleted
        // by hand, so the stock stays at 8.
        long id = Convert.ToInt64(Bdd.Valeur("SELECT IDMVTSTOCK FROM MVTSTOCK WHERE NUMBL IS NOT NULL"));
        Assert.False(Mouvements.Modifie(null, id));
        Assert.False(Mouvements.Supprime(id));
        Assert.Equal(8m, Stock("VIS"));
    }

    [Fact]
    public void LesPiecesSontNumeroteesALaSuiteEtRefuseesSansParametrage()
    {
        Entree("VIS", 10, 2);
        long code = Destinataire();
        BLDeDeuxVis(code);
        // The second BL takes the next number, BL2, and the counter moves on to 3.
        long second = BLDeDeuxVis(code);
        Assert.Equal("BL2", Bdd.Valeur("SELECT NUMEROPIECE FROM BL WHERE NUMBL = @N", ("@N", second)));
        Assert.Equal(3, Nombre("SELECT NUMEROBL FROM NUMEROPIECE"));

        // Without a numbering row, the setup check fails and a new BL returns 0.
        Bdd.Execute("DELETE FROM NUMEROPIECE");
        Assert.False(FenPiece.ControleParametrage());
        Assert.Equal(0L, Fen_BL.Nouveau(null, code));
        // With no zone for the post, the inventory refuses to open.
        ZonePoste.Nom = "";
        Assert.False(Fen_Inventaire.Ouvre(null));
    }

    [Fact]
    public void UnePieceTenueParUnAutrePosteNeSeTouchePas()
    {
        Entree("VIS", 10, 2);
        long num = BLDeDeuxVis(Destinataire());
        // A lock on this BL held by another post.
        Bdd.Execute("INSERT INTO VERROU (FICHIER, IDENREG, POSTE, PECLEUNIK, DATEHEURE) VALUES ('BL', @I, 'AUTREPOSTE', 1, CURRENT_TIMESTAMP)", ("@I", num.ToString()));

        // The return window refuses to open, the lock still names the other post, and the stock is
        // unchanged.
        Assert.False(Fen_RetourBL.Ouvre(null, num));
        Assert.Equal("AUTREPOSTE", Verrous.BloquePar("BL", num));
        Assert.Equal(8m, Stock("VIS"));
    }

    [Fact]
    public void LaVersionDemoLimiteMouvementsBLCommandesEtProduits()
    {
        // Plus de 300 mouvements : plus de création (le 301e passe encore).
        for (int i = 0; i < 300; i++)
            Bdd.Execute("INSERT INTO MVTSTOCK (REFERENCE, QUANTITE, NOMZONE, ENTREESORTIE) VALUES ('ECROU', 0, 'Atelier', 1)");
        // 300 movements are still allowed; LimiteDemo turns true at the 301st, after which flash
        // scans and inventories refuse to open.
        Assert.False(Mouvements.LimiteDemo());
        Bdd.Execute("INSERT INTO MVTSTOCK (REFERENCE, QUANTITE, NOMZONE, ENTREESORTIE) VALUES ('ECROU', 0, 'Atelier', 1)");
        Assert.True(Mouvements.LimiteDemo());
        Assert.False(Fen_Flash.Ouvre(null, false));
        Assert.False(Fen_Inventaire.Ouvre(null));
        // Once the program is activated the limit no longer applies. The flag is set back because
        // it is shared by later tests.
        Globales.gbActivé = true;
        Assert.False(Mouvements.LimiteDemo());
        Globales.gbActivé = false;

        // Plus de 30 BL, plus de 30 commandes : plus de création.
        long code = Destinataire();
        // 31 BLs and 31 orders inserted directly: new pieces then return 0, and creating orders
        // from items to order gives none.
        for (int i = 0; i < 31; i++)
        {
            Bdd.Execute("INSERT INTO BL (NUMEROPIECE, CODE, ENATTENTE) VALUES (@N, @C, 1)", ("@N", "X" + i), ("@C", code));
            Bdd.Execute("INSERT INTO COMMANDEFOURNISSEUR (NUMEROPIECE, NOMFOURNISSEUR, ETATCOMMANDE) VALUES (@N, 'ACME', 1)", ("@N", "X" + i));
        }
        Assert.Equal(0L, Fen_BL.Nouveau(null, code));
        Assert.Equal(0L, Fen_CommandeFournisseur.Nouvelle(null, "ACME"));
        Assert.Empty(Fen_CommandeFournisseur.CreeDepuisACommander(new List<DataRow>(), ""));

        // Plus de 200 produits : l'import Excel n'en crée plus.
        for (int i = 0; i < 199; i++)
            Bdd.Execute("INSERT INTO PRODUIT (REFERENCE, LIBPROD) VALUES (@R, 'P')", ("@R", "P" + i));
        string fichier = Path.Combine(Path.GetTempPath(), "import-" + Guid.NewGuid().ToString("N") + ".csv");
        File.WriteAllText(fichier, "Référence;Libellé\nNOUVEAU;Nouveau\n");
        try
        {
            Assert.False(Modale<Fen_ImportExcel, bool>(() => Fen_ImportExcel.Ouvre(null, Fen_ImportExcel.Genre.Produits), f =>
            {
                ((TextBox)Champ(f, "_fichier")).Text = fichier;
                Appelle(f, "Lit");
                Appelle(f, "Importe");
            }));
        }
        finally { File.Delete(fichier); }
        Assert.Equal(0, Nombre("SELECT COUNT(*) FROM PRODUIT WHERE REFERENCE = 'NOUVEAU'"));
    }

    [Fact]
    public void LesEtatsDeCommandeEtLeReliquat()
    {
        // Firebird 3 calcule le total de l'annulation du reliquat (Q × PU × (100 - remise)) sur 18
        // décimales : il déborde dès 9,22 ; d'où un prix de colis d'un centime.
        Entree("VIS", 10, 0.01m);
        // An order of 10 parcels on top of 10 already in stock.
        long num = CommandeDeVis(10, 0.01m);
        // Réception partielle : 4 colis sur 10, la commande reste validée (2) avec un reliquat.
        Assert.True(Modale<Fen_ReceptionCommande, bool>(() => Fen_ReceptionCommande.Receptionne(null, num), f =>
        {
            var g = (DataGridView)Champ(f, "Table_Reception");
            Saisit(g, g.Rows[0].Cells["Q"], "4");
            Appelle(f, "Valide");
        }));
        Assert.Equal(2, Nombre("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));
        // 10 + 4 received = 14.
        Assert.Equal(14m, Stock("VIS"));
        // Une commande reçue en partie ne se supprime plus ; son reliquat s'annule et elle est soldée.
        Assert.False(Fen_CommandeFournisseur.Supprime(num));
        Assert.True(Fen_CommandeFournisseur.AnnuleReliquat(num));
        Assert.Equal(3, Nombre("SELECT ETATCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));
        // Cancelling the remainder cuts the line down to the 4 received. A second cancellation and
        // any further reception are refused.
        Assert.Equal(4m, Mouvements.Dec(Bdd.Valeur("SELECT QUANTITE FROM LIGNECDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num))));
        Assert.False(Fen_CommandeFournisseur.AnnuleReliquat(num));
        Assert.False(Fen_ReceptionCommande.Receptionne(null, num));
        Coherent();
    }

    [Fact]
    public void AvecLeBadgeObligatoireCEstLePorteurDuBadgeQuiValide()
    {
        Entree("VIS", 10, 2);
        // Company setting that makes the badge scan mandatory, and one person holding badge B42.
        Bdd.Ajoute("SOCIETE", new Dictionary<string, object> { ["NOMSOCIETE"] = "SOC", ["SCANCBUTILISATEURPC"] = 1 });
        long porteur = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Badgé", ["CODEBARRE"] = "B42" }, "PECLEUNIK");

        // Le mode FLASH ne demande personne : il est refusé.
        Assert.False(Fen_Flash.Ouvre(null, false));

        Assert.True(Modale<Fen_TransfertInterZone, bool>(() => Fen_TransfertInterZone.Ouvre(null, "VIS"), f =>
        {
            ((ChampCombo)Champ(f, "COMBO_ZONEENTREE")).Valeur = "Dépôt";
            ((ChampSaisie)Champ(f, "Sai_Quantite")).Valeur = "1";
            // Transfere opens the badge popup modally, so a nested Modale enters B42 and looks it
            // up while the transfer form waits.
            Modale<Popup_VerrouilleCBUser, int>(() => { Appelle(f, "Transfere"); return 0; }, p =>
            {
                ((TextBox)Champ(p, "_badge")).Text = "B42";
                Appelle(p, "Cherche");
            });
        }));
        // The transfer's exit and entry are both recorded under the badge holder.
        Assert.Equal(2, Nombre("SELECT COUNT(*) FROM MVTSTOCK WHERE PECLEUNIK = @P", ("@P", porteur)));

        // Badge inconnu : rien n'est enregistré.
        Modale<Fen_TransfertInterZone, bool>(() => Fen_TransfertInterZone.Ouvre(null, "VIS"), f =>
        {
            ((ChampCombo)Champ(f, "COMBO_ZONEENTREE")).Valeur = "Dépôt";
            Modale<Popup_VerrouilleCBUser, int>(() => { Appelle(f, "Transfere"); return 0; }, p =>
            {
                ((TextBox)Champ(p, "_badge")).Text = "INCONNU";
                Appelle(p, "Cherche");
            });
        });
        // Only the first Entree and the two transfer movements exist.
        Assert.Equal(3, Nombre("SELECT COUNT(*) FROM MVTSTOCK"));
    }

    [Fact]
    public void LEtatDuStockValoriseAuPMPParZoneEtFamille()
    {
        Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "VISSERIE" });
        Bdd.Execute("UPDATE PRODUIT SET FAMILLE = 'VISSERIE' WHERE REFERENCE = 'VIS'");
        Entree("VIS", 10, 2);
        Entree("VIS", 5, 2, "Dépôt");
        Entree("ECROU", 4, 1, "Dépôt");

        // Lit is reached by reflection with a zone, a family and a flag. Dépôt alone is worth VIS
        // 5 × 2 = 10 and ECROU 4 × 1 = 4.
        var etat = (DataTable)typeof(Fen_EtatStock).GetMethod("Lit", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "Dépôt", "", false });
        Assert.Equal(new[] { 4m, 10m }, etat.Rows.Cast<DataRow>().Select(r => Mouvements.Dec(r["VALEUR"])).OrderBy(v => v));
        // The family is matched regardless of case: all VIS across both zones, 15 × 2 = 30.
        etat = (DataTable)typeof(Fen_EtatStock).GetMethod("Lit", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { "", "visserie", false });
        Assert.Equal(30m, Mouvements.Dec(Assert.Single(etat.Rows.Cast<DataRow>())["VALEUR"]));
    }
}
