using SqlSugar;

namespace SyneZo.DB.Models
{
    /// <summary>
    /// 数据库版本实体类
    /// </summary>
    [SugarTable("database_version")]
    public class DatabaseVersion
    {
        /// <summary>
        /// 数据ID（主键）
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// 先前版本
        /// </summary>
        [SugarColumn(ColumnName = "version_previous", IsNullable = false)]
        public string VersionPrevious { get; set; }

        /// <summary>
        /// 最新版本
        /// </summary>
        [SugarColumn(ColumnName = "version_last", IsNullable = false)]
        public string VersionLast { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        [SugarColumn(ColumnName = "update_time", DefaultValue = "datetime('now', 'localtime')")]
        public DateTime UpdateTime { get; set; }
    }
}
