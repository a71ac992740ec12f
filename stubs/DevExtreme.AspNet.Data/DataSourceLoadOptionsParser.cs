// Stand-in for DevExtreme.AspNet.Data's DataSourceLoadOptionsParser: reads the query-string keys skip, take,
// requireTotalCount, sort and filter (JSON values) that DevExpress.Blazor's ConvertToGetRequestUri writes.
using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace DevExtreme.AspNet.Data.Helpers;

public static class DataSourceLoadOptionsParser
{
    public const string KEY_SKIP = "skip";
    public const string KEY_TAKE = "take";
    public const string KEY_REQUIRE_TOTAL_COUNT = "requireTotalCount";
    public const string KEY_SORT = "sort";
    public const string KEY_FILTER = "filter";

    /// <summary>
    /// Asks valueSource for each key; a null or empty answer leaves that option unset.
    /// sort is a JSON array of {"selector","desc"} objects or of plain member names;
    /// filter is the DevExtreme JSON array form.
    /// </summary>
    public static void Parse(DataSourceLoadOptionsBase loadOptions, Func<string, string?> valueSource)
    {
        var skip = valueSource(KEY_SKIP);
        if (!string.IsNullOrEmpty(skip)) loadOptions.Skip = int.Parse(skip, CultureInfo.InvariantCulture);
        var take = valueSource(KEY_TAKE);
        if (!string.IsNullOrEmpty(take)) loadOptions.Take = int.Parse(take, CultureInfo.InvariantCulture);
        var count = valueSource(KEY_REQUIRE_TOTAL_COUNT);
        if (!string.IsNullOrEmpty(count)) loadOptions.RequireTotalCount = bool.Parse(count);

        var sort = valueSource(KEY_SORT);
        if (!string.IsNullOrEmpty(sort))
        {
            using var doc = JsonDocument.Parse(sort);
            var list = new List<SortingInfo>();
            var items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
            foreach (var item in items)
            {
                if (item.ValueKind == JsonValueKind.String)
                    list.Add(new SortingInfo { Selector = item.GetString()! });
                else if (item.ValueKind == JsonValueKind.Object)
                    list.Add(new SortingInfo
                    {
                        Selector = Property(item, "selector")?.GetString() ?? "",
                        Desc = Property(item, "desc") is { } d && d.ValueKind == JsonValueKind.True
                    });
            }
            loadOptions.Sort = list.ToArray();
        }

        var filter = valueSource(KEY_FILTER);
        if (!string.IsNullOrEmpty(filter))
        {
            using var doc = JsonDocument.Parse(filter);
            loadOptions.Filter = ToClr(doc.RootElement) as IList;
        }
    }

    private static JsonElement? Property(JsonElement obj, string name)
    {
        foreach (var p in obj.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p.Value;
        return null;
    }

    /// <summary>JSON to plain values: arrays become List&lt;object&gt;, integers long, other numbers decimal.</summary>
    internal static object? ToClr(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Array => e.EnumerateArray().Select(ToClr).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Object => e.GetRawText(),
        _ => null
    };
}
