using System.Data;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Reprise des données depuis un export CSV de SoftyGest Stock WinDev : un fichier
/// par table dans le dossier reçu.
///
/// L'import vide d'abord les tables de la base, puis y copie chaque fichier. Si un
/// fichier attendu manque, l'import s'arrête sans rien modifier.
/// </summary>
public static class ImportWinDev
{
    public const string NomCompteRendu = "Import_donnees_WinDev.txt";

    /// <summary>Détails notés par table dans le compte rendu. Au-delà, ils ne sont
    /// plus que comptés.</summary>
    private const int MaxDetailsParTable = 30;

    /// <summary>Reprendre deux fois le même dossier ne doit pas doublonner : le
    /// contrôle se fait sur une base vide de produit.</summary>
    public const string MessageBaseNonVide =
        "La reprise des données n'est possible que sur une base sans aucun produit : elle efface toutes les données du dossier avant l'import.";

    /// <summary>Tables à importer, dans l'ordre de ScriptBase.Tables (elles sont vidées
    /// dans l'ordre inverse).</summary>
    public static List<string> TablesAImporter() =>
        ScriptBase.Tables.Select(t => t.Table).Where(t => !TablesCSharpSeul.Contains(t)).ToList();

    /// <summary>
    /// Vrai si le dossier ne contient aucune des tables propres à Telralor.
    /// </summary>
    public static bool ExportBoutilog(string dossier)
    {
        var presents = FichiersCsv(dossier);
        // Also true for a missing or empty folder, since then no file is found.
        return !TablesTelralorSeul.Any(presents.ContainsKey);
    }

    /// <summary>
    /// Tables à importer absentes du dossier. Pour un export sans aucune table
    /// propre à Telralor, ces tables-là ne sont pas exigées.
    /// </summary>
    public static List<string> FichiersManquants(string dossier)
    {
        var presents = FichiersCsv(dossier);
        bool boutilog = ExportBoutilog(dossier);
        // Telralor-only tables are excused only when none of their files is present. If one is
        // present, all of them are required.
        return TablesAImporter()
            .Where(t => !presents.ContainsKey(t) && (!boutilog || !TablesTelralorSeul.Contains(t)))
            .Select(f => f + ".csv")
            .ToList();
    }

