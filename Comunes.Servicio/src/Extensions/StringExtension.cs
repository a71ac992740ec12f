/*
 * String helpers for space cleanup, repeated replacement, GZip-plus-Base64 packing, typed
 * conversion with Spanish error messages and JSON-to-CSV export. DecompressString expects the
 * layout CompressString writes: a four-byte length, then the gzip data, all encoded as Base64.
 */
namespace Comunes.Servicio.Extensions;

public static class StringExtension
{
    /// <summary>
    /// Halves runs of spaces until no pair remains, e.g. three spaces become two, then one;
    /// trimming only runs if a pair was found.
    /// </summary>
    public static string DoubleToSingleSpace(this string source)
    {
        while (source.Contains("  ")) source = source.Replace("  ", " ").Trim();
        return source;
    }

    /// <summary>
    /// Repeats until oldValue is gone, e.g. replacing aa with a in aaaa gives aa, then a.
    /// </summary>
    public static string ReplaceAll(this string source, string oldValue, string newValue)
    {
        while (source.Contains(oldValue)) source = source.Replace(oldValue, newValue);
        return source;
    }

    public static string CompressString(this string text)
    {
        var buffer = System.Text.Encoding.UTF8.GetBytes(text);
        var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the gzip stream is disposed, and that
        // disposal flushes the last compressed bytes.
        using (var zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Compress, true))
        {
            zip.Write(buffer, 0, buffer.Length);
        }

        ms.Position = 0;
        var compressed = new byte[ms.Length];
        ms.Read(compressed, 0, compressed.Length);

        var gzBuffer = new byte[compressed.Length + 4];
        System.Buffer.BlockCopy(compressed, 0, gzBuffer, 4, compressed.Length);
        // The prefix is the UTF-8 byte count before compression, in machine byte order.
        System.Buffer.BlockCopy(System.BitConverter.GetBytes(buffer.Length), 0, gzBuffer, 0, 4);
        return Convert.ToBase64String(gzBuffer);
    }

    public static string DecompressString(this string compressedText)
    {
        var gzBuffer = Convert.FromBase64String(compressedText);
        using (var ms = new MemoryStream())
        {
            int msgLength = System.BitConverter.ToInt32(gzBuffer, 0);
            ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

            var buffer = new byte[msgLength];

            ms.Position = 0;
            using (var zip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
            {
                int read, total = 0;
                while (total < buffer.Length && (read = zip.Read(buffer, total, buffer.Length - total)) > 0) total += read;
            }

            return System.Text.Encoding.UTF8.GetString(buffer);
        }
    }

    public static object? ConvertTo(this string value, Type type,string propertyName, bool required)
    {
        try
        {
            var underlyingType = Nullable.GetUnderlyingType(type);
            // A required empty value throws here and is rewrapped below; otherwise empty input for
            // a non-nullable type falls through, where int fails but string yields the empty
            // string.
            if (string.IsNullOrEmpty(value) )
            {
                if (required)
                {
                    throw new ArgumentNullException(propertyName);
                }
                else if (underlyingType != null) return null;
            }
            if (underlyingType != null) type = underlyingType;
            if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                value = value.Replace("-", "/");
                // Hyphens become slashes and the formats are tried in this order, so an ambiguous
                // day/month pair reads day first.
                var formats = new[] { "yyyy/MM/dd", "dd/MM/yyyy", "MM/dd/yyyy" };
                return DateTime.ParseExact(value, formats, new System.Globalization.CultureInfo("en-US"), System.Globalization.DateTimeStyles.None);
            }
            return Convert.ChangeType(value, type);
        }
        catch
        {
            // Every failure leaves as a plain Exception with a Spanish message naming the
            // property.
            throw new Exception((required && string.IsNullOrEmpty(value) ? "El valor es obligatorio" : $"El valor '{value}' es inválido") +" para "+ propertyName);
        }
    }

    public static string JsonToCsv(this string jsonContent, string delimiter, System.Globalization.CultureInfo cultureInfo = null)
    {
        var dynamicObjects = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject[]>(jsonContent);
        using (var writer = new StringWriter())
        {
            cultureInfo = cultureInfo ?? System.Globalization.CultureInfo.GetCultureInfo("es-CO");
            var config = new CsvHelper.Configuration.CsvConfiguration(cultureInfo)
            {
                Delimiter = delimiter,
                LeaveOpen = false
            };
            // The sep= line precedes the header, declaring the delimiter on the first line.
            writer.WriteLine("sep=" + delimiter);
            using (var csv = new CsvHelper.CsvWriter(writer, config))
            {
                csv.WriteRecords<object>(dynamicObjects);
            }
            return writer.ToString();
        }
    }
    
    /// <summary>
    /// True only for the empty string; null and whitespace give false.
    /// </summary>
    public static bool IsEmpty(this string str)
    {
        return str == "" ? true : false;
    }
    
}
