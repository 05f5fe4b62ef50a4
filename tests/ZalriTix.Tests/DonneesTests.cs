/*
 * Checks the data layer against a fresh test database for each test: the created schema,
 * transactions, single-value and table reads, inserts that return keys, updates, French
 * alphabetical ordering, password and badge login, and group-based rights. Each test relies only
 * on what BaseDeTest.Nouvelle leaves behind in the constructor, including the connected
 * collaborator in Globales.gnUtilisateur.
 */
using ZalriTix.Fenetres;

namespace ZalriTix.Tests;

/// <summary>La couche de données, la connexion et les droits (construction et démarrage).</summary>
public class DonneesTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts from its own empty database.
    /// </summary>
    public DonneesTests() => BaseDeTest.Nouvelle();

    [Fact]
    public void UnNouveauDossierRecoitToutLeSchema()
    {
        // Only user tables are kept, since system relations carry a non-zero RDB$SYSTEM_FLAG; TRIM
        // drops the padding Firebird keeps in relation names.
        var tables = Bdd.Requete("SELECT TRIM(RDB$RELATION_NAME) AS NOM FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG, 0) = 0")
            .Rows.Cast<DataRow>().Select(r => Convert.ToString(r["NOM"])).ToList();
        // Both sides are sorted, so only the set of names counts, and a missing or extra table
        // fails the test.
        Assert.Equal(ScriptBase.Tables.Select(t => t.Table).OrderBy(t => t), tables.OrderBy(t => t));
    }

    [Fact]
    public void LaTransactionVoitSesEcrituresEtLesValideOuLesAnnule()
    {
        Bdd.TransactionDebut();
        Bdd.Execute("INSERT INTO ZONESTOCKAGE (NOMZONE) VALUES (@Z)", ("@Z", "Annulée"));
        // Inside the open transaction, the read must already see the uncommitted insert.
        Assert.Equal("Annulée", Bdd.Valeur("SELECT NOMZONE FROM ZONESTOCKAGE WHERE NOMZONE = @Z WITH LOCK", ("@Z", "Annulée")));
        Bdd.TransactionAnnule();
        // The second rollback runs with no transaction open and must not throw.
        Bdd.TransactionAnnule();
        Assert.Equal(0, Convert.ToInt32(Bdd.Valeur("SELECT COUNT(*) FROM ZONESTOCKAGE")));

        Bdd.TransactionDebut();
        // An extra parameter that the SQL never uses must be accepted.
        Bdd.Execute("INSERT INTO ZONESTOCKAGE (NOMZONE) VALUES (@Z)", ("@Z", "Gardée"), ("@INUTILE", 3));
        Bdd.TransactionFin();
        Bdd.FermeLecture();
        Assert.Equal("Gardée", Bdd.Valeur("SELECT NOMZONE FROM ZONESTOCKAGE"));
    }

    [Fact]
    public void ValeurDistingueAucuneLigneDuNull()
    {
        Bdd.Ajoute("ZONESTOCKAGE", new Dictionary<string, object> { ["NOMZONE"] = "Atelier" });
        // No matching row gives null, while a row whose value is NULL gives DBNull, as the next
        // assert shows.
        Assert.Null(Bdd.Valeur("SELECT NOMZONE FROM ZONESTOCKAGE WHERE NOMZONE = @Z", ("@Z", "Absente")));
        Assert.IsType<DBNull>(Bdd.Valeur("SELECT CAST(NULL AS VARCHAR(10)) FROM ZONESTOCKAGE"));
        Assert.Null(Bdd.LitRecherchePremier("ZONESTOCKAGE", "NOMZONE", "Absente"));
        // Valeur also returns the column given by an UPDATE … RETURNING.
        Assert.Equal("Atelier", Bdd.Valeur("UPDATE ZONESTOCKAGE SET NOMZONE = NOMZONE WHERE NOMZONE = @Z RETURNING NOMZONE", ("@Z", "Atelier")));
    }

    [Fact]
    public void AjouteIdRendLIdentifiantEtModifieChangeLaCle()
    {
        // AjouteId returns the generated PECLEUNIK of the inserted row.
        long id = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Alice", ["CIVILITE"] = 1 }, "PECLEUNIK");
        Assert.Equal("Alice", Bdd.LitRecherchePremier("PERSONNE", "PECLEUNIK", id)["NOMPRENOM"]);
        Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois" });
        // Modifie can rewrite the very column used in its WHERE, here the key FAMILLE itself.
        Bdd.Modifie("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = "Bois massif" }, "FAMILLE", "Bois");
        Assert.Equal("Bois massif", Bdd.Valeur("SELECT FAMILLE FROM FAMILLE"));
        var t = Bdd.Requete("SELECT FAMILLE FROM FAMILLE");
        // The table Requete returns must be editable in memory: a column can be added and a cell
        // overwritten, and only the DataTable changes.
        t.Columns.Add("EN_PLUS");
        t.Rows[0]["FAMILLE"] = "écrit à l'écran";
        Assert.Equal("écrit à l'écran", t.Rows[0]["FAMILLE"]);
    }

    [Fact]
    public void AlphaTrieALaFrancaiseSansCasseNiAccents()
    {
        foreach (var f in new[] { "Zèbre", "élan", "fromage", "Eau", "abricot" })
            Bdd.Ajoute("FAMILLE", new Dictionary<string, object> { ["FAMILLE"] = f });
        var ordre = Bdd.Requete("SELECT FAMILLE FROM FAMILLE ORDER BY " + Bdd.Alpha("FAMILLE")).Rows.Cast<DataRow>().Select(r => (string)r[0]);
        // Case and accents are ignored, so É sorts with e: Eau and élan come before fromage, and
        // Zèbre after it.
        Assert.Equal(new[] { "abricot", "Eau", "élan", "fromage", "Zèbre" }, ordre);
    }

    [Fact]
    public void LeMotDePasseEtLeBadgeIdentifientLeCollaborateur()
    {
        long id = Globales.gnUtilisateur;
        // While no password is stored, any entry is accepted.
        Assert.True(Fen_Login.MotDePasseValable(id, "n'importe"));
        Bdd.Execute("UPDATE PERSONNE SET LOGIN = @L, CODEBARRE = @B WHERE PECLEUNIK = @P",
            ("@L", Demarrage.EmpreinteMotDePasse("secret")), ("@B", "B42  "), ("@P", id));
        // The stored fingerprint must stay at most 50 characters long.
        Assert.True(Demarrage.EmpreinteMotDePasse("secret").Length <= 50);
        Assert.True(Fen_Login.MotDePasseValable(id, "secret"));
        // The comparison is case sensitive.
        Assert.False(Fen_Login.MotDePasseValable(id, "Secret"));
        // Spaces around the badge on either side are ignored, so ' B42' finds the stored 'B42  '.
        Assert.Equal((id, "Testeur"), Fen_Login.PersonneParBadge(" B42"));
        // An unknown badge yields id 0.
        Assert.Equal(0, Fen_Login.PersonneParBadge("inconnu").id);
        // Without a SOCIETE row the mode is 1. CHOIXLOGINPC = 3 then gives 3, but only while some
        // person has a badge, because clearing every CODEBARRE brings the mode back to 1.
        Assert.Equal(1, Fen_Login.ModeConnexion());
        Bdd.Ajoute("SOCIETE", new Dictionary<string, object> { ["NOMSOCIETE"] = "S", ["CHOIXLOGINPC"] = 3 });
        Assert.Equal(3, Fen_Login.ModeConnexion());
        Bdd.Execute("UPDATE PERSONNE SET CODEBARRE = NULL");
        Assert.Equal(1, Fen_Login.ModeConnexion());
    }

    [Fact]
    public void LesDroitsSuiventLeGroupe()
    {
        long moi = Globales.gnUtilisateur;
        // The test collaborator has no group and holds every right.
        Assert.True(Droits.VerifGroupware("S_PRODUIT"));
        Assert.True(Droits.Autorise("P_GROUPWARE"));
        long groupe = Bdd.AjouteId("GROUPWARE", new Dictionary<string, object> { ["NOMGROUPWARE"] = "Magasin", ["C_PRODUIT"] = 1 }, "IDGROUPWARE");
        long autre = Bdd.AjouteId("PERSONNE", new Dictionary<string, object> { ["NOMPRENOM"] = "Bob", ["IDGROUPWARE"] = groupe }, "PECLEUNIK");
        // A member of a group gets only the rights the group sets to 1.
        Assert.True(Droits.VerifGroupware("C_PRODUIT", autre));
        Assert.False(Droits.VerifGroupware("S_PRODUIT", autre));
        Assert.False(Droits.VerifGroupware("P_GROUPWARE", autre));
        Assert.True(Droits.VerifGroupware("S_PRODUIT", moi));
        Demarrage.Connecte(autre, "Bob");
        // Autorise checks the connected person, who is now the one in the restricted group.
        Assert.False(Droits.Autorise("S_PRODUIT"));
        Bdd.Execute("DELETE FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", moi));
        Bdd.Execute("UPDATE PERSONNE SET IDGROUPWARE = NULL WHERE PECLEUNIK = @P", ("@P", autre));
        Bdd.Execute("DELETE FROM GROUPWARE");
        // Once the connected person has no group and no group exists, every right is granted
        // again.
        Assert.True(Droits.Autorise("S_PRODUIT"));
    }
}
