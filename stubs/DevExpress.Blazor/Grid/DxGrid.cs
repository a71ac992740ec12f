// Stand-in for DevExpress Blazor's DxGrid and DxGridDataColumn: plain HTML, only the members this project uses.
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Components;

using DevExpress.Blazor.DataGrid.Internal;

namespace DevExpress.Blazor;

/// <summary>Data: a list (an ObservableCollection is followed) or a GridDevExtremeDataSource&lt;T&gt;.</summary>
public class DxGrid : GridStandInBase
{
    [Parameter] public object? Data { get; set; }
    [Parameter] public GridSelectionMode SelectionMode { get; set; }
    [Parameter] public bool PagerVisible { get; set; } = true;
    [Parameter] public bool PageSizeSelectorVisible { get; set; }
    [Parameter] public IEnumerable<int>? PageSizeSelectorItems { get; set; }
    [Parameter] public bool PageSizeSelectorAllRowsItemVisible { get; set; }
    [Parameter] public int PagerSwitchToInputBoxButtonCount { get; set; }
    [Parameter] public int PagerVisibleNumericButtonCount { get; set; } = 10;
    [Parameter] public EventCallback<int> PageIndexChanged { get; set; }
    [Parameter] public EventCallback<int> PageSizeChanged { get; set; }
    [Parameter] public GridColumnResizeMode ColumnResizeMode { get; set; }

    /// <summary>
    /// ColumnResizeMode is not passed on below, whereas DevExpress's DxGrid uses it to let users
    /// resize columns by dragging their edges.
    /// </summary>
    protected override void OnParametersSet()
    {
        MultipleSelection = SelectionMode == GridSelectionMode.Multiple;
        PagerShown = PagerVisible;
        PageSizeSelectorShown = PageSizeSelectorVisible;
        PageSizes = PageSizeSelectorItems;
        AllRowsItemShown = PageSizeSelectorAllRowsItemVisible;
        InputBoxButtonCount = PagerSwitchToInputBoxButtonCount;
        NumericButtonCount = PagerVisibleNumericButtonCount;
        base.OnParametersSet();
    }

    private protected override object? CurrentSource => Data;
    private protected override Task RaisePageIndexChanged(int pageIndex) => PageIndexChanged.InvokeAsync(pageIndex);
    private protected override Task RaisePageSizeChanged(int pageSize) => PageSizeChanged.InvokeAsync(pageSize);

    /// <summary>Asks the data source again (remote) or re-renders (local). Callable from any thread.</summary>
    public void Reload() => _ = ReloadAsync();
}

public class DxGridDataColumn : GridColumnStandInBase
{
    [Parameter] public string? FieldName { get; set; }
    [Parameter] public string? Caption { get; set; }
    [Parameter] public string? Width { get; set; }
    [Parameter] public string? DisplayFormat { get; set; }
    [Parameter] public int SortIndex { get; set; } = -1;
    [Parameter] public GridColumnSortOrder SortOrder { get; set; }
    [Parameter] public bool AllowSort { get; set; } = true;
    /// <summary>
    /// Nothing in this column reads AllowGroup, whereas in DevExpress's DxGridDataColumn it decides
    /// whether users may group the grid by the column.
    /// </summary>
    [Parameter] public bool AllowGroup { get; set; } = true;
    [Parameter] public RenderFragment<GridDataColumnFilterRowCellTemplateContext>? FilterRowCellTemplate { get; set; }
    [Parameter] public RenderFragment<GridDataColumnCellDisplayTemplateContext>? CellDisplayTemplate { get; set; }

    internal override string? FieldPath => FieldName;
    internal override string? HeaderText => Caption ?? GridData.CaptionFromField(FieldName);
    internal override string? ColumnWidth => Width;
    internal override string? FormatString => DisplayFormat;
    internal override bool CanSort => AllowSort;
    internal override bool CanFilter => true;
    internal override (bool Desc, int Index)? InitialSort
        => SortOrder == GridColumnSortOrder.None && SortIndex < 0 ? null : (SortOrder == GridColumnSortOrder.Descending, SortIndex);
    internal override RenderFragment? CellTemplate(object item, object? value, string text)
        => CellDisplayTemplate?.Invoke(new GridDataColumnCellDisplayTemplateContext(item, value, text, this));
    internal override RenderFragment? FilterTemplate()
        => FilterRowCellTemplate?.Invoke(new GridDataColumnFilterRowCellTemplateContext(this));
}

/// <summary>Context of FilterRowCellTemplate: setting a value or a criteria filters the grid.</summary>
public class GridDataColumnFilterRowCellTemplateContext
{
    internal GridDataColumnFilterRowCellTemplateContext(DxGridDataColumn column) => DataColumn = column;
    public DxGridDataColumn DataColumn { get; }
    /// <summary>Text filters with "contains", a date with its whole day, other values with "=".</summary>
    public object? FilterRowValue { get => DataColumn.FilterRowValue; set => DataColumn.FilterRowValue = value; }
    public CriteriaOperator? FilterCriteria { get => DataColumn.FilterCriteria; set => DataColumn.FilterCriteria = value; }
}

/// <summary>Context of CellDisplayTemplate: the row's item and the cell's value.</summary>
public class GridDataColumnCellDisplayTemplateContext(object dataItem, object? value, string displayText, DxGridDataColumn column)
{
    public object DataItem { get; } = dataItem;
    public object? Value { get; } = value;
    public string DisplayText { get; } = displayText;
    public DxGridDataColumn DataColumn { get; } = column;
}
