/*
 * Fills and refreshes the home screen of a stock program: a zone list, a family tree with product
 * counts, and one grid whose columns and rows depend on the chosen section (products, recipients,
 * suppliers or products to reorder). InitialiseEcran reads company settings, fills zones and
 * families, restores the saved section and starts a 3-second timer that reloads everything when a
 * change counter read through Bdd.CompteurModifications differs from the one kept in
 * _compteurModifs. AfficheListe rebuilds the grid from the current filters (_zone, _famille,
 * _sousFamille, search text, check boxes) and tries to reselect the row that was selected before,
 * by its key column. The _remplit flag is set while lists are being refilled, and the timer does
 * nothing while it is set. ChercheCB clears the product filters so that a product found by barcode
 * is sure to appear in the list.
 */
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using Syncfusion.WinForms.DataGrid;
using Syncfusion.WinForms.DataGrid.Enums;
using ZalriTix.Commun;
using static ZalriTix.Commun.Theme;

namespace ZalriTix.Fenetres;

/// <summary>Tableaux, onglets et filtres de l'écran d'accueil d'origine.</summary>
public partial class Fen_Demarrage
{
    /// <summary>
    /// The member names are written to and read from the screen INI file as text, so renaming a
    /// member makes a saved section fall back to Produits.
    /// </summary>
    private enum Section { Produits, Destinataires, Fournisseurs, ACommander }

    /// <summary>Relit les paramètres société après enregistrement.</summary>
    private void RelitSociete()
    {
        Globales.LitDevise();
        var g = Bdd.Valeur("SELECT FIRST 1 GESTIONCHUTE FROM SOCIETE");
        // Only a stored value of 1 turns the offcut handling on. A missing row or a NULL leaves it
        // off, and so does any other number.
        _gestionChute = g != null && g != DBNull.Value && Convert.ToInt32(g) == 1;
        CB_Chutes.Visible = _gestionChute;
        RemplitActionsSection();
        RafraichitTout();
    }

    /// <summary>Construit l'écran : zones, familles, section mémorisée.</summary>
    private void InitialiseEcran()
    {
        Globales.LitDevise();
        var g = Bdd.Valeur("SELECT FIRST 1 GESTIONCHUTE FROM SOCIETE");
        _gestionChute = g != null && g != DBNull.Value && Convert.ToInt32(g) == 1;
        CB_Chutes.Visible = _gestionChute;
        RemplitZones();
        RemplitFamilles();
        // Enum.TryParse fails on an empty or unknown value, and Produits is then used.
        ChoisitSection(Enum.TryParse(Outils.IniLit("ECRAN", "ONGLET", "", FichierEcran), out Section s) ? s : Section.Produits);
        // Started last, so the first counter read matches what the first display shows.
        DemarreSuiviModifications();
    }

    /// <summary>Mémorise la section affichée.</summary>
    private void SauveEcran()
    {
        if (Globales.RepDossier == "") return;                 // aucune société chargée : rien à mémoriser
        // Writes the member name, for example "ACommander", which is the form Enum.TryParse reads
        // back in InitialiseEcran.
        Outils.IniEcrit("ECRAN", "ONGLET", _section.ToString(), FichierEcran);
    }

    /// <summary>Recharge zones, familles et liste, puis le compteur de modifications.</summary>
    private void RafraichitTout()
    {
        RemplitZones();
        RemplitFamilles();
        AfficheListe(garderSelection: true);
        // Read after the reload so the timer does not trigger again for changes this reload has
        // already shown.
        _compteurModifs = Bdd.CompteurModifications();   // l'état déjà à l'écran, pas à vérifier
    }

