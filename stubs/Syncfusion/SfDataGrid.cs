// Remplaçant (stand-in) de la grille SfDataGrid de Syncfusion pour WinForms, écrit d'après ses appelants
// dans src/ (Fen_Demarrage, TableauNom, TableauSP, TableauTarif, Fen_SousFamilleTableau, Fen_ZoneTableau)
// et bâti sur le DataGridView de WinForms. Seuls les membres qu'ils appellent y sont.
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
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
    private bool _annonceEnAttente;        // SelectionChanged à venir (choix à la souris ou au clavier)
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
        TableControl.SelectionChanged += (_, _) => AnnonceChoixPlusTard();
        // un tri garde la ligne choisie, là où elle passe
        TableControl.Sorted += (_, _) => Choisit(_choixAnnonce);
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
        // un choix fait dans une liste s'enregistre aussitôt dans la ligne
        TableControl.EditingControlShowing += (_, e) =>
        {
            if (e.Control is not ComboBox liste) return;
            liste.SelectionChangeCommitted -= ChoixDansListe;
            liste.SelectionChangeCommitted += ChoixDansListe;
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
                TableControl.SansChoix = true;
                TableControl.DataSource = null;
                TableControl.DataSource = value;
                TableControl.CurrentCell = null;
                TableControl.ClearSelection();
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
        set => Choisit((value as DataRowView)?.Row);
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

    /// <summary>Choisit la ligne de la vue liée qui porte cette DataRow ; null ou absente : aucune.</summary>
    private void Choisit(DataRow? voulue)
    {
        DataGridViewRow? ligne = null;
        if (voulue != null)
            foreach (DataGridViewRow r in TableControl.Rows)
                if (r.DataBoundItem is DataRowView v && v.Row == voulue) { ligne = r; break; }
        _remplit = true;
        try
        {
            TableControl.SansChoix = ligne == null;
            if (ligne == null) TableControl.CurrentCell = null;
            else
                foreach (DataGridViewCell c in ligne.Cells)
                    if (c.Visible) { TableControl.CurrentCell = c; break; }    // la fait aussi venir à l'écran
            TableControl.ClearSelection();
            if (ligne != null) ligne.Selected = true;
        }
        finally { _remplit = false; }
        AnnonceChoix();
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

    /// <summary>Un choix à la souris ou au clavier passe par plusieurs états (aucune ligne, puis la nouvelle) :
    /// il n'est annoncé qu'une fois fait.</summary>
    private void AnnonceChoixPlusTard()
    {
        if (_remplit || _annonceEnAttente) return;
        if (!IsHandleCreated) { AnnonceChoix(); return; }
        _annonceEnAttente = true;
        BeginInvoke(new Action(() => { _annonceEnAttente = false; AnnonceChoix(); }));
    }

    /// <summary>Une valeur prise dans la liste termine la saisie ; la liste refermée sans choix la laisse ouverte.</summary>
    private void ChoixDansListe(object? sender, EventArgs e)
        => BeginInvoke(new Action(() =>
        {
            if (!TableControl.IsCurrentCellInEditMode) return;
            TableControl.NotifyCurrentCellDirty(true);
            TableControl.EndEdit();
        }));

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

    /// <summary>Style de la colonne (alignement compris), puis celui que règle QueryCellStyle.</summary>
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

/// <summary>Le DataGridView de la grille.</summary>
public class GridTableControl : DataGridView
{
    public GridTableControl() => VerticalScroll = new GridScrollInfo(this);

    /// <summary>Défilement vertical, en pixels.</summary>
    public GridScrollInfo VerticalScroll { get; }

    /// <summary>Vrai tant qu'aucune ligne n'a été choisie depuis la liaison : le DataGridView ne se place
    /// alors pas de lui-même sur la première ligne (il le fait à chaque liaison).</summary>
    internal bool SansChoix { get; set; }

    internal ScrollBar BarreVerticale => VerticalScrollBar;

    protected override bool SetCurrentCellAddressCore(int columnIndex, int rowIndex, bool setAnchorCellAddress, bool validateCurrentCell, bool throughMouseClick)
        => (rowIndex < 0 || !SansChoix || throughMouseClick) && base.SetCurrentCellAddressCore(columnIndex, rowIndex, setAnchorCellAddress, validateCurrentCell, throughMouseClick);

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (HitTest(e.X, e.Y).RowIndex >= 0) SansChoix = false;
        base.OnMouseDown(e);
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        SansChoix = false;
        return base.ProcessDataGridViewKey(e);
    }

    /// <summary>Fait défiler comme la barre de défilement, dont seul le geste déplace les lignes.</summary>
    internal void Defile(int valeur)
    {
        var barre = VerticalScrollBar;
        barre.Value = Math.Max(barre.Minimum, Math.Min(valeur, Math.Max(barre.Minimum, barre.Maximum - barre.LargeChange + 1)));
        typeof(ScrollBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(barre, new object[] { new ScrollEventArgs(ScrollEventType.ThumbPosition, barre.Value) });
    }
}

/// <summary>Défilement vertical de la grille, en pixels.</summary>
public sealed class GridScrollInfo
{
    private readonly GridTableControl _grille;

    internal GridScrollInfo(GridTableControl grille) => _grille = grille;

    public int Value
    {
        get => _grille.BarreVerticale.Value;
        set => _grille.Defile(value);
    }

    public int Maximum => _grille.BarreVerticale.Maximum;
}

/// <summary>La case courante.</summary>
public sealed class GridCurrentCell
{
    private readonly DataGridView _grille;

    internal GridCurrentCell(DataGridView grille) => _grille = grille;

    /// <summary>Vrai pendant la saisie dans la case.</summary>
    public bool IsEditing => _grille.IsCurrentCellInEditMode;
}
