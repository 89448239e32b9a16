// Stand-in for the SqlSugar ORM, written for this project: predicate builder and subquery markers.
using System.Linq.Expressions;

namespace SqlSugar;

public static class Expressionable
{
    public static Expressionable<T> Create<T>() where T : class, new() => new();
}

/// <summary>按条件以 AND 拼接的谓词；AndIF 返回同一个对象</summary>
public class Expressionable<T> where T : class, new()
{
    private Expression<Func<T, bool>>? _expression;

    public Expressionable<T> AndIF(bool isAnd, Expression<Func<T, bool>> expression)
    {
        if (isAnd)
        {
            _expression = _expression == null
                ? expression
                : Expression.Lambda<Func<T, bool>>(Expression.AndAlso(_expression.Body, expression.Body), _expression.Parameters);
        }
        return this;
    }

    public Expression<Func<T, bool>> ToExpression() => _expression ?? (it => true);
}

public static class SqlFunc
{
    /// <summary>只用于查询表达式中，转为 EXISTS 子查询</summary>
    public static Subqueryable<T> Subqueryable<T>() where T : class, new() => new();
}

public class Subqueryable<T> where T : class, new()
{
    public Subqueryable<T> Where(Expression<Func<T, bool>> predicate) => this;

    public bool Any() => throw new NotSupportedException("Subqueryable 只能在查询表达式中使用");
}
