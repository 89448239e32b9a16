using SqlSugar;

namespace SyneZo.DB.Models
{
    /// <summary>
    /// 数据解锁记录实体类
    /// </summary>
    [SugarTable("data_unlock_record")]
    public class DataUnlockRecord
    {
        /// <summary>
        /// 记录ID（主键）
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// 解锁GUID码
        /// </summary>
        [SugarColumn(ColumnName = "unlock_guid", IsNullable = false)]
        public string UnlockGuid { get; set; }

        /// <summary>
        /// 产品ID
        /// </summary>
        [SugarColumn(ColumnName = "product_id", IsNullable = false)]
        public int ProductId { get; set; }

        /// <summary>
        /// 解锁时间
        /// </summary>
        [SugarColumn(ColumnName = "unlock_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime UnlockTime { get; set; }
    }

}
