// Remplaçant (stand-in) des colonnes de la grille Syncfusion, écrit d'après les appelants de src/ :
// chaque colonne enveloppe une colonne du DataGridView qui dessine la grille.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid.Enums;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>Une colonne déclarée : le champ lu dans la ligne (MappingName), son titre, sa largeur.</summary>
public abstract class GridColumn
{
    private bool _allowEditing = true;
    private AutoSizeColumnsMode _modeLargeur;

    protected GridColumn(DataGridViewColumn colonne)
    {
        Colonne = colonne;
        Colonne.Tag = this;
        Colonne.SortMode = DataGridViewColumnSortMode.Automatic;
    }

    /// <summary>La colonne du DataGridView qui la montre.</summary>
    internal DataGridViewColumn Colonne { get; }

    /// <summary>La grille qui la porte, null hors de toute grille.</summary>
    internal SfDataGrid? Grille { get; set; }

    public string MappingName
    {
        get => Colonne.DataPropertyName;
        set { Colonne.DataPropertyName = value; Colonne.Name = value; }
    }

    public string HeaderText
    {
        get => Colonne.HeaderText;
        set => Colonne.HeaderText = value;
    }

    public double Width
    {
        get => Colonne.Width;
        set => Colonne.Width = (int)Math.Round(value);
    }

    public AutoSizeColumnsMode AutoSizeColumnsMode
    {
        get => _modeLargeur;
        set
        {
            _modeLargeur = value;
            Colonne.AutoSizeMode = value == AutoSizeColumnsMode.Fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
            // Une colonne qui remplit garde une largeur lisible quand les colonnes fixes prennent déjà toute la grille.
            if (value == AutoSizeColumnsMode.Fill) Colonne.MinimumWidth = 120;
        }
    }

    /// <summary>Modifiable si la grille l'est aussi (SfDataGrid.AllowEditing).</summary>
    public bool AllowEditing
    {
        get => _allowEditing;
        set { _allowEditing = value; Grille?.AppliqueEdition(); }
    }

    /// <summary>Style des cases de la colonne ; appliqué à chaque dessin de case.</summary>
    public CellStyleInfo CellStyle { get; } = new();
}

/// <summary>Colonne de texte.</summary>
public class GridTextColumn : GridColumn
{
    public GridTextColumn() : base(new DataGridViewTextBoxColumn())
    {
    }
}

/// <summary>Colonne de nombres, formatés à la française (Format : un format .NET, « #,##0.## »).</summary>
public class GridNumericColumn : GridColumn
{
    public GridNumericColumn() : base(new DataGridViewTextBoxColumn())
    {
        Colonne.DefaultCellStyle.FormatProvider = CultureInfo.GetCultureInfo("fr-FR");
    }

    public string Format
    {
        get => Colonne.DefaultCellStyle.Format;
        set => Colonne.DefaultCellStyle.Format = value;
    }
}

/// <summary>Colonne à liste : la valeur se choisit parmi les lignes de DataSource. Une valeur absente
/// de la liste s'affiche telle quelle, sans erreur.</summary>
public class GridComboBoxColumn : GridColumn
{
    public GridComboBoxColumn() : base(new DataGridViewComboBoxColumn { CellTemplate = new CaseListe() })
    {
    }

    private DataGridViewComboBoxColumn Liste => (DataGridViewComboBoxColumn)Colonne;

    public object? DataSource
    {
        get => Liste.DataSource;
        set => Liste.DataSource = value;
    }

    public string DisplayMember
    {
        get => Liste.DisplayMember;
        set => Liste.DisplayMember = value;
    }

    public string ValueMember
    {
        get => Liste.ValueMember;
        set => Liste.ValueMember = value;
    }
}

/// <summary>Case d'une colonne à liste : hors saisie, elle s'écrit comme une case de texte (la valeur brute
/// si elle n'est pas dans la liste) ; la liste ne s'ouvre qu'en saisie.</summary>
internal sealed class CaseListe : DataGridViewComboBoxCell
{
    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState,
        object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle,
        DataGridViewPaintParts paintParts)
    {
        bool choisie = (cellState & DataGridViewElementStates.Selected) != 0;
        using (var fond = new SolidBrush(choisie ? cellStyle.SelectionBackColor : cellStyle.BackColor))
            graphics.FillRectangle(fond, cellBounds);
        PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
        string texte = formattedValue as string is { Length: > 0 } f ? f : value is DBNull ? "" : Convert.ToString(value, CultureInfo.CurrentCulture);
        var zone = new Rectangle(cellBounds.X + 2, cellBounds.Y, cellBounds.Width - 5, cellBounds.Height - 1);
        TextRenderer.DrawText(graphics, texte, cellStyle.Font, zone, choisie ? cellStyle.SelectionForeColor : cellStyle.ForeColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>Les colonnes déclarées d'une grille, dans l'ordre d'affichage ; seules elles se montrent.</summary>
public sealed class GridColumnCollection : Collection<GridColumn>
{
    private readonly SfDataGrid _grille;

    internal GridColumnCollection(SfDataGrid grille) => _grille = grille;

    protected override void InsertItem(int index, GridColumn item)
    {
        base.InsertItem(index, item);
        item.Grille = _grille;
        _grille.TableControl.Columns.Insert(index, item.Colonne);
        _grille.AppliqueEdition();
    }

    protected override void SetItem(int index, GridColumn item)
    {
        RemoveItem(index);
        InsertItem(index, item);
    }

    protected override void RemoveItem(int index)
    {
        this[index].Grille = null;
        _grille.TableControl.Columns.RemoveAt(index);
        base.RemoveItem(index);
    }

    protected override void ClearItems()
    {
        foreach (GridColumn c in this) c.Grille = null;
        _grille.TableControl.Columns.Clear();
        base.ClearItems();
    }
}