    /// <summary>Surveille les modifications faites depuis une autre station : toutes les 3 s,
    /// un compteur dit s'il y a du nouveau, et la liste est alors rechargée là où elle en était.</summary>
    private void DemarreSuiviModifications()
    {
        _compteurModifs = Bdd.CompteurModifications();
        // Only one timer is ever created. Later calls only reset the counter.
        if (_minuteurModifs != null) return;
        _minuteurModifs = new System.Windows.Forms.Timer { Interval = 3000 };
        _minuteurModifs.Tick += (_, _) =>
        {
            // Écran caché ou réduit : rien à rafraîchir.
            if (_remplit || !Visible || WindowState == FormWindowState.Minimized) return;
            // Une autre fenêtre est ouverte : on laisse finir.
            if (Application.OpenForms.Cast<Form>().Any(f => f != this && f.Visible)) return;
            // A reload would replace the grid's DataSource under an open editor.
            if (_table.CurrentCell?.IsEditing == true) return;       // saisie en cours : on attend
            // Bouton de souris enfoncé ou menu déroulant ouvert : on attend.
            if (MouseButtons != MouseButtons.None || MenuDeroulantOuvert()) return;
            var compteur = Bdd.CompteurModifications();
            // A negative value is taken to mean the counter could not be read, so nothing is
            // reloaded.
            if (compteur < 0 || compteur == _compteurModifs) return;
            // Stopped so that no tick can run again while a slow reload is still in progress.
            _minuteurModifs.Stop();
            try
            {
                // The scroll position is kept before the reload. It is put back afterwards but
                // capped at the new Maximum, since the list may have become shorter.
                var defilement = _table.TableControl.VerticalScroll.Value;
                RafraichitTout();
                try { _table.TableControl.VerticalScroll.Value = Math.Min(defilement,
                    _table.TableControl.VerticalScroll.Maximum); } catch { }
            }
            catch { }      // _compteurModifs inchangé : on relancera au prochain tour
            finally { _minuteurModifs.Start(); }
        };
        _minuteurModifs.Start();
    }

    /// <summary>Vrai quand un menu déroulant (ToolStripDropDown) du menu ou de la liste est ouvert.</summary>
    private bool MenuDeroulantOuvert()
        => Application.OpenForms.Count > 0 && (MainMenuStrip?.Items.OfType<ToolStripMenuItem>().Any(i => i.DropDown.Visible) == true || _table.ContextMenuStrip?.Visible == true);

    /// <summary>Zones de stockage.</summary>
    private void RemplitZones()
    {
        // Set for the whole refill. The timer skips its tick while it is set.
        _remplit = true;
        try
        {
            _zones.Items.Clear();
            // The first entry has an empty Valeur, and an empty _zone means no zone filter.
            _zones.Items.Add(new ElementChoix { Nom = "Toutes les zones", Valeur = "" });
            // NB counts distinct product references with at least one stock movement in the zone.
            foreach (DataRow r in Bdd.Requete(
                "SELECT Z.NOMZONE, (SELECT COUNT(DISTINCT M.REFERENCE) FROM MVTSTOCK M WHERE M.NOMZONE = Z.NOMZONE) AS NB " +
                "FROM ZONESTOCKAGE Z ORDER BY " + Bdd.Alpha("Z.NOMZONE")).Rows)
                _zones.Items.Add(new ElementChoix { Nom = Txt(r["NOMZONE"]), Valeur = Txt(r["NOMZONE"]),
                    Nombre = Convert.ToString(r["NB"], Fr)! });
            // On tient la zone choisie d'un rafraîchissement à l'autre.
            var i = _zones.Items.Cast<ElementChoix>().ToList().FindIndex(z => z.Valeur == _zone);
            // If the remembered zone no longer exists, the list falls back to "all zones" and the
            // filter is cleared too.
            if (i < 0) { i = 0; _zone = ""; }
            _zones.SelectedIndex = i;
        }
        finally { _remplit = false; }
    }

