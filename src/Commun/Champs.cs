using System;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Base des champs : un libellé gris à gauche (LargeurLibelle pixels) ou au-dessus, la zone de
/// saisie occupe le reste. Le fond reste celui du conteneur.
/// </summary>
public abstract class ChampBase : Panel
{
    protected readonly Label Lib = new() { AutoSize = false, UseMnemonic = false, Font = Theme.Police, ForeColor = Theme.Gris, TextAlign = ContentAlignment.MiddleLeft };
    private int _largeurLibelle = 100;
    private bool _libelleEnHaut;

    protected ChampBase()
    {
        BackColor = Color.Transparent;
        Controls.Add(Lib);
    }

    /// <summary>Texte du libellé ; vide, la saisie prend toute la largeur.</summary>
    public string Libelle
    {
        get => Lib.Text;
        set { Lib.Text = value ?? ""; PerformLayout(); }
    }

    public int LargeurLibelle
    {
        get => _largeurLibelle;
        set { _largeurLibelle = value; PerformLayout(); }
    }

    /// <summary>Libellé au-dessus de la saisie (20 pixels) au lieu de sa gauche.</summary>
    public bool LibelleEnHaut
    {
        get => _libelleEnHaut;
        set { _libelleEnHaut = value; PerformLayout(); }
    }

    /// <summary>Le contrôle de saisie à placer dans la zone libre.</summary>
    protected abstract Control Zone { get; }

    /// <summary>Vrai si la saisie occupe toute la hauteur libre (multiligne).</summary>
    protected virtual bool PleineHauteur => false;

    protected override void OnLayout(LayoutEventArgs e)
    {
        base.OnLayout(e);
        Control z = Zone;
        if (z == null) return;
        Lib.Visible = Lib.Text != "";
        int x = 0, y = 0;
        if (Lib.Text != "" && _libelleEnHaut) { Lib.Bounds = new Rectangle(0, 0, Width, 20); Lib.TextAlign = ContentAlignment.BottomLeft; y = 22; }
        else if (Lib.Text != "") { Lib.Bounds = new Rectangle(0, 0, _largeurLibelle, PleineHauteur ? Math.Min(Height, 28) : Height); Lib.TextAlign = ContentAlignment.MiddleLeft; x = _largeurLibelle; }
        int h = Height - y;
        // Une saisie d'une ligne garde sa hauteur naturelle, centrée dans la hauteur libre.
        if (PleineHauteur) z.Bounds = new Rectangle(x, y, Math.Max(0, Width - x), h);
        else z.SetBounds(x, y + Math.Max(0, (h - z.Height) / 2), Math.Max(0, Width - x), z.Height, BoundsSpecified.Location | BoundsSpecified.Width);
    }
}

/// <summary>Champ de saisie libellé : Valeur est le texte saisi, jamais null.</summary>
public class ChampSaisie : ChampBase
{
    /// <summary>La zone de saisie elle-même (focus, événements, mot de passe...).</summary>
    public TextBox Saisie { get; } = new() { Font = Theme.Police, ForeColor = Theme.Texte };

    public ChampSaisie()
    {
        Controls.Add(Saisie);
    }

    protected override Control Zone => Saisie;
    protected override bool PleineHauteur => Saisie.Multiline;

    public string Valeur
    {
        get => Saisie.Text ?? "";
        set => Saisie.Text = value ?? "";
    }

    public int MaxLength
    {
        get => Saisie.MaxLength;
        set => Saisie.MaxLength = value;
    }

    public bool Multiligne
    {
        get => Saisie.Multiline;
        set
        {
            Saisie.Multiline = value;
            Saisie.AcceptsReturn = value;
            Saisie.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.None;
            PerformLayout();
        }
    }

    public bool LectureSeule
    {
        get => Saisie.ReadOnly;
        set { Saisie.ReadOnly = value; Saisie.TabStop = !value; }
    }

    public bool AlignementDroite
    {
        get => Saisie.TextAlign == HorizontalAlignment.Right;
        set => Saisie.TextAlign = value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>Indication grisée montrée tant que le champ est vide.</summary>
    public string Indication
    {
        get => Saisie.PlaceholderText;
        set => Saisie.PlaceholderText = value;
    }
}

/// <summary>
/// Liste déroulante libellée, remplie depuis une table : une colonne affichée, une colonne
/// valeur. SelectionLigne signale un choix de l'utilisateur, pas les changements faits par code.
/// </summary>
public class ChampCombo : ChampBase
{
    private const string ColAffichee = "AFFICHE", ColValeur = "VALEUR";
    private bool _parCode;

