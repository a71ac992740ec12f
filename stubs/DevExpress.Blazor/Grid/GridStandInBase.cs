// Stand-in base of DevExpress Blazor's DxGrid and DxDataGrid: shows a local list (following an
// ObservableCollection), a remote GridDevExtremeDataSource or a CustomData loader in the declared columns,
// sorted, filtered by the filter row and paged; the local list goes through DevExtreme's DataSourceLoader,
// a remote source gets the same load options. Not a DevExpress type.
using DevExpress.Blazor;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using DevExtreme.AspNet.Data;
using Microsoft.AspNetCore.Components;

namespace DevExpress.Blazor.DataGrid.Internal;

public abstract partial class GridStandInBase : ComponentBase, IDisposable
{
    internal readonly List<GridColumnStandInBase> GridColumns = [];
    private readonly HashSet<object> _selected = [];
    private object? _source;
    private Type? _itemType;
    private Func<DataSourceLoadOptionsBase, CancellationToken, Task<(IList<object> Items, int TotalCount)>>? _remote;
    private IList<object> _remoteItems = [];
    private int _remoteTotal, _pageIndex, _pageSize = 10;
    private int? _pageSizeParameter;
    private string? _error;
    private bool _loading, _initialized, _rendered, _disposed;
    private CancellationTokenSource? _loadCts;

