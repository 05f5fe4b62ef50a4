using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Les icônes des boutons, lues dans le dossier Images à côté du programme. Une icône absente
/// donne null : l'appelant montre alors un texte à la place.
/// </summary>
public static class ImagesCampinGest
{
    private static readonly Dictionary<string, Image> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static Image Charge(string nom)
    {
        if (string.IsNullOrEmpty(nom)) return null;
        lock (Cache)
        {
            if (Cache.TryGetValue(nom, out Image image)) return image;
            string chemin = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", nom);
            try { image = File.Exists(chemin) ? Image.FromStream(new MemoryStream(File.ReadAllBytes(chemin))) : null; }
            catch (Exception) { image = null; }
            Cache[nom] = image;
            return image;
        }
    }
}

/// <summary>Mise à l'échelle de l'écran : 1 à 96 points par pouce, plus au-delà.</summary>
public static class EchelleEcran
{
    private static float? _facteur;

    private static float Facteur
    {
        get
        {
            if (_facteur == null)
                try { using Graphics g = Graphics.FromHwnd(IntPtr.Zero); _facteur = g.DpiX / 96f; }
                catch (Exception) { _facteur = 1f; }
            return _facteur.Value;
        }
    }

    /// <summary>Une dimension dessinée à 96 points par pouce, en pixels de cet écran.</summary>
    public static int Px(int valeur) => (int)Math.Round(valeur * Facteur);

    /// <summary>Agrandit la fenêtre et son contenu à l'échelle de l'écran (rien à 96 points par pouce).</summary>
    public static void Applique(Form f)
    {
        if (Math.Abs(Facteur - 1f) > 0.01f) f.Scale(new SizeF(Facteur, Facteur));
    }
}

/// <summary>
/// Position (et taille) d'une fenêtre retenues d'une ouverture à l'autre, dans FENETRES.INI du
/// dossier, une section par fenêtre.
/// </summary>
public static class PositionFenetre
{
    private static string Fichier => Path.Combine(Globales.RepDossier, "FENETRES.INI");

    public static void Memorise(Form f, bool avecTaille)
    {
        string section = f.GetType().Name;
        f.Load += (_, _) =>
        {
            try
            {
                string[] v = Outils.IniLit(section, "POSITION", "", Fichier).Split(';');
                if (v.Length < 5) return;
                Rectangle r = new((int)Outils.Val(v[0]), (int)Outils.Val(v[1]), (int)Outils.Val(v[2]), (int)Outils.Val(v[3]));
                // Une position hors des écrans branchés (écran débranché depuis) est ignorée.
                if (!Array.Exists(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(r))) return;
                f.StartPosition = FormStartPosition.Manual;
                f.WindowState = FormWindowState.Normal;
                f.Location = r.Location;
                if (avecTaille && r.Width > 0 && r.Height > 0) f.Size = r.Size;
                if (v[4] == "1") f.WindowState = FormWindowState.Maximized;
            }
            catch (Exception) { /* réglage illisible : position par défaut */ }
        };
        f.FormClosing += (_, _) =>
        {
            Rectangle r = f.WindowState == FormWindowState.Normal ? f.Bounds : f.RestoreBounds;
            try { Outils.IniEcrit(section, "POSITION", $"{r.X};{r.Y};{r.Width};{r.Height};{(f.WindowState == FormWindowState.Maximized ? 1 : 0)}", Fichier); }
            catch (Exception) { /* dossier en lecture seule : rien de retenu */ }
        };
    }
}

/// <summary>Affichage sans scintillement : la fenêtre se dessine dans un tampon.</summary>
public static class AffichagePropre
{
    public static void Active(Form f)
    {
        typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(f, true, null);
    }
}

/// <summary>
/// Message discret en bas à droite de l'écran, qui ne prend pas le focus. Alerte : bandeau
/// bordeaux. Il disparaît seul après 5 secondes si disparait, sinon au clic.
/// </summary>
public static class Toast
{
    public static void Affiche(string texte, bool alerte, bool disparait = true)
    {
        FenToast f = new(texte, alerte);
        Rectangle ecran = Screen.PrimaryScreen.WorkingArea;
        f.Location = new Point(ecran.Right - f.Width - 16, ecran.Bottom - f.Height - 16);
        f.Show();
        if (alerte) SystemSounds.Exclamation.Play();
        if (!disparait) return;
        System.Windows.Forms.Timer t = new() { Interval = 5000 };
        t.Tick += (_, _) => { t.Dispose(); if (!f.IsDisposed) f.Close(); };
        t.Start();
    }

    private sealed class FenToast : Form
    {
        public FenToast(string texte, bool alerte)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = alerte ? Theme.Bordeaux : Look.TexteTitre;
            Padding = new Padding(4, 0, 0, 0);
            Label l = new() { Dock = DockStyle.Fill, Text = texte ?? "", BackColor = Color.White, ForeColor = Theme.Texte, Font = Theme.Police, Padding = new Padding(12), UseMnemonic = false };
            Size = new Size(380, Math.Max(70, TextRenderer.MeasureText(l.Text, l.Font, new Size(340, 0), TextFormatFlags.WordBreak).Height + 30));
            l.Click += (_, _) => Close();
            Controls.Add(l);
        }

        protected override bool ShowWithoutActivation => true;
    }
}

/// <summary>Petite croix au bout d'un champ de recherche : un clic le vide (et lève TextChanged).</summary>
public static class CroixEffacer
{
    public static void Ajoute(TextBox t)
    {
        Label croix = new() { Text = "✕", AutoSize = false, Size = new Size(18, 18), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Theme.Gris, BackColor = t.BackColor, Cursor = Cursors.Hand, Font = Theme.Police, Visible = false };
        void Place()
        {
            croix.Location = new Point(t.ClientSize.Width - croix.Width - 1, Math.Max(0, (t.ClientSize.Height - croix.Height) / 2));
            croix.Visible = t.Text != "";
        }
        croix.Click += (_, _) => { t.Text = ""; t.Focus(); };
        t.Controls.Add(croix);
        t.TextChanged += (_, _) => Place();
        t.Resize += (_, _) => Place();
        Place();
    }
}

/// <summary>Champ obligatoire : vide ou blanc, le message, le focus sur le champ, et vrai (refusé).</summary>
public static class Obligatoire
{
    public static bool Refuse(ChampSaisie champ, string message)
    {
        if (champ.Valeur.Trim() != "") return false;
        Outils.Info(message);
        champ.Saisie.Focus();
        return true;
    }
}