    public ComboBox Combo { get; } = new() { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.Police, ForeColor = Theme.Texte, FlatStyle = FlatStyle.Flat };

    /// <summary>L'utilisateur a choisi une autre ligne.</summary>
    public event EventHandler SelectionLigne;

    public ChampCombo()
    {
        // Un contexte propre : la liste se remplit même avant que le champ soit posé sur une
        // fenêtre, et deux champs remplis depuis la même table restent indépendants.
        Combo.BindingContext = new BindingContext();
        Combo.SelectedIndexChanged += (s, e) => { if (!_parCode) SelectionLigne?.Invoke(this, EventArgs.Empty); };
        Controls.Add(Combo);
    }

    protected override Control Zone => Combo;

    /// <summary>
    /// Remplit la liste. premiereLigne : null, pas de ligne en plus ; "", une ligne vide en tête ;
    /// un autre texte, une ligne « tous » en tête (sa valeur est vide). Cette ligne en plus est
    /// choisie ; sans elle, aucune ligne ne l'est.
    /// </summary>
    public void Remplit(DataTable table, string colAffichee, string colValeur, string premiereLigne = null)
    {
        DataTable t = new();
        t.Columns.Add(ColAffichee, typeof(string));
        t.Columns.Add(ColValeur, typeof(object));
        if (premiereLigne != null) t.Rows.Add(premiereLigne, DBNull.Value);
        foreach (DataRow r in table.Rows) t.Rows.Add(Convert.ToString(r[colAffichee], CultureInfo.GetCultureInfo("fr-FR")), r[colValeur]);
        _parCode = true;
        try
        {
            Combo.DataSource = null;
            Combo.DisplayMember = ColAffichee;
            Combo.ValueMember = ColValeur;
            Combo.DataSource = t;
            Combo.SelectedIndex = premiereLigne != null && t.Rows.Count > 0 ? 0 : -1;
            if (premiereLigne == null) Combo.SelectedIndex = -1;
        }
        finally { _parCode = false; }
    }

    /// <summary>
    /// La valeur de la ligne choisie, null s'il n'y en a pas (ou ligne « tous »). Une valeur
    /// absente de la liste ne choisit rien ; null ou "" choisit la ligne en plus s'il y en a une.
    /// </summary>
    public object Valeur
    {
        get => Combo.SelectedIndex < 0 || Combo.SelectedItem is not DataRowView v || v[ColValeur] is DBNull ? null : v[ColValeur];
        set
        {
            _parCode = true;
            try
            {
                int i = -1;
                if (Combo.DataSource is DataTable t)
                {
                    string cherche = Texte(value);
                    for (int n = 0; n < t.Rows.Count && i < 0; n++)
                        if (Texte(t.Rows[n][ColValeur]) == cherche) i = n;
                }
                Combo.SelectedIndex = i;
                if (i < 0) Combo.SelectedIndex = -1;
            }
            finally { _parCode = false; }
        }
    }

    /// <summary>La valeur en texte, "" s'il n'y en a pas.</summary>
    public string ValeurTexte => Texte(Valeur);

    /// <summary>La valeur en nombre, 0 s'il n'y en a pas.</summary>
    public long ValeurId => Valeur is null ? 0 : long.TryParse(Texte(Valeur), NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) ? n : 0;

    private static string Texte(object v) => v is null or DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
}

/// <summary>
/// Date libellée, facultative : la case décochée vaut null. Modification est levée à chaque
/// changement de Valeur, qu'il vienne de l'utilisateur ou du code.
/// </summary>
public class ChampDate : ChampBase
{
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", ShowCheckBox = true, Checked = false, Font = Theme.Police };
    private bool _parCode;

    public event EventHandler Modification;

    public ChampDate()
    {
        _date.ValueChanged += (s, e) => { if (!_parCode) Modification?.Invoke(this, EventArgs.Empty); };
        Controls.Add(_date);
    }

    protected override Control Zone => _date;

    public DateTime? Valeur
    {
        get => _date.Checked ? _date.Value.Date : null;
        set
        {
            DateTime? avant = Valeur;
            _parCode = true;
            try
            {
                if (value is DateTime d) _date.Value = d.Date;
                _date.Checked = value != null;
            }
            finally { _parCode = false; }
            if (avant != Valeur) Modification?.Invoke(this, EventArgs.Empty);
        }
    }
}
