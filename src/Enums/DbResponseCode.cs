/*
 * Lists the result codes of the database layer: zero for success, 1001 to 1004 for failed insert,
 * delete, update and query, and 9001 to 9003 plus 9999 for connection, SQL, parameter and
 * catch-all errors.
 */
namespace SyneZo.DB.Enums;

public enum DbResponseCode
{
    /// <summary>
    /// 成功
    /// </summary>
    [System.ComponentModel.Description("操作成功")]
    Success = 0,

    /// <summary>
    /// 数据访问层错误码（1000~1999）
    /// </summary>
    [System.ComponentModel.Description("添加数据失败")]
    InsertFailed = 1001,    //插入记录失败

    /// <summary>
    /// Each Description attribute holds the display text for its code, which can be read back
    /// through reflection.
    /// </summary>
    [System.ComponentModel.Description("删除数据失败")]
    DeleteFailed = 1002,     //删除记录失败

    [System.ComponentModel.Description("更新数据失败")]
    UpdateFailed = 1003,    //更新记录失败

    [System.ComponentModel.Description("查询数据失败")]
    QueryFailed = 1004,    //查询记录失败

    /// <summary>
    /// 数据库错误
    /// </summary>
    [System.ComponentModel.Description("数据库连接异常")]
    DBConnectionError = 9001,    //数据库连接异常

    [System.ComponentModel.Description("SQL执行错误")]
    SqlExecutionError = 9002,    //SQL执行错误

    [System.ComponentModel.Description("无效的参数")]
    InvalidParameter = 9003,    //无效的参数

    [System.ComponentModel.Description("未知错误")]
    UnknownError = 9999          //未知错误（用于兜底）
} 
