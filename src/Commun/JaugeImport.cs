using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Jauge sobre : rail gris clair, remplissage proportionnel à la valeur. Masquée par défaut
/// (Visible = false à la construction) ; le porteur pilote Visible / BorneMin / BorneMax / Valeur
/// pendant son traitement. Chaque changement de Valeur repeint immédiatement.
/// </summary>
public class JaugeImport : Control
{
    private int _valeur;

    /// <summary>Fraction à restituer, comprise entre BorneMin et BorneMax.</summary>
    public int Valeur
    {
        get => _valeur;
        set
        {
            // Nothing clamps the stored value. OnPaint limits the drawn fraction instead.
            _valeur = value;
            Invalidate();
            // Update paints synchronously, so the gauge advances even while the caller keeps the
            // UI thread busy in a loop.
            Update();
        }
    }

    /// <summary>Borne basse de l'échelle, 1 par défaut.</summary>
    public int BorneMin { get; set; } = 1;

    /// <summary>Borne haute de l'échelle.</summary>
    public int BorneMax { get; set; } = 100;

    public JaugeImport()
    {
        // Tampon double, fond non effacé et repeinte au redimensionnement : pas de scintillement.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using (SolidBrush rail = new(Theme.GrisClair))
            e.Graphics.FillRectangle(rail, ClientRectangle);
        int etendue = BorneMax - BorneMin;
        // An empty or inverted scale draws a full bar. Otherwise out-of-range values are clipped.
        // For example, BorneMin 1, BorneMax 101, Valeur 51 gives 0.5, half the width.
        double fraction = etendue <= 0 ? 1d : Math.Clamp((double)(Valeur - BorneMin) / etendue, 0d, 1d);
        using SolidBrush prune = new(Theme.Bordeaux);
        e.Graphics.FillRectangle(prune, 0, 0, (int)Math.Round(Width * fraction), Height);
    }
}
