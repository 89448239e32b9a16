using SqlSugar;

namespace SyneZo.DB.Models;

/// <summary>
/// 产品表（产品SN）
/// </summary>
[SugarTable("test_product")]
[SugarIndex("idx_test_product_serial_number", nameof(SerialNumber), OrderByType.Asc)]
public class TestProduct
{
    /// <summary>
    /// 产品ID
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
    public int Id { get; set; }

    /// <summary>
    /// 产品序列号
    /// </summary>
    [SugarColumn(ColumnName = "serial_number", IsNullable = false)]
    public string SerialNumber { get; set; } = null!;
}
