using System;
using SqlSugar;

namespace SyneZo.DB.Models;

/// <summary>
/// 上传队列表
/// </summary>
[SugarTable("upload_queue")]
[SugarIndex("idx_upload_queue_product_id", nameof(ProductId), OrderByType.Asc)]
[SugarIndex("idx_upload_queue_test_data_id", nameof(TestDataId), OrderByType.Asc)]
public class UploadQueue
{
    /// <summary>
    /// 主键ID
    /// </summary>
    [SugarColumn(IsPrimaryKey = true, IsIdentity = true, ColumnName = "id")]
    public int Id { get; set; }

    /// <summary>
    /// 产品ID
    /// </summary>
    [SugarColumn(ColumnName = "product_id")]
    public int ProductId { get; set; }

    /// <summary>
    /// 检测数据ID
    /// </summary>
    [SugarColumn(ColumnName = "test_data_id")]
    public int TestDataId { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    [SugarColumn(ColumnName = "create_time", DefaultValue = "datetime('now', 'localtime')")]
    public DateTime CreateTime { get; set; }
} 
