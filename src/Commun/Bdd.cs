using FirebirdSql.Data.FirebirdClient;

namespace ZalriTix.Commun;

/// <summary>
/// Accès à la base Firebird du dossier ouvert. Une seule connexion, ouverte à la demande ;
/// une transaction d'écriture ambiante (TransactionDebut / Fin / Annule) : tant qu'elle est
/// ouverte, chaque appel passe dedans et voit ses écritures. Hors transaction, chaque commande
/// est validée tout de suite. Paramètres nommés avec @, passés en tuples ("@P", valeur).
/// </summary>
public static class Bdd
{
    private static FbConnection _cnx;
    private static FbTransaction _tr;

    /// <summary>Dossier du Firebird embarqué livré avec le programme (ses plugins).</summary>
    public static string DossierFirebirdEmbarque => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firebird");

    /// <summary>Chaîne de connexion du dossier ouvert : en client/serveur la base du PC serveur,
    /// sinon la base du dossier local, par le serveur Firebird de ce PC.</summary>
    public static string ChaineConnexion()
    {
        if (Globales.ModeFonctionnement != "CS")
            return Chaine(Parametres.ServeurLocal, Parametres.PortLocal, Dossiers.BaseLocale(Globales.gsNomBase));
        // Accès distant actif : le PC serveur est joint par la porte locale de son tunnel, et
        // reconnaît ce poste à son nom de programme.
        var (hote, port) = AccesDistant.Cible(Globales.gsAdresseServeur, Globales.gnPort);
        var chaine = new FbConnectionStringBuilder(Chaine(hote, port, Globales.gsCheminBaseServeur));
        if (AccesDistant.NomProgramme != null) chaine.ApplicationName = AccesDistant.NomProgramme;
        return chaine.ToString();
    }

    internal static string Chaine(string hote, int port, string fichier) => new FbConnectionStringBuilder
    {
        DataSource = hote,
        Port = port,
        Database = fichier,
        UserID = "SYSDBA",
        Password = Parametres.MotDePasseFirebird,
        Charset = "UTF8",
        Dialect = 3,
        // Sans pool : fermer la connexion libère vraiment l'attachement (FermeLecture).
        Pooling = false,
    }.ToString();

    private static FbConnection Connexion()
    {
        if (_cnx == null)
        {
            _cnx = new FbConnection(ChaineConnexion());
            _cnx.Open();
        }
        return _cnx;
    }

    /// <summary>Ferme la connexion du programme (la suivante se rouvre à la demande).</summary>
    public static void FermeLecture()
    {
        TransactionAnnule();
        _cnx?.Dispose();
        _cnx = null;
    }

    private static FbCommand Commande(string sql, (string nom, object valeur)[] p)
    {
        var cmd = new FbCommand(sql, Connexion(), _tr);
        foreach (var (nom, valeur) in p ?? Array.Empty<(string, object)>())
            cmd.Parameters.AddWithValue(nom, valeur ?? DBNull.Value);
        return cmd;
    }

    /// <summary>Résultat d'un SELECT ; les colonnes restent modifiables par l'appelant.</summary>
    public static DataTable Requete(string sql, params (string nom, object valeur)[] p)
    {
        using var cmd = Commande(sql, p);
        using var adaptateur = new FbDataAdapter(cmd);
        var table = new DataTable();
        adaptateur.Fill(table);
        return table;
    }

    /// <summary>Première colonne de la première ligne : null sans ligne, DBNull pour NULL.</summary>
    public static object Valeur(string sql, params (string nom, object valeur)[] p)
    {
        using var cmd = Commande(sql, p);
        using var lecteur = cmd.ExecuteReader();
        return lecteur.Read() ? lecteur.GetValue(0) : null;
    }

    public static int Execute(string sql, params (string nom, object valeur)[] p)
    {
        using var cmd = Commande(sql, p);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>Premier enregistrement dont la colonne vaut la valeur ; null s'il n'y en a pas.</summary>
    public static DataRow LitRecherchePremier(string table, string colonne, object valeur)
    {
        var t = Requete("SELECT FIRST 1 * FROM " + table + " WHERE " + colonne + " = @V", ("@V", valeur));
        return t.Rows.Count == 0 ? null : t.Rows[0];
    }

    private static (string colonnes, string valeurs, (string, object)[] p) Insertion(Dictionary<string, object> v)
    {
        var noms = v.Keys.ToList();
        return (string.Join(", ", noms), string.Join(", ", noms.Select((_, i) => "@C" + i)),
            noms.Select((n, i) => ("@C" + i, v[n])).ToArray());
    }

    public static void Ajoute(string table, Dictionary<string, object> valeurs)
    {
        var (colonnes, parametres, p) = Insertion(valeurs);
        Execute("INSERT INTO " + table + " (" + colonnes + ") VALUES (" + parametres + ")", p);
    }

    /// <summary>Insère et rend l'identifiant généré de la colonne colId.</summary>
    public static long AjouteId(string table, Dictionary<string, object> valeurs, string colId)
    {
        var (colonnes, parametres, p) = Insertion(valeurs);
        return Convert.ToInt64(Valeur("INSERT INTO " + table + " (" + colonnes + ") VALUES (" + parametres + ") RETURNING " + colId, p));
    }

    /// <summary>Modifie l'enregistrement dont colCle vaut cle ; le dictionnaire peut changer la clé elle-même.</summary>
    public static void Modifie(string table, Dictionary<string, object> valeurs, string colCle, object cle)
    {
        var noms = valeurs.Keys.ToList();
        var p = noms.Select((n, i) => ("@C" + i, valeurs[n])).Append(("@CLE", cle)).ToArray();
        Execute("UPDATE " + table + " SET " + string.Join(", ", noms.Select((n, i) => n + " = @C" + i)) + " WHERE " + colCle + " = @CLE", p);
    }

    public static void TransactionDebut()
    {
        _tr ??= Connexion().BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
    }

    public static void TransactionFin()
    {
        if (_tr == null) return;
        try { _tr.Commit(); }
        finally { _tr.Dispose(); _tr = null; }
    }

    public static void TransactionAnnule()
    {
        if (_tr == null) return;
        try { _tr.Rollback(); }
        catch (Exception) { }
        finally { _tr.Dispose(); _tr = null; }
    }

    /// <summary>Expression de tri dans l'ordre alphabétique français (sans casse ni accents).</summary>
    public static string Alpha(string expression) => expression + " COLLATE UNICODE_CI_AI";

    /// <summary>Compteur des écritures faites sur la base par toutes les stations (négatif en cas d'échec) :
    /// il change dès qu'une station écrit.</summary>
    public static long CompteurModifications()
    {
        try
        {
            return Convert.ToInt64(Valeur("SELECT R.MON$RECORD_INSERTS + R.MON$RECORD_UPDATES + R.MON$RECORD_DELETES FROM MON$DATABASE D JOIN MON$RECORD_STATS R ON R.MON$STAT_ID = D.MON$STAT_ID"));
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>Crée la base d'un nouveau dossier (UTF8) et y passe tout le schéma de ScriptBase.</summary>
    public static void CreeBase(string chaine)
    {
        FbConnection.CreateDatabase(chaine, 16384, true, false);
        using var cnx = new FbConnection(chaine);
        cnx.Open();
        foreach (var (_, instructions) in ScriptBase.Tables)
            foreach (var sql in instructions)
                using (var cmd = new FbCommand(sql, cnx))
                    cmd.ExecuteNonQuery();
    }
}
