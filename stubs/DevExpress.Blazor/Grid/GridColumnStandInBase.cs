// Stand-in base for DevExpress Blazor grid columns (DxGridDataColumn, DxDataGridColumn...): a column renders
// nothing itself; it registers with the grid around it and keeps its sort and filter-row state. Not a
// DevExpress type.
using DevExpress.Blazor;
using System.Collections;
using DevExpress.Data.Filtering;
using Microsoft.AspNetCore.Components;

namespace DevExpress.Blazor.DataGrid.Internal;

public abstract class GridColumnStandInBase : ComponentBase, IDisposable
{
    private object? _filterRowValue;
    private CriteriaOperator? _filterCriteria;

    [CascadingParameter] internal GridStandInBase? Grid { get; set; }

    internal abstract string? FieldPath { get; }
    internal abstract string? HeaderText { get; }
    internal abstract string? ColumnWidth { get; }
    internal abstract string? FormatString { get; }
    internal abstract bool CanSort { get; }
    internal abstract bool CanFilter { get; }
    /// <summary>The sort the column starts with: direction and its index among sorted columns (-1: none given).</summary>
    internal abstract (bool Desc, int Index)? InitialSort { get; }
    internal abstract RenderFragment? CellTemplate(object item, object? value, string text);
    internal virtual RenderFragment? FilterTemplate() => null;
    internal virtual string? CellAlign => null;
    /// <summary>Values offered by the default filter-row editor (combo-box columns).</summary>
    internal virtual IEnumerable? FilterOptions => null;
    internal virtual bool ShowsCheckBox => false;

    internal bool? SortDescending { get; set; }
    internal int SortRank { get; set; }

    /// <summary>The filter-row value: text filters with "contains", a date with its whole day, others with "=".</summary>
    internal object? FilterRowValue
    {
        get => _filterRowValue;
        set
        {
            if (value is string { Length: 0 }) value = null;
            if (Equals(_filterRowValue, value)) return;
            _filterRowValue = value;
            Grid?.OnFilterChanged();
        }
    }

    internal CriteriaOperator? FilterCriteria
    {
        get => _filterCriteria;
        set
        {
            if (Equals(_filterCriteria, value)) return;
            _filterCriteria = value;
            Grid?.OnFilterChanged();
        }
    }

    /// <summary>This column's part of the grid filter, in DevExtreme array form, or null.</summary>
    internal IList? BuildFilter()
    {
        var field = FieldPath;
        if (string.IsNullOrEmpty(field)) return null;
        var parts = new List<object?>();
        switch (_filterRowValue)
        {
            case null: break;
            case string s: parts.Add(new List<object?> { field, "contains", s }); break;
            case DateTime d:
                parts.Add(new List<object?> { new List<object?> { field, ">=", d.Date }, "and", new List<object?> { field, "<", d.Date.AddDays(1) } });
                break;
            default: parts.Add(new List<object?> { field, "=", _filterRowValue }); break;
        }
        if (_filterCriteria != null) parts.Add(_filterCriteria.ToDevExtremeFilter());
        return parts.Count switch
        {
            0 => null,
            1 => (IList)parts[0]!,
            _ => new List<object?> { parts[0], "and", parts[1] }
        };
    }

    protected override void OnInitialized() => Grid?.AddColumn(this);

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder) { }

    public void Dispose() => Grid?.RemoveColumn(this);
}
