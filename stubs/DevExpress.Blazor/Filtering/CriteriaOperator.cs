// Stand-in for DevExpress.Data.Filtering's CriteriaOperator: parses the criteria this project writes
// ("[Progreso] < 20", "[Progreso] between (20, 40)", joined by and/or/not, with parentheses) and turns them
// into the DevExtreme filter array that DevExtreme.AspNet.Data's loader applies.
using System.Collections;
using System.Globalization;

namespace DevExpress.Data.Filtering;

/// <summary>
/// Parse here takes only the text and reports bad input with FormatException, whereas DevExpress's
/// CriteriaOperator.Parse also takes parameter values for ? placeholders and throws
/// CriteriaParserException.
/// </summary>
public abstract class CriteriaOperator
{
    /// <summary>Parses criteria text; invalid text throws FormatException.</summary>
    public static CriteriaOperator Parse(string criteria) => new CriteriaParser(criteria).ParseAll();

    /// <summary>The DevExtreme array form of this criterion, e.g. ["Progreso", "&lt;", 20].</summary>
    internal abstract IList ToDevExtremeFilter();

    public override bool Equals(object? obj) => obj is CriteriaOperator other && other.ToString() == ToString();
    public override int GetHashCode() => ToString().GetHashCode();
}

public sealed class OperandProperty(string propertyName) : CriteriaOperator
{
    public string PropertyName { get; } = propertyName;
    internal override IList ToDevExtremeFilter() => new List<object?> { PropertyName, "=", true };
    public override string ToString() => $"[{PropertyName}]";
}

public sealed class OperandValue(object? value) : CriteriaOperator
{
    public object? Value { get; } = value;
    internal override IList ToDevExtremeFilter() => throw new NotSupportedException("A constant is not a criterion");
    public override string ToString() => Value switch
    {
        null => "null",
        string s => "'" + s.Replace("'", "''") + "'",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => Value.ToString()!
    };
}

public enum BinaryOperatorType { Equal, NotEqual, Greater, Less, LessOrEqual, GreaterOrEqual }

/// <summary>[Property] op value.</summary>
public sealed class BinaryOperator(OperandProperty left, OperandValue right, BinaryOperatorType type) : CriteriaOperator
{
    internal static readonly (string Symbol, BinaryOperatorType Type)[] Symbols =
    [
        ("<>", BinaryOperatorType.NotEqual), ("!=", BinaryOperatorType.NotEqual), ("<=", BinaryOperatorType.LessOrEqual),
        (">=", BinaryOperatorType.GreaterOrEqual), ("==", BinaryOperatorType.Equal), ("=", BinaryOperatorType.Equal),
        ("<", BinaryOperatorType.Less), (">", BinaryOperatorType.Greater)
    ];
    /// <summary>
    /// In this stub the left side must be a property and the right side a constant, whereas
    /// DevExpress's BinaryOperator accepts any CriteriaOperator on either side.
    /// </summary>
    public OperandProperty LeftOperand { get; } = left;
    public OperandValue RightOperand { get; } = right;
    public BinaryOperatorType OperatorType { get; } = type;
    private string Symbol => Symbols.First(s => s.Type == OperatorType && s.Symbol is not "!=" and not "==").Symbol;
    internal override IList ToDevExtremeFilter() => new List<object?> { LeftOperand.PropertyName, Symbol, RightOperand.Value };
    public override string ToString() => $"{LeftOperand} {Symbol} {RightOperand}";
}

/// <summary>Inclusive range: [Property] between (Begin, End).</summary>
public sealed class BetweenOperator(OperandProperty test, OperandValue begin, OperandValue end) : CriteriaOperator
{
    public OperandProperty TestExpression { get; } = test;
    public OperandValue BeginExpression { get; } = begin;
    public OperandValue EndExpression { get; } = end;
    internal override IList ToDevExtremeFilter() => new List<object?>
    {
        new List<object?> { TestExpression.PropertyName, ">=", BeginExpression.Value }, "and",
        new List<object?> { TestExpression.PropertyName, "<=", EndExpression.Value }
    };
    public override string ToString() => $"{TestExpression} Between({BeginExpression}, {EndExpression})";
}

public enum GroupOperatorType { And, Or }

public sealed class GroupOperator(GroupOperatorType type, params CriteriaOperator[] operands) : CriteriaOperator
{
    public GroupOperatorType OperatorType { get; } = type;
    public IList<CriteriaOperator> Operands { get; } = operands.ToList();
    internal override IList ToDevExtremeFilter()
    {
        var result = new List<object?>();
        foreach (var op in Operands)
        {
            if (result.Count > 0) result.Add(OperatorType == GroupOperatorType.Or ? "or" : "and");
            result.Add(op.ToDevExtremeFilter());
        }
        return result;
    }
    public override string ToString() => "(" + string.Join(OperatorType == GroupOperatorType.Or ? " Or " : " And ", Operands) + ")";
}

