// Stand-in for DevExpress Blazor's DataSourceLoadOptionsExtensions: writes the load options as the query
// string that DevExtreme.AspNet.Data's DataSourceLoadOptionsParser reads (skip, take, requireTotalCount,
// sort and filter as JSON), so the grid and the back end agree.
using System.Text;
using System.Text.Json;
using DevExtreme.AspNet.Data;
using DevExtreme.AspNet.Data.Helpers;

namespace DevExpress.Blazor;

public static class DataSourceLoadOptionsExtensions
{
    // The JSON is URL-encoded afterwards, so it need not escape HTML characters such as '<' and '>'.
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Appends the options to the URL, e.g. ...?skip=10&amp;take=10&amp;requireTotalCount=true&amp;
    /// sort=[{"selector":"FechaCargue","desc":true}]&amp;filter=[["Progreso","&lt;",20]] (values URL-encoded).
    /// </summary>
    public static string ConvertToGetRequestUri(this DataSourceLoadOptionsBase options, string baseUri)
    {
        var query = new List<string>();
        void Add(string key, string value) => query.Add(key + "=" + Uri.EscapeDataString(value));
        if (options.Skip > 0) Add(DataSourceLoadOptionsParser.KEY_SKIP, options.Skip.ToString());
        if (options.Take > 0) Add(DataSourceLoadOptionsParser.KEY_TAKE, options.Take.ToString());
        if (options.RequireTotalCount) Add(DataSourceLoadOptionsParser.KEY_REQUIRE_TOTAL_COUNT, "true");
        if (options.Sort is { Length: > 0 } sort)
            Add(DataSourceLoadOptionsParser.KEY_SORT, JsonSerializer.Serialize(sort.Select(s => new { selector = s.Selector, desc = s.Desc }), Json));
        if (options.Filter is { Count: > 0 } filter)
            Add(DataSourceLoadOptionsParser.KEY_FILTER, JsonSerializer.Serialize<object>(filter, Json));
        if (query.Count == 0) return baseUri;
        var sb = new StringBuilder(baseUri);
        sb.Append(baseUri.Contains('?') ? (baseUri.EndsWith('?') || baseUri.EndsWith('&') ? "" : "&") : "?");
        sb.AppendJoin('&', query);
        return sb.ToString();
    }

    public static Uri ConvertToGetRequestUri(this DataSourceLoadOptionsBase options, Uri baseUri)
        => new(options.ConvertToGetRequestUri(baseUri.ToString()));
}
