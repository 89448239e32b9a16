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
    //测试数据筛选条件（为 null 时不筛选）
    public TestProductSearchCondition? SearchCondition { get; set; }
}

/// <summary>
/// 产品列表的测试数据筛选条件；未设置的成员不参与筛选
/// </summary>
public class TestProductSearchCondition
{
    //产品序列号（模糊匹配）
    public string SerialNumber { get; set; } = "";
    //工位编号（模糊匹配）
    public string TestStation { get; set; } = "";
    //工票号范围：[0] 起始，[1] 截至
    public string[] TestNumberDuration { get; set; } = { "", "" };
    //测试结果（模糊匹配）
    public string TestFinalResult { get; set; } = "";
    //数据状态：合计（全部）、正常（Normal），其他为无效（Invalid）
    public string QualifiedStatus { get; set; } = "合计";
    //关键字（GuidId 或工票号模糊匹配）
    public string KeyWordLike { get; set; } = "";
}
