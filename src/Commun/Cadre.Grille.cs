using System.Drawing;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid;

namespace ZalriTix.Commun;

public partial class FenetreTitre
{
    /// <summary>
    /// Crée, pose et renvoie une grille nommée nom. Une colonne avec format est numérique (format
    /// à la française) ; largeur 0 : elle prend la place restante.
    /// </summary>
    protected SfDataGrid Table(string nom, int x, int y, int l, int h, params (string titre, string rub, int largeur, string format, HorizontalAlignment align)[] colonnes)
    {
        SfDataGrid grille = new() { Name = nom, Bounds = new Rectangle(x, y, l, h), AutoGenerateColumns = false };
        grille.BeginInit();
        foreach (var (titre, rub, largeur, format, align) in colonnes)
        {
            GridColumn c = format != null ? new GridNumericColumn { Format = format } : new GridTextColumn();
            c.MappingName = rub;
            c.HeaderText = titre;
            if (largeur > 0) c.Width = largeur; else c.AutoSizeColumnsMode = Syncfusion.WinForms.DataGrid.Enums.AutoSizeColumnsMode.Fill;
            c.CellStyle.HorizontalAlignment = align;
            grille.Columns.Add(c);
        }
        grille.EndInit();
        Theme.StyleTable(grille, false);
        Controls.Add(grille);
        return grille;
    }
}

public static partial class Theme
{
    /// <summary>
    /// Les couleurs des listes sur une grille : en-têtes aux couleurs des bandeaux, lignes
    /// aérées, sélection bleu doux ; alterne : une ligne sur deux légèrement teintée.
    /// </summary>
    public static void StyleTable(SfDataGrid grille, bool alterne)
    {
        DataGridView t = grille.TableControl;
        t.EnableHeadersVisualStyles = false;
        t.Font = Police;
        t.BackgroundColor = Color.White;
        t.GridColor = GrisClair;
        t.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        t.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        t.ColumnHeadersHeight = EchelleEcran.Px(30);
        t.RowTemplate.Height = EchelleEcran.Px(26);
        t.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Look.FondTitre, ForeColor = Look.TexteTitre, Font = PoliceTitre,
            SelectionBackColor = Look.FondTitre, SelectionForeColor = Look.TexteTitre,
        };
        t.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.White, ForeColor = Texte, Font = Police,
            SelectionBackColor = Color.FromArgb(220, 232, 245), SelectionForeColor = Texte,
            Padding = new Padding(4, 0, 4, 0),
        };
        t.AlternatingRowsDefaultCellStyle = alterne ? new DataGridViewCellStyle { BackColor = Look.Fond } : new DataGridViewCellStyle();
    }
}

/// <summary>Cadrage des grilles de paramétrage : lignes et en-têtes à la hauteur de l'écran, titres centrés.</summary>
public static class CadrageCampinGest
{
    public static void Applique(SfDataGrid grille)
    {
        DataGridView t = grille.TableControl;
        t.RowTemplate.Height = EchelleEcran.Px(26);
        t.ColumnHeadersHeight = EchelleEcran.Px(30);
        t.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
        t.AllowUserToResizeRows = false;
    }
}