    private static Dictionary<string, string> FichiersCsv(string dossier)
    {
        var trouves = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(dossier)) return trouves;
        foreach (string csv in Directory.GetFiles(dossier, "*.csv"))
            trouves[Path.GetFileNameWithoutExtension(csv)] = csv;
        return trouves;
    }

    public static bool BaseSansProduit(string chaineConnexion)
    {
        using var cnx = new FbConnection(chaineConnexion);
        cnx.Open();
        using var cmd = new FbCommand("SELECT FIRST 1 1 FROM PRODUIT", cnx);
        object trouve = cmd.ExecuteScalar();
        // True when PRODUIT has no row: ExecuteScalar returns null when the query gives no row.
        return trouve == null || trouve is DBNull;
    }

    /// <summary>Résultat. S'il n'y a pas d'erreur, l'import a eu lieu, éventuellement
    /// avec des avertissements regroupés dans <see cref="Remarques"/>.</summary>
    public sealed class Resultat
    {
        /// <summary>
        /// An empty error string means success.
        /// </summary>
        public bool Reussi => Erreur == "";
        public readonly List<BilanTable> Tables = new();
        public readonly List<string> Remarques = new();
        public string Erreur = "";
        public string FichierCompteRendu = "";
        public int TotalImportees => Tables.Sum(t => t.Importees);
        public int TotalRejetees => Tables.Sum(t => t.Rejetees);
    }

    public sealed class BilanTable
    {
        public string Table;
        public int Lues, Importees, Rejetees, LiensVides, Casse, Coupees, ValeursInvalides;
        public readonly List<string> Details = new();
        internal int DetailsNonNotes;

        internal void Note(string texte)
        {
            // Past 30 details a table's further details are only counted; the report shows them as
            // "... et N autre(s)".
            if (Details.Count < MaxDetailsParTable) Details.Add(texte);
            else DetailsNonNotes++;
        }
    }

    // -------------------------------------------------------------------
    // Import
    // -------------------------------------------------------------------

    public static Resultat Importe(string chaineConnexion, string dossier,
        Action<string> etat = null, Action<int, int> jauge = null)
    {
        var res = new Resultat();
        DateTime debut = DateTime.Now;
        Bdd.FermeLecture();

        // Both checks run before anything is deleted. Either one failing returns with no change to
        // the database.
        if (!BaseSansProduit(chaineConnexion))
        {
            res.Erreur = MessageBaseNonVide;
            return res;
        }
        var manquants = FichiersManquants(dossier);
        if (manquants.Count > 0)
        {
            res.Erreur = "Fichiers absents du dossier : " + string.Join(", ", manquants);
            return res;
        }

        ImporteFichiers(chaineConnexion, dossier, FichiersCsv(dossier), res, etat, jauge);
        res.FichierCompteRendu = EcritCompteRendu(dossier, res, debut, "Import des données de SoftyGest Stock WinDev", NomCompteRendu);
        return res;
    }

    private static void ImporteFichiers(string chaineConnexion, string dossier,
        Dictionary<string, string> fichiers, Resultat res,
        Action<string> etat, Action<int, int> jauge)
    {
        List<string> tables = TablesAImporter();
        try
        {
            using var cnx = new FbConnection(chaineConnexion);
            cnx.Open();

            // Colonnes de toutes les tables (types, identités) et liens entre tables.
            var colonnes = LitColonnes(cnx);
            var liens = LitLiens(cnx);

            // Pour chaque colonne visée par un lien : les clés déjà importées, et leur
            // écriture retrouvée sans tenir compte des majuscules.
            var cles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var clesMaj = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in liens.Values.SelectMany(x => x))
            {
                string cible = l.TableLiee + "." + l.ColonneLiee;
                if (!cles.ContainsKey(cible))
                {
                    cles[cible] = new HashSet<string>(StringComparer.Ordinal);
                    clesMaj[cible] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
            }

            if (etat != null) etat("Effacement des données actuelles...");
            // This transaction is committed before any row is imported. An error after this point
            // leaves the tables already imported filled and the others empty.
            VideTables(cnx, tables);

            var importees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < tables.Count; i++)
            {
                string table = tables[i];
                if (jauge != null) jauge(i, tables.Count);
                if (etat != null) etat(table);

                // A table with no file, which happens only for Telralor-only tables of an export
                // without any of them, still goes into importees with an empty key set. Every link
                // to it is then emptied and counted in LiensVides.
                if (!fichiers.ContainsKey(table))
                {
                    res.Tables.Add(new BilanTable { Table = table });
                    importees.Add(table);
                    continue;
                }

                var bilan = ImporteTable(cnx, table, fichiers[table], colonnes[table],
                    liens.TryGetValue(table, out var ls) ? ls : new List<Lien>(),
                    cles, clesMaj, importees, res, etat);
                res.Tables.Add(bilan);
                importees.Add(table);
            }
            if (jauge != null) jauge(tables.Count, tables.Count);

            // Groupware de chaque collaborateur, d'après son nom dans l'export.
            if (fichiers.TryGetValue("PERSONNE", out string fichierPerso))
            {
                if (etat != null) etat("Droits des collaborateurs...");
                AffecteGroupwares(cnx, fichierPerso, res);
            }

            // QStock absent de l'export : le stock de chaque produit est recalculé
            // depuis ses mouvements.
            if (fichiers.TryGetValue("PRODUIT", out string fichierProduit)
                && fichiers.ContainsKey("MVTSTOCK")
                && !AColonne(fichierProduit, "QSTOCK"))
            {
                if (etat != null) etat("Calcul du stock des produits...");
                using var cmd = new FbCommand(
                    "UPDATE PRODUIT P SET QSTOCK = COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M" +
                    " WHERE M.REFERENCE = P.REFERENCE), 0)", cnx);
                int n = cmd.ExecuteNonQuery();
                res.Remarques.Add($"PRODUIT : pas de rubrique QStock dans l'export, " +
                    $"stock de {n} produit(s) recalculé depuis les mouvements.");
            }
            else if (fichierProduit != null && fichiers.ContainsKey("MVTSTOCK"))
            {
                // Le stock d'un produit doit être la somme de ses mouvements : les
                // écarts sont corrigés dans le sens des mouvements.
                if (etat != null) etat("Contrôle du stock des produits...");
                using var cmd = new FbCommand(
                    "UPDATE PRODUIT P SET QSTOCK = COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M" +
                    " WHERE M.REFERENCE = P.REFERENCE), 0)" +
                    " WHERE COALESCE(P.QSTOCK, 0) <> COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M" +
                    " WHERE M.REFERENCE = P.REFERENCE), 0)", cnx);
                int n = cmd.ExecuteNonQuery();
                if (n > 0)
                    res.Remarques.Add($"PRODUIT : stock total de {n} produit(s) corrigé : dans l'ancienne " +
                        "version, il ne correspondait pas à la somme de ses mouvements de stock.");
            }

            // For example, a line at 0 whose product has a pack size of 6 gets 6. If the product
            // has 0 or is not found, the line gets 1.
            if (fichiers.ContainsKey("LIGNECDEFOURNISSEUR"))
            {
                // Conditionnement absent ou à zéro sur une ligne de commande : celui du
                // produit, puis 1 à défaut.
                using var cmd = new FbCommand(
                    "UPDATE LIGNECDEFOURNISSEUR L SET L.CONDITIONNEMENT = COALESCE((SELECT FIRST 1 NULLIF(P.CONDITIONNEMENT, 0) FROM PRODUIT P WHERE P.REFERENCE = L.REFERENCE), 1) WHERE COALESCE(L.CONDITIONNEMENT, 0) = 0", cnx);
                int n = cmd.ExecuteNonQuery();
                if (n > 0)
                    res.Remarques.Add($"LIGNECDEFOURNISSEUR : {n} ligne(s) de commande sans " +
                        "conditionnement : celui du produit (ou 1) a été mis.");
            }

            if (etat != null) etat("Remise à niveau des compteurs...");
            // Each identity restarts at the highest imported value plus one, for example 250 gives
            // 251, so new rows do not collide with imported ids.
            RecaleCompteurs(cnx, colonnes);
            if (etat != null) etat("Calcul des statistiques des index...");
            RecalculeStatistiques(cnx);
        }
        catch (Exception ex)
        {
            res.Erreur = ex.Message;
        }
    }

    /// <summary>
    /// Vrai si l'en-tête du fichier contient la rubrique.
    /// </summary>
    private static bool AColonne(string fichier, string rubrique)
    {
        using var lecteur = new LecteurCsv(fichier);
        var entetes = lecteur.LigneSuivante();
        return entetes != null && entetes.Any(e =>
            SansAccents(e).Trim().Equals(rubrique, StringComparison.OrdinalIgnoreCase));
    }

    private sealed class Colonne
    {
        public string Nom;
        public int Type;          // RDB$FIELD_TYPE
        public int SousType;      // RDB$FIELD_SUB_TYPE (1 = texte pour un BLOB)
        public int Echelle;       // RDB$FIELD_SCALE
        public int Longueur;      // nombre de caractères, pour le texte
        public bool Identite;
    }

    private sealed class Lien
    {
        public string Colonne, TableLiee, ColonneLiee;
    }

    private sealed class LecteurCsv : IDisposable
    {
        private readonly StreamReader _lecteur;
        private int _ligneCourante = 1;
        public int NumeroLigne { get; private set; }

        public LecteurCsv(string fichier)
        {
            _lecteur = new StreamReader(fichier, Encodage(fichier), false, 64 * 1024);
        }

        private static Encoding Encodage(string fichier)
        {
            var entete = new byte[4];
            int lus;
            using (var f = File.OpenRead(fichier)) lus = f.Read(entete, 0, 4);
            // Marque d'ordre des octets, UTF-16 sans marque, sinon Windows-1252.
            if (lus >= 2 && entete[0] == 0xFF && entete[1] == 0xFE) return Encoding.Unicode;
            if (lus >= 2 && entete[0] == 0xFE && entete[1] == 0xFF) return Encoding.BigEndianUnicode;
            if (lus >= 3 && entete[0] == 0xEF && entete[1] == 0xBB && entete[2] == 0xBF) return Encoding.UTF8;
            // Checked after the byte order marks: with no mark and a zero second byte, the file is
            // read as UTF-16 little endian. For example, "P\0" starts such a file.
            if (lus >= 2 && entete[1] == 0) return Encoding.Unicode;
            // Code page 1252 is not available by default on .NET; the provider must be registered
            // before GetEncoding(1252).
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        /// <summary>Ligne suivante, ou null en fin de fichier.</summary>
        public List<string> LigneSuivante()
        {
            // A null result comes only from end of file before any character. A file ending with a
            // line break therefore gives no extra empty record, while a blank line in the middle
            // gives a record with one empty field.
            int c = _lecteur.Read();
            if (c == -1) return null;
            NumeroLigne = _ligneCourante;

            var champs = new List<string>();
            var sb = new StringBuilder();
            bool enGuillemets = false;
            // A quote opens a quoted section only at the start of a field. In `ab"c` the quote
            // stays literal; in `"a;b"` the semicolon stays inside the field.
            bool guillemetsOuverts = false;

            while (true)
            {
                if (c == -1)
                {
                    champs.Add(sb.ToString());
                    break;
                }
                char ch = (char)c;

                if (enGuillemets)
                {
                    if (ch == '"')
                    {
                        // Inside quotes, a doubled quote gives one quote character, so `"a""b"`
                        // reads as a"b.
                        if (_lecteur.Peek() == '"') { _lecteur.Read(); sb.Append('"'); }
                        else enGuillemets = false;
                    }
                    else
                    {
                        // A line break inside quotes stays in the field and advances the physical
                        // line count. NumeroLigne is always the line where the record starts, as
                        // seen in a text editor.
                        if (ch == '\n') _ligneCourante++;
                        sb.Append(ch);
                    }
                }
                else if (ch == '"' && !guillemetsOuverts)
                {
                    enGuillemets = true;
                    guillemetsOuverts = true;
                }
                else if (ch == ';')
                {
                    champs.Add(sb.ToString());
                    sb.Clear();
                    guillemetsOuverts = false;
                }
                else if (ch == '\r' || ch == '\n')
                {
                    // CR LF counts as one line end; a lone CR or a lone LF also ends the record.
                    if (ch == '\r' && _lecteur.Peek() == '\n') _lecteur.Read();
                    _ligneCourante++;
                    champs.Add(sb.ToString());
                    break;
                }
                else
                {
                    sb.Append(ch);
                    guillemetsOuverts = true;
                }
                c = _lecteur.Read();
            }
            return champs;
        }

        public void Dispose() => _lecteur.Dispose();
    }

    private static Dictionary<string, List<Colonne>> LitColonnes(FbConnection cnx)
    {
        var colonnes = new Dictionary<string, List<Colonne>>(StringComparer.OrdinalIgnoreCase);
        const string sql = @"
SELECT TRIM(RF.RDB$RELATION_NAME), TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE,
       COALESCE(F.RDB$FIELD_SUB_TYPE, 0), COALESCE(F.RDB$FIELD_SCALE, 0),
       COALESCE(F.RDB$CHARACTER_LENGTH, 0), RF.RDB$IDENTITY_TYPE
  FROM RDB$RELATION_FIELDS RF
  JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME = RF.RDB$FIELD_SOURCE
  JOIN RDB$RELATIONS R ON R.RDB$RELATION_NAME = RF.RDB$RELATION_NAME
 WHERE COALESCE(R.RDB$SYSTEM_FLAG, 0) = 0 AND R.RDB$VIEW_BLR IS NULL
 ORDER BY RF.RDB$RELATION_NAME, RF.RDB$FIELD_POSITION";
        using var cmd = new FbCommand(sql, cnx);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string table = r.GetString(0);
            if (!colonnes.TryGetValue(table, out var liste)) colonnes[table] = liste = new List<Colonne>();
            liste.Add(new Colonne
            {
                Nom = r.GetString(1),
                Type = Convert.ToInt32(r[2]),
                SousType = Convert.ToInt32(r[3]),
                Echelle = Convert.ToInt32(r[4]),
                Longueur = Convert.ToInt32(r[5]),
                Identite = !r.IsDBNull(6)
            });
        }
        return colonnes;
    }

    /// <summary>Liens entre tables, <c>dictionnaire[table]</c> donne ses contraintes
    /// de clé étrangère : colonne, table liée, colonne liée.</summary>
    private static Dictionary<string, List<Lien>> LitLiens(FbConnection cnx)
    {
        var liens = new Dictionary<string, List<Lien>>(StringComparer.OrdinalIgnoreCase);
        const string sql = @"
SELECT TRIM(RC.RDB$RELATION_NAME), TRIM(S.RDB$FIELD_NAME),
       TRIM(RC2.RDB$RELATION_NAME), TRIM(S2.RDB$FIELD_NAME)
  FROM RDB$RELATION_CONSTRAINTS RC
  JOIN RDB$REF_CONSTRAINTS RF ON RF.RDB$CONSTRAINT_NAME = RC.RDB$CONSTRAINT_NAME
  JOIN RDB$RELATION_CONSTRAINTS RC2 ON RC2.RDB$CONSTRAINT_NAME = RF.RDB$CONST_NAME_UQ
  JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME = RC.RDB$INDEX_NAME
  JOIN RDB$INDEX_SEGMENTS S2 ON S2.RDB$INDEX_NAME = RC2.RDB$INDEX_NAME
                            AND S2.RDB$FIELD_POSITION = S.RDB$FIELD_POSITION
 WHERE RC.RDB$CONSTRAINT_TYPE = 'FOREIGN KEY'";
        using var cmd = new FbCommand(sql, cnx);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string table = r.GetString(0);
            if (!liens.TryGetValue(table, out var liste))
                liens[table] = liste = new List<Lien>();
            liste.Add(new Lien
            {
                Colonne = r.GetString(1),
                TableLiee = r.GetString(2),
                ColonneLiee = r.GetString(3)
            });
        }
        return liens;
    }

    private static void VideTables(FbConnection cnx, List<string> tables)
    {
        // Dans l'ordre inverse de l'import.
        using var t = cnx.BeginTransaction();
        for (int i = tables.Count - 1; i >= 0; i--)
        {
            using var cmd = new FbCommand("DELETE FROM " + tables[i], cnx, t);
            cmd.ExecuteNonQuery();
        }
        t.Commit();
    }

    private static BilanTable ImporteTable(FbConnection cnx, string table, string fichier,
        List<Colonne> colonnesTable, List<Lien> liens,
        Dictionary<string, HashSet<string>> cles, Dictionary<string, Dictionary<string, string>> clesMaj,
        HashSet<string> importees, Resultat res, Action<string> etat)
    {
        var bilan = new BilanTable { Table = table };

        using var lecteur = new LecteurCsv(fichier);
        var entetes = lecteur.LigneSuivante();
        if (entetes == null) return bilan;   // fichier vide

        var colParNom = colonnesTable.ToDictionary(c => c.Nom, StringComparer.OrdinalIgnoreCase);

        // PERSONNE : la rubrique PRENOM n'a pas de colonne, elle est ajoutée plus bas
        // à NOMPRENOM.
        int colPrenom = table.Equals("PERSONNE", StringComparison.OrdinalIgnoreCase)
            ? entetes.FindIndex(e => SansAccents(e).Trim().Equals("PRENOM", StringComparison.OrdinalIgnoreCase))
            : -1;
        var colonneDeRubrique = new Colonne[entetes.Count];
        for (int i = 0; i < entetes.Count; i++)
        {
            if (i == colPrenom) continue;
            string nom = SansAccents(entetes[i]).Trim().ToUpperInvariant();
            // PRODUIT.COMMENTAIRE goes to COMMENTAIRECAVISTE only when the export has no
            // COMMENTAIRECAVISTE heading of its own.
            if (nom == "COMMENTAIRE" && table.Equals("PRODUIT", StringComparison.OrdinalIgnoreCase)
                && !entetes.Any(e => SansAccents(e).Trim().Equals("COMMENTAIRECAVISTE", StringComparison.OrdinalIgnoreCase)))
                nom = "COMMENTAIRECAVISTE";
            // Renamings are looked up after accents are removed and the name is put in upper case.
            if (Renommages.TryGetValue((table.ToUpperInvariant(), nom), out string renomme))
                nom = renomme;
            // La rubrique NomGroupware du CSV de PERSONNE n'a pas de colonne : elle sert
            // à retrouver l'identifiant du groupware (voir AffecteGroupwares).
            if (table.Equals("PERSONNE", StringComparison.OrdinalIgnoreCase)
                && nom == "NOMGROUPWARE") continue;
            // A column whose name has a trailing underscore is accepted too; for example a heading
            // NIVEAU fills a column NIVEAU_.
            if (!colParNom.TryGetValue(nom, out var col) && !colParNom.TryGetValue(nom + "_", out col))
            {
                res.Remarques.Add($"{table} : rubrique « {entetes[i]} » sans colonne correspondante, ignorée.");
                continue;
            }
            colonneDeRubrique[i] = col;
        }

        // Les colonnes effectivement renseignées par l'import.
        var utilisees = colonneDeRubrique.Where(c => c != null).Distinct().ToList();
        // When no heading matches a column, nothing is inserted and no line is counted.
        if (utilisees.Count == 0) return bilan;

        // Liens dont la table liée est déjà importée et dont la colonne est dans le
        // fichier : la valeur de lien doit exister dans la table liée.
        var liensRetenus = liens.Where(l =>
            importees.Contains(l.TableLiee) && utilisees.Any(c => c.Nom.Equals(l.Colonne, StringComparison.OrdinalIgnoreCase)))
            .ToDictionary(l => l.Colonne, StringComparer.OrdinalIgnoreCase);

        // Colonnes de cette table visées par un lien : leurs valeurs importées servent
        // au contrôle des tables suivantes.
        var colonnesCles = utilisees.Where(c => cles.ContainsKey(table + "." + c.Nom)).ToList();

        // One transaction per table. A refused row is caught and counted without stopping the
        // others.
        using var tr = cnx.BeginTransaction();
        using var insert = new FbCommand($"INSERT INTO {table} ({string.Join(", ", utilisees.Select(c => c.Nom))}) " +
            $"VALUES ({string.Join(", ", utilisees.Select((c, i) => "@P" + i))})", cnx, tr);
        for (int i = 0; i < utilisees.Count; i++)
        {
            insert.Parameters.Add("@P" + i, TypeParametre(utilisees[i]));
        }
        // Prepared once; only the parameter values change for each row.
        insert.Prepare();

        var par = new Dictionary<string, FbParameter>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < utilisees.Count; i++)
            par[utilisees[i].Nom] = insert.Parameters["@P" + i];

        var valeurs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        List<string> ligne;
        while ((ligne = lecteur.LigneSuivante()) != null)
        {
            // Ligne vide dans un fichier de plusieurs colonnes : ignorée, non comptée.
            if (ligne.Count == 1 && ligne[0] == "" && entetes.Count > 1) continue;
            bilan.Lues++;

            valeurs.Clear();
            for (int i = 0; i < colonneDeRubrique.Length; i++)
            {
                if (colonneDeRubrique[i] == null) continue;
                // Cells missing at the end of a short line are read as empty.
                string brut = i < ligne.Count ? ligne[i] : "";
                valeurs[colonneDeRubrique[i].Nom] = Convertit(colonneDeRubrique[i], brut, table, bilan, lecteur.NumeroLigne);
            }
            // PERSONNE : le login de l'export n'est pas repris.
            if (table.Equals("PERSONNE", StringComparison.OrdinalIgnoreCase) && valeurs.ContainsKey("LOGIN"))
                valeurs["LOGIN"] = "";
            // Le prénom est ajouté au nom dans NOMPRENOM, coupé à la longueur de la colonne.
            if (colPrenom >= 0 && colPrenom < ligne.Count && ligne[colPrenom].Trim() != "" && valeurs.ContainsKey("NOMPRENOM"))
            {
                var colNom = utilisees.First(c => c != null && c.Nom.Equals("NOMPRENOM", StringComparison.OrdinalIgnoreCase));
                string complet = ((Convert.ToString(valeurs["NOMPRENOM"]) ?? "").Trim() + " "
                    + ligne[colPrenom].Trim()).Trim();
                valeurs["NOMPRENOM"] = colNom.Longueur > 0 && complet.Length > colNom.Longueur
                    ? complet[..colNom.Longueur] : complet;
            }

            // Contrôle des liens.
            foreach (var l in liensRetenus.Values)
            {
                object valeur = valeurs[l.Colonne];
                if (valeur == null) continue;
                string cible = l.TableLiee + "." + l.ColonneLiee;
                string cle = Cle(valeur);
                // An exact match is tried first. For a string, a match ignoring case then replaces
                // the value with the spelling stored in the linked table, so "abc" becomes "ABC".
                if (cles[cible].Contains(cle)) continue;
                // Clé texte, fiche liée présente avec d'autres majuscules : lien gardé.
                if (valeur is string && clesMaj[cible].TryGetValue(cle, out string ficheLiee))
                {
                    valeurs[l.Colonne] = ficheLiee;
                    bilan.Casse++;
                    continue;
                }
                valeurs[l.Colonne] = null;
                // Un lien vide, à 0 ou négatif n'est pas signalé.
                if (cle != "" && cle != "0" && !cle.StartsWith('-'))
                {
                    bilan.LiensVides++;
                    bilan.Note($"ligne {lecteur.NumeroLigne} : {l.Colonne} = « {cle} » absent de {l.TableLiee}, lien vidé");
                }
            }

            // A null value is sent as DBNull.Value.
            foreach (var kv in valeurs)
                par[kv.Key].Value = kv.Value ?? DBNull.Value;
            try
            {
                insert.ExecuteNonQuery();
                bilan.Importees++;
                // Keys are recorded only after a successful insert, so a refused row never
                // satisfies a link from a later table. TryAdd keeps the first spelling met for a
                // key.
                foreach (var col in colonnesCles)
                {
                    object v = valeurs[col.Nom];
                    if (v == null) continue;
                    string cible = table + "." + col.Nom;
                    string cle = Cle(v);
                    cles[cible].Add(cle);
                    if (v is string)
                        clesMaj[cible].TryAdd(cle, cle);
                }
            }
            catch (FbException ex)
            {
                bilan.Rejetees++;
                string raison = RaisonRefus(ex);
                // The refused row is identified by the value of its first imported column.
                bilan.Note($"ligne {lecteur.NumeroLigne} ({utilisees[0].Nom} = « {Cle(valeurs[utilisees[0].Nom])} ») refusée : {raison}");
            }
            // Progress is shown every 2000 lines read.
            if (bilan.Lues % 2000 == 0 && etat != null) etat($"{table} : {bilan.Lues} lignes");
        }
        tr.Commit();
        return bilan;
    }

    /// <summary>
    /// A non-zero scale on an integer type is a fixed-point number and is sent as Decimal.
    /// </summary>
    private static FbDbType TypeParametre(Colonne c) => c.Type switch
    {
        7 when c.Echelle == 0 => FbDbType.SmallInt,
        8 when c.Echelle == 0 => FbDbType.Integer,
        16 when c.Echelle == 0 => FbDbType.BigInt,
        7 or 8 or 16 => FbDbType.Decimal,
        10 => FbDbType.Float,
        27 => FbDbType.Double,
        12 => FbDbType.Date,
        13 => FbDbType.Time,
        35 => FbDbType.TimeStamp,
        261 => c.SousType == 1 ? FbDbType.Text : FbDbType.Binary,
        14 => FbDbType.Char,
        37 => FbDbType.VarChar,
        _ => FbDbType.VarChar
    };

    /// <summary>Conversion d'une cellule brute du fichier en valeur pour la colonne.</summary>
    private static object Convertit(Colonne col, string brut, string table, BilanTable bilan, int numLigne)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Le texte est repris tel quel ; les autres types sont lus sur la valeur rognée.
        string bruteCellule = brut ?? "";
        string t = bruteCellule.Trim();
        switch (col.Type)
        {
            case 7:
            case 8:
            case 16:   // entier
                if (t == "") return null;
                if (t.Equals("Vrai", StringComparison.OrdinalIgnoreCase) || t.Equals("True", StringComparison.OrdinalIgnoreCase)) t = "1";
                if (t.Equals("Faux", StringComparison.OrdinalIgnoreCase) || t.Equals("False", StringComparison.OrdinalIgnoreCase)) t = "0";
                if (col.Echelle == 0)
                {
                    if (long.TryParse(t, NumberStyles.Integer, invariant, out var n)) return Borne(col, n, table, bilan, numLigne, t);
                    // A number with a fraction is truncated toward zero, so "12.7" gives 12 and
                    // "-3.9" gives -3. A comma is not accepted here, so "12,7" is counted as
                    // invalid, and so is a whole number beyond the 64-bit range.
                    if (decimal.TryParse(t, NumberStyles.Float, invariant, out var d) && decimal.Truncate(d) >= long.MinValue && decimal.Truncate(d) <= long.MaxValue) return Borne(col, (long)decimal.Truncate(d), table, bilan, numLigne, t);
                    return Invalide(col, t, bilan, numLigne);
                }
                // Entier à échelle : séparateur point, sinon virgule à la française.
                if (decimal.TryParse(t, NumberStyles.Float, invariant, out var num)) return num;
                // With French format, after removing spaces and non-breaking spaces, "1 234,56"
                // gives 1234.56.
                if (decimal.TryParse(t.Replace(" ", "").Replace("\u00A0", ""), NumberStyles.Float, Fr, out var vir)) return vir;
                return Invalide(col, t, bilan, numLigne);

            case 10:
            case 27:
                if (t == "") return null;
                if (double.TryParse(t, NumberStyles.Float, invariant, out var dbl)) return col.Type == 10 ? (float)dbl : dbl;
                if (double.TryParse(t.Replace(" ", "").Replace("\u00A0", ""), NumberStyles.Float, Fr, out var fr)) return col.Type == 10 ? (float)fr : fr;
                return Invalide(col, t, bilan, numLigne);

            case 12:   // date
                // An empty value or one made only of zeros, such as "00000000", is read as no date
                // and is not counted as invalid.
                if (SansChiffre(t)) return null;
                // Only the first 8 characters are read as yyyyMMdd; anything after them is
                // ignored.
                if (t.Length >= 8 && DateTime.TryParseExact(t[..8], "yyyyMMdd", invariant, DateTimeStyles.None, out var d8)) return d8;
                return Invalide(col, t, bilan, numLigne);

            case 13:   // heure
                if (t == "") return null;
                if (Heure(t, out var h)) return h;
                return Invalide(col, t, bilan, numLigne);

            case 35:   // horodatage, AAAAMMJJ suivi de l'heure
                if (SansChiffre(t)) return null;
                if (t.Length >= 8 && DateTime.TryParseExact(t[..8], "yyyyMMdd", invariant, DateTimeStyles.None, out var j))
                {
                    if (t.Length == 8) return j;
                    // The time follows the date directly: the date followed by "1430" gives that
                    // day at 14:30.
                    if (Heure(t[8..], out var th) && th < TimeSpan.FromDays(1)) return j + th;
                }
                return Invalide(col, t, bilan, numLigne);

            case 261:  // BLOB : seul le texte est repris
                // A binary BLOB is left null without being counted as invalid.
                if (col.SousType != 1) return null;
                return bruteCellule;

            // Text is not trimmed. A longer value is cut and counted, and the cut is noted in the
            // details.
            default:   // texte : coupé à la longueur de la colonne
                if (col.Longueur > 0 && bruteCellule.Length > col.Longueur)
                {
                    bilan.Coupees++;
                    bilan.Note($"ligne {numLigne} : {col.Nom} coupé à {col.Longueur} caractères");
                    return bruteCellule[..col.Longueur];
                }
                return bruteCellule;
        }
    }

    private static object Borne(Colonne col, long n, string table, BilanTable bilan, int numLigne, string t)
    {
        // SMALLINT must fit in -32768..32767 and INTEGER in the 32-bit range. Outside these ranges
        // the value is invalid and recorded as null.
        bool ok = col.Type switch { 7 => n >= short.MinValue && n <= short.MaxValue, 8 => n >= int.MinValue && n <= int.MaxValue, _ => true };
        return ok ? n : Invalide(col, t, bilan, numLigne);
    }

    private static object Invalide(Colonne col, string t, BilanTable bilan, int numLigne)
    {
        bilan.ValeursInvalides++;
        bilan.Note($"ligne {numLigne} : {col.Nom} = « {t} » illisible, enregistré vide");
        return null;
    }

    private static bool SansChiffre(string t) => t == "" || t.All(ch => ch == '0' || ch == ' ');

    /// <summary>Heure HHMM, HHMMSS, HHMMSSCC (centièmes) ou HHMMSSmmm.</summary>
    private static bool Heure(string t, out TimeSpan h)
    {
        h = TimeSpan.Zero;
        if (t.Length < 4 || !t.All(char.IsDigit)) return false;
        int hh = int.Parse(t[..2]), mm = int.Parse(t[2..4]);
        int ss = t.Length >= 6 ? int.Parse(t[4..6]) : 0;
        // With 8 digits the last two are hundredths, so "14302512" gives 14:30:25.120. With 9 or
        // more digits, three digits are read as milliseconds. With 5 or 7 digits the odd last
        // digit is ignored.
        int ms = t.Length == 8 ? int.Parse(t[6..8]) * 10 : (t.Length >= 9 ? int.Parse(t[6..9]) : 0);
        // Hours above 23 are refused, so "2400" is invalid.
        if (hh > 23 || mm > 59 || ss > 59) return false;
        h = new TimeSpan(0, hh, mm, ss, ms);
        return true;
    }

    /// <summary>
    /// Clé de comparaison, la même pour les valeurs lues et les clés référencées.
    /// Les textes perdent leurs espaces de fin.
    /// </summary>
    private static string Cle(object v) => v switch
    {
        null => "",
        string s => s.TrimEnd(),
        decimal d => d.ToString("0.##########", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()
    };

    private static string RaisonRefus(FbException ex)
    {
        string m = ex.Message.Replace("\r", " ").Replace("\n", " ");
        if (m.Contains("PRIMARY or UNIQUE KEY", StringComparison.OrdinalIgnoreCase) || m.Contains("duplicate value", StringComparison.OrdinalIgnoreCase))
            return "doublon d'une clé unique (" + m + ")";
        return m;
    }

    static string SansAccents(string s)
    {
        var sb = new StringBuilder(s.Length);
        // Accents are split off and dropped, so "Prénom" matches PRENOM.
        string dec = s.Normalize(NormalizationForm.FormD);
        for (int i = 0; i < dec.Length; i++)
        {
            char c = dec[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>Tables propres à la version C#, non importées.</summary>
    public static readonly HashSet<string> TablesCSharpSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "VERROU", "TELEPHONE", "PARAMTEL", "DOCUMENT", "PARAMDOSSIER", "POSTECONNECTE"
    };

    /// <summary>
    /// Rubriques de l'export WinDev portant un autre nom dans la base.
    /// </summary>
    private static readonly Dictionary<(string table, string rubrique), string> Renommages = new()
    {
        [("PERSONNE", "NOM")] = "NOMPRENOM",
        [("GROUPWARE", "A_LICENCE")] = "P_LICENCE",
        [("GROUPWARE", "A_SAUVEGARDE")] = "P_SAUVEGARDE",
        [("GROUPWARE", "A_RESTAURE")] = "P_RESTAURE"
    };

    /// <summary>Tables propres à Telralor : un export qui n'en contient aucune n'est pas
    /// tenu de les fournir.</summary>
    public static readonly HashSet<string> TablesTelralorSeul = new(StringComparer.OrdinalIgnoreCase)
    {
        "APPELLATION", "CEPAGE", "CLASSEMENT", "COULEUR", "CRITIQUE_PRODUIT", "DEGRE",
        "DOMAINE", "FORMAT", "METS", "MILLESIME", "NOMPLANSALLE", "NOM_CRITIQUE",
        "PARAMETRAGE_VERRE", "PAYS", "PLANSALLE", "PRODUIT_CEPAGE", "PRODUIT_METS",
        "REGION", "SALLES", "SOUSREGION", "VERRE"
    };

    /// <summary>
    /// Les collaborateurs de l'export portent leur groupware sous forme de nom
    /// (rubrique PERSONNE.NomGroupware) : PERSONNE.IDGROUPWARE est retrouvé d'après
    /// GROUPWARE.NOMGROUPWARE. Un nom inconnu laisse le collaborateur sans groupware.
    ///
    /// Si tous les collaborateurs ont un groupware, le premier est mis sans groupware
    /// pour avoir tous les droits.
    /// </summary>
    private static void AffecteGroupwares(FbConnection cnx, string fichier, Resultat res)
    {
        using var lecteur = new LecteurCsv(fichier);
        var entetes = lecteur.LigneSuivante();
        if (entetes == null) return;
        int iId = entetes.FindIndex(e => SansAccents(e).Trim().Equals("PECLEUNIK", StringComparison.OrdinalIgnoreCase));
        int iNom = entetes.FindIndex(e => SansAccents(e).Trim().Equals("NOMGROUPWARE", StringComparison.OrdinalIgnoreCase));
        if (iId < 0 || iNom < 0) return;

        // A name unknown in GROUPWARE makes the subquery null and leaves the collaborator without
        // a groupware. Lines with an empty name or a non-numeric id are skipped.
        using var t = cnx.BeginTransaction();
        List<string> ligne;
        while ((ligne = lecteur.LigneSuivante()) != null)
        {
            if (ligne.Count <= Math.Max(iId, iNom)) continue;
            string nom = ligne[iNom].Trim();
            if (nom == "") continue;
            if (!long.TryParse(ligne[iId].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)) continue;
            using var cmd = new FbCommand(
                "UPDATE PERSONNE SET IDGROUPWARE = (SELECT FIRST 1 IDGROUPWARE FROM GROUPWARE WHERE UPPER(TRIM(NOMGROUPWARE)) = UPPER(@N)) WHERE PECLEUNIK = @P", cnx, t);
            cmd.Parameters.AddWithValue("@N", nom);
            cmd.Parameters.AddWithValue("@P", id);
            cmd.ExecuteNonQuery();
        }

        using var q = new FbCommand("SELECT COUNT(*) FROM PERSONNE WHERE IDGROUPWARE IS NULL", cnx, t);
        using var qTout = new FbCommand("SELECT COUNT(*) FROM PERSONNE", cnx, t);
        // Both counts are needed so that an empty PERSONNE table changes nothing. The collaborator
        // chosen is the one with the lowest PECLEUNIK.
        if (Convert.ToInt32(q.ExecuteScalar()) == 0 && Convert.ToInt32(qTout.ExecuteScalar()) > 0)
        {
            // Aucun collaborateur sans groupware : le premier est mis sans groupware
            // pour pouvoir gérer les autres.
            using var superviseur = new FbCommand("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE PECLEUNIK = (SELECT MIN(PECLEUNIK) FROM PERSONNE)", cnx, t);
            superviseur.ExecuteNonQuery();
            res.Remarques.Add("Aucun collaborateur sans groupware : le premier collaborateur " +
                "devient « Superviseur » (tous les droits) pour pouvoir gérer les autres.");
        }
        t.Commit();
    }

    private static void RecaleCompteurs(FbConnection cnx, Dictionary<string, List<Colonne>> colonnes)
    {
        foreach (var (table, cols) in colonnes)
            foreach (var col in cols.Where(x => x.Identite))
            {
                object max;
                // Empty tables are skipped and their counter is left as it is. Every table of the
                // base is covered, including tables that were not imported.
                using (var q = new FbCommand($"SELECT MAX({col.Nom}) FROM {table}", cnx)) max = q.ExecuteScalar();
                if (max == null || max is DBNull) continue;
                using var c = new FbCommand($"ALTER TABLE {table} ALTER COLUMN {col.Nom} RESTART WITH {Convert.ToInt64(max) + 1}", cnx);
                c.ExecuteNonQuery();
            }
    }

    private static void RecalculeStatistiques(FbConnection cnx)
    {
        var noms = new List<string>();
        // Only user indexes have their statistics recomputed after the bulk load.
        using (var cmd = new FbCommand("SELECT TRIM(RDB$INDEX_NAME) FROM RDB$INDICES WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0", cnx))
        using (var r = cmd.ExecuteReader())
            while (r.Read()) noms.Add(r.GetString(0));
        foreach (var nom in noms)
        {
            using var cmd = new FbCommand("SET STATISTICS INDEX " + nom, cnx);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Compte rendu : titre, résultat, puis un tableau lues/importées/refusées
    /// par table et une section par table avec ses anomalies.</summary>
    private static string EcritCompteRendu(string dossier, Resultat res, DateTime debut,
        string titre, string nomFichier)
    {
        var sb = new StringBuilder();
        sb.AppendLine(titre);
        sb.AppendLine($"Dossier : {dossier}");
        sb.AppendLine($"Début : {debut:dd/MM/yyyy HH:mm:ss}   Fin : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine(res.Reussi ? "Résultat : import terminé." : "Résultat : IMPORT INTERROMPU : " + res.Erreur);
        sb.AppendLine($"Lignes importées : {res.TotalImportees}   Lignes refusées : {res.TotalRejetees}");
        sb.AppendLine();
        sb.AppendLine($"{"Table",-24}{"Lues",10}{"Importées",10}{"Refusées",10}{"Liens vidés",12}");
        foreach (var t in res.Tables)
            sb.AppendLine($"{t.Table,-24}{t.Lues,10}{t.Importees,10}{t.Rejetees,10}{t.LiensVides,12}");

        // A table gets its own section only if it has details or case corrections.
        foreach (var t in res.Tables.Where(x => x.Details.Count > 0 || x.Casse > 0))
        {
            sb.AppendLine();
            sb.AppendLine($"--- {t.Table}");
            if (t.Casse > 0) sb.AppendLine($"{t.Casse} lien(s) écrit(s) avec d'autres majuscules que la fiche liée : écriture de la fiche liée reprise.");
            foreach (var e in t.Details) sb.AppendLine(e);
            if (t.DetailsNonNotes > 0) sb.AppendLine($"... et {t.DetailsNonNotes} autre(s).");
        }
        if (res.Remarques.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("--- Remarques");
            foreach (string rem in res.Remarques) sb.AppendLine(rem);
        }

        string chemin = Path.Combine(dossier, nomFichier);
        try
        {
            // The report is written in UTF-8 with a byte order mark. If the write to the temporary
            // folder also fails, the exception leaves Importe.
            File.WriteAllText(chemin, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception)
        {
            // Dossier non inscriptible : compte rendu dans le dossier temporaire.
            chemin = Path.Combine(Path.GetTempPath(), nomFichier);
            File.WriteAllText(chemin, sb.ToString(), new UTF8Encoding(true));
        }
        return chemin;
    }

    private static string Csv(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
}
