using System.Collections.Generic;

namespace EVDANO.Seguridad.Datos
{
    /// <summary>
    /// Reports an action on a user within the given unit.
    /// </summary>
    public delegate void NotificarAccion(UsuarioAcciones accion, int usuarioId, int unidad);
    public delegate List<TipoUnidad> CargarTiposUnidad();
    
    /// <summary>
    /// Explicit values fix each action's number; keep them stable when adding members.
    /// </summary>
    public enum UsuarioAcciones
    {
        Crear = 0,
        Actualizar = 1,
        Eliminar = 2,
    }

    /// <summary>
    /// Tipo de unidad que carga el delegado CargarTiposUnidad.
    /// </summary>
    public class TipoUnidad
    {
    }
}