public sealed class UnaryOperator(CriteriaOperator operand) : CriteriaOperator
{
    /// <summary>
    /// This stub's UnaryOperator always negates, whereas DevExpress's takes a UnaryOperatorType
    /// such as Not, Minus or IsNull alongside the operand.
    /// </summary>
    public CriteriaOperator Operand { get; } = operand;
    internal override IList ToDevExtremeFilter() => new List<object?> { "!", Operand.ToDevExtremeFilter() };
    public override string ToString() => $"Not {Operand}";
}

/// <summary>or := and ('or' and)*; and := not ('and' not)*; not := 'not' not | '(' or ')' | comparison.</summary>
internal sealed class CriteriaParser(string text)
{
    private int _pos;

    public CriteriaOperator ParseAll()
    {
        var result = ParseOr();
        if (!AtEnd()) throw Error("unexpected text");
        return result;
    }

    private CriteriaOperator ParseOr()
    {
        var parts = new List<CriteriaOperator> { ParseAnd() };
        while (TryKeyword("or") || TryToken("||")) parts.Add(ParseAnd());
        return parts.Count == 1 ? parts[0] : new GroupOperator(GroupOperatorType.Or, parts.ToArray());
    }

    private CriteriaOperator ParseAnd()
    {
        var parts = new List<CriteriaOperator> { ParseNot() };
        while (TryKeyword("and") || TryToken("&&")) parts.Add(ParseNot());
        return parts.Count == 1 ? parts[0] : new GroupOperator(GroupOperatorType.And, parts.ToArray());
    }

    private CriteriaOperator ParseNot()
    {
        if (TryKeyword("not")) return new UnaryOperator(ParseNot());
        if (TryToken("(")) { var inner = ParseOr(); Expect(")"); return inner; }
        var property = ParseProperty();
        if (TryKeyword("between"))
        {
            Expect("(");
            var begin = ParseValue();
            Expect(",");
            var end = ParseValue();
            Expect(")");
            return new BetweenOperator(property, begin, end);
        }
        foreach (var (symbol, type) in BinaryOperator.Symbols)
            if (TryToken(symbol)) return new BinaryOperator(property, ParseValue(), type);
        throw Error("expected an operator");
    }

    private OperandProperty ParseProperty()
    {
        if (!TryToken("[")) throw Error("expected [Property]");
        int end = text.IndexOf(']', _pos);
        if (end < 0) throw Error("missing ]");
        var name = text[_pos..end];
        _pos = end + 1;
        return new OperandProperty(name);
    }

    /// <summary>A number, a 'quoted' string (with '' for a quote), true, false or null.</summary>
    private OperandValue ParseValue()
    {
        if (AtEnd()) throw Error("expected a value");
        if (text[_pos] == '\'')
        {
            var sb = new System.Text.StringBuilder();
            for (_pos++; ; _pos++)
            {
                if (_pos >= text.Length) throw Error("missing '");
                if (text[_pos] != '\'') sb.Append(text[_pos]);
                else if (_pos + 1 < text.Length && text[_pos + 1] == '\'') sb.Append(text[++_pos]);
                else { _pos++; return new OperandValue(sb.ToString()); }
            }
        }
        // Dates written between # signs are not read here, although the DevExpress criteria syntax
        // has such literals.
        int start = _pos;
        while (_pos < text.Length && (char.IsLetterOrDigit(text[_pos]) || text[_pos] is '.' or '-')) _pos++;
        var word = text[start.._pos];
        if (word.Equals("true", StringComparison.OrdinalIgnoreCase)) return new OperandValue(true);
        if (word.Equals("false", StringComparison.OrdinalIgnoreCase)) return new OperandValue(false);
        if (word.Equals("null", StringComparison.OrdinalIgnoreCase)) return new OperandValue(null);
        if (int.TryParse(word, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var i)) return new OperandValue(i);
        // A number with a decimal point becomes a decimal here even without the m suffix, whereas
        // DevExpress's parser reads such a literal as a double unless it ends in m.
        if (decimal.TryParse(word.TrimEnd('m', 'M'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d)) return new OperandValue(d);
        throw Error($"'{word}' is not a value");
    }

    private bool AtEnd()
    {
        while (_pos < text.Length && char.IsWhiteSpace(text[_pos])) _pos++;
        return _pos >= text.Length;
    }

    private bool TryToken(string token)
    {
        if (AtEnd() || string.CompareOrdinal(text, _pos, token, 0, token.Length) != 0) return false;
        _pos += token.Length;
        return true;
    }

    private bool TryKeyword(string word)
    {
        if (AtEnd() || string.Compare(text, _pos, word, 0, word.Length, StringComparison.OrdinalIgnoreCase) != 0) return false;
        int next = _pos + word.Length;
        if (next < text.Length && char.IsLetterOrDigit(text[next])) return false;
        _pos = next;
        return true;
    }

    private void Expect(string token) { if (!TryToken(token)) throw Error($"expected '{token}'"); }

    private FormatException Error(string message) => new($"Criteria '{text}': {message} at {_pos}");
}
