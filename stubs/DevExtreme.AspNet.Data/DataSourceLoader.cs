// Stand-in for DevExtreme.AspNet.Data's DataSourceLoader: applies filter, sort, skip and take to a sequence
// and counts the filtered rows. Builds LINQ expression trees, so an EF Core IQueryable is translated to SQL
// and an in-memory list runs the same expressions. String comparisons ignore case.
using System.Collections;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using DevExtreme.AspNet.Data.ResponseModel;

namespace DevExtreme.AspNet.Data;

public static class DataSourceLoader
{
    public static LoadResult Load<T>(IEnumerable<T> source, DataSourceLoadOptionsBase options)
        => Load(source.AsQueryable(), options);

    public static LoadResult Load<T>(IQueryable<T> source, DataSourceLoadOptionsBase options)
    {
        var query = source;
        if (options.Filter is { Count: > 0 } filter)
        {
            var p = Expression.Parameter(typeof(T), "x");
            query = query.Where(Expression.Lambda<Func<T, bool>>(BuildFilter(filter, p), p));
        }
        // groupCount is never set here and stays -1, because this stub cannot group. The public
        // loader groups data and fills groupCount when the load options ask for it.
        var result = new LoadResult();
        if (options.RequireTotalCount)
            result.totalCount = query.Count();
        query = ApplySort(query, options.Sort);
        if (options.Skip > 0) query = query.Skip(options.Skip);
        if (options.Take > 0) query = query.Take(options.Take);
        result.data = query.ToList();
        return result;
    }

    private static IQueryable<T> ApplySort<T>(IQueryable<T> query, SortingInfo[]? sort)
    {
        if (sort == null) return query;
        bool first = true;
        foreach (var s in sort.Where(s => !string.IsNullOrEmpty(s.Selector)))
        {
            var p = Expression.Parameter(typeof(T), "x");
            var member = Member(p, s.Selector);
            var method = (first ? "OrderBy" : "ThenBy") + (s.Desc ? "Descending" : "");
            var call = Expression.Call(typeof(Queryable), method, [typeof(T), member.Type],
                query.Expression, Expression.Quote(Expression.Lambda(member, p)));
            query = query.Provider.CreateQuery<T>(call);
            first = false;
        }
        return query;
    }

    #region Filter
    /// <summary>
    /// ["field", value] and ["field", "op", value] are comparisons; ["!", f] negates; a list whose first
    /// element is itself a list is a group of criteria joined by "and"/"or" (adjacent criteria: "and").
    /// </summary>
    private static Expression BuildFilter(IList filter, ParameterExpression p)
    {
        if (filter.Count == 0) return Expression.Constant(true);
        if (filter[0] is string bang && bang == "!" && filter.Count == 2 && filter[1] is IList negated)
            return Expression.Not(BuildFilter(negated, p));
        if (filter[0] is IList)
        {
            Expression? result = null;
            string join = "and";
            foreach (var part in filter)
            {
                if (part is string op) { join = op.ToLowerInvariant(); continue; }
                if (part is not IList criterion) continue;
                var e = BuildFilter(criterion, p);
                result = result == null ? e : join == "or" ? Expression.OrElse(result, e) : Expression.AndAlso(result, e);
                join = "and";
            }
            return result ?? Expression.Constant(true);
        }
        var field = Convert.ToString(filter[0], CultureInfo.InvariantCulture)!;
        var (oper, value) = filter.Count == 2 ? ("=", filter[1]) : (Convert.ToString(filter[1], CultureInfo.InvariantCulture)!.ToLowerInvariant(), filter[2]);
        return Compare(Member(p, field), oper, Plain(value));
    }

