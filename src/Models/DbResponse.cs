using SyneZo.Core.Models;
using SyneZo.DB.Enums;

namespace SyneZo.DB.Models
{
    /// <summary>
    /// 数据库操作响应结果
    /// </summary>
    public class DbResponse<T> : DbResponse
    {
        /// <summary>
        /// 受影响的行数
        /// </summary>
        public int AffectedRows { get; set; }

        /// <summary>
        /// 响应数据
        /// </summary>
        public T ResponseData { get; set; }

        /// <summary>
        /// A response built with this constructor starts as UnknownError, not Success.
        /// </summary>
        public DbResponse() : base("")
        {
            ResponseCode = DbResponseCode.UnknownError;
            ResponseInfo = string.Empty;
            AffectedRows = 0;
            ResponseErrorDetail = null;
            ResponseData = default;
        }

        /// <summary>
        /// 成功响应数据时使用
        /// </summary>
        /// <param name="data">响应数据</param>
        /// <param name="message">响应信息</param>
        /// <param name="affectedRows">受影响的行数</param>
        public DbResponse(T data, string message = "", int affectedRows = 0) : base(message)
        {
            // Data responses always go through the base success path, so ResponseCode is Success
            // even when data is null.
            AffectedRows = affectedRows;
            ResponseData = data;
        }

        /// <summary>
        /// 错误时使用
        /// </summary>
        /// <param name="errorCode">响应编码</param>
        /// <param name="ex">异常对象</param>
        /// <param name="message">响应信息</param>
        public DbResponse(DbResponseCode errorCode, Exception ex = null, string message = "") :
            base(errorCode, ex, message)
        {
            // The code is assigned again after the base constructor, so it always equals
            // errorCode.
            ResponseCode = errorCode;
        }
    }

    /// <summary>
    /// 数据库操作响应结果
    /// </summary>
    public class DbResponse : BaseResponse
    {
        /// <summary>
        /// 响应编码
        /// </summary>
        public DbResponseCode ResponseCode { get; set; }

        /// <summary>
        /// 成功时使用
        /// </summary>
        /// <param name="message">响应信息</param>
        public DbResponse(string message = "") :
            base(message)
        {
            ResponseCode = DbResponseCode.Success;
        }

        /// <summary>
        /// 错误时使用
        /// </summary>
        /// <param name="errorCode">响应编码</param>
        /// <param name="ex">异常对象</param>
        /// <param name="message">响应信息</param>
        public DbResponse(DbResponseCode errorCode, Exception ex = null, string message = "") :
            base(ex, message)
        {
            ResponseCode = errorCode;
        }
    }
}
