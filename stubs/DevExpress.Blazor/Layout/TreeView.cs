// Stand-in for DevExpress Blazor's DxTreeView and DxTreeViewNode: a plain HTML list of links, only the members
// this project uses.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace DevExpress.Blazor;

public class DxTreeView : ComponentBase
{
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [Parameter] public string? CssClass { get; set; }
    /// <summary>
    /// AllowSelectNodes is accepted but never read in this stub, so nodes cannot be selected,
    /// unlike DevExpress's DxTreeView, where it lets the user select nodes.
    /// </summary>
    [Parameter] public bool AllowSelectNodes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "class", "dxbs-treeview " + CssClass);
        builder.OpenElement(2, "ul");
        builder.AddAttribute(3, "class", "nav flex-column");
        builder.AddContent(5, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>A link to NavigateUrl (marked active on that page) with its icon; nested nodes go in ChildContent.</summary>
public class DxTreeViewNode : ComponentBase
{
    [Parameter] public string? Text { get; set; }
    [Parameter] public string? NavigateUrl { get; set; }
    [Parameter] public string? IconCssClass { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item dxbs-treeview-item");
        RenderFragment content = b =>
        {
            if (!string.IsNullOrEmpty(IconCssClass))
            {
                b.OpenElement(10, "span");
                b.AddAttribute(11, "class", IconCssClass + " me-2");
                b.CloseElement();
            }
            b.AddContent(12, Text);
        };
        if (string.IsNullOrEmpty(NavigateUrl))
        {
            builder.OpenElement(2, "span");
            builder.AddAttribute(3, "class", "nav-link");
            builder.AddContent(4, content);
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<NavLink>(5);
            builder.AddComponentParameter(6, "class", "nav-link");
            builder.AddComponentParameter(7, "href", NavigateUrl);
            builder.AddComponentParameter(8, "Match", NavLinkMatch.All);
            builder.AddComponentParameter(9, "ChildContent", content);
            builder.CloseComponent();
        }
        // Nested nodes are always rendered open here, with no way to collapse them, unlike
        // DevExpress's DxTreeView, where the user can expand and collapse them.
        if (ChildContent != null)
        {
            builder.OpenElement(13, "ul");
            builder.AddAttribute(14, "class", "nav flex-column ms-3");
            builder.AddContent(15, ChildContent);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
