/*
 * Exercises the desktop windows for real under Xvfb against a fresh test database built in the
 * constructor. Pilote shows a form modally and runs the test's action from inside its message
 * loop. Attrape arms an Application.Idle handler that catches the next modal window opened by the
 * code under test. Both close any window left open and let the assertions run once the modal call
 * returns. Helpers such as Tous, Champ, Combo, Clic, Liste and Choisit find controls by type and
 * label, and Lit reads results back from the database. The tests cover record forms, lists,
 * tables, locks and analysis windows, checking the rows written as well as the text shown.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Le cadre des fenêtres, à travers les fiches, tableaux et listes du programme : chaque fenêtre
/// est ouverte pour de bon (sous Xvfb), remplie comme le ferait l'utilisateur, puis validée.
/// </summary>
public class CadreTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts from a new database.
    /// </summary>
    public CadreTests() => BaseDeTest.Nouvelle();

    // ---------------------------------------------------------------- conduite des fenêtres

    /// <summary>Ouvre la fenêtre en modal, joue l'action une fois affichée ; une fenêtre restée ouverte est fermée (Cancel).</summary>
    private static DialogResult Pilote(Form f, Action<Form> action)
    {
        Exception erreur = null;
        // BeginInvoke defers the action until the modal loop is running; calling it in Shown
        // directly would act before the form is fully laid out.
        f.Shown += (_, _) => f.BeginInvoke(new Action(() =>
        {
            // La fenêtre finit de se poser (la première d'un lancement est la plus lente).
            for (int i = 0; i < 5; i++) Application.DoEvents();
            // An exception thrown inside the modal loop is kept and rethrown after ShowDialog
            // returns, so the window always closes and the failure reaches the test.
            try { action(f); }
            catch (Exception ex) { erreur = ex; }
            // Closing a still-visible form makes ShowDialog return Cancel, which is how tests
            // detect that validation kept the form open.
            if (f.Visible) f.Close();
        }));
        DialogResult r = f.ShowDialog();
        if (erreur != null) throw new Exception("Action sur la fenêtre", erreur);
        return r;
    }

    /// <summary>
    /// Depth-first, parent before children, over every descendant; the root itself is not included.
    /// </summary>
    internal static IEnumerable<Control> Tous(Control racine)
        => racine.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tous(c)));

    /// <summary>
    /// Matches on the exact label, and throws if no field has that label.
    /// </summary>
    private static ChampSaisie Champ(Control f, string libelle) => Tous(f).OfType<ChampSaisie>().First(c => c.Libelle == libelle);

    private static ChampCombo Combo(Control f, string libelle) => Tous(f).OfType<ChampCombo>().First(c => c.Libelle == libelle);

    /// <summary>
    /// Matches the exact button text; PerformClick runs the same handler a user click would.
    /// </summary>
    private static void Clic(Control f, string texte) => Tous(f).OfType<Button>().First(b => b.Text == texte).PerformClick();

    private static T Liste<T>(Control f) where T : Control => Tous(f).OfType<T>().First();

    private static object Lit(string sql, params (string, object)[] p) => Bdd.Valeur(sql, p);

    /// <summary>Joue l'action sur la prochaine fenêtre T affichée (ouverte en modal par le code testé).</summary>
    internal static void Attrape<T>(Action<T> action) where T : Form
    {
        void Inactif(object s, EventArgs e)
        {
            // Takes the most recently opened visible T, and waits for a later idle event while
            // none is shown.
            if (Application.OpenForms.OfType<T>().LastOrDefault() is not { Visible: true } f) return;
            // Unsubscribes before running the action, so a modal opened by the action cannot fire
            // this handler again.
            Application.Idle -= Inactif;
            try { action(f); }
            finally { if (f.Visible) f.Close(); }
        }
        Application.Idle += Inactif;
    }

    /// <summary>Choisit dans la grille la ligne dont la colonne vaut valeur.</summary>
    private static void Choisit(Form f, string colonne, object valeur)
    {
        SfDataGrid g = Liste<SfDataGrid>(f);
        // The grid must be bound to a DataTable; the row is found in its default view with
        // Outils.ValeursEgales and becomes the selected item.
        g.SelectedItem = ((DataTable)g.DataSource).DefaultView.Cast<DataRowView>().First(v => Outils.ValeursEgales(v[colonne], valeur));
    }

    // ---------------------------------------------------------------- fiches

    [Fact]
    public void UnFournisseurCreePuisRenommeEmporteSesProduits()
    {
        using (var f = new Fiche_Fournisseur("Création"))
        {
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                // Surrounding spaces are trimmed from the key before it is saved and returned in
                // Valeur.
                Champ(f, "Fournisseur").Valeur = "  Scierie Dupont ";
                Champ(f, "Ville").Valeur = "Lyon";
                Clic(f, "OK");
            }));
            Assert.Equal("Scierie Dupont", f.Valeur);
        }
        Assert.Equal("Lyon", Lit("SELECT VILLE FROM FOURNISSEUR WHERE NOMFOURNISSEUR = @N", ("@N", "Scierie Dupont")));
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "P1", ["NOMFOURNISSEUR"] = "Scierie Dupont" });

        // Renommer la clé : la ligne lue à l'ouverture est mise à jour, et ses produits la suivent.
        using (var f = new Fiche_Fournisseur("Modif", "Scierie Dupont"))
        {
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Assert.Equal("Lyon", Champ(f, "Ville").Valeur);
                Champ(f, "Fournisseur").Valeur = "Scierie Martin";
                Clic(f, "OK");
            }));
            Assert.Equal("Scierie Martin", f.Valeur);
        }
        Assert.Equal(1, Convert.ToInt32(Lit("SELECT COUNT(*) FROM FOURNISSEUR")));
        Assert.Equal("Scierie Martin", Lit("SELECT NOMFOURNISSEUR FROM PRODUIT WHERE REFERENCE = 'P1'"));
    }

    [Fact]
    public void UnChampObligatoireVideOuUnDoublonLaisseLaFicheOuverte()
    {
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "Bois SA" });
        bool ouverteApresVide = false, ouverteApresDoublon = false;
        using (var f = new Fiche_Fournisseur("Création"))
            Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
            {
                // A blank name, then a name differing from an existing one only in case, are each
                // refused with the form left open; ShowDialog ends in Cancel and nothing is added.
                Champ(f, "Fournisseur").Valeur = "   ";
                Clic(f, "OK");
                ouverteApresVide = f.Visible;
                Champ(f, "Fournisseur").Valeur = "BOIS sa";
                Clic(f, "OK");
                ouverteApresDoublon = f.Visible;
            }));
        Assert.True(ouverteApresVide);
        Assert.True(ouverteApresDoublon);
        Assert.Equal(1, Convert.ToInt32(Lit("SELECT COUNT(*) FROM FOURNISSEUR")));
    }

    [Fact]
    public void UnDestinataireCreeRecoitSonCodeEtSeRelit()
    {
        long code;
        using (var f = new Fiche_Destinataire("Création"))
        {
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                // The code is shown as a placeholder until saving assigns it; CodeEnregistre then
                // holds the new key.
                Assert.Equal("(attribué à l'enregistrement)", Champ(f, "Code").Valeur);
                Champ(f, "Nom").Valeur = "Chantier Nord";
                Champ(f, "Code postal").Valeur = "69001";
                Champ(f, "Observations").Valeur = "Accès par la cour";
                Clic(f, "OK");
            }));
            code = f.CodeEnregistre;
        }
        Assert.NotEqual(0, code);
        using (var f = new Fiche_Destinataire("Modif", code))
            Pilote(f, _ =>
            {
                Assert.Equal("Chantier Nord", Champ(f, "Nom").Valeur);
                Assert.Equal(code.ToString(), Champ(f, "Code").Valeur);
                Assert.Equal("Accès par la cour", Champ(f, "Observations").Valeur);
            });
    }

    [Fact]
    public void UneFicheDontLEnregistrementADisparuSeFerme()
    {
        // Key 999 does not exist, so the form is expected to close itself.
        using var f = new Fiche_Destinataire("Modif", 999);
        bool fermeeParLeTest = false;
        // The timer only ensures the test cannot hang; the flag proves the form closed without it.
        using var minuteur = new System.Windows.Forms.Timer { Interval = 3000 };
        minuteur.Tick += (_, _) => { minuteur.Stop(); if (!f.IsDisposed && f.Visible) { fermeeParLeTest = true; f.Close(); } };
        minuteur.Start();
        Assert.Equal(DialogResult.Cancel, f.ShowDialog());
        Assert.False(fermeeParLeTest);
    }

    [Fact]
    public void LeCodePostalConnuRemplitLaVille()
    {
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "A", ["CODEPOSTAL"] = "38000", ["VILLE"] = "Grenoble" });
        using var f = new Fiche_Destinataire("Création");
        Pilote(f, _ =>
        {
            // Moving focus away from the postal code triggers the lookup, here matched against a
            // supplier's postal code and city; DoEvents lets the focus events run.
            Champ(f, "Code postal").Saisie.Focus();
            Champ(f, "Code postal").Valeur = "38000";
            Champ(f, "Ville").Saisie.Focus();
            Application.DoEvents();
            Assert.Equal("Grenoble", Champ(f, "Ville").Valeur);
        });
    }

    [Fact]
    public void LeMotDePasseChangeSeulementAvecLAncien()
    {
        long id = Globales.gnUtilisateur;
        // Stores the fingerprint of "ancien" through the same routine the window uses to check it.
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P", ("@L", Demarrage.EmpreinteMotDePasse("ancien")), ("@P", id));
        using (var f = new FEN_ModifPasse(id))
            Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
            {
                // A wrong old password leaves the stored fingerprint unchanged and keeps the
                // window open, so it ends in Cancel.
                Champ(f, "Ancien Mot de passe :").Valeur = "faux";
                Champ(f, "Nouveau Mot de passe :").Valeur = "neuf";
                Champ(f, "Confirmation Nouveau :").Valeur = "neuf";
                Clic(f, "OK");
            }));
        Assert.Equal(Demarrage.EmpreinteMotDePasse("ancien"), Lit("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)));
        using (var f = new FEN_ModifPasse(id))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Ancien Mot de passe :").Valeur = "ancien";
                Champ(f, "Nouveau Mot de passe :").Valeur = "neuf";
                Champ(f, "Confirmation Nouveau :").Valeur = "neuf";
                Clic(f, "OK");
            }));
        Assert.Equal(Demarrage.EmpreinteMotDePasse("neuf"), Lit("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", id)));
    }

    [Fact]
    public void LesNumerosDePiecesSeCreentPuisNeDescendentPas()
    {
        using (var f = new Fiche_NumeroPiece("Création"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Prochain n° de BL").Valeur = "120";
                Clic(f, "OK");
            }));
        Assert.Equal(120L, Convert.ToInt64(Lit("SELECT NUMEROBL FROM NUMEROPIECE")));
        using (var f = new Fiche_NumeroPiece("Modif"))
            Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
            {
                Assert.Equal("120", Champ(f, "Prochain n° de BL").Valeur);
                // Lowering the next delivery note number from 120 to 80 is refused, and the value
                // stays at 120.
                Champ(f, "Prochain n° de BL").Valeur = "80";
                Clic(f, "OK");
            }));
        Assert.Equal(120L, Convert.ToInt64(Lit("SELECT NUMEROBL FROM NUMEROPIECE")));
    }

    [Fact]
    public void UnFormatDEtiquettesPartDesValeursParDefaut()
    {
        using (var f = new Fiche_ETIQUETTE("Création"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Nom du format").Valeur = "Planche 65";
                // The height is typed with a decimal comma and stored as 29.7, while the untouched
                // fields keep their defaults: width 38 and 5 across.
                Champ(f, "Hauteur d'une étiquette").Valeur = "29,7";
                Clic(f, "OK");
            }));
        DataRow r = Bdd.LitRecherchePremier("ETIQUETTE", "NOMFORMAT", "Planche 65");
        Assert.Equal(38m, Convert.ToDecimal(r["LARGEUR"]));
        Assert.Equal(29.7m, Convert.ToDecimal(r["HAUTEUR"]));
        Assert.Equal(5, Convert.ToInt32(r["NBLARGEUR"]));
    }

    // ---------------------------------------------------------------- listes

    [Fact]
    public void LaValorisationDUnBLListeSesLignesEtTotaliseLeCout()
    {
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Client" }, "CODE");
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "A", ["LIBPROD"] = "Planche", ["PMP"] = 2.5m });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "B", ["LIBPROD"] = "Vis", ["PMP"] = 0.1m });
        // Cost trace: line A is (4 out - 1 returned) × 2.5 = 7.50, line B is 10 × 0.1 = 1.00, so
        // the total is 8.50 over 2 lines.
        long bl = Bdd.AjouteId("BL", new Dictionary<string, object> { ["CODE"] = code, ["NUMEROPIECE"] = "BL7", ["DATEBL"] = DateTime.Today, ["ENATTENTE"] = 0 }, "NUMBL");
        Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "A", ["LIBPROD"] = "Planche", ["QUANTITE"] = 4m, ["QRETOUR"] = 1m });
        Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "B", ["LIBPROD"] = "Vis", ["QUANTITE"] = 10m });
        string total = "";
        int lignes = 0;
        // DuBL ouvre la liste lui-même : elle est lue puis fermée dès qu'elle est affichée.
        Application.Idle += Attrape;
        void Attrape(object s, EventArgs e)
        {
            if (Application.OpenForms.OfType<Fen_Valorisation>().FirstOrDefault() is not { Visible: true } fen) return;
            Application.Idle -= Attrape;
            lignes = Liste<DataGridView>(fen).Rows.Count;
            total = Tous(fen).OfType<Label>().First(l => l.Text.Contains("Coût total")).Text;
            fen.Close();
        }
        Fen_Valorisation.DuBL(null, bl);
        Assert.Equal(2, lignes);
        Assert.Equal("2 ligne(s)     Coût total : 8,50 €", total);
    }

    [Fact]
    public void LaPurgeSupprimeLesProduitsCochesEtLeurNombreSeCompte()
    {
        // Only the product flagged PLUSAUTILISER with zero stock is offered for purging, so one
        // row is listed.
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "VIEUX", ["PLUSAUTILISER"] = 1, ["QSTOCK"] = 0m });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "ACTIF", ["PLUSAUTILISER"] = 0, ["QSTOCK"] = 0m });
        bool modifie = false;
        Application.Idle += Attrape;
        void Attrape(object s, EventArgs e)
        {
            if (Application.OpenForms.OfType<FEN_PurgeProduit>().FirstOrDefault() is not { Visible: true } fen) return;
            Application.Idle -= Attrape;
            Assert.Equal(1, Liste<DataGridView>(fen).Rows.Count);
            Clic(fen, "Tout cocher");
            Assert.StartsWith("1 produit(s)     1 coché(s)", Tous(fen).OfType<Label>().First(l => l.Text.Contains("coché")).Text);
            Clic(fen, "Supprimer les produits cochés");
            fen.Close();
        }
        modifie = FEN_PurgeProduit.Ouvre(null);
        Assert.True(modifie);
        // LIST aggregates the remaining references; only the active product is left.
        Assert.Equal("ACTIF", Lit("SELECT LIST(REFERENCE) FROM PRODUIT"));
    }

    // ---------------------------------------------------------------- règles

    [Fact]
    public void UnVerrouTenuParUnAutrePosteRefuseLaPiece()
    {
        // A free lock is taken and reports an empty holder, and taking it again from the same
        // station also succeeds.
        Assert.True(Verrous.Bloque("BL", 5, out string tenu));
        Assert.Equal("", tenu);
        Assert.True(Verrous.Bloque("BL", 5, out _));       // repris par le même poste
        Assert.Equal("", Verrous.BloquePar("BL", 5));
        Verrous.Debloque("BL", 5);
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM VERROU")));

        Bdd.Execute("INSERT INTO VERROU (FICHIER, IDENREG, POSTE) VALUES ('BL', '6', 'PC-ATELIER')");
        // A lock held by another station is refused and its holder reported, and Debloque from
        // here leaves it in place.
        Assert.False(Verrous.Bloque("BL", 6, out tenu));
        Assert.Equal("PC-ATELIER", tenu);
        Assert.Equal("PC-ATELIER", Verrous.BloquePar("BL", 6));
        Verrous.Debloque("BL", 6);                          // ne rend pas le verrou d'un autre
        Assert.Equal("PC-ATELIER", Verrous.BloquePar("BL", 6));
        // Locks are per table and key, so the same key under another table is free.
        Assert.True(Verrous.Bloque("COMMANDEFOURNISSEUR", 6, out _));
    }

    [Fact]
    public void UnTexteMetierChoisiSAjouteALaFinDuTexte()
    {
        long id = Bdd.AjouteId("COMMENTAIRE", new Dictionary<string, object> { ["LIBCOMMENTAIRE"] = "Livrer avant 8 h" }, "IDCOMMENTAIRE");
        string rendu = null;
        Application.Idle += Attrape;
        void Attrape(object s, EventArgs e)
        {
            if (Application.OpenForms.OfType<Popup_Commentaire>().FirstOrDefault() is not { Visible: true } fen) return;
            Application.Idle -= Attrape;
            Liste<ListBox>(fen).SelectedIndex = 0;
            Clic(fen, "Ajouter");
        }
        // The chosen text is appended on a new line after the existing text, while Annuler returns
        // the text unchanged.
        rendu = Popup_Commentaire.Ouvre(null, "Chantier B");
        Assert.Equal("Chantier B" + Environment.NewLine + "Livrer avant 8 h", rendu);

        Application.Idle += Annule;
        void Annule(object s, EventArgs e)
        {
            if (Application.OpenForms.OfType<Popup_Commentaire>().FirstOrDefault() is not { Visible: true } fen) return;
            Application.Idle -= Annule;
            Clic(fen, "Annuler");
        }
        Assert.Equal("Chantier B", Popup_Commentaire.Ouvre(null, "Chantier B"));
    }

    // ---------------------------------------------------------------- tableaux

    [Fact]
    public void UneFamilleRenommeeDansSonTableauEmporteSesSousFamilles()
    {
        Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois" });
        Bdd.Ajoute("SOUSFAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois", ["SOUSFAMILLE"] = "Chêne" });
        using var t = new Fen_FamilleTableau();
        Pilote(t, _ =>
        {
            // Attrape is armed before the click because "+" opens the record form modally and
            // blocks until it is closed.
            Attrape<Fiche_FAMILLE>(f => { Champ(f, "Famille").Valeur = "Bois massif"; Clic(f, "OK"); });
            Clic(t, "+");
            // The table reloads after the add, in key order, showing both families.
            Assert.Equal(new[] { "Bois", "Bois massif" }, ((DataTable)Liste<SfDataGrid>(t).DataSource).Rows.Cast<DataRow>().Select(r => (string)r["FAMILLE"]));
            Choisit(t, "FAMILLE", "Bois");
            Attrape<Fiche_FAMILLE>(f => { Assert.Equal("Bois", Champ(f, "Famille").Valeur); Champ(f, "Famille").Valeur = "Résineux"; Clic(f, "OK"); });
            Clic(t, "M");
            Assert.Equal("Résineux", ((DataRowView)Liste<SfDataGrid>(t).SelectedItem)["FAMILLE"]);
        });
        // Renaming "Bois" updates its subfamily and leaves no row with the old name; Modifie
        // reports the change to the caller.
        Assert.True(t.Modifie);
        Assert.Equal("Résineux", Lit("SELECT FAMILLE FROM SOUSFAMILLE"));
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM FAMILLE WHERE FAMILLE = 'Bois'")));
    }

    [Fact]
    public void UnDoublonDeCleEstRefuseSansRienEcrire()
    {
        Bdd.Ajoute("UNITEMESURE", new Dictionary<string, object> { ["UNITE"] = "KG", ["LIBELLE"] = "Kilogramme" });
        using var f = new Fiche_UNITEMESURE("Création");
        // A duplicate unit key is refused, the form stays open and ends in Cancel, and the
        // existing description is untouched.
        Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
        {
            Champ(f, "Unité").Valeur = "KG";
            Champ(f, "Descriptif").Valeur = "Autre";
            Clic(f, "OK");
        }));
        Assert.Equal("Kilogramme", Lit("SELECT LIBELLE FROM UNITEMESURE"));
    }

    [Fact]
    public void UneSousFamilleSeCreeDansLeTableauDeSaFamille()
    {
        Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Métal" });
        using var t = new Fen_SousFamilleTableau("Métal");
        Pilote(t, _ =>
        {
            // Opened for one family, the table creates the subfamily under that family and selects
            // the new row.
            Attrape<Fiche_SOUSFAMILLE>(f => { Champ(f, "Sous-famille").Valeur = "Acier"; Clic(f, "OK"); });
            Clic(t, "+");
            Assert.Equal("Acier", ((DataRowView)Liste<SfDataGrid>(t).SelectedItem)["SOUSFAMILLE"]);
        });
        Assert.Equal("Métal", Lit("SELECT FAMILLE FROM SOUSFAMILLE WHERE SOUSFAMILLE = 'Acier'"));
    }

    [Fact]
    public void UneZoneCreeeSeLieACePoste()
    {
        using var t = new Fen_ZoneTableau();
        Pilote(t, _ =>
        {
            Attrape<Fiche_ZONESTOCKAGE>(f => { Champ(f, "Nom de la zone de stockage").Valeur = "Dépôt"; Clic(f, "OK"); });
            Clic(t, "+");
            // The "Ce PC" button binds the selected zone to this station, read back through
            // ZonePoste.Nom.
            Tous(t).OfType<BoutonCampinGest>().First(b => b.Text.StartsWith("Ce PC")).PerformClick();
        });
        Assert.Equal("Dépôt", ZonePoste.Nom);
        Assert.Equal("Dépôt", Lit("SELECT NOMZONE FROM ZONESTOCKAGE"));
    }

    [Fact]
    public void LeDernierSuperviseurNeRecoitPasDeGroupware()
    {
        long groupe;
        using (var g = new Fen_GroupwareTableau())
        {
            Pilote(g, _ =>
            {
                Attrape<Fiche_GROUPWARE>(f =>
                {
                    Champ(f, "Nom du Groupware").Valeur = "Magasiniers";
                    // Only the checked right is set: C_PRODUIT becomes 1 and S_PRODUIT stays 0.
                    Tous(f).OfType<CheckBox>().First(c => c.Text == "Peut créer des produits").Checked = true;
                    Clic(f, "OK");
                });
                Clic(g, "+");
            });
        }
        DataRow gw = Bdd.LitRecherchePremier("GROUPWARE", "NOMGROUPWARE", "Magasiniers");
        groupe = Convert.ToInt64(gw["IDGROUPWARE"]);
        Assert.Equal(1, Convert.ToInt32(gw["C_PRODUIT"]));
        Assert.Equal(0, Convert.ToInt32(gw["S_PRODUIT"]));

        long moi = Globales.gnUtilisateur;
        using (var t = new Fen_PersonneTableau())
            Pilote(t, _ =>
            {
                // Le seul superviseur : le groupe est refusé.
                Choisit(t, "PECLEUNIK", moi);
                Attrape<Fiche_Personne>(f => { Liste<ChampCombo>(f).Valeur = groupe; Clic(f, "OK"); });
                Clic(t, "M");
                // Un second collaborateur, créé sans groupe : le premier peut alors en recevoir un.
                Attrape<Fiche_Personne>(f => { Champ(f, "Nom").Valeur = "Bernard"; Clic(f, "OK"); });
                Clic(t, "+");
                Choisit(t, "PECLEUNIK", moi);
                Attrape<Fiche_Personne>(f => { Liste<ChampCombo>(f).Valeur = groupe; Clic(f, "OK"); });
                Clic(t, "M");
            });
        Assert.Equal(groupe, Convert.ToInt64(Lit("SELECT IDGROUPWARE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", moi))));
        // The new person was saved without a group, so the column stays NULL.
        Assert.Equal(DBNull.Value, Lit("SELECT IDGROUPWARE FROM PERSONNE WHERE NOMPRENOM = 'Bernard'"));
    }

    [Fact]
    public void LaListeDesReferencesChercheParMotsAvecLeStockDeLaZone()
    {
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Z1" });
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Z2" });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "VIS-4X40", ["LIBPROD"] = "Vis inox tête fraisée", ["QSTOCK"] = 12m });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "VIS-5X60", ["LIBPROD"] = "Vis acier", ["QSTOCK"] = 3m });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "VIS-OLD", ["LIBPROD"] = "Vis inox", ["PLUSAUTILISER"] = 1 });
        // The stock shown is per zone: Z1 holds 10 of VIS-4X40, although its total QSTOCK is 12.
        foreach (var (zone, q) in new[] { ("Z1", 10m), ("Z2", 2m) })
            Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object> { ["REFERENCE"] = "VIS-4X40", ["NOMZONE"] = zone, ["QUANTITE"] = q, ["DATEMVT"] = DateTime.Today, ["ENTREESORTIE"] = 1 });
        using var proprietaire = new Form();
        proprietaire.Show();
        using var popup = new Popup_ProduitparRef("Z1");
        string choisi = null;
        popup.Choisi += r => choisi = r;
        Rectangle ecran = new(0, 0, 1024, 710);
        // Both words must match in any order, and the retired VIS-OLD is left out, so one line
        // remains.
        popup.Liste("inox vis", proprietaire, new Point(10, 700), new Point(10, 680), ecran);
        Assert.True(popup.Visible);
        Assert.Equal("VIS-4X40", popup.Selection);
        // Trop bas pour tenir sous la cellule : la liste s'ouvre au-dessus.
        Assert.Equal(680 - popup.Height, popup.Top);
        ListBox l = Liste<ListBox>(popup);
        Assert.Equal(1, l.Items.Count);
        Assert.Contains("Stock = 10", l.Items[0].ToString());
        popup.Liste("vis", proprietaire, new Point(10, 100), new Point(10, 80), ecran);
        Assert.Equal(100, popup.Top);
        // Moving five rows from the first of the two matches ends on the last one.
        popup.Deplace(5);
        Assert.Equal("VIS-5X60", popup.Selection);
        // Blank text hides the list without raising Choisi.
        popup.Liste("   ", proprietaire, new Point(10, 100), new Point(10, 80), ecran);
        Assert.False(popup.Visible);
        Assert.Null(choisi);
    }

    // ---------------------------------------------------------------- produit, société

    [Fact]
    public void UnProduitSeCreeSeRenommeSeDupliqueEtSeSupprime()
    {
        Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois" });
        long ssf = Bdd.AjouteId("SOUSFAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois", ["SOUSFAMILLE"] = "Chêne" }, "IDSSFAMILLE");
        using (var f = new Fiche_Produit("Création"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Référence").Valeur = "P-1";
                Champ(f, "Libellé").Valeur = "Planche de chêne";
                // Selecting the family fills the subfamily combo, so its index 0 is the only
                // subfamily created above.
                Combo(f, "Famille").Combo.SelectedIndex = 0;           // choix de l'utilisateur : les sous-familles suivent
                Combo(f, "Sous-famille").Combo.SelectedIndex = 0;
                Champ(f, "Prix d'achat HT").Valeur = "2,5";
                Clic(f, "OK");
                Assert.Equal("P-1", f.Reference);
            }));
        DataRow p = Bdd.LitRecherchePremier("PRODUIT", "REFERENCE", "P-1");
        Assert.Equal(ssf, Convert.ToInt64(p["IDSSFAMILLE"]));
        // The purchase price also initialises PMP, the pack size defaults to 1, and a 15-digit
        // barcode starting with 1 is generated.
        Assert.Equal(2.5m, Convert.ToDecimal(p["PMP"]));
        Assert.Equal(1m, Convert.ToDecimal(p["CONDITIONNEMENT"]));
        Assert.Matches("^1[0-9]{14}$", (string)p["GENCODE"]);

        long bl = Bdd.AjouteId("BL", new Dictionary<string, object> { ["NUMEROPIECE"] = "BL1" }, "NUMBL");
        Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "P-1", ["QUANTITE"] = 1m });
        using (var f = new Fiche_Produit("Modif", "P-1"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Assert.Equal("Chêne", Combo(f, "Sous-famille").Combo.Text);
                // Renaming the reference is carried into the delivery note lines that use it.
                Champ(f, "Référence").Valeur = "P-2";
                Clic(f, "OK");
            }));
        Assert.Equal("P-2", Lit("SELECT REFERENCE FROM LIGNEBL"));

        using (var f = new Fiche_Produit("Duplication", "P-2"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                // Duplication proposes the reference with a "_1" suffix and gives the copy its own
                // barcode.
                Assert.Equal("P-2_1", Champ(f, "Référence").Valeur);
                Clic(f, "OK");
            }));
        Assert.Equal("Planche de chêne", Lit("SELECT LIBPROD FROM PRODUIT WHERE REFERENCE = 'P-2_1'"));
        Assert.NotEqual(Lit("SELECT GENCODE FROM PRODUIT WHERE REFERENCE = 'P-2'"), Lit("SELECT GENCODE FROM PRODUIT WHERE REFERENCE = 'P-2_1'"));

        Assert.True(Fiche_Produit.Supprime("P-2_1"));
        Assert.Equal(1, Convert.ToInt32(Lit("SELECT COUNT(*) FROM PRODUIT")));
    }

    [Fact]
    public void LaDemoRefuseUnProduitAuDelaDeDeuxCents()
    {
        // Creates 201 products, one more than the demo's 200, so both creation and duplication
        // return null without opening.
        for (int i = 0; i <= 200; i++) Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "R" + i });
        Assert.Null(Fiche_Produit.Ouvre(null, "Création"));
        Assert.Null(Fiche_Produit.Ouvre(null, "Duplication", "R1"));
    }

    [Fact]
    public void LaSocieteSeCreeAvecSonModeDeConnexion()
    {
        using (var f = new Fiche_Societe("Création"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Société").Valeur = "Menuiserie Blanc";
                Champ(f, "Devise affichée").Valeur = "CHF";
                Clic(f, "OK");
            }));
        DataRow s = Bdd.Requete("SELECT * FROM SOCIETE").Rows.Cast<DataRow>().Single();
        Assert.Equal("Menuiserie Blanc", s["NOMSOCIETE"]);
        Assert.Equal("CHF", s["DEVISEAFFICHEE"]);
        // A new company gets CHOIXLOGINPC 1 without the user setting it.
        Assert.Equal(1, Convert.ToInt32(s["CHOIXLOGINPC"]));
        using (var f = new Fiche_Societe("Modif"))
            Pilote(f, _ => Assert.Equal("Menuiserie Blanc", Champ(f, "Société").Valeur));
    }

    [Fact]
    public void LaConnexionParBadgeSeulDeLaSocieteNeDemandeQueLeBadge()
    {
        Bdd.Execute("UPDATE PERSONNE SET CODEBARRE = 'B1'");
        using (var f = new Fiche_Societe("Création"))
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
                Champ(f, "Société").Valeur = "Menuiserie Blanc";
                // With badge-only login, the login window shows no person list and a single masked
                // box for the badge.
                Tous(f).OfType<ComboBox>().First(c => c.Items.Contains("Code-barres (badge)")).SelectedItem = "Code-barres (badge)";
                Clic(f, "OK");
            }));
        using var login = new Fen_Login(false);
        Assert.Empty(Tous(login).OfType<ComboBox>());
        Assert.Single(Tous(login).OfType<TextBox>(), t => t.UseSystemPasswordChar);
    }

    // ---------------------------------------------------------------- listes d'analyse

    private static void Parametrage()
    {
        // Shared setup: two zones with Z1 as this station's zone, the piece counters, and products
        // A and B.
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Z1" });
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Z2" });
        ZonePoste.Nom = "Z1";
        Bdd.Ajoute("NUMEROPIECE", new Dictionary<string, object> { ["NUMEROBL"] = 1, ["NUMEROCDE"] = 1 });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "A", ["LIBPROD"] = "Planche" });
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "B", ["LIBPROD"] = "Vis" });
    }

    [Fact]
    public void LaConsommationTotaliseLesMouvementsDuMoisParZone()
    {
        Parametrage();
        int an = DateTime.Today.Year;
        // Movements of A: +10 and -4 in Z1, +5 in Z2, so the station's zone shows entries 10 and
        // exits 4, and all zones show 15 and 4.
        foreach (var (zone, q, mois) in new[] { ("Z1", 10m, 1), ("Z1", -4m, 2), ("Z2", 5m, 1) })
            Bdd.Ajoute("MVTSTOCK", new Dictionary<string, object> { ["REFERENCE"] = "A", ["NOMZONE"] = zone, ["QUANTITE"] = q, ["DATEMVT"] = new DateTime(an, mois, 3) });
        string zoneDuPoste = "", toutes = "";
        int mois12 = 0;
        Attrape<Fen_Consommation>(f =>
        {
            mois12 = Liste<DataGridView>(f).Rows.Count;
            Label total = Tous(f).OfType<Label>().First(l => l.Text.StartsWith("Année "));
            zoneDuPoste = total.Text;
            // Index 0 is the all-zones entry; changing it recomputes the same label in place.
            Combo(f, "Zone").Combo.SelectedIndex = 0;          // « Toutes les zones »
            toutes = total.Text;
        });
        Fen_Consommation.Affiche(null, "A");
        Assert.Equal(12, mois12);
        Assert.Equal($"Année {an} :  entrées 10   sorties 4", zoneDuPoste);
        Assert.Equal($"Année {an} :  entrées 15   sorties 4", toutes);
    }

    [Fact]
    public void LesProduitsDehorsSeRegroupentParProduit()
    {
        Parametrage();
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Chantier" }, "CODE");
        // Three notes each send out 6 of A with 2 back, and 3 of B with 3 back; the pending third
        // note is left out, so A is out by 4 + 4 = 8 and B, fully returned, does not appear.
        foreach (var (piece, attente) in new[] { ("BL1", 0), ("BL2", 0), ("BL3", 1) })
        {
            long bl = Bdd.AjouteId("BL", new Dictionary<string, object> { ["CODE"] = code, ["NOM"] = "Chantier", ["NUMEROPIECE"] = piece, ["DATEBL"] = DateTime.Today, ["ENATTENTE"] = attente }, "NUMBL");
            Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "A", ["LIBPROD"] = "Planche", ["QUANTITE"] = 6m, ["QRETOUR"] = 2m });
            Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "B", ["LIBPROD"] = "Vis", ["QUANTITE"] = 3m, ["QRETOUR"] = 3m });
        }
        int lignes = 0; string total = "", filtre = "", imprime = "";
        Attrape<Fen_AnalyseProduitDehors>(f =>
        {
            lignes = Liste<DataGridView>(f).Rows.Count;
            Label t = Tous(f).OfType<Label>().First(l => l.Text.Contains("Total dehors"));
            total = t.Text;
            // La liste part à l'impression avec son titre, ses filtres et son total.
            var avant = new HashSet<string>(Directory.GetFiles(Path.GetTempPath(), "*.pdf"));
            Clic(f, "Imprimer");
            string pdf = Directory.GetFiles(Path.GetTempPath(), "*.pdf").Single(x => !avant.Contains(x));
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 });
            imprime = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            File.Delete(pdf);
            // Filtering on "vis" leaves nothing, since the screws are all back.
            Liste<TextBox>(f).Text = "vis";
            filtre = t.Text;
        });
        Fen_AnalyseProduitDehors.Affiche(null);
        Assert.Equal(3, lignes);                                   // l'en-tête du produit A et ses deux BL validés
        Assert.Equal("2 ligne(s) de BL     Total dehors : 8", total);
        Assert.Equal("0 ligne(s) de BL     Total dehors : 0", filtre);
        Assert.Contains("Analyse des produits non retournés", imprime);
        Assert.Contains("Tous les destinataires", imprime);
        Assert.Contains("Total dehors : 8", imprime);
    }

    [Fact]
    public void UneReferenceTapeeDansUneLigneDeBLProposeLesProduitsPuisRemplitLaLigne()
    {
        Parametrage();
        Bdd.Ajoute("PRODUIT", new Dictionary<string, object> { ["REFERENCE"] = "VIS-4X40", ["LIBPROD"] = "Vis inox tête fraisée", ["UNITE"] = null });
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Chantier" }, "CODE");
        string proposee = null, reference = null, libelle = null;
        bool saisieGardee = false;
        using var f = new Fen_BL(0, code);
        Pilote(f, _ =>
        {
            DataGridView g = Liste<DataGridView>(f);
            g.Focus();
            // Edits the reference cell of the new row, the way a user starts a line.
            g.CurrentCell = g.Rows[g.NewRowIndex].Cells["REF"];
            g.BeginEdit(false);
            ((TextBox)g.EditingControl).Text = "inox vis";
            Application.DoEvents();
            Popup_ProduitparRef popup = Application.OpenForms.OfType<Popup_ProduitparRef>().Single();
            proposee = popup.Selection;
            // The suggestion list must not steal focus from the cell being edited.
            saisieGardee = g.IsCurrentCellInEditMode && g.EditingControl.Focused;
            ((TextBox)g.EditingControl).Text = "vis-4x40";
            g.EndEdit();
            for (int i = 0; i < 10; i++) Application.DoEvents();
            reference = Convert.ToString(g.Rows[0].Cells["REF"].Value);
            libelle = Convert.ToString(g.Rows[0].Cells["LIB"].Value);
        });
        Assert.Equal("VIS-4X40", proposee);
        Assert.True(saisieGardee);
        Assert.Equal("VIS-4X40", reference);
        Assert.Equal("Vis inox tête fraisée", libelle);
    }

    [Fact]
    public void LesPiecesCommercialesSeFiltrentParEtatEtParMots()
    {
        long code = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Chantier" }, "CODE");
        // Three notes, one pending: the counts are 3 in total, 1 pending, 2 for "lyon", and 0
        // after switching to supplier orders.
        foreach (var (piece, attente, ville) in new[] { ("BL1", 0, "Lyon"), ("BL2", 1, "Vienne"), ("BL3", 0, "Lyon") })
            Bdd.Ajoute("BL", new Dictionary<string, object> { ["CODE"] = code, ["NOM"] = "Chantier", ["NUMEROPIECE"] = piece, ["VILLE"] = ville, ["DATEBL"] = DateTime.Today, ["ENATTENTE"] = attente });
        var totaux = new List<string>();
        Attrape<FEN_PiecesCommerciales>(f =>
        {
            Label total = Tous(f).OfType<Label>().First(l => l.Text.Contains("bon(s) de livraison"));
            totaux.Add(total.Text);
            Combo(f, "État").Combo.SelectedIndex = 1;                   // En attente
            totaux.Add(total.Text);
            Combo(f, "État").Combo.SelectedIndex = 0;
            Liste<TextBox>(f).Text = "lyon";
            totaux.Add(total.Text);
            Tous(f).OfType<RadioButton>().First(r => r.Text == "Commandes fournisseur").Checked = true;
            totaux.Add(total.Text);
        });
        FEN_PiecesCommerciales.Affiche(null);
        Assert.Equal(new[] { "3 bon(s) de livraison", "1 bon(s) de livraison", "2 bon(s) de livraison", "0 commande(s)" }, totaux);
    }

    [Fact]
    public void LeChoixDUnDestinataireRendSonCode()
    {
        Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Dupont", ["VILLE"] = "Lyon" }, "CODE");
        long martin = Bdd.AjouteId("DESTINATAIRE", new Dictionary<string, object> { ["NOM"] = "Martin", ["VILLE"] = "Vienne" }, "CODE");
        Attrape<Fen_ChoixDestinataire>(f =>
        {
            Liste<TextBox>(f).Text = "vienne";
            Assert.Equal(1, Liste<DataGridView>(f).Rows.Count);
            Clic(f, "Choisir");
        });
        // Choisir returns the filtered recipient's code, and Annuler returns 0.
        Assert.Equal(martin, Fen_ChoixDestinataire.Choisit(null));
        Attrape<Fen_ChoixDestinataire>(f => Clic(f, "Annuler"));
        Assert.Equal(0, Fen_ChoixDestinataire.Choisit(null));
    }

    [Fact]
    public void LeBadgeScanneDesigneLeCollaborateurQuiValide()
    {
        // The stored badge has a trailing space, yet a scan of "B-77" still matches it.
        long id = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Badgé", ["CODEBARRE"] = "B-77 " }, "PECLEUNIK");
        bool ouverteApresInconnu = false;
        void Scanne(TextBox t, string code)
        {
            t.Text = code;
            // OnKeyDown is protected, so reflection is used to raise Enter as a scanner would.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(t, new object[] { new KeyEventArgs(Keys.Enter) });
        }
        Attrape<Popup_VerrouilleCBUser>(f =>
        {
            Scanne(Liste<TextBox>(f), "B-00");
            // An unknown badge keeps the popup open, a known one returns its person, and Annuler
            // returns 0.
            ouverteApresInconnu = f.Visible;
            Scanne(Liste<TextBox>(f), "B-77");
        });
        Assert.Equal(id, Popup_VerrouilleCBUser.Ouvre(null));
        Assert.True(ouverteApresInconnu);
        Attrape<Popup_VerrouilleCBUser>(f => Clic(f, "Annuler"));
        Assert.Equal(0, Popup_VerrouilleCBUser.Ouvre(null));
    }
}
