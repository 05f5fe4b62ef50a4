/*
 * Drives the gateway exactly as a phone would, through the shared Banc: each test opens a session,
 * sends encrypted JSON operations, and checks both the replies and the rows written to the
 * database. The tests cover the opening handshake and login, stock movements, delivery notes,
 * supplier orders, offcuts, device removal, session cut-off on replay or tampering, and the
 * refusals for rights, locks and the demo limit. Since the database is shared across tests, each
 * one creates the products it needs and restores any company flag it changes.
 */
using System.Text.Json.Nodes;
using ZalriTix.Commun;

namespace PasserellePwa.Tests;

/// <summary>La passerelle conduite comme un téléphone : une demande par opération, puis les refus.</summary>
[Collection("Passerelle")]
public sealed class PasserelleTests
{
    /// <summary>
    /// Exact refusal text returned when the logged-in collaborator lacks the right for an
    /// operation.
    /// </summary>
    private const string MessageDroit = "Vous n'avez pas les droits nécessaires pour réaliser cette action.";
    private readonly Banc b;
    public PasserelleTests(Banc banc) { b = banc; }

    /// <summary>
    /// Throws when "ok" is absent, so use it only on replies that always carry it.
    /// </summary>
    private static bool Ok(JsonObject r) => r["ok"]!.GetValue<bool>();
    /// <summary>
    /// An absent "message" reads as empty, so an equality check on "" means there was no error
    /// text.
    /// </summary>
    private static string Message(JsonObject r) => r["message"]?.GetValue<string>() ?? "";
    private static JsonArray Lignes(params JsonObject[] l) => new(l);

    [Fact]
    public async Task Ouverture_collaborateurs_connexion_badge_et_postes()
    {
        // Appaire is called directly instead of TelephoneConnecte, so that the opening reply and
        // the requests made before login can be inspected.
        var (id, cle) = b.Appaire("Pixel de Jean");
        using var t = new Telephone(b.Adresse);
        var o = (await t.OuvreAsync(id, cle))!;
        Assert.True(Ok(o));
        Assert.Equal(Banc.Dossier, o["dossier"]!.GetValue<string>());
        // The demo flag is true whenever the local service is used.
        Assert.True(o["demo"]!.GetValue<bool>());   // l'étiquette du service local n'est jamais une licence

        // Any data request before login is refused with this text, while "collaborators" is still
        // allowed.
        Assert.Equal("Identifiez-vous d'abord.", Message(await t.DemandeAsync("zones")));
        var c = await t.DemandeAsync("collaborateurs");
        // Names come back sorted alphabetically, not in key order, and the mode equals the
        // CHOIXLOGINANDROID value that the bench seeds.
        Assert.Equal(new[] { "DUPONT Jean", "DURAND Luc", "MARTIN Paul" }, c["liste"]!.AsArray().Select(x => x!["nom"]!.GetValue<string>()).ToArray());
        Assert.Equal(3, c["mode"]!.GetValue<int>());

        // A wrong fingerprint replies "mauvais" instead of an error message.
        var faux = await t.DemandeAsync("login", new JsonObject { ["id"] = b.Dupont, ["empreinte"] = "AUTRE" });
        Assert.True(faux["mauvais"]!.GetValue<bool>());
        var bon = await t.DemandeAsync("login", new JsonObject { ["id"] = b.Dupont, ["empreinte"] = "EMPREINTE-DUPONT" });
        Assert.True(Ok(bon));
        // A successful login records the person against this device identifier in POSTECONNECTE.
        Assert.Equal(b.Dupont, b.Id("SELECT PECLEUNIK FROM POSTECONNECTE WHERE POSTE = @P", ("@P", id)));

        var postes = await t.DemandeAsync("postes");
        // Exactly one station is flagged as the caller's, and its label combines the device name
        // with the logged-in person.
        var moi = postes["liste"]!.AsArray().Single(p => p!["moi"]!.GetValue<bool>())!["libelle"]!.GetValue<string>();
        Assert.Contains("Pixel de Jean", moi);
        Assert.Contains("DUPONT Jean", moi);

        Assert.True(Ok(await t.DemandeAsync("deconnecte")));
        // After logging out, the session needs a new login before data requests are accepted.
        Assert.Equal("Identifiez-vous d'abord.", Message(await t.DemandeAsync("zones")));

        // Premier mot de passe de MARTIN, une seule fois.
        Assert.True(Ok(await t.DemandeAsync("creemdp", new JsonObject { ["id"] = b.Martin, ["empreinte"] = "EMPREINTE-MARTIN" })));
        // The first password is stored as given, and a second attempt for the same person is
        // refused.
        Assert.Equal("EMPREINTE-MARTIN", b.Valeur("SELECT LOGIN FROM PERSONNE WHERE PECLEUNIK = @P", ("@P", b.Martin)));
        Assert.Equal("Ce collaborateur a déjà un mot de passe.", Message(await t.DemandeAsync("creemdp", new JsonObject { ["id"] = b.Martin, ["empreinte"] = "X" })));

        Assert.True((await t.DemandeAsync("badge", new JsonObject { ["code"] = "BADGE-INCONNU" }))["mauvais"]!.GetValue<bool>());
        // Surrounding spaces in the scanned code are ignored when matching CODEBARRE.
        var badge = await t.DemandeAsync("badge", new JsonObject { ["code"] = " BADGE-MARTIN " });
        Assert.Equal(b.Martin, badge["id"]!.GetValue<long>());
        // An unknown operation gets a message reply and the session stays usable.
        Assert.Equal("Demande inconnue.", Message(await t.DemandeAsync("vole")));
    }

