namespace ZalriTix.Etats;

/// <summary>Mise en forme d'une facture A4 (EtatFactureA4) : titres des colonnes, décimales, positions.</summary>
public sealed class ModeleFactureA4
{
    public string Nom = "Facture";
    /// <summary>Huit titres, un par colonne des lignes.</summary>
    public string[] Titres = { "Référence", "Désignation", "Unité", "P.U. HT", "Quantité", "Remise", "TVA", "Montant HT" };
    public int DecimalesPU = 2;
    public string PoliceInfos = "Arial";
    /// <summary>Haut du numéro de page dans le pied (17,11 mm de haut), en mm.</summary>
    public float YNumeroPage = 11.5f;
}

/// <summary>Le contenu d'une facture A4 : société, client, libellés, lignes, récapitulatifs et totaux.</summary>
public sealed class DonneesFactureA4
{
    public string Societe = "", NomClient = "", Adresse = "", CodePostal = "", Ville = "", Pays = "", Siren = "", Intracom = "";
    public byte[]? Logo;
    public string LibPiece = "", LibDate = "", LibCodeClient = "", LibDelai = "", LibEcheance = "", LibModePaiement = "";
    public string Commentaire = "", InfosLegales = "", Coordonnees = "";
    public List<(string Ref, string Lib, string Unite, decimal Pu, decimal Qte, decimal Rem, decimal Tva, decimal Mt)> Lignes = new();
    public List<(decimal Taux, decimal Ht, decimal Tva)> Tva = new();
    public List<(string Libelle, decimal Montant)> Reglements = new();
    public decimal TotHT, TotTVA, TotTTC, TotAcompte, NetARegler;
}
