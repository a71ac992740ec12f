// Stand-in for DevExpress Blazor's DxDataGrid<T> and its columns: plain HTML, only the members this project uses.
using System.Collections;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;
using Microsoft.AspNetCore.Components;

using DevExpress.Blazor.DataGrid.Internal;

namespace DevExpress.Blazor;

/// <summary>Data: a list (an ObservableCollection is followed); or CustomData, a loader given the load options.</summary>
public class DxDataGrid<T> : GridStandInBase
{
    [Parameter] public IEnumerable<T>? Data { get; set; }
    [Parameter] public Func<DataSourceLoadOptionsBase, CancellationToken, Task<LoadResult>>? CustomData { get; set; }
    [Parameter] public string? Id { get; set; }
    [Parameter] public ScrollBarMode HorizontalScrollBarVisibility { get; set; }
    [Parameter] public ScrollBarMode VerticalScrollBarVisibility { get; set; }
    [Parameter] public ScrollBarMode HorizontalScrollBarMode { get; set; }
    [Parameter] public ScrollBarMode VerticalScrollBarMode { get; set; }
    [Parameter] public int VerticalScrollableHeight { get; set; }
    [Parameter] public DataGridSelectionMode SelectionMode { get; set; } = DataGridSelectionMode.SingleSelectedDataRow;
    [Parameter] public bool AllowSelectRowByClick { get; set; }
    [Parameter] public bool ShowAllRows { get; set; }
    [Parameter] public bool ShowColumnChooser { get; set; }
    [Parameter] public bool ShowPager { get; set; } = true;
    [Parameter] public IEnumerable<int>? PagerPageSizeSelectorItems { get; set; }
    [Parameter] public IEnumerable<int>? PagerAllowedPageSizes { get; set; }
    [Parameter] public bool PagerAllDataRowsItemVisible { get; set; }
    [Parameter] public DataGridColumnResizeMode ColumnResizeMode { get; set; }

    /// <summary>
    /// ShowColumnChooser and ColumnResizeMode are not passed on below; in DevExpress's DxDataGrid
    /// they show a column chooser and let users resize columns.
    /// </summary>
    protected override void OnParametersSet()
    {
        GridId = Id;
        ScrollHeight = VerticalScrollableHeight;
        AllRowsShown = ShowAllRows;
        PagerShown = ShowPager;
        PageSizes = PagerPageSizeSelectorItems ?? PagerAllowedPageSizes;
        PageSizeSelectorShown = PageSizes != null;
        AllRowsItemShown = PagerAllDataRowsItemVisible;
        SelectByClick = AllowSelectRowByClick && SelectionMode != DataGridSelectionMode.None;
        MultipleSelection = SelectionMode is DataGridSelectionMode.MultipleSelectedDataRows or DataGridSelectionMode.OptimizedMultipleSelection;
        base.OnParametersSet();
    }

    private protected override object? CurrentSource => (object?)CustomData ?? Data;
    private protected override Type? ItemTypeOf(object? source) => typeof(T);
    private protected override Func<DataSourceLoadOptionsBase, CancellationToken, Task<(IList<object>, int)>>? RemoteLoaderOf(object? source)
        => source is Func<DataSourceLoadOptionsBase, CancellationToken, Task<LoadResult>> custom
            ? async (options, token) => GridData.FromLoadResult(await custom(options, token), typeof(T))
            : null;

    /// <summary>Asks CustomData again, or re-renders the list. Callable from any thread.</summary>
    public Task Refresh() => ReloadAsync();
}

public class DxDataGridColumn : GridColumnStandInBase
{
    [Parameter] public string? Field { get; set; }
    [Parameter] public string? Caption { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? DisplayFormat { get; set; }
    [Parameter] public bool? AllowSort { get; set; }
    /// <summary>
    /// Nothing in this column reads AllowGroup, whereas DevExpress's DxDataGridColumn uses it to
    /// allow grouping by the column.
    /// </summary>
    [Parameter] public bool? AllowGroup { get; set; }
    [Parameter] public bool? AllowFilter { get; set; }
    [Parameter] public DataGridTextAlign TextAlignment { get; set; }
    [Parameter] public int SortIndex { get; set; } = -1;
    [Parameter] public DataGridColumnSortOrder SortOrder { get; set; }
    /// <summary>Cell content; the context is the row's item.</summary>
    [Parameter] public RenderFragment<object>? DisplayTemplate { get; set; }

    internal override string? FieldPath => Field;
    internal override string? HeaderText => Caption ?? GridData.CaptionFromField(Field);
    internal override string? ColumnWidth => Width;
    internal override string? FormatString => DisplayFormat;
    internal override bool CanSort => AllowSort != false;
    internal override bool CanFilter => AllowFilter != false;
    internal override string? CellAlign => TextAlignment == DataGridTextAlign.Left ? null : TextAlignment.ToString().ToLowerInvariant();
    internal override (bool Desc, int Index)? InitialSort
        => SortOrder == DataGridColumnSortOrder.None && SortIndex < 0 ? null : (SortOrder == DataGridColumnSortOrder.Descending, SortIndex);
    internal override RenderFragment? CellTemplate(object item, object? value, string text) => DisplayTemplate?.Invoke(item);
}

public class DxDataGridDateEditColumn : DxDataGridColumn { }

public class DxDataGridComboBoxColumn : DxDataGridColumn
{
    /// <summary>The values the filter-row editor offers.</summary>
    [Parameter] public IEnumerable? Data { get; set; }
    internal override IEnumerable? FilterOptions => Data;
}

public class DxDataGridCheckBoxColumn : DxDataGridColumn
{
    internal override bool ShowsCheckBox => true;
}
