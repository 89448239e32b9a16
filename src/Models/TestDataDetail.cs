using SqlSugar;

namespace SyneZo.DB.Models;

/// <summary>
/// 检测数据详细表(检测源数据)
/// </summary>
[SugarTable("test_data_detail")]
[SugarIndex("idx_test_data_detail_test_data_id", nameof(TestDataId), OrderByType.Asc)]
[SugarIndex("idx_test_data_detail_test_result", nameof(TestResult), OrderByType.Asc)]
public class TestDataDetail
{
    /// <summary>
    /// 主键ID
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
    public int Id { get; set; }

    /// <summary>
    /// 检测ID
    /// </summary>
    [SugarColumn(ColumnName = "test_data_id")]
    public int TestDataId { get; set; }

    /// <summary>
    /// 测试序号(轮次)
    /// </summary>
    [SugarColumn(ColumnName = "test_number")]
    public int TestNumber { get; set; }

    /// <summary>
    /// 测试轮次
    /// </summary>
    [SugarColumn(ColumnName = "test_time")]
    public int TestTime { get; set; }
    
    /// <summary>
    /// 测试项目
    /// </summary>
    [SugarColumn(ColumnName = "test_item", IsNullable = false)]
    public string TestItem { get; set; } = null!;

    /// <summary>
    /// 标准限值
    /// </summary>
    [SugarColumn(ColumnName = "standard_limit", IsNullable = false, DefaultValue = "'-'")]
    public string StandardLimit { get; set; } = null!;

    /// <summary>
    /// 下限值
    /// </summary>
    [SugarColumn(ColumnName = "lower_limit", IsNullable = false, DefaultValue = "'-'")]
    public string LowerLimit { get; set; } = null!;

    /// <summary>
    /// 上限值
    /// </summary>
    [SugarColumn(ColumnName = "upper_limit", IsNullable = false, DefaultValue = "'-'")]
    public string UpperLimit { get; set; } = null!;

    /// <summary>
    /// 测试值
    /// </summary>
    [SugarColumn(ColumnName = "test_value", IsNullable = false)]
    public string TestValue { get; set; } = null!;

    /// <summary>
    /// 值的单位
    /// </summary>
    [SugarColumn(ColumnName = "value_unit", IsNullable = false, DefaultValue = "'-'")]
    public string ValueUnit { get; set; } = null!;

    /// <summary>
    /// 数值描述
    /// </summary>
    [SugarColumn(ColumnName = "value_description", IsNullable = false, DefaultValue = "'-'")]
    public string ValueDescription { get; set; } = null!;

    /// <summary>
    /// 测试结果
    /// </summary>
    [SugarColumn(ColumnName = "test_result", IsNullable = false, ColumnDataType = "TEXT CHECK(test_result IN ('Pass', 'Fail', 'NotExecuted'))")]
    public string TestResult { get; set; } = null!;
} 
