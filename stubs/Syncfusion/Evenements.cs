// Remplaçant (stand-in) des arguments d'événements de la grille Syncfusion, écrit d'après les appelants de src/.
using System;
using System.Drawing;
using Syncfusion.WinForms.DataGrid.Enums;

namespace Syncfusion.WinForms.DataGrid
{
    /// <summary>La ligne d'une case : sa nature et, pour une ligne de données, l'élément lié (un DataRowView).</summary>
    public sealed class GridRowInfo
    {
        internal GridRowInfo(RowType type, object? donnee)
        {
            RowType = type;
            RowData = donnee;
        }

        public RowType RowType { get; }
        public object? RowData { get; }
    }

    /// <summary>La colonne d'une case.</summary>
    public sealed class GridColumnInfo
    {
        internal GridColumnInfo(GridColumn colonne) => GridColumn = colonne;

        public GridColumn GridColumn { get; }
    }

    /// <summary>Police d'une case : seul le gras se règle.</summary>
    public sealed class GridFontInfo
    {
        public bool Bold { get; set; }
    }

    /// <summary>Style d'une colonne (CellStyle) ou d'une case (QueryCellStyle). Une couleur vide garde celle de la grille.</summary>
    public sealed class CellStyleInfo
    {
        public Color BackColor { get; set; }
        public Color TextColor { get; set; }
        public GridFontInfo Font { get; } = new();
        public System.Windows.Forms.HorizontalAlignment HorizontalAlignment { get; set; }
    }
}

namespace Syncfusion.WinForms.DataGrid.Events
{
    /// <summary>Une case de la grille, pour CellDoubleClick et CurrentCellEndEdit.</summary>
    public class GridCellEventArgs : EventArgs
    {
        internal GridCellEventArgs(GridRowInfo ligne, GridColumnInfo? colonne)
        {
            DataRow = ligne;
            DataColumn = colonne;
        }

        public GridRowInfo DataRow { get; }
        public GridColumnInfo? DataColumn { get; }
    }

    /// <summary>Style d'une case de données demandé juste avant son dessin : l'abonné règle Style.</summary>
    public class QueryCellStyleEventArgs : EventArgs
    {
        internal QueryCellStyleEventArgs(GridRowInfo ligne, GridColumn colonne)
        {
            DataRow = ligne;
            Column = colonne;
        }

        public GridRowInfo DataRow { get; }
        public GridColumn Column { get; }
        public CellStyleInfo Style { get; } = new();
    }
}
