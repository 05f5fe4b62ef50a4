/*
 * Shows a dialog that reads an Excel or CSV file, previews its rows under the expected column
 * titles, then writes them in one database transaction as products, recipients or stock movements.
 * The steps run in order: Ouvre checks the access right, Choisit and Lit load the raw cell values
 * into _lignes, Affiche fills the preview, and Importe sends each row to Produit, Destinataire or
 * Mouvement. Each of those three returns null when the row succeeds, or a short reason when it
 * skips the row. Missing families, units, suppliers, materials and colours are created on the fly
 * through Existe.
 */
using ZalriTix.Commun;
using ExcelDataReader;
using System.Data;
using System.Globalization;
using System.Text;

namespace ZalriTix.Fenetres;

/// <summary>
/// Importation de fichiers Excel (.xlsx/.xls) ou CSV dans les bases / les mouvements :
/// produits, destinataires, inventaire, entrées et sorties de stock.
/// </summary>
public class Fen_ImportExcel : FenetreTitre
{
    // ================= Définition des colonnes par type d'import ======================

    public enum Genre
    {
        Produits,
        Destinataires,
        Inventaire,
        Entrees,
        Sorties
    }

    /// <summary>Les colonnes du fichier, dans l'ordre, selon le type d'import.</summary>
    public static string[] Colonnes(Genre g) => g == Genre.Produits
        ? new[]
        {
            "Référence", "Libellé", "Prix d'achat HT", "Stock mini", "Unité", "Code-barres perso",
            "Famille", "Sous-famille", "Conditionnement", "Fournisseur",
            "Consommable (0/1)", "Plus à utiliser (0/1)", "Ne pas cumuler sur BL (0/1)", "Observations",
            "A des dimensions (0/1)", "Longueur", "Largeur", "Épaisseur", "Matière", "Emplacement", "Coloris",
            "État", "Neuf (1) / Chute (2)"
        }
        : g == Genre.Destinataires
            ? new[]
            {
                "Nom", "Prénom", "Adresse", "Ville", "Code postal", "Pays", "Téléphone", "Mobile",
                "Site web", "E-mail", "Observations", "Code-barres"
            }
            : new[] { "Référence", "Zone de stockage", g == Genre.Inventaire ? "Stock compté" : "Quantité" };

    private static string Titre(Genre g) => g switch
    {
        Genre.Produits => "Importer des produits",
        Genre.Destinataires => "Importer des destinataires",
        Genre.Inventaire => "Importer un inventaire",
        Genre.Entrees => "Importer des entrées en stock",
        _ => "Importer des sorties de stock"
    };

    /// <summary>
    /// Fixed by the constructor: the import kind and its expected column titles, which Affiche and
    /// the row handlers read by position.
    /// </summary>
    private readonly Genre _genre;
    private readonly string[] _colonnes;
    private readonly TextBox _fichier;
    private readonly CheckBox _titres;
    private readonly DataGridView _apercu;
    private readonly Label _info;
    /// <summary>
    /// Raw non-empty rows from the last read, with the title row already removed; a row may have
    /// fewer or more cells than _colonnes.
    /// </summary>
    private List<object?[]> _lignes = new();

    /// <summary>Des données ont-elles été importées ?</summary>
    public bool Modifie { get; private set; }

    /// <summary>Ouvre l'import et renvoie true si des données ont changé.</summary>
    public static bool Ouvre(IWin32Window parent, Genre genre)
    {
        // Each import kind has its own access right, checked before the window is built, so a
        // refused user never sees it.
        string droit = genre switch
        {
            Genre.Produits => "A_IMPORTARTICLE",
            Genre.Destinataires => "A_IMPORTDESTINATAIRE",
            Genre.Inventaire => "A_IMPORTINVENTAIRE",
            Genre.Entrees => "A_IMPORTENTREE",
            _ => "A_IMPORTSORTIE"
        };
        if (!Droits.Autorise(droit)) return false;
        using var f = new Fen_ImportExcel(genre);
        f.ShowDialog(parent);
        return f.Modifie;
    }

