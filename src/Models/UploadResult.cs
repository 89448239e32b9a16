using System;
using SqlSugar;

namespace SyneZo.DB.Models;

/// <summary>
/// 上传结果表
/// </summary>
[SugarTable("upload_result")]
[SugarIndex("idx_upload_result_product_id", nameof(ProductId), OrderByType.Asc)]
[SugarIndex("idx_upload_result_upload_time", nameof(UploadTime), OrderByType.Asc)]
public class UploadResult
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
    /// 上传时间
    /// </summary>
    [SugarColumn(ColumnName = "upload_time", DefaultValue = "datetime('now', 'localtime')")]
    public DateTime UploadTime { get; set; }
} 
