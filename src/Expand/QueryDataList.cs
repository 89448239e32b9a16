/*
 * A List of T that also carries a TotalCount alongside its items.
 */
using System.Collections.Generic;
using SqlSugar;

namespace SyneZo.DB.Expand;

public class QueryDataList<T> : List<T>
{
    public int TotalCount { get; set; }  //总数量
}