    /// <summary>
    /// The window is built for one kind only; changing the kind means opening a new window.
    /// </summary>
    private Fen_ImportExcel(Genre genre) : base(Titre(genre), 1100, 680, false)
    {
        _genre = genre;
        _colonnes = Colonnes(genre);
        BackColor = Look.Fond;
        BoutonsTitre(false, true);

        Controls.Add(new Label
        {
            Text = "Les colonnes du fichier doivent être dans l'ordre des titres du tableau ci-dessous." +
                   (genre == Genre.Produits ? " Les colonnes 15 à 23 (dimensions) sont facultatives." : ""),
            Location = new Point(16, 48), Size = new Size(Largeur - 32, 24), Font = Theme.Police, ForeColor = Theme.Gris, BackColor = Look.Fond,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
        });
        _fichier = new TextBox { Location = new Point(16, 86), Size = new Size(640, 26), Font = Theme.Police, ReadOnly = true, PlaceholderText = "Fichier Excel (.xlsx, .xls) ou .csv" };
        var bp = new BoutonCampinGest { Text = "Choisir le fichier...", Location = new Point(664, 85), Size = new Size(150, 28) };
        // File actions run through Protege, so a locked file or a reader failure becomes a message
        // instead of an unhandled exception.
        bp.Click += (_, _) => Protege(Choisit);
        _titres = new CheckBox { Text = "La première ligne contient les titres", Location = new Point(826, 89), AutoSize = true, Font = Theme.Police, Checked = true };
        // Ticking or unticking the title option rereads the whole file, because the title row is
        // removed inside Lit.
        _titres.CheckedChanged += (_, _) => { if (_fichier.Text != "") Protege(Lit); };
        Controls.Add(_fichier);
        Controls.Add(bp);
        Controls.Add(_titres);

        var carte = new Panel
        {
            Location = new Point(16, 122), Size = new Size(Largeur - 32, Hauteur - 192),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
        };
        Look.Carte(carte);
        Controls.Add(carte);

        _apercu = new DataGridView
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackgroundColor = Color.White,
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
            RowHeadersVisible = false, EnableHeadersVisualStyles = false, Font = Theme.Police,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, GridColor = Theme.GrisClair,
            ColumnHeadersHeight = 30, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        FenPiece.StyleTable(_apercu);
        carte.Controls.Add(_apercu);
        // Called while _lignes is still empty, so the grid shows the numbered column titles before
        // any file is chosen.
        Affiche();

        _info = new Label
        {
            Location = new Point(16, Hauteur - 60), Size = new Size(700, 40), Font = Theme.PoliceTitre,
            ForeColor = Look.TexteTitre, BackColor = Look.Fond,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left
        };
        Controls.Add(_info);

        var bf = new BoutonCampinGest { Text = "Fermer", Location = new Point(Largeur - 244, Hauteur - 56), Size = new Size(100, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        bf.Click += (_, _) => Close();
        var bi = new BoutonCampinGest { Text = "Importer", Location = new Point(Largeur - 136, Hauteur - 56), Size = new Size(120, 34), Principal = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        // Importe shows its own messages for a failed transaction; Protege only catches what
        // escapes it.
        bi.Click += (_, _) => Protege(Importe);
        Controls.Add(bf);
        Controls.Add(bi);
        CancelButton = bf;
    }

    /// <summary>
    /// Runs an action with the wait cursor and always restores the default cursor. An IOException
    /// gets a dedicated message, while any other exception goes to the error journal.
    /// </summary>
    private void Protege(Action a)
    {
        try
        {
            Cursor = Cursors.WaitCursor;
            a();
        }
        catch (IOException ex)
        {
            Outils.Erreur("Impossible d'ouvrir le fichier." + Environment.NewLine +
                          "Vérifiez qu'il n'est pas déjà ouvert dans Excel." + Environment.NewLine + Environment.NewLine + ex.Message);
        }
        catch (Exception ex)
        {
            JournalErreurs.Affiche(ex, "Une erreur est survenue.");
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private void Choisit()
    {
        using var d = new OpenFileDialog
        {
            Title = "Sélectionnez un fichier Excel",
            Filter = "Fichiers Excel|*.xlsx;*.xls;*.csv|Tous les fichiers|*.*"
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        _fichier.Text = d.FileName;
        Lit();
    }

    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Lit le fichier : toutes les lignes (non vides), avec les valeurs natives (nombres, dates).</summary>
    private void Lit()
    {
        // Registers the code-page provider so that Encoding.GetEncoding(1252) below is available,
        // since .NET Core does not include it by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var ext = Path.GetExtension(_fichier.Text);
        // FileShare.ReadWrite lets the file open when another process already holds it with write
        // sharing.
        using var flux = File.Open(_fichier.Text, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Only the .csv extension uses the CSV reader, which tries semicolon, comma and tab as
        // separators and falls back to Windows-1252. Any other extension goes to the generic
        // reader, which detects the workbook format.
        IExcelDataReader r = ext.Equals(".csv", StringComparison.OrdinalIgnoreCase)
            ? ExcelReaderFactory.CreateCsvReader(flux, new ExcelReaderConfiguration
            {
                FallbackEncoding = Encoding.GetEncoding(1252),
                AutodetectSeparators = new[] { ';', ',', '\t' }
            })
            : ExcelReaderFactory.CreateReader(flux);
        using (r)
        {
            var toutes = new List<object?[]>();
            while (r.Read())
            {
                var l = new object?[r.FieldCount];
                for (int c = 0; c < l.Length; c++) l[c] = r.GetValue(c);
                // A row is kept only if at least one cell has non-blank text, so blank rows
                // anywhere in the sheet disappear.
                if (!l.All(v => v == null || Convert.ToString(v, Fr)!.Trim() == "")) toutes.Add(l);
            }
            // The title row is skipped after blank rows are removed, so blank lines above the
            // titles do not shift it.
            _lignes = toutes.Skip(_titres.Checked ? 1 : 0).ToList();
        }
        Affiche();
        _info.Text = _lignes.Count + " ligne(s) lue(s)" +
                     (_lignes.Count > 2000 ? " (les 2 000 premières affichées)" : "") +
                     ". Vérifiez les colonnes puis cliquez sur Importer.";
    }

    private void Affiche()
    {
        var t = new DataTable();
        // The grid is as wide as the expected columns or the widest row, whichever is larger. For
        // example, a product file with 25 cells per row gives 25 columns, and the last two are
        // titled "(non utilisée)".
        int nbCol = Math.Max(_colonnes.Length, _lignes.Count == 0 ? 0 : _lignes.Max(l => l.Length));
        for (int c = 0; c < nbCol; c++) t.Columns.Add("C" + c, typeof(string));
        // Only the first 2000 rows are shown; the import still uses all of _lignes.
        foreach (var l in _lignes.Take(2000))
            t.Rows.Add(Enumerable.Range(0, nbCol).Select(c => c < l.Length ? Texte(l[c]) : "").ToArray());
        _apercu.DataSource = t;
        for (int c = 0; c < _apercu.Columns.Count; c++)
        {
            _apercu.Columns[c].HeaderText = (c + 1) + " " + (c < _colonnes.Length ? _colonnes[c] : "(non utilisée)");
            // Each column is at least 90 pixels wide, or its title width plus 16 if that is
            // larger.
            _apercu.Columns[c].Width = Math.Max(90, TextRenderer.MeasureText(_apercu.Columns[c].HeaderText, _apercu.ColumnHeadersDefaultCellStyle.Font ?? _apercu.Font).Width + 16);
            _apercu.Columns[c].SortMode = DataGridViewColumnSortMode.NotSortable;
        }
    }

    /// <summary>
    /// Formats a raw cell for display and for text fields. Dates become dd/MM/yyyy, and doubles
    /// keep up to six decimals with a French comma, so 3.5 shows as "3,5" and 2.0 as "2". Anything
    /// else is converted with the French culture and trimmed.
    /// </summary>
    private static string Texte(object? v) => v switch
    {
        null => "",
        DateTime d => d.ToString("dd/MM/yyyy", Fr),
        double dbl => dbl.ToString("0.######", Fr),
        _ => Convert.ToString(v, Fr)!.Trim()
    };

    /// <summary>
    /// Helpers read cell c as text, number or 0/1 flag. An index past the row's end gives empty
    /// text, so short rows never throw.
    /// </summary>
    private static string T(object?[] l, int c) => c < l.Length ? Texte(l[c]) : "";
    /// <summary>
    /// A native Excel number is used directly, so the text form of the cell is never parsed for it.
    /// Text cells, such as CSV values, go through Outils.Val.
    /// </summary>
    private static decimal N(object?[] l, int c) => (c < l.Length && l[c] is double dbl) ? (decimal)dbl : Outils.Val(T(l, c));
    private static int B(object?[] l, int c) => N(l, c) != 0 ? 1 : 0;
    /// <summary>
    /// Blank or whitespace text is stored as a database NULL; any other text is stored trimmed.
    /// </summary>
    private static object Vide(string s) => s.Trim() == "" ? DBNull.Value : s.Trim();

    // ================= Vérification puis importation =================

    private void Importe()
    {
        // The count check and the confirmation come before asking for a validating person, so
        // cancelling leaves nothing started.
        if (_lignes.Count == 0) { Outils.Info("Il n'y a pas de données dans la Table."); return; }
        if (!Outils.OuiNon("Importer les " + _lignes.Count + " ligne(s) lue(s) ?")) return;

        // Products and recipients are recorded under the current user. Stock movements need a
        // person validated for the matching right, and a zero result stops the import before the
        // transaction opens.
        long utilisateur = _genre switch
        {
            Genre.Produits or Genre.Destinataires => Globales.gnUtilisateur,
            Genre.Inventaire => Mouvements.PersonneQuiValide(this, "A_IMPORTINVENTAIRE"),
            Genre.Entrees => Mouvements.PersonneQuiValide(this, "A_IMPORTENTREE"),
            _ => Mouvements.PersonneQuiValide(this, "A_IMPORTSORTIE")
        };
        if (utilisateur == 0) return;

        int importe = 0, erreurs = 0;
        var details = new List<string>();
        // All rows share one transaction. A rejected row only counts as an error, but an exception
        // on any row rolls back every row already written.
        Bdd.TransactionDebut();
        try
        {
            for (int i = 0; i < _lignes.Count; i++)
            {
                string? anom = _genre switch
                {
                    Genre.Produits => Produit(_lignes[i]),
                    Genre.Destinataires => Destinataire(_lignes[i]),
                    _ => Mouvement(_lignes[i], utilisateur)
                };
                if (anom == null) importe++;
                else
                {
                    erreurs++;
                    if (details.Count < 15) details.Add("Ligne " + (i + 1 + (_titres.Checked ? 1 : 0)) + " : " + anom);
                }
            }
            Bdd.TransactionFin();
        }
        catch (Exception ex)
        {
            Bdd.TransactionAnnule();
            Outils.Erreur("L'import n'a pas pu se faire : rien n'a été importé." + Environment.NewLine + Environment.NewLine + ex.Message);
            return;
        }
        Modifie = importe > 0;
        Outils.Info("Vos données ont bien été importées : " + importe + " ligne(s)." +
                    (erreurs == 0 ? "" : Environment.NewLine + Environment.NewLine + erreurs + " ligne(s) ignorée(s) :" + Environment.NewLine + string.Join(Environment.NewLine, details) + (erreurs > details.Count ? Environment.NewLine + "..." : "")));
        // The window stays open when nothing was imported, so the user can pick another file.
        if (importe > 0) Close();
    }

    /// <summary>Crée l'enregistrement référencé s'il n'existe pas (ex : famille ou matière inconnues).</summary>
    private static void Existe(string table, string colonne, string valeur, Dictionary<string, object?>? autres = null)
    {
        if (valeur == "") return;
        if (Convert.ToInt32(Bdd.Valeur($"SELECT COUNT(*) FROM {table} WHERE UPPER({colonne}) = UPPER(@V)", ("@V", valeur))) > 0) return;
        var d = autres ?? new Dictionary<string, object?>();
        d[colonne] = valeur;
        Bdd.Ajoute(table, d);
    }

    /// <summary>Crée ou met à jour le produit de la ligne ; renvoie le motif d'erreur, ou null.</summary>
    private static string? Produit(object?[] l)
    {
        // Reference and label are uppercased, and a row missing either one is rejected before
        // anything is written.
        string ref_ = T(l, 0).ToUpperInvariant();
        string lib = T(l, 1).ToUpperInvariant();
        if (ref_ == "" || lib == "") return "référence ou libellé vide";
        // When the activation flag is off, this check runs before the reference lookup, so once
        // there are more than 200 products even updates of existing references are refused.
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM PRODUIT")) > 200) return "limite de la version DEMO (200 produits)";
        string unite = T(l, 4).ToUpperInvariant(), fam = T(l, 6).ToUpperInvariant(), ssfam = T(l, 7).ToUpperInvariant(), fourn = T(l, 9).ToUpperInvariant();
        // Units are cut to three characters, so "PIECE" becomes "PIE", and the new unit uses that
        // same text as its label.
        if (unite.Length > 3) unite = unite[..3];
        Existe("UNITEMESURE", "UNITE", unite, new Dictionary<string, object?> { ["LIBELLE"] = unite });
        Existe("FAMILLE", "FAMILLE", fam);
        Existe("FOURNISSEUR", "NOMFOURNISSEUR", fourn);
        // Sous-famille : retrouvée par (famille, sous-famille) ou créée
        object ssfId = DBNull.Value;
        if (fam != "" && ssfam != "")
        {
            // The sub-family is matched on both family and name. When no row is found, it is
            // created and its new id is used.
            ssfId = Bdd.Valeur("SELECT FIRST 1 IDSSFAMILLE FROM SOUSFAMILLE WHERE UPPER(FAMILLE) = UPPER(@F) AND UPPER(SOUSFAMILLE) = UPPER(@S)", ("@F", fam), ("@S", ssfam))
                    ?? Bdd.AjouteId("SOUSFAMILLE", new Dictionary<string, object?> { ["FAMILLE"] = fam, ["SOUSFAMILLE"] = ssfam }, "IDSSFAMILLE");
        }
        // A conditioning of zero, or an empty cell, is stored as 1. The purchase price is rounded
        // to two decimals.
        decimal cond = N(l, 8) == 0 ? 1 : N(l, 8);
        decimal pa = Math.Round(N(l, 2), 2);
        var d = new Dictionary<string, object?>
        {
            ["LIBPROD"] = lib, ["PRIXACHATHT"] = pa, ["STOCKMINI"] = N(l, 3), ["UNITE"] = Vide(unite),
            ["GENCODEPERSO"] = Vide(T(l, 5)), ["FAMILLE"] = Vide(fam), ["IDSSFAMILLE"] = ssfId,
            ["CONDITIONNEMENT"] = cond, ["NOMFOURNISSEUR"] = Vide(fourn),
            ["CONSOMME"] = B(l, 10), ["PLUSAUTILISER"] = B(l, 11), ["CUMULPASBL"] = B(l, 12),
            ["OBSERVATIONS"] = Vide(T(l, 13))
        };
        // The dimension block is read only when the row has more than 14 cells. Otherwise, on an
        // update, these columns keep their stored values.
        if (l.Length > 14)
        {
            string mat = T(l, 18).ToUpperInvariant(), col = T(l, 20).ToUpperInvariant();
            Existe("MATIERE", "MATIERE", mat);
            Existe("COLORIS", "COLORIS", col);
            d["ADIMENSIONS"] = B(l, 14);
            d["LONGUE"] = N(l, 15);
            d["LARGE"] = N(l, 16);
            d["EPAISSE"] = N(l, 17);
            d["MATIERE"] = Vide(mat);
            d["EMPLACE"] = Vide(T(l, 19));
            d["COLORIS"] = Vide(col);
            d["ETAT"] = Vide(T(l, 21));
            // Only an exact 2 marks an offcut; any other value, including empty, stores 1.
            d["NEUFCHUTE"] = N(l, 22) == 2 ? 2 : 1;
        }
        // mise à jour si la référence existe déjà, sinon création
        if (Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", ref_)) is string refExistante)
            Bdd.Modifie("PRODUIT", d, "REFERENCE", refExistante);
        else
        {
            // Reference, average price, stock and barcode are set only on creation, so
            // re-importing an existing reference keeps its stock and average price. A new product
            // starts with its average price equal to the purchase price and a stock of zero.
            d["REFERENCE"] = ref_;
            d["PMP"] = pa;
            d["QSTOCK"] = 0.0m;
            d["GENCODE"] = Fiche_Produit.NouveauGenCode();
            Bdd.Ajoute("PRODUIT", d);
        }
        return null;
    }

    /// <summary>Crée la fiche destinataire ; renvoie le motif d'erreur, ou null.</summary>
    private static string? Destinataire(object?[] l)
    {
        // Only the name is required. The web address and e-mail are lowercased, and every other
        // field is stored as trimmed text or NULL.
        string nom = T(l, 0).ToUpperInvariant();
        if (nom == "") return "nom vide";
        var d = new Dictionary<string, object?>
        {
            ["NOM"] = nom, ["PRENOM"] = Vide(T(l, 1)), ["ADRESSE"] = Vide(T(l, 2)), ["VILLE"] = Vide(T(l, 3)),
            ["CODEPOSTAL"] = Vide(T(l, 4)), ["PAYS"] = Vide(T(l, 5)), ["TELEPHONE"] = Vide(T(l, 6)), ["MOBILE"] = Vide(T(l, 7)),
            ["WEB"] = Vide(T(l, 8).ToLowerInvariant()), ["EMAIL"] = Vide(T(l, 9).ToLowerInvariant()),
            ["OBSERVATIONS"] = Vide(T(l, 10)), ["GENCODE"] = Vide(T(l, 11))
        };
        // même nom + même ville : mise à jour ; sinon création (fichier DEMO : 10 maximum)
        if (Bdd.Valeur("SELECT FIRST 1 CODE FROM DESTINATAIRE WHERE UPPER(NOM) = UPPER(@N) AND UPPER(COALESCE(VILLE, '')) = UPPER(@V)", ("@N", nom), ("@V", T(l, 3))) is { } code and not DBNull)
            Bdd.Modifie("DESTINATAIRE", d, "CODE", code);
        else
        {
            // The count limit applies only to new recipients: with 10 or more already stored and
            // the activation flag off, creation is refused but updates still go through.
            if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM DESTINATAIRE")) > 9) return "limite de la version DEMO (10 destinataires)";
            Bdd.Ajoute("DESTINATAIRE", d);
        }
        return null;
    }

    /// <summary>Enregistre un mouvement d'entrée ou de sortie pour une ligne (référence, zone, quantité) ; renvoie le motif d'erreur, ou null.</summary>
    private string? Mouvement(object?[] l, long utilisateur)
    {
        // Reference and zone are matched case-insensitively below. The stored spellings are then
        // used for the movement.
        string ref_ = T(l, 0), zone = T(l, 1);
        decimal qte = N(l, 2);
        if (ref_ == "" || zone == "") return "référence ou zone vide";
        // For an inventory a count of zero is valid, because it empties the zone; entries and
        // exits need a non-zero quantity.
        if (_genre != Genre.Inventaire && qte == 0) return "quantité à zéro";
        string? nomZone = Bdd.Valeur("SELECT FIRST 1 NOMZONE FROM ZONESTOCKAGE WHERE UPPER(NOMZONE) = UPPER(@Z)", ("@Z", zone)) as string;
        if (nomZone == null) return "zone « " + zone + " » inconnue";
        string? refProduit = Bdd.Valeur("SELECT FIRST 1 REFERENCE FROM PRODUIT WHERE UPPER(REFERENCE) = UPPER(@R)", ("@R", ref_)) as string;
        if (refProduit == null) return "produit « " + ref_ + " » inconnu";
        if (!Globales.gbActivé && Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM MVTSTOCK")) > 300) return "limite de la version DEMO (300 mouvements)";
        // The movement is valued at the product's current average price.
        decimal pa = Mouvements.Dec(Bdd.Valeur("SELECT PMP FROM PRODUIT WHERE REFERENCE = @R", ("@R", refProduit)));
        switch (_genre)
        {
            case Genre.Inventaire:
                // The counted value replaces the zone stock through one adjusting movement. For
                // example, counted 12 against 15 in stock gives diff = -3, an exit of 3. When the
                // count matches the stock, nothing is written and the row counts as imported.
                decimal diff = qte - Mouvements.StockZone(refProduit, nomZone);
                if (diff == 0) return null;            // déjà à la bonne quantité
                Mouvements.Ajoute(refProduit, diff, pa, nomZone, DateTime.Today,
                    diff > 0 ? "Entrée en stock suite à importation inventaire EXCEL" : "Sortie de stock suite à importation inventaire EXCEL", utilisateur, true);
                break;
            case Genre.Entrees:
                // The absolute value makes a negative quantity in an entry file still count as an
                // entry of that size.
                Mouvements.Ajoute(refProduit, Math.Abs(qte), pa, nomZone, DateTime.Today, "Entrée en stock suite à importation Entrées en stock EXCEL", utilisateur, true);
                break;
            default:
                // Exits are always stored as negative quantities, whatever the sign in the file.
                Mouvements.Ajoute(refProduit, -Math.Abs(qte), pa, nomZone, DateTime.Today, "Sortie de stock suite à importation Sorties de stock EXCEL", utilisateur, true);
                break;
        }
        return null;
    }
}
