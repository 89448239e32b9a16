// Stand-in for the SqlSugar ORM, written for this project: a client on one SQLite connection, opened
// at first use, with the Ado, DbMaintenance and CodeFirst parts that SyneZo.DB calls.
using System.Data.SQLite;
using System.Globalization;
using System.Reflection;
using Dapper;

namespace SqlSugar;

public interface ISqlSugarClient
{
    AdoProvider Ado { get; }
}

public class SqlSugarClient : ISqlSugarClient, IDisposable
{
    private readonly ConnectionConfig _config;
    private SQLiteConnection? _connection;

    public SqlSugarClient(ConnectionConfig config)
    {
        _config = config;
        Ado = new AdoProvider(this);
        DbMaintenance = new DbMaintenanceProvider(this);
        CodeFirst = new CodeFirstProvider(this);
    }

    public AdoProvider Ado { get; }

    public DbMaintenanceProvider DbMaintenance { get; }

    public CodeFirstProvider CodeFirst { get; }

    internal SQLiteConnection Connection
    {
        get
        {
            // The connection is opened on first use and stays open until Dispose;
            // IsAutoCloseConnection is ignored, whereas SqlSugar with it set to true closes the
            // connection after each command.
            if (_connection == null)
            {
                var connection = new SQLiteConnection(_config.ConnectionString);
                connection.Open();
                _connection = connection;
            }
            return _connection;
        }
    }

    internal SQLiteTransaction? Transaction { get; set; }

    public SugarQuery<T> Queryable<T>() => new(this);

    public SugarInsert<T> Insertable<T>(T entity) where T : class => new(this, [entity]);

    public SugarInsert<T> Insertable<T>(List<T> entities) where T : class => new(this, entities);

    public SugarUpdate<T> Updateable<T>() => new(this);

    public SugarDelete<T> Deleteable<T>() => new(this);

    public void Dispose()
    {
        Ado.RollbackTran();
        _connection?.Dispose();
        _connection = null;
    }
}

/// <summary>事务与原生 SQL</summary>
public class AdoProvider
{
    private readonly SqlSugarClient _client;

    internal AdoProvider(SqlSugarClient client) => _client = client;

    public void BeginTran() => _client.Transaction = _client.Connection.BeginTransaction();

    public void CommitTran()
    {
        _client.Transaction?.Commit();
        EndTran();
    }

    public void RollbackTran()
    {
        _client.Transaction?.Rollback();
        EndTran();
    }

    public List<T> SqlQuery<T>(string sql) => _client.Connection.Query<T>(sql, transaction: _client.Transaction).ToList();

    public int ExecuteCommand(string sql) => _client.Connection.Execute(sql, transaction: _client.Transaction);

    private void EndTran()
    {
        _client.Transaction?.Dispose();
        _client.Transaction = null;
    }
}

public class DbMaintenanceProvider
{
    private readonly SqlSugarClient _client;

    internal DbMaintenanceProvider(SqlSugarClient client) => _client = client;

    /// <summary>
    /// isCache is ignored and every call queries sqlite_master, while SqlSugar can answer from a
    /// cached table list.
    /// </summary>
    public bool IsAnyTable(string tableName, bool isCache = true) =>
        _client.Connection.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @tableName",
            new { tableName }, _client.Transaction) > 0;
}

/// <summary>按实体类建表、补列、建索引</summary>
public class CodeFirstProvider
{
    private readonly SqlSugarClient _client;

    internal CodeFirstProvider(SqlSugarClient client) => _client = client;

    public void InitTables(params Type[] entityTypes)
    {
        foreach (var type in entityTypes)
        {
            var map = EntityMap.Of(type);
            var table = EntityMap.Quote(map.Table);
            var existing = _client.Connection.Query<string>(
                "SELECT name FROM pragma_table_info(@table)", new { table = map.Table }, _client.Transaction)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (existing.Count == 0)
            {
                Execute($"CREATE TABLE {table} ({string.Join(", ", map.Columns.Select(c => Definition(c, false)))})");
            }
            else
            {
                foreach (var column in map.Columns.Where(c => !existing.Contains(c.Name)))
                {
                    Execute($"ALTER TABLE {table} ADD COLUMN {Definition(column, true)}");
                }
            }

            foreach (var index in type.GetCustomAttributes<SugarIndex>())
            {
                var order = index.SortType == OrderByType.Desc ? "DESC" : "ASC";
                Execute($"CREATE {(index.IsUnique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {EntityMap.Quote(index.IndexName)} " +
                        $"ON {table} ({EntityMap.Quote(map.Column(index.PropertyName).Name)} {order})");
            }
        }
    }

    /// <summary>
    /// 列定义。ALTER TABLE ADD COLUMN 只接受字面量默认值（不加括号），NOT NULL 列必须带默认值。
    /// </summary>
    private static string Definition(EntityColumn column, bool adding)
    {
        if (column.IsIdentity)
        {
            return $"{EntityMap.Quote(column.Name)} INTEGER PRIMARY KEY AUTOINCREMENT";
        }

        var type = column.Property.PropertyType;
        var sql = $"{EntityMap.Quote(column.Name)} " + (column.Attribute?.ColumnDataType
            ?? (type == typeof(int) ? "INTEGER" : type == typeof(DateTime) ? "DATETIME" : "TEXT"));
        var defaultValue = column.Attribute?.DefaultValue;
        if (adding && defaultValue != null && !IsLiteral(defaultValue))
        {
            defaultValue = null;
        }
        if (column.Attribute?.IsNullable != true && !(adding && defaultValue == null))
        {
            sql += " NOT NULL";
        }
        if (defaultValue != null)
        {
            sql += adding ? $" DEFAULT {defaultValue}" : $" DEFAULT ({defaultValue})";
        }
        return sql;
    }

    private static bool IsLiteral(string value) =>
        value.StartsWith('\'') || double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    private void Execute(string sql) => _client.Connection.Execute(sql, transaction: _client.Transaction);
}