    /// <summary>Familles et sous-familles des produits, avec le nombre de produits dans chacune.</summary>
    private void RemplitFamilles()
    {
        _remplit = true;
        try
        {
            _familles.BeginUpdate();
            // The root's bold font goes with the nodes it was made for.
            var ancienne = _familles.Nodes.Count > 0 ? _familles.Nodes[0].NodeFont : null;
            _familles.Nodes.Clear();
            ancienne?.Dispose();
            var gras = new Font(Theme.Police, FontStyle.Bold);
            // Each Tag is a (family, sub-family id) pair of strings. The root uses ("", ""), which
            // means no filter.
            var toutes = new TreeNode("Toutes les familles") { Tag = ("", ""), NodeFont = gras };
            _familles.Nodes.Add(toutes);
            // Counts are read once here and then summed in memory for every node.
            var nb = Bdd.Requete("SELECT FAMILLE, IDSSFAMILLE, COUNT(*) AS NB FROM PRODUIT GROUP BY FAMILLE, IDSSFAMILLE");
            int Nb(string f, string sf) => nb.Rows.Cast<DataRow>()
                .Where(r => Txt(r["FAMILLE"]).Equals(f, StringComparison.OrdinalIgnoreCase) && (sf == "" || Txt(r["IDSSFAMILLE"]) == sf))
                .Sum(r => Convert.ToInt32(r["NB"]));
            var ssf = Bdd.Requete("SELECT IDSSFAMILLE, FAMILLE, SOUSFAMILLE FROM SOUSFAMILLE ORDER BY " + Bdd.Alpha("SOUSFAMILLE"));
            foreach (DataRow r in Bdd.Requete("SELECT FAMILLE FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")).Rows)
            {
                var nom = Txt(r["FAMILLE"]);
                var noeudF = new TreeNode($"{nom}  ({Nb(nom, "")})") { Tag = (nom, "") };
                // Sub-families are matched to the family ignoring case, the same way as the
                // counts.
                foreach (DataRow s in ssf.Rows.Cast<DataRow>().Where(s => Txt(s["FAMILLE"]).Equals(nom, StringComparison.OrdinalIgnoreCase)))
                    noeudF.Nodes.Add(new TreeNode($"{Txt(s["SOUSFAMILLE"])}  ({Nb(nom, Txt(s["IDSSFAMILLE"]))})")
                        { Tag = (nom, Txt(s["IDSSFAMILLE"])) });
                toutes.Nodes.Add(noeudF);
            }
            toutes.Expand();
            // If the remembered family or sub-family is gone, the root is selected and both
            // filters are cleared.
            _familles.SelectedNode = Trouve(_familles.Nodes, _famille, _sousFamille) ?? toutes;
            if (_familles.SelectedNode == toutes) { _famille = ""; _sousFamille = ""; }
        }
        finally
        {
            _familles.EndUpdate();
            _remplit = false;
        }
    }

    /// <summary>
    /// Depth-first search that returns the first node whose Tag tuple matches both strings exactly,
    /// case included.
    /// </summary>
    private static TreeNode? Trouve(TreeNodeCollection noeuds, string f, string sf)
    {
        foreach (TreeNode n in noeuds)
        {
            // A ValueTuple implements ITuple, so this matches the (string, string) tags set in
            // RemplitFamilles.
            if (n.Tag is ITuple { Length: 2 } t && t[0] is string tf && t[1] is string ts && tf == f && ts == sf) return n;
            if (Trouve(n.Nodes, f, sf) is TreeNode trouve) return trouve;
        }
        return null;
    }

    /// <summary>Reconstruit le tableau de la section affichée.</summary>
    private void AfficheListe(bool garderSelection)
    {
        // The key has to be read before DataSource is replaced, or the old selection is lost.
        var depart = garderSelection ? CleSelection() : null;
        _remplit = true;
        try
        {
            DataTable t;
            switch (_section)
            {
                case Section.Produits:
                    Colonnes(("REFERENCE", "Référence", 130, ""), ("LIBPROD", "Libellé", 0, ""),
                        ("FAMILLE", "Famille", 130, ""), ("SOUSFAMILLE", "Sous-famille", 130, ""),
                        ("STOCK", "Stock", 80, "#,##0.##"), ("MINI", "Mini", 70, "#,##0.##"), ("UNITE", "Unité", 74, ""),
                        ("PMP", "PMP", 90, Globales.FormatMontant), ("NOMFOURNISSEUR", "Fournisseur", 160, ""));
                    t = Produits();
                    _titreListe.Text = "Produits";
                    _resumeListe.Text = $"{t.Rows.Count} produit{(t.Rows.Count > 1 ? "s" : "")} - {(_zone == "" ? "toutes zones" : "zone " + _zone)}";
                    break;
                case Section.Destinataires:
                    Colonnes(("NOM", "Nom", 0, ""), ("PRENOM", "Prénom", 130, ""), ("VILLE", "Ville", 150, ""),
                        ("TELEPHONE", "Téléphone", 120, ""), ("MOBILE", "Mobile", 120, ""), ("NBBL", "BL", 60, "#,##0"));
                    t = Destinataires();
                    _titreListe.Text = "Destinataires (chantiers et employés)";
                    _resumeListe.Text = $"{t.Rows.Count} destinataire{(t.Rows.Count > 1 ? "s" : "")}";
                    break;
                case Section.Fournisseurs:
                    Colonnes(("NOMFOURNISSEUR", "Fournisseur", 0, ""), ("VILLE", "Ville", 150, ""),
                        ("TELEPHONE", "Téléphone", 120, ""), ("EMAIL", "Mail", 200, ""),
                        ("ENCOURS", "Commandes en cours", 140, "#,##0"));
                    t = Fournisseurs();
                    _titreListe.Text = "Fournisseurs";
                    _resumeListe.Text = $"{t.Rows.Count} fournisseur{(t.Rows.Count > 1 ? "s" : "")}";
                    break;
                default:    // À commander
                    Colonnes(("REFERENCE", "Référence", 130, ""), ("LIBPROD", "Libellé", 0, ""),
                        ("STOCK", "Stock", 80, "#,##0.##"), ("MINI", "Mini", 70, "#,##0.##"),
                        ("ENCDE", "Déjà en commande", 130, "#,##0.##"), ("PROPOSE", "Quantité proposée", 130, "#,##0.##"));
                    var fournisseurs = Bdd.Requete("SELECT NOMFOURNISSEUR FROM FOURNISSEUR ORDER BY " + Bdd.Alpha("NOMFOURNISSEUR"));
                    // The combo column is added once and then reused. Only its list of suppliers
                    // is refreshed on later displays.
                    if (_table.Columns.FirstOrDefault(c => c.MappingName == "NOMFOURNISSEUR") is GridComboBoxColumn colF)
                        colF.DataSource = fournisseurs;
                    else _table.Columns.Add(new GridComboBoxColumn
                    {
                        MappingName = "NOMFOURNISSEUR", HeaderText = "Fournisseur ▾ (à choisir)", Width = 200,
                        AllowEditing = true, DataSource = fournisseurs, DisplayMember = "NOMFOURNISSEUR", ValueMember = "NOMFOURNISSEUR"
                    });
                    _table.AllowEditing = true;
                    _table.EditMode = EditMode.SingleClick;      // une seule case est en jeu
                    t = ACommander();
                    _titreListe.Text = "Produits à commander (stock mini atteint)";
                    _resumeListe.Text = "Fournisseur modifiable : cliquez dans sa case pour en choisir un autre (enregistré dans la fiche si le produit n'en avait pas)";
                    break;
            }
            _table.DataSource = t;
            // If the old row is gone or no key was kept, the first row is selected instead.
            if (!Reselectionne(depart))
                SelectionnePremiereLigne(_table);
        }
        finally { _remplit = false; }
        // Runs after _remplit is cleared. The tab counts ignore the current filters.
        AfficheNombres();
        AfficheDetail();
    }

    /// <summary>Texte de recherche saisi.</summary>
    private string Filtre => (SAI_Filtre?.Text ?? "").Trim();

    /// <summary>Produits selon la famille, la zone, la recherche et les cases à cocher.</summary>
    private DataTable Produits()
    {
        var conditions = new List<string>();
        var parametres = new List<(string, object)>();
        // An empty _famille or _sousFamille adds no condition, so every product is included.
        if (_famille != "")
        {
            conditions.Add("UPPER(P.FAMILLE) = UPPER(@F)");
            parametres.Add(("@F", _famille));
        }
        if (_sousFamille != "")
        {
            conditions.Add("P.IDSSFAMILLE = @SF");
            // The sub-family id is kept as text in the tree tags and sent to the query as a long.
            parametres.Add(("@SF", long.Parse(_sousFamille, CultureInfo.InvariantCulture)));
        }
        if (!CB_PlusUtilises.Checked)
            conditions.Add("COALESCE(P.PLUSAUTILISER, 0) = 0");
        if (_gestionChute && !CB_Chutes.Checked)
            conditions.Add("COALESCE(P.NEUFCHUTE, 0) <> 2");
        if (Filtre != "")
        {
            // The search helper is given the same parameter list as the other conditions. Matches
            // on the word search, or an exact match on either barcode.
            conditions.Add("(" + RechercheMots.Condition(Filtre, parametres, "M", new[] { "P.REFERENCE", "P.LIBPROD" })
                + " OR P.GENCODE = @CB OR P.GENCODEPERSO = @CB)");
            parametres.Add(("@CB", Filtre));
        }
        // With a zone chosen, the stock shown is the sum of that zone's movements instead of the
        // product's total stock.
        var stock = _zone == ""
            ? "COALESCE(P.QSTOCK, 0)"
            : "COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @Z), 0)";
        if (_zone != "")
        {
            parametres.Add(("@Z", _zone));
            // Restricts the list to products that have at least one movement in the zone.
            conditions.Add("EXISTS (SELECT 1 FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @Z)");
        }
        var t = Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, P.FAMILLE, S.SOUSFAMILLE, " + stock + " AS STOCK, " +
            "COALESCE(P.STOCKMINI, 0) AS MINI, P.UNITE, P.PMP, P.NOMFOURNISSEUR, COALESCE(P.PLUSAUTILISER, 0) AS PLUSAUTILISER " +
            "FROM PRODUIT P LEFT JOIN SOUSFAMILLE S ON S.IDSSFAMILLE = P.IDSSFAMILLE" +
            (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
            " ORDER BY " + Bdd.Alpha("P.REFERENCE"), parametres.ToArray());
        // Done in memory after the query, so rows with zero or negative stock are dropped
        // whichever stock expression was used.
        if (!CB_StockZero.Checked)
            foreach (var ligne in t.Rows.Cast<DataRow>().Where(l => Dec(l["STOCK"]) <= 0).ToList())
                t.Rows.Remove(ligne);
        return t;
    }

    /// <summary>Destinataires, avec leur nombre de BL.</summary>
    private DataTable Destinataires()
    {
        // @T is wrapped in % for a contains match, and @CB must match the barcode exactly.
        var condition = Filtre == "" ? "" :
            " WHERE UPPER(D.NOM) LIKE UPPER(@T) OR UPPER(D.PRENOM) LIKE UPPER(@T) OR UPPER(D.VILLE) LIKE UPPER(@T)" +
            " OR D.TELEPHONE LIKE @T OR D.MOBILE LIKE @T OR D.GENCODE = @CB";
        return Bdd.Requete("SELECT D.CODE, D.NOM, D.PRENOM, D.VILLE, D.TELEPHONE, D.MOBILE, " +
            "(SELECT COUNT(*) FROM BL B WHERE B.CODE = D.CODE) AS NBBL FROM DESTINATAIRE D" + condition +
            " ORDER BY " + Bdd.Alpha("D.NOM"), ("@T", "%" + Filtre + "%"), ("@CB", Filtre));
    }

    /// <summary>Fournisseurs, avec leur nombre de commandes en cours.</summary>
    private DataTable Fournisseurs()
    {
        var condition = Filtre == "" ? "" :
            " WHERE UPPER(F.NOMFOURNISSEUR) LIKE UPPER(@T) OR UPPER(F.VILLE) LIKE UPPER(@T) OR F.TELEPHONE LIKE @T";
        return Bdd.Requete("SELECT F.NOMFOURNISSEUR, F.VILLE, F.TELEPHONE, F.EMAIL, " +
            "(SELECT COUNT(*) FROM COMMANDEFOURNISSEUR C WHERE C.NOMFOURNISSEUR = F.NOMFOURNISSEUR AND COALESCE(C.ETATCOMMANDE, 0) IN (1, 2)) AS ENCOURS " +
            "FROM FOURNISSEUR F" + condition + " ORDER BY " + Bdd.Alpha("F.NOMFOURNISSEUR"), ("@T", "%" + Filtre + "%"));
    }

    /// <summary>Quantité restant à livrer sur les commandes fournisseur dans les états donnés.</summary>
    private static string EnCommande(string etats)
        => "COALESCE((SELECT SUM((L.QUANTITE - COALESCE(L.QLIVREE, 0)) * IIF(COALESCE(L.CONDITIONNEMENT, 0) = 0, 1, L.CONDITIONNEMENT)) " +
           "FROM LIGNECDEFOURNISSEUR L JOIN COMMANDEFOURNISSEUR C ON C.NUMCOMMANDE = L.NUMCOMMANDE " +
           "WHERE L.REFERENCE = P.REFERENCE AND C.ETATCOMMANDE IN (" + etats + ") AND COALESCE(L.QLIVREE, 0) < L.QUANTITE), 0)";

    /// <summary>Produit utilisé, sous son stock mini, même en comptant ce qui est déjà commandé.</summary>
    private static string ConditionACommander
        => "COALESCE(P.PLUSAUTILISER, 0) = 0 AND COALESCE(P.QSTOCK, 0) < COALESCE(P.STOCKMINI, 0) AND COALESCE(P.QSTOCK, 0) + "
           + EnCommande("2") + " < COALESCE(P.STOCKMINI, 0)";

    /// <summary>Produits à commander, avec la quantité proposée et le fournisseur choisi.</summary>
    private DataTable ACommander()
    {
        var condition = Filtre == "" ? "" :
            " AND (UPPER(P.REFERENCE) LIKE UPPER(@T) OR UPPER(P.LIBPROD) LIKE UPPER(@T) OR UPPER(P.NOMFOURNISSEUR) LIKE UPPER(@T))";
        var t = Bdd.Requete("SELECT P.REFERENCE, P.LIBPROD, COALESCE(P.QSTOCK, 0) AS STOCK, COALESCE(P.STOCKMINI, 0) AS MINI, " +
            "P.NOMFOURNISSEUR, COALESCE(P.CONDITIONNEMENT, 0) AS COND, " + EnCommande("1, 2") + " AS ENCDE FROM PRODUIT P WHERE " +
            ConditionACommander + condition + " ORDER BY " + Bdd.Alpha("P.NOMFOURNISSEUR") + ", " + Bdd.Alpha("P.REFERENCE"),
            ("@T", "%" + Filtre + "%"));
        t.Columns.Add("PROPOSE", typeof(decimal));
        foreach (DataRow r in t.Rows)
        {
            var stock = Dec(r["STOCK"]);
            var mini = Dec(r["MINI"]);
            var enCommande = Dec(r["ENCDE"]);
            // If stock plus everything on order already reaches the mini, the proposed quantity is
            // 0.
            r["PROPOSE"] = stock + enCommande >= mini ? 0m : QuantiteProposee(stock, mini, enCommande, Dec(r["COND"]));
            // Le fournisseur choisi est tenu d'un rafraîchissement à l'autre.
            if (_fournisseurChoisi.TryGetValue(Txt(r["REFERENCE"]).Trim(), out var choisi))
                r["NOMFOURNISSEUR"] = choisi;
        }
        return t;
    }

    /// <summary>De quoi remonter au double du stock mini, arrondi au conditionnement.</summary>
    internal static decimal QuantiteProposee(decimal stock, decimal mini, decimal enCommande, decimal conditionnement)
    {
        // The target is twice the mini. For example, mini 10, stock 3 and 4 on order give 20 - 3 -
        // 4 = 13.
        var quantite = mini * 2 - stock - enCommande;
        if (conditionnement > 1)
            quantite = Math.Ceiling(quantite / conditionnement) * conditionnement;
        // Fractions are rounded up to a whole unit, so 4.2 becomes 5, and a negative result
        // becomes 0.
        return Math.Max(0, Math.Ceiling(quantite));
    }

    /// <summary>Nombres affichés sur les onglets.</summary>
    private void AfficheNombres()
    {
        _onglets[Section.Produits].Nombre = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT WHERE COALESCE(PLUSAUTILISER, 0) = 0"));
        _onglets[Section.Destinataires].Nombre = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DESTINATAIRE"));
        _onglets[Section.Fournisseurs].Nombre = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM FOURNISSEUR"));
        // Uses the same condition as the list but without the search text.
        _onglets[Section.ACommander].Nombre = Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT P WHERE " + ConditionACommander));
    }

    /// <summary>Clé de la ligne sélectionnée, pour la retrouver après rechargement.</summary>
    private string? CleSelection()
    {
        // Returns null when nothing is selected, and AfficheListe then falls back to the first
        // row.
        if (_table?.SelectedItem is not DataRowView ligne) return null;
        var colonne = ColonneCle();
        if (colonne == null || !ligne.Row.Table.Columns.Contains(colonne)) return null;
        return Txt(ligne[colonne]);
    }

    /// <summary>
    /// Products and products to reorder are both keyed by REFERENCE.
    /// </summary>
    private string ColonneCle() => _section switch
    {
        Section.Destinataires => "CODE",
        Section.Fournisseurs => "NOMFOURNISSEUR",
        _ => "REFERENCE"
    };

    /// <summary>Sélectionne la ligne de la clé donnée ; faux si elle n'est plus dans la liste.</summary>
    private bool Reselectionne(string? cle)
    {
        if (cle == null || _table.DataSource is not DataTable t || !t.Columns.Contains(ColonneCle())) return false;
        // Searches the DefaultView and compares values through Txt, the same conversion
        // CleSelection used to store the key.
        var ligne = t.DefaultView.Cast<DataRowView>().FirstOrDefault(x => Txt(x[ColonneCle()]) == cle);
        if (ligne == null) return false;
        _table.SelectedItem = ligne;
        return true;
    }

    /// <summary>Recherche par code-barres : un produit, sinon un destinataire.</summary>
    private void ChercheCB()
    {
        var code = SAI_ChampCB.Text.Trim();
        if (code == "") return;
        // Matches either barcode, or the reference ignoring case.
        var reference = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE GENCODE = @C OR GENCODEPERSO = @C OR UPPER(REFERENCE) = UPPER(@C)",
            ("@C", code));
        if (reference != null && reference != DBNull.Value)
        {
            // Tous les filtres sont levés pour que le produit soit dans la liste.
            _famille = "";
            _sousFamille = "";
            _zone = "";
            // The check boxes are changed while _remplit is set, and the list is rebuilt once
            // further down.
            _remplit = true;
            try
            {
                CB_PlusUtilises.Checked = true;
                CB_StockZero.Checked = true;
                if (_gestionChute) CB_Chutes.Checked = true;
            }
            finally { _remplit = false; }
            // With the filters emptied, both refills fall back to "all zones" and "all families".
            RemplitZones();
            RemplitFamilles();
            if (_section != Section.Produits) ChoisitSection(Section.Produits);
            else AfficheListe(false);
            Reselectionne(Txt(reference));
            AfficheDetail();
            SAI_ChampCB.SelectAll();
            return;
        }
        // Recipients are found by barcode only. Here the filters are not cleared.
        var destinataire = Bdd.Valeur("SELECT FIRST 1 CODE FROM DESTINATAIRE WHERE GENCODE = @C", ("@C", code));
        if (destinataire != null && destinataire != DBNull.Value)
        {
            // If the recipient is hidden by the current search text, Reselectionne returns false
            // and the selection stays as it was.
            if (_section != Section.Destinataires) ChoisitSection(Section.Destinataires);
            Reselectionne(Txt(destinataire));
            AfficheDetail();
            SAI_ChampCB.SelectAll();
            return;
        }
        // Neither search matched, so the user gets a beep and a message, and the code stays
        // selected so it can be typed over.
        System.Media.SystemSounds.Beep.Play();
        Outils.Info("Aucun produit ni destinataire ne correspond à « " + code + " ».");
        SAI_ChampCB.SelectAll();
    }

    /// <summary>Ouvre la fiche de la ligne sélectionnée.</summary>
    private void ModifieSelection()
    {
        if (_table.SelectedItem is not DataRowView ligne) return;
        switch (_section)
        {
            case Section.Produits:
            // Both product sections open the same product form, keyed by REFERENCE.
            case Section.ACommander:
                ApresFicheProduit(Fiche_Produit.Ouvre(this, "Modif", Txt(ligne["REFERENCE"])));
                break;
            case Section.Destinataires:
                var codeDestinataire = Fiche_Destinataire.Ouvre(this, "Modif", Convert.ToInt64(ligne["CODE"]));
                // A returned code of 0 is passed on as null.
                ApresFiche(codeDestinataire != 0 ? Convert.ToString(codeDestinataire, Fr) : null);
                break;
            case Section.Fournisseurs:
                ApresFiche(Fiche_Fournisseur.Ouvre(this, "Modif", Txt(ligne["NOMFOURNISSEUR"])));
                break;
        }
    }
}
