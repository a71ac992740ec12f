/*
 * Copies public property values from one object onto another by reflection, matching properties by
 * name and exact type, and leaving ignored, read-only or null-valued ones untouched.
 */
namespace Comunes.Servicio.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// Funcion para copiar propiedades de un objeto en otro
    /// </summary>
    public static void CopyObjectProperties(this object dest, object source, params string[] ignoredProperties)
    {
        // Nothing happens when either side is null or both are the same instance.
        if (source == null || dest == null || source == dest) return;
        var sourceType = source.GetType();
        var destType = dest.GetType();
        var ignoredPropertiesAux = ignoredProperties?.ToList() ?? new List<string>();
        // The source's public instance properties minus the ignored names. The names are compared
        // case-sensitively.
        var sourceProperties = sourceType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(x => !ignoredPropertiesAux.Contains(x.Name));
        var destinationProperties = destType.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(x => !ignoredPropertiesAux.Contains(x.Name)).Where(x => x.CanWrite);

        foreach (var sourceProperty in sourceProperties)
        {
            var destinationProperty = destinationProperties.FirstOrDefault(x => x.Name == sourceProperty.Name);
            // Types must match exactly, so an int source is not copied to an int? destination.
            if (destinationProperty != null && sourceProperty.PropertyType == destinationProperty.PropertyType)
            {
                var value = sourceProperty.GetValue(source);
                // A null source value is skipped, so the destination keeps its current value
                // rather than being cleared.
                if (value != null)
                {
                    destinationProperty.SetValue(dest, value);
                }
            }
        }
    }
}
