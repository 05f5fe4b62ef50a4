using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Fiche d'un enregistrement : OK et Annuler l'un sous l'autre en (xBoutons, yBoutons). À
/// l'ouverture, Création() en création, sinon Lit() (faux : l'enregistrement a disparu, la fiche
/// se ferme) ; puis ApresInitialisation() et le focus sur ChampInitial. OK ferme la fiche avec
/// DialogResult.OK quand Valide() l'accepte ; Annuler et Échap la ferment sans rien écrire.
/// </summary>
public abstract class FicheSimple : FenetreTitre
{
    protected static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>"Création", "Modif" ou "Duplication".</summary>
    public string ModeOuverture { get; }

    /// <summary>Identifiant de l'enregistrement ; la création y range la clé attribuée.</summary>
    public long Id { get; protected set; }

    /// <summary>Le champ qui a le focus à l'ouverture (par défaut, le premier de la fiche).</summary>
    protected Control ChampInitial { get; set; }

    protected readonly ToolTip Bulle = new();

    protected readonly BoutonCampinGest BoutonOK, BoutonAnnuler;

    protected FicheSimple(string titre, int largeur, int hauteur, string mode, long id, int xBoutons, int yBoutons)
        : base(titre, largeur, hauteur, false)
    {
        ModeOuverture = mode;
        Id = id;
        BoutonOK = Ajoute(new BoutonCampinGest { Text = "OK", Bounds = new Rectangle(xBoutons, yBoutons, 80, 28), Principal = true, Anchor = AnchorStyles.Top | AnchorStyles.Right });
        BoutonAnnuler = Ajoute(new BoutonCampinGest { Text = "Annuler", Bounds = new Rectangle(xBoutons, yBoutons + 36, 80, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, DialogResult = DialogResult.Cancel });
        BoutonOK.Click += (_, _) => Protege(() =>
        {
            if (!Valide()) return;
            DialogResult = DialogResult.OK;
            Close();
        });
        // Les champs viennent avant les boutons dans l'ordre de tabulation.
        BoutonOK.TabIndex = 1000;
        BoutonAnnuler.TabIndex = 1001;
        CancelButton = BoutonAnnuler;
        Load += (_, _) => Protege(Initialise);
    }

    /// <summary>Lit l'enregistrement Id (ou la clé de la fiche) et remplit l'écran ; faux s'il n'existe plus.</summary>
    protected abstract bool Lit();

    /// <summary>Contrôle et écrit l'enregistrement ; faux laisse la fiche ouverte.</summary>
    protected abstract bool Valide();

    /// <summary>Valeurs par défaut d'une création. Peut fermer la fiche.</summary>
    protected virtual void Creation() { }

    /// <summary>Après la lecture ou la création, avant l'affichage.</summary>
    protected virtual void ApresInitialisation() { }

    private bool _fermee;
    private bool _aFermer;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (!_aFermer || IsDisposed) return;
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        if (!e.Cancel) _fermee = true;
    }

    private void Initialise()
    {
        if (ModeOuverture == "Création") Creation();
        else if (!Lit())
        {
            Outils.Info("L'enregistrement n'existe plus : il a pu être supprimé sur un autre poste.");
            DialogResult = DialogResult.Cancel;
            Close();
        }
        // Lit ou Creation a fermé la fiche. Fermer pendant Load ne suffit pas sous Mono : la
        // fermeture est redemandée une fois la fiche affichée (OnShown).
        if (_fermee || IsDisposed)
        {
            _aFermer = true;
            return;
        }
        ApresInitialisation();
        Control c = ChampInitial is ChampSaisie s ? s.Saisie : ChampInitial is ChampCombo cb ? cb.Combo : ChampInitial;
        if (c != null) ActiveControl = c;
    }

    protected T Ajoute<T>(T controle) where T : Control
    {
        Controls.Add(controle);
        return controle;
    }

    /// <summary>Champ de saisie libellé à gauche (largeurLibelle pixels), posé sur la fiche.</summary>
    protected ChampSaisie Saisie(string libelle, int x, int y, int l, int h, int largeurLibelle, int max)
        => Ajoute(new ChampSaisie { Libelle = libelle, LargeurLibelle = largeurLibelle, Location = new Point(x, y), Size = new Size(l, h), MaxLength = max });

    /// <summary>Champ de saisie au libellé au-dessus, posé sur la fiche.</summary>
    protected ChampSaisie SaisieEnHaut(string libelle, int x, int y, int l, int h, int max)
        => Ajoute(new ChampSaisie { Libelle = libelle, LibelleEnHaut = true, Location = new Point(x, y), Size = new Size(l, h), MaxLength = max });

