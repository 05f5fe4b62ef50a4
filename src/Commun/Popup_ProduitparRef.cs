using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Liste des produits qui répondent à ce qui se tape dans une cellule Référence : la référence
/// commence par le texte, ou chaque mot se trouve dans la référence ou le libellé. Elle montre
/// le stock de la zone (tout le stock sans zone). Elle ne prend jamais le focus : la saisie
/// continue dans la cellule, les flèches la parcourent (Deplace), Entrée ou un clic choisit.
/// </summary>
public class Popup_ProduitparRef : Form
{
    private const int HauteurLigne = 24, LignesVisibles = 10;
    private static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private readonly string _zone;
    private readonly ListBox _liste;

    /// <summary>Un produit a été choisi (sa référence).</summary>
    public event Action<string> Choisi;

    public Popup_ProduitparRef(string zone)
    {
        _zone = zone ?? "";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Look.Cadre;
        Padding = new Padding(1);
        Size = new Size(560, HauteurLigne * LignesVisibles + 2);
        _liste = new ListBox
        {
            Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false, TabStop = false,
            DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = HauteurLigne, Font = Theme.Police,
        };
        _liste.DrawItem += Dessine;
        _liste.MouseClick += (_, e) =>
        {
            int i = _liste.IndexFromPoint(e.Location);
            if (i < 0) return;
            string reference = ((Ligne)_liste.Items[i]).Reference;
            Masque();
            Choisi?.Invoke(reference);
        };
        Controls.Add(_liste);
    }

    protected override bool ShowWithoutActivation => true;

    /// <summary>La référence en surbrillance, null s'il n'y en a pas.</summary>
    public string Selection => Visible && _liste.SelectedItem is Ligne l ? l.Reference : null;

    public void Masque()
    {
        if (Visible) Hide();
    }

    /// <summary>
    /// Cherche les produits du texte et montre la liste sous la cellule (point dessous), ou
    /// au-dessus (point dessus) si elle sortait de l'écran par le bas. Rien trouvé : masquée.
    /// </summary>
    public void Liste(string texte, IWin32Window owner, Point dessous, Point dessus, Rectangle ecran)
    {
        List<(string, object)> p = new();
        string cond = RechercheMots.Condition(texte, p, "M", "P.REFERENCE", "P.LIBPROD");
        if (cond == "") { Masque(); return; }
        string stock = "COALESCE(P.QSTOCK, 0)";
        if (_zone != "")
        {
            stock = "COALESCE((SELECT SUM(M.QUANTITE) FROM MVTSTOCK M WHERE M.REFERENCE = P.REFERENCE AND M.NOMZONE = @ZONE), 0)";
            p.Add(("@ZONE", _zone));
        }
        DataTable t = Bdd.Requete("SELECT FIRST 50 P.REFERENCE, P.LIBPROD, " + stock + " AS STOCK FROM PRODUIT P WHERE COALESCE(P.PLUSAUTILISER, 0) = 0 AND "
            + cond + " ORDER BY " + Bdd.Alpha("P.REFERENCE"), p.ToArray());
        if (t.Rows.Count == 0) { Masque(); return; }
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (DataRow r in t.Rows)
            _liste.Items.Add(new Ligne(Convert.ToString(r["REFERENCE"], Fr).Trim(), Convert.ToString(r["LIBPROD"], Fr),
                r["STOCK"] is DBNull ? 0 : Convert.ToDecimal(r["STOCK"], CultureInfo.InvariantCulture)));
        _liste.SelectedIndex = 0;
        _liste.EndUpdate();
        int h = Math.Min(t.Rows.Count, LignesVisibles) * HauteurLigne + 2;
        int y = dessous.Y + h <= ecran.Bottom ? dessous.Y : dessus.Y - h;
        int x = Math.Max(ecran.Left, Math.Min(dessous.X, ecran.Right - Width));
        Bounds = new Rectangle(x, y, Width, h);
        if (Visible) return;
        // Sous Mono, la fenêtre montrée prend le focus malgré ShowWithoutActivation : il est rendu
        // au champ où l'on tape.
        Control saisie = Saisie(owner as Control);
        Show(owner);
        saisie?.Focus();
    }

    /// <summary>Le contrôle qui a le focus dans racine, null s'il n'y en a pas.</summary>
    private static Control Saisie(Control racine)
    {
        if (racine == null || !racine.ContainsFocus) return null;
        foreach (Control c in racine.Controls)
            if (c.ContainsFocus) return Saisie(c) ?? c;
        return racine.Focused ? racine : null;
    }

    /// <summary>Déplace la surbrillance de n lignes (négatif : vers le haut), sans sortir de la liste.</summary>
    public void Deplace(int n)
    {
        if (_liste.Items.Count == 0) return;
        _liste.SelectedIndex = Math.Max(0, Math.Min(_liste.Items.Count - 1, _liste.SelectedIndex + n));
    }

    private void Dessine(object sender, DrawItemEventArgs e)
    {
        if (e.Index < 0 || _liste.Items[e.Index] is not Ligne l) return;
        bool choisie = (e.State & DrawItemState.Selected) != 0;
        using (SolidBrush fond = new(choisie ? Color.FromArgb(220, 232, 245) : Color.White))
            e.Graphics.FillRectangle(fond, e.Bounds);
        Rectangle r = new(e.Bounds.X + 8, e.Bounds.Y, e.Bounds.Width - 16, e.Bounds.Height);
        const TextFormatFlags f = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        TextRenderer.DrawText(e.Graphics, l.Reference, Theme.PoliceTitre, new Rectangle(r.X, r.Y, 150, r.Height), Indicateurs.TexteOk, f);
        TextRenderer.DrawText(e.Graphics, l.Libelle, Theme.Police, new Rectangle(r.X + 156, r.Y, r.Width - 156 - 90, r.Height), Theme.Texte, f);
        TextRenderer.DrawText(e.Graphics, l.Stock.ToString("#,##0.##", Fr), Theme.Police, new Rectangle(r.Right - 86, r.Y, 86, r.Height),
            l.Stock <= 0 ? Indicateurs.TexteZero : Theme.Gris, f | TextFormatFlags.Right);
    }

    private sealed record Ligne(string Reference, string Libelle, decimal Stock);
}
