/*
 * Frames every page that names this layout, the login page among them. It renders a logo block, a
 * chain of nested containers ending in a main element that holds Body, and a rights footer. The
 * footer's closing year is taken from the server clock on each render.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZalvaZoWebApp.Pages.LoginPages
{
    public class LoginLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "page");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "loginFrame");
            builder.AddMarkupContent(4, "<div class=\"loginLogoAplication\"></div>\r\n        ");
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "loginForm");
            // The "asp:Panel" tags, their ID and Visible values and the runat attribute below are
            // written out as literal markup; the browser treats them as unknown elements.
            builder.OpenElement(7, "asp:Panel");
            builder.AddAttribute(8, "ID", "panelLogin");
            builder.AddAttribute(9, "Visible", "true");
            builder.OpenElement(10, "asp:Panel");
            builder.AddAttribute(11, "ID", "panel1");
            builder.AddAttribute(12, "Visible", "true");
            builder.OpenElement(13, "main");
            builder.AddAttribute(14, "class", "loginBox");
            // Body is the output of the page being shown inside this layout.
            builder.AddContent(15, Body);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(16, "\r\n    ");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "id", "copyRights");
            builder.AddAttribute(19, "runat", "server");
            builder.AddAttribute(20, "class", "copyRights");
            builder.AddMarkupContent(21, "\r\n        Todos los derechos reservados &copy; 2011-");
            // Formatted from DateTime.Now, so the year follows the server's local clock at render
            // time.
            builder.AddContent(22, DateTime.Now.ToString("yyyy"));
            builder.AddContent(23, " ");
            builder.AddMarkupContent(24, "<a href=\"https://www.ejemplo-software.example\" class=\"linkSinDecoracion\">Ejemplo Software S.A.S.</a>");
            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
