// Stand-in for the SqlSugar ORM, written for this project: queries, inserts, updates and deletes,
// each run as one SQL statement with parameters through Dapper.
using System.Linq.Expressions;
using Dapper;

namespace SqlSugar;

/// <summary>一条查询、更新或删除的表、WHERE、ORDER BY 与参数</summary>
internal sealed class QueryState(SqlSugarClient client, string from)
{
    public SqlSugarClient Client { get; } = client;
    public SqlContext Sql { get; } = new();
    public string From { get; set; } = from;
    public List<string> Conditions { get; } = [];
    public List<string> Orders { get; } = [];

    public void Where(LambdaExpression predicate) => Conditions.Add(Sql.Translate(predicate.Body));

    public string Body => From + SqlContext.WhereClause(Conditions)
        + (Orders.Count == 0 ? "" : " ORDER BY " + string.Join(", ", Orders));

    public Task<int> CountAsync() =>
        Client.Connection.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {From}{SqlContext.WhereClause(Conditions)}",
            Sql.Parameters, Client.Transaction);
}

public class SugarQuery<T>
{
    private readonly QueryState _state;
    private readonly EntityMap _map = EntityMap.Of(typeof(T));

    internal SugarQuery(SqlSugarClient client) => _state = new QueryState(client, EntityMap.Quote(_map.Table));

    public SugarQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        _state.Where(predicate);
        return this;
    }

    public SugarQuery<T> OrderBy(Expression<Func<T, object>> key, OrderByType type = OrderByType.Asc)
    {
        _state.Orders.Add(_state.Sql.Translate(key.Body) + (type == OrderByType.Desc ? " DESC" : " ASC"));
        return this;
    }

    public SugarJoinQuery<T, T2> LeftJoin<T2>(Expression<Func<T, T2, bool>> on) => Join("LEFT JOIN", on);

    public SugarJoinQuery<T, T2> InnerJoin<T2>(Expression<Func<T, T2, bool>> on) => Join("INNER JOIN", on);

    public async Task<T> FirstAsync() => (await ListAsync(" LIMIT 1")).FirstOrDefault()!;

    public Task<T> FirstAsync(Expression<Func<T, bool>> predicate) => Where(predicate).FirstAsync();

    public Task<List<T>> ToListAsync() => ListAsync("");

    public Task<int> CountAsync() => _state.CountAsync();

    public async Task<List<T>> ToPageListAsync(int pageIndex, int pageSize, RefAsync<int> totalNumber)
    {
        totalNumber.Value = await CountAsync();
        var limit = _state.Sql.AddParameter(pageSize);
        var offset = _state.Sql.AddParameter((pageIndex - 1) * pageSize);
        return await ListAsync($" LIMIT {limit} OFFSET {offset}");
    }

    private async Task<List<T>> ListAsync(string tail) =>
        (await _state.Client.Connection.QueryAsync<T>($"SELECT {_map.SelectList} FROM {_state.Body}{tail}",
            _state.Sql.Parameters, _state.Client.Transaction)).ToList();

    private SugarJoinQuery<T, T2> Join<T2>(string kind, Expression<Func<T, T2, bool>> on)
    {
        var table = EntityMap.Quote(EntityMap.Of(typeof(T2)).Table);
        _state.From += $" {kind} {table} ON {_state.Sql.Translate(on.Body)}";
        return new SugarJoinQuery<T, T2>(_state);
    }
}

/// <summary>两表连接查询</summary>
public class SugarJoinQuery<T, T2>
{
    private readonly QueryState _state;

    internal SugarJoinQuery(QueryState state) => _state = state;

    public SugarJoinQuery<T, T2> Where(Expression<Func<T, bool>> predicate) => AddCondition(predicate);

    public SugarJoinQuery<T, T2> Where(Expression<Func<T, T2, bool>> predicate) => AddCondition(predicate);

