// Stand-in for DevExpress Blazor's DxGridLayout (Rows, Columns, Items) and DxLayoutBreakpoint: a CSS grid and
// a media query, only the members this project uses.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace DevExpress.Blazor;

/// <summary>A CSS grid: each row's Areas is a line of grid-template-areas; items outside the areas are hidden.</summary>
public class DxGridLayout : ComponentBase
{
    internal readonly List<DxGridLayoutRow> RowList = [];
    internal readonly List<DxGridLayoutColumn> ColumnList = [];

    [Parameter] public RenderFragment? Rows { get; set; }
    [Parameter] public RenderFragment? Columns { get; set; }
    [Parameter] public RenderFragment? Items { get; set; }
    [Parameter] public string? CssClass { get; set; }

    internal bool HasArea(string? area) => !string.IsNullOrEmpty(area)
        && RowList.Any(r => (r.Areas ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(area));

    internal void Changed() => StateHasChanged();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var style = "display:grid;";
        if (RowList.Count > 0)
            style += "grid-template-areas:" + string.Join(" ", RowList.Select(r => $"\"{r.Areas}\"")) + ";"
                + "grid-template-rows:" + string.Join(" ", RowList.Select(r => r.Height ?? "1fr")) + ";";
        if (ColumnList.Count > 0)
            style += "grid-template-columns:" + string.Join(" ", ColumnList.Select(c => c.Width ?? "1fr")) + ";";
        builder.OpenComponent<CascadingValue<DxGridLayout>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(b =>
        {
            b.AddContent(4, Rows);
            b.AddContent(5, Columns);
            b.OpenElement(6, "div");
            b.AddAttribute(7, "class", "dxbs-grid-layout " + CssClass);
            b.AddAttribute(8, "style", style);
            b.AddContent(9, Items);
            b.CloseElement();
        }));
        builder.CloseComponent();
    }
}

/// <summary>Base of the rows and columns: registers with the layout and re-renders it when changed.</summary>
public abstract class GridLayoutPartBase : ComponentBase, IDisposable
{
    private string? _state;
    [CascadingParameter] internal DxGridLayout? Layout { get; set; }
    private protected abstract string State { get; }
    private protected abstract void Register(DxGridLayout layout, bool add);

    protected override void OnParametersSet()
    {
        if (Layout == null) return;
        if (_state == null) Register(Layout, true);
        if (_state != State) { _state = State; Layout.Changed(); }
    }

    public void Dispose()
    {
        if (Layout == null) return;
        Register(Layout, false);
        Layout.Changed();
    }
}

public class DxGridLayoutRow : GridLayoutPartBase
{
    [Parameter] public string? Areas { get; set; }
    [Parameter] public string? Height { get; set; }
    private protected override string State => Areas + "|" + Height;
    private protected override void Register(DxGridLayout layout, bool add) { if (add) layout.RowList.Add(this); else layout.RowList.Remove(this); }
}

public class DxGridLayoutColumn : GridLayoutPartBase
{
    [Parameter] public string? Width { get; set; }
    private protected override string State => Width ?? "";
    private protected override void Register(DxGridLayout layout, bool add) { if (add) layout.ColumnList.Add(this); else layout.ColumnList.Remove(this); }
}

public class DxGridLayoutItem : ComponentBase
{
    [CascadingParameter] private DxGridLayout? Layout { get; set; }
    [Parameter] public string? Area { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public RenderFragment? Template { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", CssClass);
        builder.AddAttribute(2, "style", $"grid-area:{Area};min-width:0;" + (Layout?.HasArea(Area) == false ? "display:none" : ""));
        builder.AddContent(3, Template);
        builder.CloseElement();
    }
}

/// <summary>IsActive is true while the window width is within MinWidth..MaxWidth (pixels; 0: no bound).</summary>
public class DxLayoutBreakpoint : ComponentBase, IAsyncDisposable
{
    private DotNetObjectReference<DxLayoutBreakpoint>? _self;
    private IJSObjectReference? _module, _watch;
    private string? _query;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Parameter] public double MaxWidth { get; set; }
    [Parameter] public double MinWidth { get; set; }
    [Parameter] public bool IsActive { get; set; }
    [Parameter] public EventCallback<bool> IsActiveChanged { get; set; }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var parts = new List<string>();
        if (MinWidth > 0) parts.Add($"(min-width: {MinWidth}px)");
        if (MaxWidth > 0) parts.Add($"(max-width: {MaxWidth}px)");
        var query = parts.Count > 0 ? string.Join(" and ", parts) : "all";
        if (query == _query) return;
        _query = query;
        try
        {
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", "./_content/DevExpress.Blazor/dx-stand-in.js");
            _self ??= DotNetObjectReference.Create(this);
            if (_watch != null) await _watch.InvokeVoidAsync("dispose");
            _watch = await _module.InvokeAsync<IJSObjectReference>("watchMedia", _self, query);
        }
        catch (JSDisconnectedException) { }
        catch (TaskCanceledException) { }
    }

    [JSInvokable]
    public async Task OnMediaChanged(bool matches)
    {
        if (matches == IsActive) return;
        IsActive = matches;
        await IsActiveChanged.InvokeAsync(matches);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_watch != null) { await _watch.InvokeVoidAsync("dispose"); await _watch.DisposeAsync(); }
            if (_module != null) await _module.DisposeAsync();
        }
        catch (JSDisconnectedException) { }
        _self?.Dispose();
    }
}
