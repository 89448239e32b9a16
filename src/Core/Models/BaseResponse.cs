namespace SyneZo.Core.Models;

/// <summary>
/// 响应结果基类
/// </summary>
public class BaseResponse
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// 响应信息
    /// </summary>
    public string ResponseInfo { get; set; }

    /// <summary>
    /// 错误详情（异常信息）
    /// </summary>
    public string? ResponseErrorDetail { get; set; }

    /// <summary>
    /// 成功时使用
    /// </summary>
    /// <param name="message">响应信息</param>
    public BaseResponse(string message = "")
    {
        IsSuccess = true;
        ResponseInfo = message;
    }

    /// <summary>
    /// 错误时使用
    /// </summary>
    /// <param name="ex">异常对象</param>
    /// <param name="message">响应信息</param>
    public BaseResponse(Exception? ex, string message = "")
    {
        IsSuccess = false;
        ResponseInfo = message;
        ResponseErrorDetail = ex?.Message;
    }
}