    /// <summary>
    /// The selector is ignored and the result only offers CountAsync over the joined rows, unlike
    /// SqlSugar, whose Select shapes the rows that are returned.
    /// </summary>
    public SugarSelectQuery<TResult> Select<TResult>(Expression<Func<T, T2, TResult>> column) => new(_state);

    private SugarJoinQuery<T, T2> AddCondition(LambdaExpression predicate)
    {
        _state.Where(predicate);
        return this;
    }
}

/// <summary>选出一列的查询；计数时数查询所得的行，左连接未配上的空行也算一行</summary>
public class SugarSelectQuery<TResult>
{
    private readonly QueryState _state;

    internal SugarSelectQuery(QueryState state) => _state = state;

    public Task<int> CountAsync() => _state.CountAsync();
}

/// <summary>插入：不写自增列，值为 null 的属性不写（使用列默认值）</summary>
public class SugarInsert<T> where T : class
{
    private readonly SqlSugarClient _client;
    private readonly List<T> _entities;

    internal SugarInsert(SqlSugarClient client, List<T> entities)
    {
        _client = client;
        _entities = entities;
    }

    public async Task<int> ExecuteCommandAsync()
    {
        var rows = 0;
        foreach (var entity in _entities)
        {
            var (sql, parameters) = Command(entity);
            rows += await _client.Connection.ExecuteAsync(sql, parameters, _client.Transaction);
        }
        return rows;
    }

    public async Task<int> ExecuteReturnIdentityAsync()
    {
        await ExecuteCommandAsync();
        return await _client.Connection.ExecuteScalarAsync<int>("SELECT last_insert_rowid()", transaction: _client.Transaction);
    }

    private static (string Sql, DynamicParameters Parameters) Command(T entity)
    {
        var map = EntityMap.Of(typeof(T));
        var parameters = new DynamicParameters();
        var columns = new List<string>();
        foreach (var column in map.Columns.Where(c => !c.IsIdentity))
        {
            var value = column.Property.GetValue(entity);
            // Null properties are left out of the INSERT so the column default applies, whereas
            // SqlSugar's Insertable writes them as NULL unless it is told to ignore null columns.
            if (value != null)
            {
                columns.Add(EntityMap.Quote(column.Name));
                parameters.Add("@p" + columns.Count, value);
            }
        }
        var values = string.Join(", ", Enumerable.Range(1, columns.Count).Select(i => "@p" + i));
        return ($"INSERT INTO {EntityMap.Quote(map.Table)} ({string.Join(", ", columns)}) VALUES ({values})", parameters);
    }
}

public class SugarUpdate<T>
{
    private readonly QueryState _state;
    private readonly List<string> _assignments = [];

    internal SugarUpdate(SqlSugarClient client) => _state = new QueryState(client, EntityMap.Quote(EntityMap.Of(typeof(T)).Table));

    public SugarUpdate<T> SetColumns(Expression<Func<T, bool>> assignment)
    {
        _assignments.Add(_state.Sql.Assignment(assignment.Body));
        return this;
    }

    public SugarUpdate<T> Where(Expression<Func<T, bool>> predicate)
    {
        _state.Where(predicate);
        return this;
    }

    public Task<int> ExecuteCommandAsync() =>
        _state.Client.Connection.ExecuteAsync(
            $"UPDATE {_state.From} SET {string.Join(", ", _assignments)}{SqlContext.WhereClause(_state.Conditions)}",
            _state.Sql.Parameters, _state.Client.Transaction);
}

public class SugarDelete<T>
{
    private readonly QueryState _state;

    internal SugarDelete(SqlSugarClient client) => _state = new QueryState(client, EntityMap.Quote(EntityMap.Of(typeof(T)).Table));

    public SugarDelete<T> Where(Expression<Func<T, bool>> predicate)
    {
        _state.Where(predicate);
        return this;
    }

    public Task<int> ExecuteCommandAsync() =>
        _state.Client.Connection.ExecuteAsync($"DELETE FROM {_state.Body}", _state.Sql.Parameters, _state.Client.Transaction);
}
