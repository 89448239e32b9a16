/*
 * Groups one product with its test records, each pairing main data with its detail rows and an
 * upload flag. Details starts as an empty list, while Product, TestDatas and MainData start null
 * and must be set.
 */
using System.Collections.Generic;
using SqlSugar;

namespace SyneZo.DB.Models;

public class TestProductWithData
{ 
    /// <summary>
    /// 产品本身数据
    /// </summary>
    public TestProduct Product { get; set; } = null!;          
                                          
    /// <summary>
    /// 检测数据集合（包含详细数据）
    /// </summary>
    public List<TestDataWithDetails> TestDatas { get; set; } = null!;
} 
public class TestDataWithDetails
{
    public bool IsUploaded { get; set; } = false;
    public TestData MainData { get; set; } = null!;
    public List<TestDataDetail> Details { get; set; } = new ();
}
