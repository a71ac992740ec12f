namespace Comunes.Seguridad.API.Models
{
    /// <summary>
    /// Privilegios especiales en los roles M&lt;id&gt; y O&lt;id&gt;: Todo concede cualquier módulo u operación.
    /// </summary>
    public enum TipoPrivilegio
    {
        Todo = 0,
    }
}
