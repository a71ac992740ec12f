// Stand-in for DevExpress Blazor's GridDevExtremeDataSource<T>: a remote source the grid asks with the load
// options written as a query string (ConvertToGetRequestUri); the answer is a DevExtreme LoadResult JSON
// ({"data":[...],"totalCount":n}).
using System.Text.Json;
using DevExtreme.AspNet.Data;

namespace DevExpress.Blazor;

public class GridDevExtremeDataSource<T> : IGridRemoteSource
{
    private readonly Func<Uri, CancellationToken, Task<Stream>> _request;
    private readonly Uri _url;

    public GridDevExtremeDataSource(Func<Uri, CancellationToken, Task<Stream>> customDataRequest, Uri url)
    {
        _request = customDataRequest;
        _url = url;
    }

    Type IGridRemoteSource.ItemType => typeof(T);

    async Task<(IList<object> Items, int TotalCount)> IGridRemoteSource.LoadAsync(DataSourceLoadOptionsBase options, CancellationToken cancellationToken)
    {
        var uri = new Uri(options.ConvertToGetRequestUri(_url.ToString()));
        using var stream = await _request(uri, cancellationToken);
        if (stream == null) return ([], 0);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        return GridData.ReadLoadResult(doc.RootElement, typeof(T));
    }
}

/// <summary>What the grid needs from a remote source.</summary>
internal interface IGridRemoteSource
{
    Type ItemType { get; }
    Task<(IList<object> Items, int TotalCount)> LoadAsync(DataSourceLoadOptionsBase options, CancellationToken cancellationToken);
}
