// Stand-in for the SqlSugar ORM, written for this project: only the members that SyneZo.DB calls.
namespace SqlSugar;

/// <summary>实体类对应的表名</summary>
[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute
{
    public SugarTable(string tableName) => TableName = tableName;

    public string TableName { get; }
}

/// <summary>属性对应的列</summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public string? ColumnName { get; set; }
    public bool IsNullable { get; set; }
    public string? DefaultValue { get; set; }
    public string? ColumnDataType { get; set; }
}

/// <summary>单列索引，一个类可以有多个</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class SugarIndex : Attribute
{
    public SugarIndex(string indexName, string propertyName, OrderByType sortType, bool isUnique = false)
    {
        IndexName = indexName;
        PropertyName = propertyName;
        SortType = sortType;
        IsUnique = isUnique;
    }

    public string IndexName { get; }
    public string PropertyName { get; }
    public OrderByType SortType { get; }
    public bool IsUnique { get; }
}

public enum OrderByType { Asc, Desc }

/// <summary>
/// Only Sqlite is defined here, while SqlSugar's DbType also lists other databases such as MySql
/// and SqlServer.
/// </summary>
public enum DbType { Sqlite }

public enum InitKeyType { Attribute }

/// <summary>连接配置；ConnectionString 指向 SQLite 文件</summary>
public class ConnectionConfig
{
    public string ConnectionString { get; set; } = "";
    public DbType DbType { get; set; }
    public bool IsAutoCloseConnection { get; set; }
    public InitKeyType InitKeyType { get; set; }
}

/// <summary>异步方法的输出参数</summary>
public class RefAsync<T>
{
    public T Value { get; set; } = default!;

    public static implicit operator RefAsync<T>(T value) => new() { Value = value };

    public static implicit operator T(RefAsync<T> value) => value.Value;
}
