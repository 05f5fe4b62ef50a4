// Remplaçant (stand-in) de la grille SfDataGrid de Syncfusion pour WinForms, écrit d'après ses appelants
// dans src/ (Fen_Demarrage, TableauNom, TableauSP, TableauTarif, Fen_SousFamilleTableau, Fen_ZoneTableau)
// et bâti sur le DataGridView de WinForms. Seuls les membres qu'ils appellent y sont.
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Syncfusion.WinForms.DataGrid.Enums;
using Syncfusion.WinForms.DataGrid.Events;

namespace Syncfusion.WinForms.DataGrid;

/// <summary>
/// Grille liée à une DataTable : seules les colonnes déclarées se montrent, une ligne entière se
/// choisit à la fois, et rien n'est choisi juste après la liaison. Les en-têtes trient la vue.
/// </summary>
public class SfDataGrid : Control, ISupportInitialize
{
    private object? _source;
    private bool _allowEditing;
    private bool _remplit;                 // liaison ou choix par le code en cours : pas d'événement
    private DataRow? _choixAnnonce;        // ligne annoncée par le dernier SelectionChanged
    private Font? _policeBase, _policeGrasse;

    public SfDataGrid()
    {
        TableControl = new GridTableControl
        {
            Dock = DockStyle.Fill,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            EditMode = DataGridViewEditMode.EditProgrammatically,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
            // liée tout de suite, même avant d'être posée sur une fenêtre
            BindingContext = new BindingContext()
        };
        Columns = new GridColumnCollection(this);
        TableControl.CellFormatting += FormateCase;
        TableControl.DataError += (_, e) => e.ThrowException = false;   // valeur hors de la liste d'une colonne à liste
        TableControl.SelectionChanged += (_, _) => AnnonceChoix();
        TableControl.CellClick += (_, e) => { if (EditMode == EditMode.SingleClick) OuvreSaisie(e.RowIndex, e.ColumnIndex); };
        TableControl.CellDoubleClick += (_, e) =>
        {
            CellDoubleClick?.Invoke(this, new GridCellEventArgs(Ligne(e.RowIndex), InfoColonne(e.ColumnIndex)));
            if (EditMode == EditMode.DoubleClick) OuvreSaisie(e.RowIndex, e.ColumnIndex);
        };
        // le clic droit choisit la ligne visée avant que le menu ne s'ouvre
        TableControl.CellMouseDown += (_, e) =>
        {
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
                SelectedItem = TableControl.Rows[e.RowIndex].DataBoundItem;
        };
        // un choix dans une liste s'enregistre aussitôt dans la ligne
        TableControl.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (TableControl.IsCurrentCellDirty && TableControl.CurrentCell is DataGridViewComboBoxCell)
            {
                TableControl.CommitEdit(DataGridViewDataErrorContexts.Commit);
                BeginInvoke(new Action(() => TableControl.EndEdit()));
            }
        };
        TableControl.CellEndEdit += (_, e) =>
        {
            if (TableControl.Rows[e.RowIndex].DataBoundItem is DataRowView vue) vue.EndEdit();
            CurrentCellEndEdit?.Invoke(this, new GridCellEventArgs(Ligne(e.RowIndex), InfoColonne(e.ColumnIndex)));
        };
        Controls.Add(TableControl);
    }

    /// <summary>Le DataGridView qui dessine la grille.</summary>
    public GridTableControl TableControl { get; }

    /// <summary>Vrai : à la liaison d'une grille sans colonnes, une colonne de texte par colonne de la table.</summary>
    public bool AutoGenerateColumns { get; set; } = true;

    public GridColumnCollection Columns { get; }

    /// <summary>La DataTable liée, rendue telle quelle. Une nouvelle liaison ne laisse rien de choisi.</summary>
    public object? DataSource
    {
        get => _source;
        set
        {
            _source = value;
            if (AutoGenerateColumns && Columns.Count == 0 && value is DataTable table)
                foreach (DataColumn c in table.Columns)
                    Columns.Add(new GridTextColumn { MappingName = c.ColumnName, HeaderText = c.Caption });
            _remplit = true;
            try
            {
                TableControl.DataSource = null;
                TableControl.DataSource = value;
                TableControl.ClearSelection();
                TableControl.CurrentCell = null;
            }
            finally { _remplit = false; }
            AnnonceChoix();
        }
    }

    /// <summary>
    /// Le DataRowView de la ligne choisie, null si aucune. Donné un DataRowView de la vue liée (DefaultView),
    /// choisit sa ligne et la fait venir à l'écran ; null ne laisse rien de choisi.
    /// </summary>
    public object? SelectedItem
    {
        get => TableControl.SelectedRows.Count > 0 ? TableControl.SelectedRows[0].DataBoundItem : null;
        set
        {
            DataGridViewRow? ligne = null;
            if (value is DataRowView voulue)
                foreach (DataGridViewRow r in TableControl.Rows)
                    if (r.DataBoundItem is DataRowView v && v.Row == voulue.Row) { ligne = r; break; }
            _remplit = true;
            try
            {
                TableControl.ClearSelection();
                if (ligne == null) TableControl.CurrentCell = null;
                else
                {
                    foreach (DataGridViewCell c in ligne.Cells)
                        if (c.Visible) { TableControl.CurrentCell = c; break; }
                    ligne.Selected = true;
                    if (!ligne.Displayed) TableControl.FirstDisplayedScrollingRowIndex = ligne.Index;
                }
            }
            finally { _remplit = false; }
            AnnonceChoix();
        }
    }

    /// <summary>Autorise la saisie dans les colonnes qui l'autorisent aussi. Faux au départ.</summary>
    public bool AllowEditing
    {
        get => _allowEditing;
        set { _allowEditing = value; AppliqueEdition(); }
    }

    /// <summary>Geste qui ouvre la saisie d'une case modifiable.</summary>
    public EditMode EditMode { get; set; }

    /// <summary>Hauteur de la ligne des titres, en pixels.</summary>
    public int HeaderRowHeight
    {
        get => TableControl.ColumnHeadersHeight;
        set
        {
            TableControl.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            TableControl.ColumnHeadersHeight = value;
        }
    }

    /// <summary>La case courante, null si aucune.</summary>
    public GridCurrentCell? CurrentCell => TableControl.CurrentCell == null ? null : new GridCurrentCell(TableControl);

    /// <summary>Double-clic sur une case, de données ou d'en-tête (DataRow.RowType le dit).</summary>
    public event EventHandler<GridCellEventArgs>? CellDoubleClick;

    /// <summary>Une autre ligne est choisie (ou plus aucune).</summary>
    public event EventHandler? SelectionChanged;

    /// <summary>Fin de saisie d'une case : la valeur saisie est déjà dans la ligne.</summary>
    public event EventHandler<GridCellEventArgs>? CurrentCellEndEdit;

    /// <summary>Demandé pour chaque case de données avant son dessin.</summary>
    public event EventHandler<QueryCellStyleEventArgs>? QueryCellStyle;

    public void BeginInit() => ((ISupportInitialize)TableControl).BeginInit();

    public void EndInit() => ((ISupportInitialize)TableControl).EndInit();

    protected override void OnContextMenuStripChanged(EventArgs e)
    {
        TableControl.ContextMenuStrip = ContextMenuStrip;
        base.OnContextMenuStripChanged(e);
    }

    /// <summary>Une colonne n'est modifiable que si la grille et elle le permettent.</summary>
    internal void AppliqueEdition()
    {
        foreach (GridColumn c in Columns)
            c.Colonne.ReadOnly = !(_allowEditing && c.AllowEditing);
    }

    private void OuvreSaisie(int ligne, int colonne)
    {
        if (ligne < 0 || colonne < 0 || TableControl.Columns[colonne].ReadOnly) return;
        TableControl.CurrentCell = TableControl.Rows[ligne].Cells[colonne];
        if (TableControl.BeginEdit(true) && TableControl.EditingControl is ComboBox liste)
            liste.DroppedDown = true;
    }

    /// <summary>SelectionChanged, une fois par changement de ligne choisie.</summary>
    private void AnnonceChoix()
    {
        if (_remplit) return;
        var ligne = (SelectedItem as DataRowView)?.Row;
        if (ligne == _choixAnnonce) return;
        _choixAnnonce = ligne;
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    private GridRowInfo Ligne(int index)
        => index < 0 ? new GridRowInfo(RowType.HeaderRow, null) : new GridRowInfo(RowType.DefaultRow, TableControl.Rows[index].DataBoundItem);

    private GridColumnInfo? InfoColonne(int index)
        => index < 0 ? null : new GridColumnInfo((GridColumn)TableControl.Columns[index].Tag);

    /// <summary>Style de la colonne puis celui de QueryCellStyle ; une valeur hors de la liste d'une colonne à liste s'écrit telle quelle.</summary>
    private void FormateCase(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || TableControl.Columns[e.ColumnIndex].Tag is not GridColumn colonne) return;
        e.CellStyle.Alignment = colonne.CellStyle.HorizontalAlignment switch
        {
            HorizontalAlignment.Right => DataGridViewContentAlignment.MiddleRight,
            HorizontalAlignment.Center => DataGridViewContentAlignment.MiddleCenter,
            _ => DataGridViewContentAlignment.MiddleLeft
        };
        Applique(colonne.CellStyle, e.CellStyle);
        if (QueryCellStyle == null) return;
        var args = new QueryCellStyleEventArgs(Ligne(e.RowIndex), colonne);
        QueryCellStyle(this, args);
        Applique(args.Style, e.CellStyle);
    }

    private void Applique(CellStyleInfo style, DataGridViewCellStyle cible)
    {
        if (!style.BackColor.IsEmpty) cible.BackColor = style.BackColor;
        if (!style.TextColor.IsEmpty) cible.ForeColor = style.TextColor;
        if (style.Font.Bold) cible.Font = PoliceGrasse(cible.Font ?? TableControl.Font);
    }

    private Font PoliceGrasse(Font police)
    {
        if (police.Bold) return police;
        if (police != _policeBase)
        {
            _policeGrasse?.Dispose();
            _policeBase = police;
            _policeGrasse = new Font(police, police.Style | FontStyle.Bold);
        }
        return _policeGrasse!;
    }
}

/// <summary>Le DataGridView de la grille ; VerticalScroll compte en lignes.</summary>
public class GridTableControl : DataGridView
{
    public GridTableControl() => VerticalScroll = new GridScrollInfo(this);

    public GridScrollInfo VerticalScroll { get; }
}

/// <summary>Défilement vertical, en lignes : Value est la première ligne montrée.</summary>
public sealed class GridScrollInfo
{
    private readonly DataGridView _grille;

    internal GridScrollInfo(DataGridView grille) => _grille = grille;

    public int Value
    {
        get => Math.Max(0, _grille.FirstDisplayedScrollingRowIndex);
        set { if (_grille.RowCount > 0) _grille.FirstDisplayedScrollingRowIndex = Math.Max(0, Math.Min(value, _grille.RowCount - 1)); }
    }

    public int Maximum => Math.Max(0, _grille.RowCount - 1);
}

/// <summary>La case courante.</summary>
public sealed class GridCurrentCell
{
    private readonly DataGridView _grille;

    internal GridCurrentCell(DataGridView grille) => _grille = grille;

    /// <summary>Vrai pendant la saisie dans la case.</summary>
    public bool IsEditing => _grille.IsCurrentCellInEditMode;
}
