using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Fenêtre sans bordure système : un bandeau de titre (RADTITRE) qui porte le titre et les
/// boutons réduire / agrandir / fermer, et sert de poignée pour déplacer la fenêtre. Le contenu
/// commence sous le bandeau (32 pixels). Échap reste à la fenêtre : CancelButton s'il y en a un,
/// ou le traitement propre de la fenêtre dérivée.
/// </summary>
public partial class FenetreTitre : Form
{
    protected const int HauteurTitre = 32;

    /// <summary>Le bandeau de titre. Une fenêtre qui change son Text après construction y recopie le titre elle-même.</summary>
    protected readonly Label RADTITRE;

    /// <summary>Largeur et hauteur de la fenêtre telle que dessinée (bandeau compris).</summary>
    protected readonly int Largeur, Hauteur;

    private readonly Button _fermer, _agrandir, _reduire;
    private readonly bool _maximise;
    private Point _prise;
    private bool _deplace;

    public FenetreTitre(string titre, int largeur, int hauteur, bool maximise = false)
    {
        Largeur = largeur;
        Hauteur = hauteur;
        _maximise = maximise;
        Text = titre ?? "";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.White;
        Font = Theme.Police;
        ForeColor = Theme.Texte;
        ClientSize = new Size(largeur, hauteur);
        KeyPreview = true;

        RADTITRE = new Label
        {
            Text = "  " + Text,
            Bounds = new Rectangle(0, 0, largeur, HauteurTitre),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            BackColor = Look.FondTitre,
            ForeColor = Look.TexteTitre,
            Font = Theme.PoliceTitre,
            TextAlign = ContentAlignment.MiddleLeft,
            UseMnemonic = false,
            AutoEllipsis = true,
        };
        RADTITRE.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && WindowState == FormWindowState.Normal) { _deplace = true; _prise = e.Location; } };
        RADTITRE.MouseMove += (_, e) => { if (_deplace) Location = new Point(Location.X + e.X - _prise.X, Location.Y + e.Y - _prise.Y); };
        RADTITRE.MouseUp += (_, _) => _deplace = false;
        RADTITRE.DoubleClick += (_, _) => { if (_agrandir.Visible) Agrandit(); };

        _fermer = BoutonTitre("✕", largeur - 40, (_, _) => Close());
        _agrandir = BoutonTitre("☐", largeur - 80, (_, _) => Agrandit());
        _reduire = BoutonTitre("—", largeur - 120, (_, _) => WindowState = FormWindowState.Minimized);
        _fermer.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 17, 35);
        BoutonsTitre(false, false);
        Controls.Add(RADTITRE);
        if (_maximise) Load += (_, _) => WindowState = FormWindowState.Maximized;
    }

    /// <summary>Montre ou cache les boutons réduire et agrandir du bandeau (fermer est toujours là).</summary>
    protected void BoutonsTitre(bool reduire, bool agrandir)
    {
        _agrandir.Visible = agrandir;
        _reduire.Visible = reduire;
        // Les boutons restent collés à droite : réduire prend la place d'agrandir s'il est seul.
        _reduire.Left = ClientSize.Width - (agrandir ? 120 : 80);
    }

    private Button BoutonTitre(string texte, int x, EventHandler clic)
    {
        Button b = new()
        {
            Text = texte,
            Bounds = new Rectangle(x, 0, 40, HauteurTitre),
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            FlatStyle = FlatStyle.Flat,
            BackColor = Look.FondTitre,
            ForeColor = Look.TexteTitre,
            Font = new Font("Segoe UI Symbol", 9f),
            TabStop = false,
            UseMnemonic = false,
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = Look.Cadre;
        b.Click += clic;
        Controls.Add(b);
        return b;
    }

    private void Agrandit()
        => WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;

    /// <summary>Le filet d'un pixel qui remplace la bordure système.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using Pen p = new(Look.Cadre);
        e.Graphics.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        Invalidate();
    }

    /// <summary>Crée, pose et renvoie un libellé (police des champs si police est null).</summary>
    protected Label Libelle(string texte, int x, int y, int l, int h, ContentAlignment alignement, Font police)
    {
        Label lib = new()
        {
            Text = texte ?? "",
            Bounds = new Rectangle(x, y, l, h),
            TextAlign = alignement,
            Font = police ?? Theme.Police,
            ForeColor = Theme.Texte,
            BackColor = Color.Transparent,
            UseMnemonic = false,
        };
        Controls.Add(lib);
        return lib;
    }

    /// <summary>Crée, pose et renvoie un bouton d'action : l'icône (si elle se charge) devant le texte.</summary>
    protected BoutonCampinGest BoutonAction(string texte, string image, int x, int y, int l, int h)
    {
        BoutonCampinGest b = new() { Text = texte ?? "", Bounds = new Rectangle(x, y, l, h), Image = ImagesCampinGest.Charge(image), UseMnemonic = true };
        Controls.Add(b);
        return b;
    }
}
