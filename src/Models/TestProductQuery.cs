using System;
using SqlSugar;

namespace SyneZo.DB.Models;

/// <summary>
/// Filter and paging input for product list queries; PageIndex starts at 1 and PageSize defaults to
/// 20.
/// </summary>
public class TestProductQuery
{
    //产品序列号
    public string SerialNumber { get; set; } = "";
    //筛选起始时间
    public DateTime? StartTime { get; set; }
    //筛选时间截至
    public DateTime? EndTime { get; set; }
    //每页大小
    public int PageSize { get; set; } = 20;
    //当前页码
    public int PageIndex { get; set; } = 1;
}
