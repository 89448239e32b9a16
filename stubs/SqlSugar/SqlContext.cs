// Stand-in for the SqlSugar ORM, written for this project: turns predicates into SQL whose values
// are all parameters. Columns are named by their table, so lambdas of one class may use different
// parameter objects.
using System.Collections;
using System.Linq.Expressions;
using Dapper;

namespace SqlSugar;

internal sealed class SqlContext
{
    private int _count;

    public DynamicParameters Parameters { get; } = new();

    public string AddParameter(object? value)
    {
        var name = "@p" + _count++;
        Parameters.Add(name, value);
        return name;
    }

    public string Translate(Expression expression)
    {
        if (expression is MethodCallExpression { Method.Name: nameof(Subqueryable<object>.Any) } any
            && any.Object?.Type.IsGenericType == true
            && any.Object.Type.GetGenericTypeDefinition() == typeof(Subqueryable<>))
        {
            return Exists(any);
        }

        if (!NamesParameter(expression))
        {
            return AddParameter(Evaluate(expression));
        }

        switch (expression)
        {
            case UnaryExpression { NodeType: ExpressionType.Convert or ExpressionType.ConvertChecked or ExpressionType.Quote } unary:
                return Translate(unary.Operand);
            case UnaryExpression { NodeType: ExpressionType.Not } unary:
                return $"NOT ({Translate(unary.Operand)})";
            case BinaryExpression { NodeType: ExpressionType.AndAlso or ExpressionType.OrElse } logical:
                var op = logical.NodeType == ExpressionType.AndAlso ? "AND" : "OR";
                return $"({Translate(logical.Left)} {op} {Translate(logical.Right)})";
            case BinaryExpression { Left: MethodCallExpression { Method.Name: nameof(string.CompareTo) } compare, Right: ConstantExpression { Value: 0 } } binary:
                return Compare(binary.NodeType, compare.Object!, compare.Arguments[0]);
            case BinaryExpression binary:
                return Compare(binary.NodeType, binary.Left, binary.Right);
            case MemberExpression { Expression: ParameterExpression parameter } member:
                return EntityMap.Of(parameter.Type).Qualified(member.Member.Name);
            case MethodCallExpression { Method.Name: nameof(string.Contains) } call when call.Method.DeclaringType == typeof(string):
                var text = (string?)Evaluate(call.Arguments[0]);
                return $"{Translate(call.Object!)} LIKE {AddParameter(text == null ? null : "%" + EscapeLike(text) + "%")} ESCAPE '\\'";
            case MethodCallExpression { Method.Name: nameof(Enumerable.Contains) } call:
                var list = call.Object ?? call.Arguments[0];
                var items = ((IEnumerable)Evaluate(list)!).Cast<object?>().Select(AddParameter);
                return $"{Translate(call.Arguments[^1])} IN ({string.Join(", ", items)})";
        }

        // Any expression form not matched above throws here, so lambdas that SqlSugar translates,
        // such as string StartsWith, fail in this stub.
        throw new NotSupportedException($"不支持的表达式：{expression}");
    }

    /// <summary>SET 子句：it => it.Column == value</summary>
    public string Assignment(Expression expression)
    {
        if (expression is BinaryExpression { NodeType: ExpressionType.Equal, Left: MemberExpression { Expression: ParameterExpression parameter } member } binary)
        {
            var column = EntityMap.Of(parameter.Type).Column(member.Member.Name).Name;
            return $"{EntityMap.Quote(column)} = {AddParameter(Evaluate(binary.Right))}";
        }

        throw new NotSupportedException($"不支持的赋值表达式：{expression}");
    }

    public static string WhereClause(IReadOnlyCollection<string> conditions) =>
        conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions.Select(c => $"({c})"));

    private string Compare(ExpressionType type, Expression left, Expression right)
    {
        var op = type switch
        {
            ExpressionType.Equal => "=",
            ExpressionType.NotEqual => "<>",
            ExpressionType.LessThan => "<",
            ExpressionType.LessThanOrEqual => "<=",
            ExpressionType.GreaterThan => ">",
            ExpressionType.GreaterThanOrEqual => ">=",
            _ => throw new NotSupportedException($"不支持的运算：{type}")
        };

        if (!NamesParameter(right))
        {
            var value = Evaluate(right);
            if (value == null && type is ExpressionType.Equal or ExpressionType.NotEqual)
            {
                return $"{Translate(left)} IS {(type == ExpressionType.Equal ? "" : "NOT ")}NULL";
            }

            return $"{Translate(left)} {op} {AddParameter(value)}";
        }

        return $"{Translate(left)} {op} {Translate(right)}";
    }

    /// <summary>SqlFunc.Subqueryable&lt;T&gt;().Where(...)...Any() 转为 EXISTS</summary>
    private string Exists(MethodCallExpression any)
    {
        var conditions = new List<string>();
        for (var call = any.Object as MethodCallExpression; call != null; call = call.Object as MethodCallExpression)
        {
            if (call.Method.Name == nameof(Subqueryable<object>.Where))
            {
                var predicate = call.Arguments[0] is UnaryExpression { NodeType: ExpressionType.Quote } quote
                    ? (LambdaExpression)quote.Operand
                    : (LambdaExpression)Evaluate(call.Arguments[0])!;
                conditions.Insert(0, Translate(predicate.Body));
            }
        }

        var table = EntityMap.Of(any.Object!.Type.GetGenericArguments()[0]).Table;
        return $"EXISTS (SELECT 1 FROM {EntityMap.Quote(table)}{WhereClause(conditions)})";
    }

    private static object? Evaluate(Expression expression) =>
        expression is ConstantExpression constant
            ? constant.Value
            : Expression.Lambda(expression).Compile().DynamicInvoke();

    private static string EscapeLike(string text) =>
        text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    private static bool NamesParameter(Expression expression)
    {
        var finder = new ParameterFinder();
        finder.Visit(expression);
        return finder.Found;
    }

    private sealed class ParameterFinder : ExpressionVisitor
    {
        public bool Found { get; private set; }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            Found = true;
            return node;
        }
    }
}
