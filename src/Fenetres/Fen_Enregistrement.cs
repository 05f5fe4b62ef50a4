using ZalriTix.Commun;

namespace ZalriTix.Fenetres;

/// <summary>
/// Enregistrement (ou retrait) de la licence achetée pour ce dossier. Le numéro est vérifié par le module de
/// licence et le service de licence ; en cas de refus, la fenêtre dit pourquoi et le logiciel reste en DEMO.
/// </summary>
public class Fen_Enregistrement : FenetreTitre
{
    private readonly ChampSaisie SAI_Numero;
    private readonly Label LIB_Etat, LIB_Raison;
    private readonly Button BTN_Enregistrer, BTN_Desenregistrer;

    public Fen_Enregistrement() : base("Enregistrement de la licence", 620, 320)
    {
        Libelle("Licence de SoftyGest Stock® pour le dossier « " + Globales.gsNomBase + " »", 23, 50, 574, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        LIB_Etat = Libelle("", 23, 78, 574, 20, ContentAlignment.TopLeft, Theme.PoliceTitre);
        LIB_Etat.Name = "LIB_Etat";
        SAI_Numero = new ChampSaisie { Name = "SAI_Numero", Location = new Point(23, 108), Size = new Size(574, 31), Libelle = "Numéro de licence :", LargeurLibelle = 150 };
        Controls.Add(SAI_Numero);
        LIB_Raison = Libelle("", 23, 150, 574, 80, ContentAlignment.TopLeft, null);
        LIB_Raison.Name = "LIB_Raison";
        LIB_Raison.ForeColor = Theme.Bordeaux;

        BTN_Enregistrer = BoutonAction("Enregistrer", "IA_ok_gris_24.png", 90, 255, 130, 45);
        BTN_Desenregistrer = BoutonAction("Désenregistrer", "IA_supprimer_gris_24.png", 226, 255, 150, 45);
        var fermer = BoutonAction("Fermer", "IA_annuler_gris_24.png", 382, 255, 130, 45);
        BTN_Enregistrer.Click += (s, e) => Enregistre();
        BTN_Desenregistrer.Click += (s, e) => Desenregistre();
        fermer.Click += (s, e) => Close();
        AcceptButton = BTN_Enregistrer;
        CancelButton = fermer;
        AfficheEtat();
    }

    private void AfficheEtat()
    {
        LIB_Etat.Text = Globales.gbActivé ? "Version enregistrée." : "Version DEMO : aucune licence n'est enregistrée.";
        LIB_Etat.ForeColor = Globales.gbActivé ? Theme.Texte : Theme.Bordeaux;
        BTN_Enregistrer.Enabled = SAI_Numero.Enabled = !Globales.gbActivé;
        BTN_Desenregistrer.Enabled = Globales.gbActivé;
    }

    private void Enregistre()
    {
        Cursor = Cursors.WaitCursor;
        string raison;
        try { raison = Licence.Enregistre(SAI_Numero.Valeur); }
        finally { Cursor = Cursors.Default; }
        LIB_Raison.Text = raison;
        AfficheEtat();
        if (raison == "") Outils.Info("La licence est enregistrée : merci !");
    }

    private void Desenregistre()
    {
        if (!Outils.OuiNon("Retirer la licence de ce dossier ? Le logiciel repassera en version DEMO.")) return;
        Licence.Desenregistre();
        LIB_Raison.Text = "";
        AfficheEtat();
    }
}