    #region Parameters shared by both grids
    [Parameter] public RenderFragment? Columns { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public bool ShowFilterRow { get; set; }
    [Parameter] public bool ShowGroupPanel { get; set; }
    [Parameter] public PagerNavigationMode PagerNavigationMode { get; set; }
    /// <summary>Rows per page at start (0: all rows); the user's later choice in the pager survives re-renders
    /// that pass the same value.</summary>
    [Parameter] public int PageSize { get; set; } = 10;
    public int PageIndex => _pageIndex;
    #endregion

    #region Settings the derived grids set from their own parameters
    private protected bool PagerShown = true, PageSizeSelectorShown, AllRowsItemShown, AllRowsShown, SelectByClick, MultipleSelection;
    private protected IEnumerable<int>? PageSizes;
    private protected int ScrollHeight, InputBoxButtonCount, NumericButtonCount = 10;
    private protected string? GridId;
    #endregion

    /// <summary>The Data or CustomData parameter.</summary>
    private protected abstract object? CurrentSource { get; }
    private protected virtual Type? ItemTypeOf(object? source) => source is IGridRemoteSource r ? r.ItemType : GridData.ElementType(source);
    private protected virtual Func<DataSourceLoadOptionsBase, CancellationToken, Task<(IList<object>, int)>>? RemoteLoaderOf(object? source)
        => source is IGridRemoteSource r ? r.LoadAsync : null;
    private protected virtual Task RaisePageIndexChanged(int pageIndex) => Task.CompletedTask;
    private protected virtual Task RaisePageSizeChanged(int pageSize) => Task.CompletedTask;

    #region Lifecycle
    protected override void OnInitialized() => _initialized = true;

    protected override void OnParametersSet()
    {
        if (_pageSizeParameter != PageSize) { _pageSizeParameter = PageSize; _pageSize = PageSize; }
        var source = CurrentSource;
        if (Equals(source, _source)) return;
        if (_source is INotifyCollectionChanged old) old.CollectionChanged -= OnCollectionChanged;
        _source = source;
        if (source is INotifyCollectionChanged now) now.CollectionChanged += OnCollectionChanged;
        _itemType = ItemTypeOf(source);
        _remote = RemoteLoaderOf(source);
        _remoteItems = [];
        _remoteTotal = 0;
        _pageIndex = 0;
        _selected.Clear();
        if (_remote != null && _rendered) _ = LoadAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        _rendered = true;
        if (_remote != null) await LoadAsync();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => _ = InvokeAsync(() => { if (!_disposed) StateHasChanged(); });

    public void Dispose()
    {
        _disposed = true;
        if (_source is INotifyCollectionChanged old) old.CollectionChanged -= OnCollectionChanged;
        _loadCts?.Cancel();
    }
    #endregion

    #region Columns, sorting, filtering
    internal void AddColumn(GridColumnStandInBase column)
    {
        GridColumns.Add(column);
        if (column.InitialSort is { } sort)
        {
            column.SortDescending = sort.Desc;
            column.SortRank = sort.Index >= 0 ? sort.Index : 1000 + GridColumns.Count;
            if (_remote != null && _rendered) _ = LoadAsync();
        }
        StateHasChanged();
    }

    internal void RemoveColumn(GridColumnStandInBase column)
    {
        GridColumns.Remove(column);
        if (!_disposed) StateHasChanged();
    }

    internal void OnFilterChanged()
    {
        _pageIndex = 0;
        if (_remote != null && _rendered) _ = LoadAsync();
        if (_initialized && !_disposed) StateHasChanged();
    }

    /// <summary>A header click sorts by that column alone: ascending first, then toggling.</summary>
    private async Task ToggleSort(GridColumnStandInBase column)
    {
        // Every header click clears the sort of all other columns in this stub, unlike
        // DevExpress's DxGrid, where holding Shift while clicking adds the column to the existing
        // sort.
        if (!column.CanSort || string.IsNullOrEmpty(column.FieldPath)) return;
        bool desc = column.SortDescending == false;
        foreach (var c in GridColumns) c.SortDescending = null;
        column.SortDescending = desc;
        column.SortRank = 0;
        if (_remote != null) await LoadAsync();
    }

    /// <summary>Load options for the current sort, filter row and page.</summary>
    private DataSourceLoadOptionsBase BuildOptions()
    {
        var options = new DataSourceLoadOptionsBase { RequireTotalCount = true };
        var sorted = GridColumns.Where(c => c.SortDescending != null && !string.IsNullOrEmpty(c.FieldPath)).OrderBy(c => c.SortRank).ToList();
        if (sorted.Count > 0)
            options.Sort = sorted.Select(c => new SortingInfo { Selector = c.FieldPath!, Desc = c.SortDescending!.Value }).ToArray();
        var filters = GridColumns.Select(c => c.BuildFilter()).Where(f => f != null).ToList();
        if (filters.Count == 1) options.Filter = filters[0];
        else if (filters.Count > 1)
        {
            var group = new List<object?>();
            foreach (var f in filters) { if (group.Count > 0) group.Add("and"); group.Add(f); }
            options.Filter = group;
        }
        if (!AllRowsShown && _pageSize > 0)
        {
            options.Skip = _pageIndex * _pageSize;
            options.Take = _pageSize;
        }
        return options;
    }
    #endregion

    #region Data
    /// <summary>The rows of the current page, the total after filtering, and an error text if loading failed.</summary>
    private (IList<object> Items, int Total, string? Error) CurrentView()
    {
        if (_remote != null) return (_remoteItems, _remoteTotal, _error);
        if (_source is not IEnumerable local || _itemType == null) return ([], 0, null);
        try
        {
            var (items, total) = GridData.LoadLocal(local, _itemType, BuildOptions());
            if (items.Count == 0 && total > 0 && _pageIndex > 0)
            {
                _pageIndex = PageCount(total) - 1;
                (items, total) = GridData.LoadLocal(local, _itemType, BuildOptions());
            }
            return (items, total, null);
        }
        catch (Exception ex)
        {
            return ([], 0, ex.Message);
        }
    }

    /// <summary>Asks the remote source or CustomData for the current page; a newer request cancels an older one.</summary>
    private async Task LoadAsync()
    {
        if (_remote == null || _disposed) return;
        _loadCts?.Cancel();
        var cts = _loadCts = new CancellationTokenSource();
        _loading = true;
        try
        {
            var (items, total) = await _remote(BuildOptions(), cts.Token);
            if (cts.IsCancellationRequested) return;
            _remoteItems = items;
            _remoteTotal = total;
            _error = null;
            if (items.Count == 0 && total > 0 && _pageIndex > 0)
            {
                _pageIndex = PageCount(total) - 1;
                await LoadAsync();
                return;
            }
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { return; }
        catch (Exception ex) { _error = ex.Message; }
        finally { if (_loadCts == cts) _loading = false; }
        if (!_disposed) StateHasChanged();
    }

    /// <summary>Loads again (remote) or re-renders (local); safe from any thread.</summary>
    private protected Task ReloadAsync()
    {
        if (!_initialized || _disposed) return Task.CompletedTask;
        return InvokeAsync(async () =>
        {
            if (_disposed) return;
            if (_remote != null) await LoadAsync();
            else StateHasChanged();
        });
    }
    #endregion

    #region Paging and selection
    private int PageCount(int total) => AllRowsShown || _pageSize <= 0 ? 1 : Math.Max(1, (total + _pageSize - 1) / _pageSize);

    private async Task GoToPage(int pageIndex, int total)
    {
        pageIndex = Math.Clamp(pageIndex, 0, PageCount(total) - 1);
        if (pageIndex == _pageIndex) return;
        _pageIndex = pageIndex;
        await RaisePageIndexChanged(pageIndex);
        if (_remote != null) await LoadAsync();
    }

    private async Task SetPageSize(string? value)
    {
        if (!int.TryParse(value, out var size) || size == _pageSize) return;
        _pageSize = size;
        _pageIndex = 0;
        await RaisePageSizeChanged(size);
        if (_remote != null) await LoadAsync();
    }

    private void RowClick(object item)
    {
        if (!SelectByClick) return;
        if (_selected.Remove(item)) return;
        if (!MultipleSelection) _selected.Clear();
        _selected.Add(item);
    }
    #endregion

    #region Filter-row default editor
    private Type? ColumnType(GridColumnStandInBase column)
    {
        var type = GridData.Property(_itemType, column.FieldPath)?.PropertyType;
        return type == null ? null : Nullable.GetUnderlyingType(type) ?? type;
    }

    /// <summary>Text from the default editor to a value of the column's type; empty or unreadable text clears.</summary>
    private static object? ParseFilterText(string? text, Type? type)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (type == null || type == typeof(string)) return text;
        try
        {
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(Guid)) return Guid.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return null;
        }
    }

    private static string FilterText(object? value) => value switch
    {
        null => "",
        DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    private static string InputType(Type? type) => type == typeof(DateTime) ? "date"
        : type != null && (type.IsPrimitive || type == typeof(decimal)) && type != typeof(bool) ? "number" : "text";
    #endregion
}
