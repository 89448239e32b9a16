// Stand-in for the SqlSugar ORM, written for this project: how a class maps to its table and columns.
using System.Collections.Concurrent;
using System.Reflection;

namespace SqlSugar;

internal sealed class EntityColumn
{
    public required PropertyInfo Property { get; init; }
    public required string Name { get; init; }
    public SugarColumn? Attribute { get; init; }
    public bool IsIdentity => Attribute is { IsPrimaryKey: true, IsIdentity: true };
}

internal sealed class EntityMap
{
    private static readonly ConcurrentDictionary<Type, EntityMap> Maps = new();

    private EntityMap(Type type)
    {
        Table = type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
        // Every public readable and writable property becomes a column; this stub has no way to
        // leave one out, unlike SqlSugar, whose SugarColumn has IsIgnore.
        Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite)
            .Select(p => (Property: p, Attribute: p.GetCustomAttribute<SugarColumn>()))
            .Select(c => new EntityColumn { Property = c.Property, Attribute = c.Attribute, Name = c.Attribute?.ColumnName ?? c.Property.Name })
            .ToList();
    }

    public string Table { get; }

    public List<EntityColumn> Columns { get; }

    /// <summary>查询列表：每列以属性名为别名，供 Dapper 映射回类</summary>
    public string SelectList => string.Join(", ", Columns.Select(c => $"{Quote(Table)}.{Quote(c.Name)} AS {Quote(c.Property.Name)}"));

    public static EntityMap Of(Type type) => Maps.GetOrAdd(type, t => new EntityMap(t));

    public EntityColumn Column(string propertyName) =>
        Columns.FirstOrDefault(c => c.Property.Name == propertyName)
        ?? throw new NotSupportedException($"{Table} 没有属性 {propertyName} 对应的列");

    public string Qualified(string propertyName) => $"{Quote(Table)}.{Quote(Column(propertyName).Name)}";

    public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