    /// <summary>Petit bouton « + » (ouvrir un tableau, créer un élément) avec son aide.</summary>
    protected BoutonCampinGest Plus(int x, int y, string aide, Action clic)
    {
        BoutonCampinGest b = Ajoute(new BoutonCampinGest { Location = new Point(x, y), Size = new Size(24, 22), Image = ImagesCampinGest.Charge("IA_Nouveau_Bleu_16.png") });
        if (b.Image == null) b.Text = "+";
        Bulle.SetToolTip(b, aide);
        b.Click += (_, _) => Protege(clic);
        return b;
    }

    /// <summary>Refus d'une saisie : le message, le focus sur le champ, et faux pour l'appelant.</summary>
    public static bool Refuse(Control champ, string message)
    {
        Outils.Info(message);
        champ?.Focus();
        return false;
    }

    /// <summary>Texte vide ou blanc : NULL en base ; sinon le texte sans ses blancs autour.</summary>
    public static object VideEnNull(string v) => (v ?? "").Trim() == "" ? DBNull.Value : v.Trim();

    /// <summary>Null et DBNull donnent "" ; les nombres s'écrivent à la française.</summary>
    public static string Txt(object v) => v is null or DBNull ? "" : Convert.ToString(v, Fr) ?? "";

    /// <summary>Null et DBNull valent 0.</summary>
    public static decimal Dec(object v) => v is null or DBNull ? 0 : Convert.ToDecimal(v, Inv);

    /// <summary>Une erreur d'une action passe au journal au lieu de faire tomber la fenêtre.</summary>
    protected void Protege(Action a)
    {
        try { a(); }
        catch (Exception ex) { JournalErreurs.Affiche(ex, "Une erreur est survenue dans la fenêtre"); }
    }
}

/// <summary>
/// Fiche d'une table de paramétrage à clé texte. Valide : Controle, puis ajout, ou mise à jour
/// de la ligne lue à l'ouverture (la clé peut y être renommée) ; Valeur est alors la clé écrite.
/// </summary>
public abstract class FicheParametre : FicheSimple
{
    private readonly string _table, _colCle, _cle;

    /// <summary>La clé enregistrée, après OK.</summary>
    public string Valeur { get; private set; } = "";

    protected FicheParametre(string titre, int largeur, int hauteur, string mode, string cle, string table, string colCle, int xBoutons, int yBoutons)
        : base(titre, largeur, hauteur, mode, 0L, xBoutons, yBoutons)
    {
        _cle = cle ?? "";
        _table = table;
        _colCle = colCle;
    }

    protected abstract bool Controle();
    protected abstract Dictionary<string, object?> EcranVersFichier();
    protected abstract void FichierVersEcran(DataRow r);

    protected override bool Lit()
    {
        DataRow r = Bdd.LitRecherchePremier(_table, _colCle, _cle);
        if (r == null) return false;
        FichierVersEcran(r);
        return true;
    }

    protected override bool Valide()
    {
        if (!Controle()) return false;
        Dictionary<string, object?> valeurs = EcranVersFichier();
        bool creation = ModeOuverture != "Modif";
        try
        {
            if (creation) Bdd.Ajoute(_table, valeurs);
            else Bdd.Modifie(_table, valeurs, _colCle, _cle);
        }
        catch (Exception ex)
        {
            Outils.Info((creation ? "Impossible d'ajouter un enregistrement" : "Impossible de modifier l'enregistrement") + Environment.NewLine + ex.Message);
            return false;
        }
        Valeur = Txt(valeurs[_colCle]);
        return true;
    }
}

/// <summary>
/// Fiche d'une table à une seule colonne, qui porte le nom de la table (FAMILLE, MATIERE,
/// COLORIS) : un champ au libellé au-dessus, obligatoire. La fiche est dessinée autour de lui.
/// </summary>
public abstract class FicheType : FicheParametre
{
    private readonly ChampSaisie _champ;
    private readonly string _table, _messageVide;

    protected FicheType(string titre, string libelle, string table, string messageVide, string mode, string cle, int x, int y, int largeur, int hauteur)
        : base(titre, x + largeur + 108, y + hauteur + 27, mode, cle, table, table, x + largeur + 15, y - 1)
    {
        _table = table;
        _messageVide = messageVide;
        _champ = SaisieEnHaut(libelle, x, y, largeur, hauteur, 50);
    }

    protected override bool Controle() => !Obligatoire.Refuse(_champ, _messageVide);

    protected override Dictionary<string, object?> EcranVersFichier() => new() { [_table] = _champ.Valeur.Trim() };

    protected override void FichierVersEcran(DataRow r) => _champ.Valeur = Txt(r[_table]);
}
