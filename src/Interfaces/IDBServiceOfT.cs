using System.Data;
using System.Threading.Tasks;
using SyneZo.DB.Models;

namespace SyneZo.DB.Interfaces
{
    /// <summary>
    /// 数据库服务接口
    /// </summary>
    public interface IDBService<T> where T : IDbConnection
    {
        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <param name="databaseFolder">数据库文件夹</param>
        /// <param name="databaseName">数据库文件名</param>
        /// <param name="scriptPath">创建数据表脚本路径</param>
        Task<DbResponse> InitializeDB(string databaseFolder, string databaseName, string scriptPath);

        /// <summary>
        /// 获取数据库连接
        /// </summary>
        /// <returns></returns>
        Task<T> GetConnection();
    }
}