    private static Expression Compare(Expression member, string op, object? value)
    {
        var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
        bool canBeNull = !member.Type.IsValueType || Nullable.GetUnderlyingType(member.Type) != null;
        var toLower = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;

        if (op is "contains" or "notcontains" or "startswith" or "endswith")
        {
            Expression text = type == typeof(string) ? member : Expression.Call(member, typeof(object).GetMethod(nameof(ToString))!);
            var method = op switch { "startswith" => "StartsWith", "endswith" => "EndsWith", _ => "Contains" };
            Expression test = Expression.Call(Expression.Call(text, toLower),
                typeof(string).GetMethod(method, [typeof(string)])!,
                Expression.Constant((Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").ToLowerInvariant()));
            if (canBeNull) test = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, member.Type)), test);
            return op == "notcontains" ? Expression.Not(test) : test;
        }

        if (value == null)
        {
            if (!canBeNull) return Expression.Constant(op == "<>");
            var isNull = Expression.Equal(member, Expression.Constant(null, member.Type));
            return op == "<>" ? Expression.Not(isNull) : op == "=" ? isNull : Expression.Constant(false);
        }

        if (type == typeof(string))
        {
            var right = Expression.Constant(Convert.ToString(value, CultureInfo.InvariantCulture)!.ToLowerInvariant());
            // This stub lowers both sides of every string comparison for any source. The public
            // loader adds ToLower only where its StringToLower option asks for it, which by
            // default is LINQ to Objects alone, so there a query against EF Core keeps the
            // database's own case rules.
            Expression left = Expression.Call(member, toLower);
            Expression cmp = op switch
            {
                "=" => Expression.Equal(left, right),
                "<>" => Expression.NotEqual(left, right),
                _ => Relational(op, Expression.Call(typeof(string).GetMethod(nameof(string.Compare), [typeof(string), typeof(string)])!, left, right), Expression.Constant(0))
            };
            var notNull = Expression.NotEqual(member, Expression.Constant(null, typeof(string)));
            return op == "<>" ? Expression.OrElse(Expression.Not(notNull), cmp) : Expression.AndAlso(notNull, cmp);
        }

        var constant = ConvertValue(value, type);
        Expression l = member, r = Expression.Constant(constant, member.Type);
        if (type.IsEnum)
        {
            // Enums are compared through their numeric type.
            var numeric = Enum.GetUnderlyingType(type);
            var target = member.Type == type ? numeric : typeof(Nullable<>).MakeGenericType(numeric);
            l = Expression.Convert(member, target);
            r = Expression.Constant(Convert.ChangeType(constant, numeric, CultureInfo.InvariantCulture), target);
        }
        return op switch
        {
            "=" => Expression.Equal(l, r),
            "<>" => Expression.NotEqual(l, r),
            _ => type == typeof(bool) || type == typeof(Guid)
                ? Relational(op, Expression.Call(l, l.Type.GetMethod("CompareTo", [l.Type])!, r), Expression.Constant(0))
                : Relational(op, l, r)
        };
    }

    private static Expression Relational(string op, Expression l, Expression r) => op switch
    {
        "<" => Expression.LessThan(l, r),
        "<=" => Expression.LessThanOrEqual(l, r),
        ">" => Expression.GreaterThan(l, r),
        ">=" => Expression.GreaterThanOrEqual(l, r),
        _ => throw new ArgumentException($"Unknown filter operation '{op}'")
    };

    /// <summary>Member path "a.b" on the parameter; member names ignore case.</summary>
    private static Expression Member(Expression p, string path)
    {
        Expression e = p;
        foreach (var name in path.Split('.'))
        {
            var member = (MemberInfo?)e.Type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? e.Type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                ?? throw new ArgumentException($"'{name}' is not a member of {e.Type.Name}");
            e = Expression.MakeMemberAccess(e, member);
        }
        return e;
    }

    private static object? Plain(object? value) => value is JsonElement j ? Helpers.DataSourceLoadOptionsParser.ToClr(j) : value;

    /// <summary>Converts a filter value (often a JSON string or number) to the member's type.</summary>
    internal static object? ConvertValue(object value, Type type)
    {
        if (type.IsInstanceOfType(value)) return value;
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
        if (type.IsEnum)
            return value is string s && !long.TryParse(s, out _) ? Enum.Parse(type, s, true) : Enum.ToObject(type, Convert.ToInt64(value, CultureInfo.InvariantCulture));
        if (type == typeof(Guid)) return Guid.Parse(text);
        if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        if (type == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(bool) && value is string b) return bool.Parse(b);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }
    #endregion
}
