// Stand-in helper for the DevExpress Blazor grids: reads items and LoadResult JSON, runs DevExtreme's loader
// on local lists, reads and formats cell values. Not a DevExpress type.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.ResponseModel;

namespace DevExpress.Blazor;

internal static class GridData
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();
    private static readonly MethodInfo LoadMethod = typeof(DataSourceLoader).GetMethods()
        .First(m => m.Name == nameof(DataSourceLoader.Load) && m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() == typeof(IEnumerable<>));

    /// <summary>{"data":[...],"totalCount":n} (names in any case) to items of itemType and the total.</summary>
    internal static (IList<object> Items, int TotalCount) ReadLoadResult(JsonElement root, Type itemType)
    {
        var items = new List<object>();
        int total = -1;
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var p in root.EnumerateObject())
            {
                if (p.NameEquals("data") || string.Equals(p.Name, "data", StringComparison.OrdinalIgnoreCase))
                {
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        foreach (var e in p.Value.EnumerateArray())
                            if (e.Deserialize(itemType, JsonOptions) is { } item) items.Add(item);
                }
                else if (string.Equals(p.Name, "totalCount", StringComparison.OrdinalIgnoreCase) && p.Value.TryGetInt32(out var t))
                    total = t;
            }
        return (items, total >= 0 ? total : items.Count);
    }

    /// <summary>A LoadResult built in-process or deserialized (items may be JsonElement) to items of itemType.</summary>
    internal static (IList<object> Items, int TotalCount) FromLoadResult(LoadResult? result, Type itemType)
    {
        var items = new List<object>();
        foreach (var o in result?.data ?? Array.Empty<object>())
            if ((o is JsonElement e ? e.Deserialize(itemType, JsonOptions) : o) is { } item) items.Add(item);
        return (items, result is { totalCount: >= 0 } ? result.totalCount : items.Count);
    }

    /// <summary>The element type of an IEnumerable&lt;T&gt;, or null.</summary>
    internal static Type? ElementType(object? source) => source?.GetType().GetInterfaces()
        .Append(source.GetType())
        .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    /// <summary>Filters, sorts and pages a local sequence with DevExtreme's loader. Copies it first, retrying
    /// while another thread changes it.</summary>
    internal static (IList<object> Items, int TotalCount) LoadLocal(IEnumerable source, Type itemType, DataSourceLoadOptionsBase options)
    {
        object[] snapshot = [];
        for (int attempt = 0; ; attempt++)
        {
            try { snapshot = source.Cast<object>().ToArray(); break; }
            catch (InvalidOperationException) when (attempt < 5) { Thread.Sleep(5); }
        }
        if (itemType == typeof(object) && snapshot.Length > 0 && snapshot.All(x => x?.GetType() == snapshot[0].GetType()))
            itemType = snapshot[0].GetType();
        var typed = Array.CreateInstance(itemType, snapshot.Length);
        int n = 0;
        foreach (var item in snapshot)
            if (itemType.IsInstanceOfType(item)) typed.SetValue(item, n++);
        if (n < snapshot.Length) typed = ((IEnumerable)typed).Cast<object>().Take(n).ToArray();
        try
        {
            var result = (LoadResult)LoadMethod.MakeGenericMethod(itemType).Invoke(null, [typed, options])!;
            return (result.data!.Cast<object>().ToList(), result.totalCount >= 0 ? result.totalCount : n);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            throw ex.InnerException;
        }
    }

    internal static PropertyInfo? Property(Type? type, string? path)
    {
        if (type == null || string.IsNullOrEmpty(path)) return null;
        return Properties.GetOrAdd((type, path), key =>
        {
            PropertyInfo? p = null;
            var t = key.Item1;
            foreach (var name in key.Item2.Split('.'))
            {
                p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null) return null;
                t = p.PropertyType;
            }
            return p;
        });
    }

    internal static object? GetValue(object? item, string? path)
    {
        if (item == null || string.IsNullOrEmpty(path)) return null;
        object? value = item;
        foreach (var name in path.Split('.'))
        {
            if (value == null) return null;
            value = Property(value.GetType(), name)?.GetValue(value);
        }
        return value;
    }

    /// <summary>DisplayFormat is a .NET format ("dd/MMM/yyyy") or a composite one ("{0:n2}").</summary>
    internal static string Format(object? value, string? format)
    {
        if (value == null) return "";
        if (string.IsNullOrEmpty(format)) return value.ToString() ?? "";
        if (format.Contains("{0")) return string.Format(format, value);
        return value is IFormattable f ? f.ToString(format, null) : value.ToString() ?? "";
    }

    /// <summary>"NombreArchivo" → "Nombre Archivo".</summary>
    internal static string CaptionFromField(string? field)
    {
        if (string.IsNullOrEmpty(field)) return "";
        var name = field[(field.LastIndexOf('.') + 1)..];
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }
}
