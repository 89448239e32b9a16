using SqlSugar;

namespace SyneZo.DB.Models
{
    /// <summary>
    /// 测试数据实体类
    /// </summary>
    [SugarTable("test_data")]
    [SugarIndex("idx_test_data_guid_id", nameof(GuidId), OrderByType.Asc, false)]
    [SugarIndex("idx_test_data_product_id", nameof(ProductId), OrderByType.Asc, false)]
    [SugarIndex("idx_test_data_test_result", nameof(TestResult), OrderByType.Asc, false)]
    [SugarIndex("idx_test_data_start_time", nameof(StartTime), OrderByType.Asc, false)]
    public class TestData
    {
        /// <summary>
        /// 数据ID
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// 测试数据唯一标识
        /// </summary>
        [SugarColumn(ColumnName = "guid_id", IsNullable = false)]
        public string GuidId { get; set; }

        /// <summary>
        /// 关联的产品ID
        /// </summary>
        [SugarColumn(ColumnName = "product_id")]
        public int ProductId { get; set; }

        /// <summary>
        /// 测试开始时间
        /// </summary>
        [SugarColumn(ColumnName = "start_time")]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// 测试耗时
        /// </summary>
        [SugarColumn(ColumnName = "test_time")]
        public int TestTime { get; set; }

        /// <summary>
        /// 测试结果
        /// </summary>
        [SugarColumn(ColumnName = "test_result", IsNullable = false, ColumnDataType = "TEXT CHECK(test_result IN ('Pass', 'Fail', 'NotExecuted'))")]
        public string TestResult { get; set; }

        /// <summary>
        /// 工位编号
        /// </summary>
        [SugarColumn(ColumnName = "station_number", IsNullable = false)]
        public string StationNumber { get; set; }

        /// <summary>
        /// 工票号
        /// </summary>
        [SugarColumn(ColumnName = "ticket_number", IsNullable = true)]
        public string TicketNumber { get; set; }

        /// <summary>
        /// 数据状态
        /// </summary>
        [SugarColumn(ColumnName = "data_status", IsNullable = false, DefaultValue = "'Normal'", ColumnDataType = "TEXT CHECK(data_status IN ('Normal', 'Debug', 'Invalid'))")]
        public string DataStatus { get; set; } = "Normal";
    }
}
