// Stand-in for DevExtreme.AspNet.Data's LoadResult: the shape the grid reads (data, totalCount, groupCount).
using System.Collections;

namespace DevExtreme.AspNet.Data.ResponseModel;

public class LoadResult
{
    public IEnumerable? data { get; set; }
    /// <summary>-1 when the count was not asked for.</summary>
    public int totalCount { get; set; } = -1;
    public int groupCount { get; set; } = -1;
}
