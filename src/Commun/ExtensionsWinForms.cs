using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ZalriTix.Commun;

/// <summary>
/// Les membres WinForms que les fenêtres appellent et que .NET Framework 4.8 n'a pas (ils ne
/// sont venus qu'avec .NET Core 3) : l'indication grisée d'un champ vide, le dossier de départ
/// et le titre d'un choix de dossier.
/// </summary>
public static class ExtensionsWinForms
{
    private static readonly ConditionalWeakTable<TextBox, Label> Indications = new();
    private static readonly ConditionalWeakTable<FolderBrowserDialog, StrongBox<bool>> TitresDescription = new();
    private static readonly Color CouleurIndication = Color.FromArgb(159, 179, 200);

    extension(TextBox t)
    {
        /// <summary>
        /// Texte grisé montré tant que le champ est vide. C'est un libellé posé dans le champ :
        /// Text reste vide, et un clic sur l'indication donne le focus au champ.
        /// </summary>
        public string PlaceholderText
        {
            get => Indications.TryGetValue(t, out Label l) ? l.Text : "";
            set
            {
                Label l = Indications.GetValue(t, CreeIndication);
                l.Text = value ?? "";
                PlaceIndication(t, l);
            }
        }
    }

    extension(FolderBrowserDialog f)
    {
        /// <summary>Dossier ouvert au départ : celui de SelectedPath tant qu'aucun n'est choisi.</summary>
        public string InitialDirectory
        {
            get => f.SelectedPath;
            set { if (string.IsNullOrEmpty(f.SelectedPath)) f.SelectedPath = value ?? ""; }
        }

        /// <summary>Retenu seulement : la boîte de Mono montre toujours sa Description.</summary>
        public bool UseDescriptionForTitle
        {
            get => TitresDescription.TryGetValue(f, out StrongBox<bool> b) && b.Value;
            set => TitresDescription.GetValue(f, _ => new StrongBox<bool>()).Value = value;
        }
    }

    private static Label CreeIndication(TextBox t)
    {
        Label l = new() { AutoSize = false, UseMnemonic = false, ForeColor = CouleurIndication, BackColor = t.BackColor, Font = t.Font, TextAlign = ContentAlignment.MiddleLeft, Cursor = Cursors.IBeam };
        l.MouseDown += (_, _) => t.Focus();
        t.Controls.Add(l);
        t.TextChanged += (_, _) => PlaceIndication(t, l);
        t.Resize += (_, _) => PlaceIndication(t, l);
        t.FontChanged += (_, _) => { l.Font = t.Font; PlaceIndication(t, l); };
        t.BackColorChanged += (_, _) => l.BackColor = t.BackColor;
        return l;
    }

    private static void PlaceIndication(TextBox t, Label l)
    {
        l.Visible = t.Text == "" && l.Text != "";
        l.Bounds = new Rectangle(2, 0, Math.Max(0, t.ClientSize.Width - 4), t.ClientSize.Height);
    }
}
