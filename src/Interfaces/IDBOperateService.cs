/*
 * Declares the asynchronous operations on stored product test data: set up the database through an
 * IDBService, count and invalidate a serial number's tests, page through products or load one with
 * its data, add test data, and handle the upload queue. Each call returns a DbResponse, which is
 * generic when it carries a value.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using SyneZo.DB.Expand;
using SyneZo.DB.Models;

namespace SyneZo.DB.Interfaces;

public interface IDBOperateService
{
    Task<DbResponse> InitializeDB(IDBService dbService);

    Task<DbResponse<int>> GetProductTestCount(string serialNumber);

    Task<DbResponse<int>> GetProductTestNormalCount(string serialNumber);

    Task<DbResponse> SetProductTestDataInvalid(string serialNumber);

    Task<DbResponse> SetProductTestDataInvalid(string serialNumber, string unlockGuid);

    Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel);

    Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber);

    Task<DbResponse> AddTestData(TestProductWithData testDataModel, int testUpperLimit = -1, bool isUploaded = false);
    /// <summary>
    /// Both overloads give the limit and the upload flag defaults, so a call must pass the bool or
    /// the int explicitly to pick one.
    /// </summary>
    Task<DbResponse> AddTestData(TestProductWithData testDataModel, bool isUploaded = false, int testUpperLimit = -1);

    Task<DbResponse<List<UploadQueue>>> GetUploadQueue();

    Task<DbResponse> AddUploadResult(UploadQueue uploadQueue);

    Task<DbResponse> UpdateUploadResult(int productId, int testDataId);


}
