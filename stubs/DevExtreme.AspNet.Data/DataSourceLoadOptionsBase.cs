// Stand-in for DevExtreme.AspNet.Data's load options: only the members this project uses.
using System.Collections;

namespace DevExtreme.AspNet.Data;

/// <summary>One sort level: the member path and its direction.</summary>
public class SortingInfo
{
    public string Selector { get; set; } = "";
    public bool Desc { get; set; }
}

/// <summary>
/// Data processing settings: paging (Skip/Take), whether to count, sort levels and a filter in the
/// DevExtreme array form (["Progreso","&lt;",20], [[..],"and",[..]], ["!",[..]]).
/// </summary>
public class DataSourceLoadOptionsBase
{
    public int Skip { get; set; }
    /// <summary>0 means no limit.</summary>
    public int Take { get; set; }
    public bool RequireTotalCount { get; set; }
    public SortingInfo[]? Sort { get; set; }
    public IList? Filter { get; set; }
}
