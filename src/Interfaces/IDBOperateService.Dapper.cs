using System.Collections.Generic;
using System.Threading.Tasks;
using SyneZo.DB.Expand;
using SyneZo.DB.Models;

namespace SyneZo.DB.Interfaces
{
    /// <summary>
    /// 数据库操作服务接口
    /// </summary>
    public interface IDBOperateService
    {
        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <param name="databaseFolder"></param>
        /// <param name="databaseName"></param>
        /// <param name="scriptPath"></param>
        /// <returns></returns>
        Task<DbResponse> InitializeDB(string databaseFolder, string databaseName, string scriptPath);

        /// <summary>
        /// 获取产品测试次数
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        Task<DbResponse<int>> GetProductTestCount(string serialNumber);

        /// <summary>
        /// 查询所有产品
        /// </summary>
        /// <returns></returns>
        Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel);

        /// <summary>
        /// 查询产品测试数据
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber);

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="productWithData">产品测试数据</param>
        /// <returns></returns>
        Task<DbResponse> AddTestData(TestProductWithData productWithData, int testUpperLimit = -1);

        /// <summary>
        /// 获取上传队列
        /// </summary>
        /// <returns></returns>
        Task<DbResponse<List<UploadQueue>>> GetUploadQueue();

        /// <summary>
        /// 添加上传结果
        /// </summary>
        /// <returns></returns>
        Task<DbResponse> AddUploadResult(UploadQueue uploadQueue);
    }
}
