using System.Threading;
using System.Windows.Forms;
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>
/// Le cadre des fenêtres, à travers les fiches, tableaux et listes du programme : chaque fenêtre
/// est ouverte pour de bon (sous Xvfb), remplie comme le ferait l'utilisateur, puis validée.
/// </summary>
public class CadreTests
{
    public CadreTests() => BaseDeTest.Nouvelle();

    // ---------------------------------------------------------------- conduite des fenêtres

    /// <summary>Ouvre la fenêtre en modal, joue l'action une fois affichée ; une fenêtre restée ouverte est fermée (Cancel).</summary>
    private static DialogResult Pilote(Form f, Action<Form> action)
    {
        Exception erreur = null;
        f.Shown += (_, _) => f.BeginInvoke(new Action(() =>
        {
            try { action(f); }
            catch (Exception ex) { erreur = ex; }
            if (f.Visible) f.Close();
        }));
        DialogResult r = f.ShowDialog();
        if (erreur != null) throw new Exception("Action sur la fenêtre", erreur);
        return r;
    }

    private static IEnumerable<Control> Tous(Control racine)
        => racine.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Tous(c)));

    private static ChampSaisie Champ(Control f, string libelle) => Tous(f).OfType<ChampSaisie>().First(c => c.Libelle == libelle);

    private static void Clic(Control f, string texte) => Tous(f).OfType<Button>().First(b => b.Text == texte).PerformClick();

    private static T Liste<T>(Control f) where T : Control => Tous(f).OfType<T>().First();

    private static object Lit(string sql, params (string, object)[] p) => Bdd.Valeur(sql, p);

    // ---------------------------------------------------------------- fiches

    [Fact]
    public void UnFournisseurCreePuisRenommeEmporteSesProduits()
    {
        using (var f = new Fiche_Fournisseur("Création"))
        {
            Assert.Equal(DialogResult.OK, Pilote(f, _ =>
            {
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
        using var f = new Fiche_Destinataire("Modif", 999);
        bool resteOuverte = true;
        Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
        {
            for (int i = 0; i < 20 && f.Visible; i++) { Application.DoEvents(); Thread.Sleep(10); }
            resteOuverte = f.Visible;
        }));
        Assert.False(resteOuverte);
    }

    [Fact]
    public void LeCodePostalConnuRemplitLaVille()
    {
        Bdd.Ajoute("FOURNISSEUR", new Dictionary<string, object> { ["NOMFOURNISSEUR"] = "A", ["CODEPOSTAL"] = "38000", ["VILLE"] = "Grenoble" });
        using var f = new Fiche_Destinataire("Création");
        Pilote(f, _ =>
        {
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
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L WHERE PECLEUNIK = @P", ("@L", Demarrage.EmpreinteMotDePasse("ancien")), ("@P", id));
        using (var f = new FEN_ModifPasse(id))
            Assert.Equal(DialogResult.Cancel, Pilote(f, _ =>
            {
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
        long bl = Bdd.AjouteId("BL", new Dictionary<string, object> { ["CODE"] = code, ["NUMEROPIECE"] = "BL7", ["DATEBL"] = DateTime.Today, ["ENATTENTE"] = 0 }, "NUMBL");
        Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "A", ["LIBPROD"] = "Planche", ["QUANTITE"] = 4m, ["QRETOUR"] = 1m });
        Bdd.Ajoute("LIGNEBL", new Dictionary<string, object> { ["NUMBL"] = bl, ["REFERENCE"] = "B", ["LIBPROD"] = "Vis", ["QUANTITE"] = 10m });
        Form ouverte = null;
        void Regarde(object s, EventArgs e) { if (s is Fen_Valorisation v) ouverte = v; }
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
        Assert.Equal("ACTIF", Lit("SELECT LIST(REFERENCE) FROM PRODUIT"));
    }

    // ---------------------------------------------------------------- règles

    [Fact]
    public void UnVerrouTenuParUnAutrePosteRefuseLaPiece()
    {
        Assert.True(Verrous.Bloque("BL", 5, out string tenu));
        Assert.Equal("", tenu);
        Assert.True(Verrous.Bloque("BL", 5, out _));       // repris par le même poste
        Assert.Equal("", Verrous.BloquePar("BL", 5));
        Verrous.Debloque("BL", 5);
        Assert.Equal(0, Convert.ToInt32(Lit("SELECT COUNT(*) FROM VERROU")));

        Bdd.Execute("INSERT INTO VERROU (FICHIER, IDENREG, POSTE) VALUES ('BL', '6', 'PC-ATELIER')");
        Assert.False(Verrous.Bloque("BL", 6, out tenu));
        Assert.Equal("PC-ATELIER", tenu);
        Assert.Equal("PC-ATELIER", Verrous.BloquePar("BL", 6));
        Verrous.Debloque("BL", 6);                          // ne rend pas le verrou d'un autre
        Assert.Equal("PC-ATELIER", Verrous.BloquePar("BL", 6));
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
}
