// Stand-in for BlazorPro.Spinkit's SpinLoader and Chase: plain HTML and CSS, only the members this project uses.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorPro.Spinkit
{
    /// <summary>Shows LoadingTemplate while IsLoading, else ContentTemplate.</summary>
    public class SpinLoader : ComponentBase
    {
        [Parameter] public bool IsLoading { get; set; }
        [Parameter] public RenderFragment? LoadingTemplate { get; set; }
        [Parameter] public RenderFragment? ContentTemplate { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // This stub has no faulted state; the library's SpinLoader also takes IsFaulted and
            // shows FaultedContentTemplate when it is set.
            if (!IsLoading)
                builder.AddContent(0, ContentTemplate);
            else if (LoadingTemplate != null)
                builder.AddContent(1, LoadingTemplate);
            else
            {
                builder.OpenComponent<Chase>(2);
                builder.CloseComponent();
            }
        }
    }

    /// <summary>Six dots chasing around a circle of the given Size and Color, centred when Center is set.</summary>
    public class Chase : ComponentBase
    {
        private const string Style =
            "<style>@keyframes sk-chase{100%{transform:rotate(360deg)}}" +
            "@keyframes sk-chase-dot{80%,100%{transform:rotate(360deg)}}" +
            "@keyframes sk-chase-dot-before{50%{transform:scale(.4)}100%,0%{transform:scale(1)}}" +
            ".sk-chase{position:relative;animation:sk-chase 2.5s infinite linear both}" +
            ".sk-chase-dot{width:100%;height:100%;position:absolute;left:0;top:0;animation:sk-chase-dot 2s infinite ease-in-out both}" +
            ".sk-chase-dot:before{content:'';display:block;width:25%;height:25%;background-color:var(--sk-color);border-radius:100%;" +
            "animation:sk-chase-dot-before 2s infinite ease-in-out both}</style>";

        [Parameter] public bool Center { get; set; }
        [Parameter] public string Color { get; set; } = "#1b6ec2";
        [Parameter] public string Size { get; set; } = "40px";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The chase keyframes and classes are written inline with each render here, whereas
            // the library's Chase relies on the spinkit stylesheet the app links.
            builder.AddMarkupContent(0, Style);
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "sk-chase");
            builder.AddAttribute(3, "style", $"width:{Size};height:{Size};--sk-color:{Color};{(Center ? "margin:auto;" : "")}");
            for (int i = 0; i < 6; i++)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "sk-chase-dot");
                builder.AddAttribute(6, "style", "animation-delay:" + (-1.1 + i * 0.1).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "s");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
