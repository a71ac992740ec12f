/*
 * Stores session values as JSON strings under a key and reads them back by deserializing.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Comunes.Servicio.Extensions
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            // A missing key returns default for T instead of throwing.
            return value == null ? default! : JsonSerializer.Deserialize<T>(value)!;
        }
    }
}
