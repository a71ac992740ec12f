// Stand-in for DevExpress Blazor's DxFormLayout/DxFormLayoutItem and DxStackLayout/DxStackLayoutItem: plain HTML
// (Bootstrap grid columns and a flex row), only the members this project uses.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace DevExpress.Blazor;

public class DxFormLayout : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public CaptionPosition CaptionPosition { get; set; }
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxbs-form-layout row g-2 mb-2 " + CssClass);
        builder.OpenComponent<CascadingValue<DxFormLayout>>(2);
        builder.AddComponentParameter(3, "Value", this);
        builder.AddComponentParameter(4, "ChildContent", ChildContent);
        builder.CloseComponent();
        builder.CloseElement();
    }
}

/// <summary>A Bootstrap column (col-{ColSpanXs or 12} col-md-{ColSpanMd}) with its caption and Template.</summary>
public class DxFormLayoutItem : ComponentBase
{
    [CascadingParameter] private DxFormLayout? Layout { get; set; }
    [Parameter] public string? Caption { get; set; }
    [Parameter] public int ColSpanXs { get; set; }
    [Parameter] public int ColSpanMd { get; set; }
    [Parameter] public string? CssClass { get; set; }
    /// <summary>The item's content; the context is null.</summary>
    [Parameter] public RenderFragment<object>? Template { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        bool horizontal = Layout?.CaptionPosition == CaptionPosition.Horizontal;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"dxbs-fl-item col-{(ColSpanXs > 0 ? ColSpanXs : 12)}{(ColSpanMd > 0 ? $" col-md-{ColSpanMd}" : "")} {CssClass}");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", horizontal ? "d-flex align-items-center gap-2" : null);
        if (!string.IsNullOrEmpty(Caption))
        {
            builder.OpenElement(4, "label");
            builder.AddAttribute(5, "class", "form-label dxbs-fl-caption" + (horizontal ? " mb-0 text-nowrap" : ""));
            builder.AddContent(6, Caption + ":");
            builder.CloseElement();
        }
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "flex-grow-1");
        builder.AddContent(9, Template?.Invoke(null!));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

public class DxStackLayout : ComponentBase
{
    [Parameter] public RenderFragment? Items { get; set; }
    [Parameter] public string? CssClass { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxbs-stack-layout d-flex flex-row align-items-center " + CssClass);
        builder.AddContent(2, Items);
        builder.CloseElement();
    }
}

/// <summary>Length: "2fr" takes a share of the free space, a CSS length ("32px") is fixed; none: 1fr.</summary>
public class DxStackLayoutItem : ComponentBase
{
    [Parameter] public string? Length { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Parameter] public RenderFragment? Template { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var length = string.IsNullOrWhiteSpace(Length) ? "1fr" : Length.Trim();
        var flex = length.EndsWith("fr") ? $"flex:{length[..^2]} 1 0;min-width:0" : $"flex:0 0 {length}";
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dxbs-stack-layout-item " + CssClass);
        builder.AddAttribute(2, "style", flex);
        builder.AddContent(3, Template);
        builder.CloseElement();
    }
}
