/*
 * Wraps one reference-type value in a settable Value property.
 */
namespace Comunes.Servicio.Models
{
    public class JsonValue<T> where T : class
    {
        public T Value { get; set; }
    }
}
