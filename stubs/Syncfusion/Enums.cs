// Remplaçant (stand-in) des énumérations de la grille Syncfusion, écrit d'après les appelants de src/.
namespace Syncfusion.WinForms.DataGrid.Enums;

/// <summary>Nature d'une ligne de la grille : les lignes de données, ou l'en-tête des colonnes.</summary>
public enum RowType
{
    DefaultRow,
    HeaderRow
}

/// <summary>Largeur d'une colonne : fixe (Width), ou Fill pour prendre la place restante.</summary>
public enum AutoSizeColumnsMode
{
    None,
    Fill
}

/// <summary>Geste qui ouvre la saisie d'une case modifiable.</summary>
public enum EditMode
{
    DoubleClick,
    SingleClick
}