    [Fact]
    public async Task Stock_entrees_sorties_inventaire_transfert_et_consultation()
    {
        // Stock starts at 0, so every later quantity comes only from the requests in this test.
        b.Sql("INSERT INTO PRODUIT (REFERENCE, LIBPROD, GENCODE, PRIXACHATHT, PMP, QSTOCK) VALUES ('VIS6', 'Vis inox tête fraisée 6 mm', '3760000000017', 2, 2, 0)");
        using var t = await b.TelephoneConnecte();
        var accueil = await t.DemandeAsync("accueil");
        Assert.True(accueil["gestionChute"]!.GetValue<bool>());
        Assert.Equal("€", accueil["devise"]!.GetValue<string>());
        Assert.Equal(new[] { "ATELIER", "DÉPÔT" }, (await t.DemandeAsync("zones"))["liste"]!.AsArray().Select(z => z!.GetValue<string>()).ToArray());
        // A check on a zone that exists returns no message, while a zone that no longer exists
        // gets one.
        Assert.Null((await t.DemandeAsync("controle", new JsonObject { ["demo"] = "mvt", ["pieces"] = true, ["zone"] = "ATELIER" }))["message"]);
        Assert.Contains("n'existe plus", (await t.DemandeAsync("controle", new JsonObject { ["zone"] = "GARAGE" }))["message"]!.GetValue<string>());

        // The op argument is unused; the operation name is passed to DemandeAsync separately.
        JsonObject Saisie(string op, decimal q, string zone, bool sortie = false) => new()
        {
            ["sortie"] = sortie, ["zone"] = zone, ["qui"] = b.Dupont, ["lignes"] = Lignes(new JsonObject { ["reference"] = "VIS6", ["quantite"] = q }),
        };
        Assert.True(Ok(await t.DemandeAsync("entreesortie", Saisie("entreesortie", 10, "ATELIER"))));
        Assert.Equal(10m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'VIS6'"));
        Assert.Equal(b.Dupont, b.Id("SELECT PECLEUNIK FROM MVTSTOCK WHERE REFERENCE = 'VIS6' AND ENTREESORTIE = 1"));

        // Inventory to 7 from a stock of 10 is recorded as a movement of 7 - 10 = -3.
        Assert.True(Ok(await t.DemandeAsync("inventaire", Saisie("inventaire", 7, "ATELIER"))));
        Assert.Equal(-3m, b.Nombre("SELECT QUANTITE FROM MVTSTOCK WHERE REFERENCE = 'VIS6' AND OBSERVATIONS STARTING WITH 'Sortie de stock suite à inventaire'"));
        // Transfer of 3 leaves ATELIER at 4 and DÉPÔT at 3; the exit of 1 below then brings DÉPÔT
        // to 2 and the total to 6.
        var transfert = Saisie("transfert", 3, "");
        transfert["de"] = "ATELIER"; transfert["vers"] = "DÉPÔT";
        Assert.True(Ok(await t.DemandeAsync("transfert", transfert)));
        // La sortie prend son signe de « sortie », pas de la quantité.
        Assert.True(Ok(await t.DemandeAsync("entreesortie", Saisie("entreesortie", 1, "DÉPÔT", sortie: true))));

        // Duplicate and empty references are sent together; the reply still maps VIS6 once, to the
        // DÉPÔT stock of 2.
        var stocks = await t.DemandeAsync("stockzone", new JsonObject { ["references"] = new JsonArray("VIS6", "VIS6", ""), ["zone"] = "DÉPÔT" });
        Assert.Equal(2m, stocks["stocks"]!["VIS6"]!.GetValue<decimal>());
        Assert.Equal(6m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'VIS6'"));

        var parCode = await t.DemandeAsync("produitcode", new JsonObject { ["code"] = "3760000000017", ["zone"] = "ATELIER" });
        Assert.Equal(4m, parCode["produit"]!["stockZone"]!.GetValue<decimal>());
        // Both words must match, in any order: "INOX 6" finds the screw, while "inox laiton" finds
        // nothing.
        Assert.Single((await t.DemandeAsync("recherche", new JsonObject { ["texte"] = "INOX 6", ["zone"] = "ATELIER" }))["liste"]!.AsArray());
        Assert.Empty((await t.DemandeAsync("recherche", new JsonObject { ["texte"] = "inox laiton", ["zone"] = "ATELIER" }))["liste"]!.AsArray());
        Assert.Contains((await t.DemandeAsync("enstock", new JsonObject { ["zone"] = "DÉPÔT" }))["liste"]!.AsArray(), p => p!["reference"]!.GetValue<string>() == "VIS6");
        Assert.Equal(6m, (await t.DemandeAsync("produit", new JsonObject { ["reference"] = "VIS6" }))["produit"]!["stockTotal"]!.GetValue<decimal>());
        var fiche = await t.DemandeAsync("fiche", new JsonObject { ["reference"] = "VIS6", ["zone"] = "ATELIER" });
        Assert.Equal(2, fiche["zones"]!.AsArray().Count);
        // Five movements: the entry, the inventory adjustment, both sides of the transfer, and the
        // exit.
        Assert.Equal(5, fiche["mvts"]!.AsArray().Count);
    }

    [Fact]
    public async Task Destinataires_et_bons_de_livraison()
    {
        // Stock starts at 10, so the note of 4 brings it to 6.
        b.Sql("INSERT INTO PRODUIT (REFERENCE, LIBPROD, PMP, QSTOCK) VALUES ('TASSEAU', 'Tasseau sapin 27x40', 1.5, 10)");
        using var t = await b.TelephoneConnecte();
        // Code 0 creates a new recipient: the name is stored uppercased and the e-mail lowercased,
        // while the first name keeps its case.
        var dest = await t.DemandeAsync("enregistredest", new JsonObject
        {
            ["code"] = 0, ["valeurs"] = new JsonObject { ["NOM"] = "chantier leroy", ["PRENOM"] = "Anne", ["VILLE"] = "Rezé", ["EMAIL"] = "Anne@Leroy.FR" },
        });
        var code = dest["dest"]!["code"]!.GetValue<long>();
        Assert.Equal("CHANTIER LEROY Anne", dest["dest"]!["nom"]!.GetValue<string>());
        Assert.Equal("anne@leroy.fr", b.Valeur("SELECT EMAIL FROM DESTINATAIRE WHERE CODE = @C", ("@C", code)));
        b.Sql("UPDATE DESTINATAIRE SET GENCODE = 'DEST-001' WHERE CODE = @C", ("@C", code));
        // Words are matched as prefixes across fields, so "leroy rez" finds the city Rezé.
        Assert.Single((await t.DemandeAsync("destinataires", new JsonObject { ["texte"] = "leroy rez" }))["liste"]!.AsArray());
        Assert.Equal(code, (await t.DemandeAsync("destinatairecode", new JsonObject { ["code"] = " DEST-001 " }))["dest"]!["code"]!.GetValue<long>());
        Assert.Equal("Rezé", (await t.DemandeAsync("fichedest", new JsonObject { ["code"] = code }))["valeurs"]!["VILLE"]!.GetValue<string>());

        JsonObject Bon(long num, bool attente) => new()
        {
            ["num"] = num, ["dest"] = code, ["attente"] = attente, ["obs"] = "", ["qui"] = b.Dupont,
            ["lignes"] = Lignes(new JsonObject { ["reference"] = "TASSEAU", ["quantite"] = 4, ["retour"] = 0, ["zone"] = "ATELIER" }),
        };
        // Number 0 creates the note and the reply carries its new key; outgoing movements use
        // ENTREESORTIE 2 with negative quantities.
        var bl = await t.DemandeAsync("enregistrebl", Bon(0, false));
        var num = bl["num"]!.GetValue<long>();
        Assert.StartsWith("BL", bl["numero"]!.GetValue<string>());
        Assert.Equal(6m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'TASSEAU'"));
        Assert.Equal(-4m, b.Nombre("SELECT SUM(QUANTITE) FROM MVTSTOCK WHERE NUMBL = @N AND ENTREESORTIE = 2", ("@N", num)));
        // Réenregistré : les sorties sont refaites, pas ajoutées.
        Assert.True(Ok(await t.DemandeAsync("enregistrebl", Bon(num, false))));
        Assert.Equal(6m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'TASSEAU'"));

        Assert.Contains((await t.DemandeAsync("bls"))["valides"]!.AsArray(), x => x!["num"]!.GetValue<long>() == num);
        var charge = await t.DemandeAsync("chargebl", new JsonObject { ["num"] = num, ["zone"] = "ATELIER" });
        Assert.Equal(4m, charge["lignes"]![0]!["quantite"]!.GetValue<decimal>());
        var dehors = (await t.DemandeAsync("lignesdehors", new JsonObject { ["num"] = num }))["lignes"]![0]!;
        Assert.Equal(4m, dehors["dehors"]!.GetValue<decimal>());
        // Returning 1 of the 4 out brings stock from 6 to 7 and sets QRETOUR on the line.
        var retour = new JsonObject { ["num"] = num, ["qui"] = b.Dupont, ["retours"] = Lignes(new JsonObject { ["id"] = dehors["id"]!.GetValue<long>(), ["q"] = 1, ["zone"] = "ATELIER" }) };
        Assert.True(Ok(await t.DemandeAsync("retourne", retour)));
        Assert.Equal(7m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'TASSEAU'"));
        Assert.Equal(1m, b.Nombre("SELECT QRETOUR FROM LIGNEBL WHERE NUMBL = @N", ("@N", num)));
        var impression = await t.DemandeAsync("impressionbl", new JsonObject { ["num"] = num });
        Assert.Equal("MENUISERIE ESSAI", impression["societe"]![0]!.GetValue<string>());
        Assert.Equal("CHANTIER LEROY Anne", impression["dest"]![0]!.GetValue<string>());

        // A validated note cannot be deleted, whereas a pending one can.
        Assert.StartsWith("Vous ne pouvez pas supprimer un BL validé", Message(await t.DemandeAsync("supprimebl", new JsonObject { ["num"] = num })));
        // A pending note moves no stock: the total stays at 7.
        var enAttente = (await t.DemandeAsync("enregistrebl", Bon(0, true)))["num"]!.GetValue<long>();
        Assert.Equal(7m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = 'TASSEAU'"));
        Assert.True(Ok(await t.DemandeAsync("supprimebl", new JsonObject { ["num"] = enAttente })));
        Assert.Null(b.Valeur("SELECT NUMBL FROM BL WHERE NUMBL = @N", ("@N", enAttente)));
    }

    [Fact]
    public async Task Commandes_fournisseur_et_reception()
    {
        // The product has stock 4, a minimum of 10, a pack of 6 and a unit price of 2.5; the
        // expected pack price of 15 matches 2.5 × 6.
        b.Sql("INSERT INTO FOURNISSEUR (NOMFOURNISSEUR, VILLE) VALUES ('BOIS ET CIE', 'ANGERS')");
        b.Sql("INSERT INTO PRODUIT (REFERENCE, LIBPROD, NOMFOURNISSEUR, PRIXACHATHT, CONDITIONNEMENT, STOCKMINI, QSTOCK) VALUES ('PANNEAU', 'Panneau OSB 18', 'BOIS ET CIE', 2.5, 6, 10, 4)");
        using var t = await b.TelephoneConnecte();
        Assert.Contains((await t.DemandeAsync("fournisseurs"))["liste"]!.AsArray(), f => f!.GetValue<string>() == "BOIS ET CIE");
        var mini = (await t.DemandeAsync("sousmini", new JsonObject { ["fournisseur"] = "BOIS ET CIE", ["zone"] = "ATELIER" }))["liste"]![0]!;
        Assert.Equal(3m, mini["quantite"]!.GetValue<decimal>());
        Assert.Equal(15m, mini["prixColis"]!.GetValue<decimal>());

        JsonObject Commande(bool attente) => new()
        {
            ["num"] = 0, ["attente"] = attente, ["fournisseur"] = "BOIS ET CIE", ["obs"] = "", ["qui"] = b.Dupont,
            ["lignes"] = Lignes(new JsonObject { ["reference"] = "PANNEAU", ["quantite"] = 2, ["recue"] = 0, ["prixColis"] = 15, ["remise"] = 10, ["conditionnement"] = 6, ["zone"] = "ATELIER" }),
        };
        var cde = await t.DemandeAsync("enregistrecde", Commande(false));
        var num = cde["num"]!.GetValue<long>();
        // The saved order's total is 2 packs × 15 less 10% = 27.
        Assert.Equal(2, cde["etat"]!.GetValue<int>());
        Assert.Equal(27m, b.Nombre("SELECT TOTALHT FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", num)));
        Assert.Contains((await t.DemandeAsync("commandes"))["valides"]!.AsArray(), x => x!["num"]!.GetValue<long>() == num);
        Assert.Equal(2m, (await t.DemandeAsync("chargecde", new JsonObject { ["num"] = num, ["zone"] = "ATELIER" }))["lignes"]![0]!["quantite"]!.GetValue<decimal>());

        // Une ligne sans zone (laissée ainsi par le logiciel PC) entre dans la zone du téléphone.
        b.Sql("UPDATE LIGNECDEFOURNISSEUR SET NOMZONE = NULL WHERE NUMCOMMANDE = @N", ("@N", num));
        // Receiving 2 packs of 6 puts 12 units into DÉPÔT and settles the order; the new PMP of
        // 2.25 equals the net pack price of 13.5 divided by 6.
        var reception = await t.DemandeAsync("receptionne", new JsonObject { ["num"] = num, ["qui"] = b.Dupont, ["zone"] = "DÉPÔT", ["recues"] = new JsonArray(2) });
        Assert.True(Ok(reception), reception.ToJsonString());
        Assert.True(reception["soldee"]!.GetValue<bool>());
        Assert.Equal(12m, b.Nombre("SELECT SUM(QUANTITE) FROM MVTSTOCK WHERE NUMCOMMANDE = @N AND NOMZONE = 'DÉPÔT'", ("@N", num)));
        Assert.Equal(2.25m, b.Nombre("SELECT PMP FROM PRODUIT WHERE REFERENCE = 'PANNEAU'"));

        // A fully settled order cannot be deleted, whereas a pending one can.
        Assert.Equal("Vous ne pouvez pas supprimer une commande intégralement soldée.", Message(await t.DemandeAsync("supprimecde", new JsonObject { ["num"] = num })));
        var enAttente = (await t.DemandeAsync("enregistrecde", Commande(true)))["num"]!.GetValue<long>();
        Assert.True(Ok(await t.DemandeAsync("supprimecde", new JsonObject { ["num"] = enAttente })));
        Assert.Null(b.Valeur("SELECT NUMCOMMANDE FROM COMMANDEFOURNISSEUR WHERE NUMCOMMANDE = @N", ("@N", enAttente)));
    }

    [Fact]
    public async Task Chutes_creation_et_recherche()
    {
        // The material and colour must exist in their lists before an offcut can be created with
        // them.
        b.Sql("INSERT INTO MATIERE (MATIERE) VALUES ('CHÊNE')");
        b.Sql("INSERT INTO COLORIS (COLORIS) VALUES ('NATUREL')");
        using var t = await b.TelephoneConnecte();
        Assert.Contains((await t.DemandeAsync("listeschutes"))["matieres"]!.AsArray(), m => m!.GetValue<string>() == "CHÊNE");
        var chute = await t.DemandeAsync("creechute", new JsonObject
        {
            ["lo"] = 1200, ["la"] = 600, ["ep"] = 19, ["prix"] = 8.5, ["quantite"] = 1, ["matiere"] = "CHÊNE", ["coloris"] = "NATUREL", ["zone"] = "ATELIER",
        });
        Assert.True(Ok(chute), chute.ToJsonString());
        var reference = chute["reference"]!.GetValue<string>();
        // The generated reference combines the creator's key with the dimensions, and the label is
        // built from the material and the three sizes.
        Assert.Equal("C" + b.Dupont + "U0LO1200LA600E19", reference);
        Assert.Equal("CHUTE CHÊNE 1200 X 600 X 19", b.Valeur("SELECT LIBPROD FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));
        Assert.Equal(1m, b.Nombre("SELECT QSTOCK FROM PRODUIT WHERE REFERENCE = @R", ("@R", reference)));

        JsonObject Recherche(decimal lo) => new() { ["lo"] = lo, ["la"] = 1000, ["ep"] = 18, ["matiere"] = "CHÊNE", ["type"] = 2, ["zone"] = "ATELIER" };
        // With the same material, a request of 500 × 1000 × 18 finds the 1200 × 600 × 19 offcut,
        // while 700 × 1000 does not.
        var trouvees = (await t.DemandeAsync("recherchechutes", Recherche(500)))["liste"]!.AsArray();
        Assert.Equal(reference, Assert.Single(trouvees)!["reference"]!.GetValue<string>());
        Assert.Empty((await t.DemandeAsync("recherchechutes", Recherche(700)))["liste"]!.AsArray());
    }

    [Fact]
    public async Task Appareil_inconnu_puis_retrait_d_un_appareil()
    {
        using (var inconnu = new Telephone(b.Adresse))
        {
            // An identifier that was never paired gets the plain text "INCONNU" before any
            // encrypted exchange, so it is read with LitAsync rather than Lit.
            await inconnu.OuvreAsync(ProtocoleTelephone.NouvelAlea(), new byte[32], "ADIEU");
            Assert.Equal("INCONNU", await inconnu.LitAsync());
        }
        var (id, cle) = b.Appaire("Ancien téléphone");
        using (var adieu = new Telephone(b.Adresse))
        {
            await adieu.OuvreAsync(id, cle, "ADIEU");
            // The removal request is sent by hand with counter 1, because this session did not go
            // through DemandeAsync.
            await adieu.EnvoieChiffreAsync(new JsonObject { ["op"] = "adieu", ["n"] = 1 });
            Assert.True(Ok(adieu.Lit(await adieu.LitAsync())));
        }
        // Removal deletes the device row, and the same identifier and key are refused afterwards.
        Assert.Null(b.Valeur("SELECT IDTELEPHONE FROM TELEPHONE WHERE CODETEL = @T", ("@T", id)));
        using var apres = new Telephone(b.Adresse);
        await apres.OuvreAsync(id, cle, lit: false);
        Assert.Equal("INCONNU", await apres.LitAsync());
    }

    [Fact]
    public async Task Rejeu_ou_message_altere_coupent_la_session()
    {
        using var t = await b.TelephoneConnecte();
        // Même numéro que le login.
        await t.EnvoieChiffreAsync(new JsonObject { ["op"] = "zones", ["n"] = t.Compteur });
        Assert.Null(await t.LitAsync());

        using var t2 = await b.TelephoneConnecte();
        // A leading character followed by text encrypted under a key other than the session's
        // cannot be read, and the session is closed the same way.
        await t2.EnvoieAsync("A" + ProtocoleTelephone.Chiffre(new byte[32], "{\"op\":\"zones\",\"n\":9}"));
        Assert.Null(await t2.LitAsync());
    }

    [Fact]
    public async Task Droits_badge_exige_verrou_du_poste_et_limite_de_la_demo()
    {
        // Durand belongs to the group seeded with CA_BL at 0, so creating a recipient is refused
        // with the rights message.
        using (var durand = await b.TelephoneConnecte(empreinte: "EMPREINTE-DURAND", qui: b.Durand))
        {
            var dest = await durand.DemandeAsync("enregistredest", new JsonObject { ["code"] = 0, ["valeurs"] = new JsonObject { ["NOM"] = "REFUSÉ" } });
            Assert.Equal(MessageDroit, Message(dest));
        }

        using var t = await b.TelephoneConnecte();
        // Scan du badge exigé pour valider : seul un badge validé sur ce téléphone, avec le droit, fait l'action.
        b.Sql("INSERT INTO PRODUIT (REFERENCE, LIBPROD, PMP, QSTOCK) VALUES ('CLOU', 'Clou tête plate', 1, 0)");
        // This company flag makes every validation need a badge scanned on the same phone; the
        // finally block resets it because the database is shared.
        b.Sql("UPDATE SOCIETE SET SCANCBUTILISATEURANDROID = 1");
        try
        {
            JsonObject Entree(long qui) => new() { ["zone"] = "ATELIER", ["qui"] = qui, ["lignes"] = Lignes(new JsonObject { ["reference"] = "CLOU", ["quantite"] = 5 }) };
            // Without a prior badge scan the entry is refused, even for the logged-in user.
            Assert.Equal("Le scan du badge est obligatoire pour valider.", Message(await t.DemandeAsync("entreesortie", Entree(b.Dupont))));
            Assert.True((await t.DemandeAsync("badgevalide", new JsonObject { ["code"] = "BADGE-MARTIN", ["droit"] = "A_RECEPTION" }))["nom"] != null);
            Assert.True(Ok(await t.DemandeAsync("entreesortie", Entree(b.Martin))));
            // After validating Martin's badge for A_RECEPTION, the movement is attributed to
            // Martin.
            Assert.Equal(b.Martin, b.Id("SELECT PECLEUNIK FROM MVTSTOCK WHERE REFERENCE = 'CLOU'"));
        }
        finally { b.Sql("UPDATE SOCIETE SET SCANCBUTILISATEURANDROID = 0"); }

        var num = b.Id("INSERT INTO BL (NUMEROPIECE, ENATTENTE) VALUES ('BL-VERROU', 1) RETURNING NUMBL");
        // A lock row held by another station blocks both loading and deleting the note, and the
        // row survives.
        b.Sql("INSERT INTO VERROU (FICHIER, IDENREG, POSTE, DATEHEURE) VALUES ('BL', @I, 'PC-COMPTA', CURRENT_TIMESTAMP)", ("@I", num.ToString()));
        Assert.Equal("Ce bon de livraison est actuellement ouvert sur le poste : PC-COMPTA.", Message(await t.DemandeAsync("chargebl", new JsonObject { ["num"] = num })));
        Assert.StartsWith("Ce bon de livraison est actuellement ouvert", Message(await t.DemandeAsync("supprimebl", new JsonObject { ["num"] = num })));
        Assert.NotNull(b.Valeur("SELECT NUMBL FROM BL WHERE NUMBL = @N", ("@N", num)));

        // Version démo : au-delà de 30 commandes, plus de nouvelle commande.
        b.Sql("EXECUTE BLOCK AS DECLARE I INTEGER = 0; BEGIN WHILE (I < 31) DO BEGIN INSERT INTO COMMANDEFOURNISSEUR (NUMEROPIECE, ETATCOMMANDE) VALUES ('DEMO' || :I, 3); I = I + 1; END END");
        try
        {
            var cde = await t.DemandeAsync("enregistrecde", new JsonObject
            {
                ["num"] = 0, ["fournisseur"] = "", ["qui"] = b.Dupont, ["lignes"] = Lignes(new JsonObject { ["reference"] = "X", ["quantite"] = 1 }),
            });
            Assert.Equal("Vous n'avez plus accès à la gestion des commandes fournisseur dans cette version DEMO", Message(cde));
            Assert.NotNull((await t.DemandeAsync("controle", new JsonObject { ["demo"] = "cde" }))["demo"]);
        }
        finally { b.Sql("DELETE FROM COMMANDEFOURNISSEUR WHERE NUMEROPIECE STARTING WITH 'DEMO'"); }
    }
}
