using Comunes.Seguridad.API.Models;
using ZalvaZo.Comunes.Models;

namespace ZalvaZo.Seguridad.API.Models;

/// <summary>
/// Indica a qué módulos puede acceder el usuario
/// </summary>
public class PermiteModulosAttribute : PermiteModulosAttributeBase
{
    /// <param name="modules">Uno o múltiples módulos</param>
    public PermiteModulosAttribute(params ZalvaZoModule[] modules) : base(GetRolesFromParameters("M", modules)) {}
}

/// <summary>
/// Indica qué operaciones puede ejecutar el usuario
/// </summary>
public class PermiteOperacionesAttribute : PermiteOperacionesAttributeBase
{
    /// <param name="operations">Una o múltiples operaciones</param>
    public PermiteOperacionesAttribute(params ZalvaZoOperation[] operations) : base(GetRolesFromParameters("O", operations)) {}
}
