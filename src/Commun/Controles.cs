using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>Liste déroulante à choix fermé, aux couleurs des champs.</summary>
public class ComboTelralor : ComboBox
{
    public ComboTelralor()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Police;
        ForeColor = Theme.Texte;
    }
}

/// <summary>Onglets des fiches, à la police des champs.</summary>
public class OngletTelralor : TabControl
{
    public OngletTelralor()
    {
        Font = Theme.Police;
        Padding = new Point(12, 4);
    }
}

/// <summary>Une ligne d'une liste de choix : le nom affiché, la valeur retenue, un nombre en regard.</summary>
public class ElementChoix
{
    public string Nom { get; set; } = "";
    public string Valeur { get; set; } = "";
    public string Nombre { get; set; } = "";

    public override string ToString() => Nom;
}

/// <summary>
/// Bouton plat des fenêtres. Principal : fond bordeaux et texte blanc (l'action attendue de la
/// fenêtre) ; sinon blanc cerné du filet des cartes.
/// </summary>
public class BoutonCampinGest : Button
{
    private bool _principal;

    public BoutonCampinGest()
    {
        FlatStyle = FlatStyle.Flat;
        Font = Theme.Police;
        Cursor = Cursors.Hand;
        UseMnemonic = false;
        TextImageRelation = TextImageRelation.ImageBeforeText;
        Applique();
    }

    public bool Principal
    {
        get => _principal;
        set { _principal = value; Applique(); }
    }

    private void Applique()
    {
        BackColor = _principal ? Theme.Bordeaux : Color.White;
        ForeColor = _principal ? Color.White : Theme.Texte;
        FlatAppearance.BorderColor = _principal ? Theme.Bordeaux : Look.Cadre;
        FlatAppearance.MouseOverBackColor = _principal ? Color.FromArgb(150, 40, 66) : Look.FondTitre;
    }
}

/// <summary>
/// Bouton du ruban : un glyphe en grand au-dessus du libellé. Fort : glyphe bordeaux et libellé
/// en gras, pour l'action principale d'un groupe.
/// </summary>
public class BoutonRuban : Button
{
    private static readonly Font PoliceGlyphe = new("Segoe UI Symbol", 16f);
    private static readonly Font PoliceTexte = new("Segoe UI", 8f);
    private static readonly Font PoliceTexteFort = new("Segoe UI", 8f, FontStyle.Bold);
    private readonly string _glyphe;
    private bool _survol;

    public BoutonRuban(string glyphe, string texte)
    {
        _glyphe = glyphe ?? "";
        Text = texte ?? "";
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Color.White;
        Cursor = Cursors.Hand;
        UseMnemonic = false;
    }

    public bool Fort { get; set; }

    protected override void OnMouseEnter(EventArgs e) { _survol = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _survol = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_survol && Enabled ? Look.FondTitre : BackColor);
        Color couleur = !Enabled ? Theme.GrisClair : Fort ? Theme.Bordeaux : Look.TexteTitre;
        Rectangle haut = new(0, 2, Width, Height * 11 / 20);
        Rectangle bas = new(0, haut.Bottom, Width, Height - haut.Bottom);
        TextRenderer.DrawText(e.Graphics, _glyphe, PoliceGlyphe, haut, couleur, TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, Text, Fort ? PoliceTexteFort : PoliceTexte, bas, Enabled ? Theme.Texte : Theme.Gris,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.Top | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
}

/// <summary>
/// Onglet d'une section de la fenêtre principale : icône, libellé et nombre d'éléments. La
/// section choisie est blanche soulignée de bordeaux ; Alerte met un nombre non nul en rouge.
/// </summary>
public class OngletSection : Control
{
    private static readonly Font PoliceIcone = new("Segoe UI Symbol", 12f);
    private readonly string _icone;
    private bool _selectionne, _alerte;
    private int _nombre;

    public OngletSection(string icone, string texte)
    {
        _icone = icone ?? "";
        Text = texte ?? "";
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Font = Theme.PoliceTitre;
        Cursor = Cursors.Hand;
        Size = new Size(TextRenderer.MeasureText(Text, Font).Width + 90, 46);
    }

    public bool Selectionne { get => _selectionne; set { _selectionne = value; Invalidate(); } }
    public bool Alerte { get => _alerte; set { _alerte = value; Invalidate(); } }
    public int Nombre { get => _nombre; set { _nombre = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(_selectionne ? Color.White : Look.Fond);
        Color texte = _selectionne ? Look.TexteTitre : Theme.Gris;
        TextRenderer.DrawText(e.Graphics, _icone, PoliceIcone, new Rectangle(8, 0, 26, Height - 4), texte, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(36, 0, Width - 36, Height - 4), texte, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        string nombre = _nombre.ToString("#,##0", CultureInfo.GetCultureInfo("fr-FR"));
        Color couleurNombre = _alerte && _nombre > 0 ? Indicateurs.TexteZero : Theme.Gris;
        TextRenderer.DrawText(e.Graphics, nombre, Theme.Police, new Rectangle(0, 0, Width - 8, Height - 4), couleurNombre, TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        if (_selectionne)
            using (SolidBrush b = new(Theme.Bordeaux)) e.Graphics.FillRectangle(b, 0, Height - 3, Width, 3);
    }
}
