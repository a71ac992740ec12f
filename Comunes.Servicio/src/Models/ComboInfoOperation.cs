namespace ZalvaZo.Comunes.Models;

/// <summary>
/// Tipo de archivo que el usuario escoge para el cargue masivo, con los tipos de consulta que incluye.
/// </summary>
public class ComboInfoOperation
{
    public int Id { get; set; }
    public string Nombre { get; set; }
    public List<ProcesoTipoInfo> ProcesoTipoInfos { get; set; } = [];
}

public class ProcesoTipoInfo
{
    public int Id { get; set; }
    public string Nombre { get; set; }
}

/// <summary>
/// Tipos de consulta de los cargues masivos; el valor es el Id de ComboInfoOperation y de ProcesoTipoInfo.
/// </summary>
public enum TipoServicioConsulta
{
    Invalida = 0,
    Registraduria = 1,
    Afiliacion = 2,
    AfiliacionXml = 3,
    AfiliacionNacional = 4,
    Migracion = 5,
    Procuraduria = 6,
    Contraloria = 7,
    Bdex = 8,
    Dnp = 9,
}
