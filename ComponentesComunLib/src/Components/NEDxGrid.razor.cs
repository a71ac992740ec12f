using DevExpress.Blazor;

namespace ComponentesComunLib.Components;

public class NEDxGrid : DxGrid
{
    ///<summary>Lo creé para evitar errores esporádicos que ocurría al cambiar mucho los datos de origen de este gridview aleatoriomente.</summary>
    public void RefreshGrid()
    {
        try
        {
            // Reload errors are swallowed so a refresh during rapid data-source changes does not
            // break the page; the re-render is still requested.
            Reload();
        }
        catch { }
        InvokeAsync(StateHasChanged);
    }
}
