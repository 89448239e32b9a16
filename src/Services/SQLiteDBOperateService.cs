/*
 * Stores and reads production test records in SQLite through Dapper: products, test runs, per-item
 * run details, a queue of runs waiting to be uploaded, and the recorded uploads. Each method gets
 * its own connection from the SQLiteDBService held in _dbService and disposes it on return.
 * Exceptions thrown after the connection is obtained are returned as a DbResponse with a failure
 * code and are not rethrown. AddTestData writes a product, its runs, their details and one
 * upload_queue row per run in a single transaction. GetUploadQueue lists those queue rows,
 * AddUploadResult moves one into upload_result, and QueryProductionData reads upload_result to
 * mark each run as uploaded.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Threading.Tasks;
using SyneZo.DB.Enums;
using SyneZo.DB.Expand;
using SyneZo.DB.Interfaces;
using SyneZo.DB.Models;

namespace SyneZo.DB.Services
{
    /// <summary>
    /// SQLite数据库操作服务
    /// </summary>
    public class SQLiteDBOperateService : IDBOperateService
    {
        /// <summary>
        /// 数据库服务
        /// </summary>
        private readonly IDBService<SQLiteConnection> _dbService = new SQLiteDBService();

        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <param name="databaseFolder"></param>
        /// <param name="databaseName"></param>
        /// <param name="scriptPath"></param>
        /// <returns></returns>
        public async Task<DbResponse> InitializeDB(string databaseFolder, string databaseName, string scriptPath)
        {
            // Only forwards the call: the wrapped service does the folder, file and script work,
            // and this method adds no error handling of its own.
            return await _dbService.InitializeDB(databaseFolder, databaseName, scriptPath);
        }

        /// <summary>
        /// 获取产品测试次数
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<DbResponse<int>> GetProductTestCount(string serialNumber)
        {
            // The connection is obtained before the try, so a failure in GetConnection escapes as
            // an exception and does not become a QueryFailed response. Every method below follows
            // this pattern.
            using var conn = await _dbService.GetConnection();
            try
            {
                // The LEFT JOIN lets a product with no runs still return one row with a count of
                // 0, while an unknown serial number returns no row at all. GROUP BY tp.id
                // collapses the joined rows to one row per product.
                const string sql = @"SELECT 
                            tp.id AS ProductId,
                            COUNT(td.id) AS TestDataCount
                        FROM test_product tp
                        LEFT JOIN test_data td ON tp.id = td.product_id
                        WHERE tp.serial_number = @sn
                        GROUP BY tp.id";

                var result = await conn.QueryFirstOrDefaultAsync<dynamic>(sql, new { sn = serialNumber });

                int testDataCount = 0;
                // A null result means no product matched, so the count stays 0 and callers cannot
                // tell an unknown serial number from a product with no runs.
                if (result != null)
                {
                    testDataCount = (int)result.TestDataCount;
                }

                return new DbResponse<int>(testDataCount);
            }
            catch (Exception ex)
            {
                // The caught exception is carried in the response and not thrown, so callers must
                // check the response code.
                return new DbResponse<int>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 查询所有产品
        /// </summary>
        /// <returns></returns>
        public async Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel)
        {
            using var conn = await _dbService.GetConnection();
            try
            {
                // Both values must be at least 1. For example, PageIndex 0 returns
                // InvalidParameter before any SQL runs.
                if (queryModel.PageSize < 1 || queryModel.PageIndex < 1)
                {
                    return new(DbResponseCode.InvalidParameter, new Exception("分页参数错误"));
                }

                // Wrapping the trimmed serial number in % gives a substring match. For example, "
                // A12 " becomes "%A12%", which matches any serial number containing A12. A null
                // SerialNumber throws in Trim and ends in the QueryFailed branch.
                string searchPattern = $"%{queryModel.SerialNumber.Trim()}%";
                // PageIndex is 1-based here: page 1 gives offset 0, and page 2 with size 20 gives
                // offset 20.
                int offset = queryModel.PageSize * (queryModel.PageIndex - 1);

                // The count uses the same pattern as the page query, so TotalCount covers every
                // match and not just the returned page.
                int totalCount = await conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(*) 
                        FROM test_product 
                        WHERE serial_number LIKE @searchPattern",
                    new { searchPattern });

                // No matches returns an empty list with TotalCount 0 and skips the page query.
                if (totalCount == 0)
                {
                    return new(new QueryDataList<TestProduct>() { TotalCount = 0 });
                }

                // 查询当前页数据
                var products = (await conn.QueryAsync<TestProduct>(@"SELECT 
                            id, 
                            serial_number AS SerialNumber 
                        FROM test_product 
                        WHERE serial_number LIKE @searchPattern
                        ORDER BY id DESC
                        LIMIT @pageSize OFFSET @offset",
                    new { searchPattern, queryModel.PageSize, offset })).ToList();

                //返回结果
                var resultQueryData = new QueryDataList<TestProduct>
                {
                    TotalCount = totalCount,
                    Capacity = products.Count
                };
                // The rows arrive newest id first because of ORDER BY id DESC. A page past the
                // last one returns an empty list, while TotalCount still holds the full number of
                // matches.
                resultQueryData.AddRange(products);
                return new(resultQueryData);
            }
            catch (Exception ex)
            {
                return new(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 查询产品测试数据
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public async Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber)
        {
            // Runs four reads: the product, its runs, their upload records and their details. It
            // then joins them in memory.
            using var conn = await _dbService.GetConnection();
            try
            {
                // 1. 查询产品信息
                var product = await conn.QueryFirstOrDefaultAsync<TestProduct>(
                    @"SELECT id, serial_number AS SerialNumber 
                        FROM test_product 
                        WHERE serial_number = @sn",
                    new { sn = serialNumber });

                // An unknown serial number is reported as QueryFailed with a "product not found"
                // exception, unlike GetProductTestCount, which returns 0.
                if (product == null)
                {
                    return new(DbResponseCode.QueryFailed, new Exception("产品不存在"));
                }

                // 2. 查询主数据记录（按时间倒序）
                var mainDatas = (await conn.QueryAsync<TestData>(
                    @"SELECT 
                            id, guid_id AS GuidId,
                            product_id AS ProductId,
                            start_time AS StartTime,
                            test_time AS TestTime,
                            test_result AS TestResult,
                            station_number AS StationNumber
                        FROM test_data 
                        WHERE product_id = @productId
                        ORDER BY start_time DESC",
                    new { productId = product.Id })).ToList();

                // A product with no runs is returned alone, and the upload and detail queries are
                // skipped. This also keeps the IN list below from ever being empty.
                if (!mainDatas.Any())
                {
                    return new(new TestProductWithData()
                    {
                        Product = product,
                    });
                }

                // 3. 查询所有相关的详细记录
                var uploadResults = await conn.QueryAsync<UploadResult>(
                    @"SELECT 
                            id,
                            product_id AS ProductId,
                            test_data_id AS TestDataId,
                            upload_time AS UploadTime
                        FROM upload_result
                        WHERE product_id = @productId",
                    new { productId = product.Id });
                // The run ids are gathered so that details for all runs come back in one query.
                // Dapper expands IN @ids into one parameter per id.
                var testDataIds = mainDatas.Select(x => x.Id).ToList();
                // The details are loaded once for every run and then split per run in memory
                // below.
                var allDetails = (await conn.QueryAsync<TestDataDetail>(
                    @"SELECT 
                            id,
                            test_data_id AS TestDataId,
                            test_number AS TestNumber,
                            test_time AS TestTime,
                            test_item AS TestItem,
                            lower_limit AS LowerLimit,
                            upper_limit AS UpperLimit,
                            value_unit AS ValueUnit,
                            test_value AS TestValue,
                            test_result AS TestResult
                        FROM test_data_detail 
                        WHERE test_data_id IN @ids
                        ORDER BY test_data_id, test_number",
                    new { ids = testDataIds })).ToList();

                // 4. 组合数据
                var result = new TestProductWithData
                {
                    Product = product,
                    TestDatas = mainDatas.Select(m => new TestDataWithDetails
                    {
                        MainData = m,
                        IsUploaded = uploadResults.Any(u => u.TestDataId == m.Id),
                        Details = allDetails.Where(d => d.TestDataId == m.Id)
                                           .OrderBy(d => d.TestNumber)
                                           .ToList()
                    }).ToList()
                };

                // Runs keep their start_time descending order. A run counts as uploaded when any
                // upload_result row for the product has its id. For example, with runs 5 and 7 and
                // one upload row for 7, only run 7 gets IsUploaded true. Each run's details are
                // filtered by TestDataId and sorted by TestNumber.
                return new(result);
            }
            catch (Exception ex)
            {
                return new(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testProductWithData">产品测试数据</param>
        /// <returns></returns>
        public async Task<DbResponse> AddTestData(TestProductWithData testProductWithData, int testUpperLimit = -1)
        {
            // Every write below passes this transaction, so a failure partway through leaves none
            // of the rows behind.
            using var conn = await _dbService.GetConnection();
            using var transaction = conn.BeginTransaction();

            try
            {
                // 1. 数据验证
                if (testProductWithData?.Product == null || testProductWithData.TestDatas == null)
                {
                    // Returns before any write, so the uncommitted transaction is simply disposed.
                    return new(DbResponseCode.InvalidParameter, new Exception("测试数据不完整"));
                }

                // 2. 创建产品记录
                const string productSql = @"INSERT OR IGNORE INTO test_product (serial_number)
                            VALUES (@SerialNumber);
                            SELECT last_insert_rowid();";
                // With INSERT OR IGNORE, an ignored insert adds no row. The code treats a scalar
                // result of 0 as meaning the product already exists and looks its id up below.
                int productId = await conn.ExecuteScalarAsync<int>(productSql, new
                {
                    testProductWithData.Product.SerialNumber
                }, transaction);

                //存在，则查产品的ID
                if (productId == 0)
                {
                    // Finds the existing product's id so the new runs attach to the same product
                    // row.
                    productId = await conn.ExecuteScalarAsync<int>(@$"SELECT id FROM test_product 
                                WHERE serial_number = @SerialNumber", new
                    {
                        testProductWithData.Product.SerialNumber
                    });
                }

                //判断指定产品的测试次数是否达到上限
                if (testUpperLimit > 0)
                {
                    // Only stored runs are counted, and values of 0 or less, such as the default
                    // -1, skip the check. For example, with a limit of 3: 3 stored runs are
                    // rejected, while 2 stored runs plus 5 incoming all get inserted.
                    int testCount = await conn.ExecuteScalarAsync<int>(@"SELECT COUNT(*) 
                            FROM test_data 
                            WHERE product_id = @pid", new { pid = productId });
                    if (testCount >= testUpperLimit)
                    {
                        // The rollback undoes the product row this transaction may already have
                        // inserted.
                        transaction.Rollback();
                        return new(DbResponseCode.InsertFailed, new Exception($"该产品测试次数已超过“{testUpperLimit}”次，已禁止继续测试"));
                    }
                }

                // 3. 批量插入测试数据
                foreach (var testDataWithDetails in testProductWithData.TestDatas)
                {
                    // Each run gets a fresh GUID and the resolved product id. MainData's own
                    // GuidId and ProductId are not used.
                    const string dataSql = @"INSERT INTO test_data 
                                (guid_id, product_id, start_time, test_time, test_result, station_number)
                                VALUES (@GuidId, @ProductId, @StartTime, @TestTime, @TestResult, @StationNumber);
                                SELECT last_insert_rowid();";

                    // last_insert_rowid() returns the new run's id, which becomes the foreign key
                    // for its detail rows and its queue row.
                    int testDataId = await conn.ExecuteScalarAsync<int>(dataSql, new
                    {
                        GuidId = Guid.NewGuid().ToString(),
                        ProductId = productId,
                        testDataWithDetails.MainData.StartTime,
                        testDataWithDetails.MainData.TestTime,
                        testDataWithDetails.MainData.TestResult,
                        testDataWithDetails.MainData.StationNumber,
                    }, transaction);

                    // 4. 插入测试数据详情
                    var details = testDataWithDetails.Details.Select(d => new
                    {
                        TestDataId = testDataId,
                        d.TestNumber,
                        d.TestTime,
                        d.TestItem,
                        d.LowerLimit,
                        d.UpperLimit,
                        d.ValueUnit,
                        d.TestValue,
                        d.TestResult
                    }).ToList();

                    const string detailSql = @"INSERT INTO test_data_detail 
                                    (test_data_id, test_time, test_number, test_item, lower_limit, 
                                     upper_limit, value_unit, test_value, test_result)
                                VALUES 
                                    (@TestDataId, @TestTime, @TestNumber, @TestItem, @LowerLimit,
                                     @UpperLimit, @ValueUnit, @TestValue, @TestResult)";

                    // Dapper runs the INSERT once for each element of the list. An empty Details
                    // list writes nothing, and a null one throws in Select, which ends in the
                    // rollback below.
                    await conn.ExecuteAsync(detailSql, details, transaction);

                    // 5. 添加到上传队列
                    const string queueSql = @"INSERT INTO upload_queue 
                                    (product_id, test_data_id, create_time)
                                VALUES 
                                    (@ProductId, @TestDataId, @CreateTime)";

                    // Each run adds exactly one queue row, stamped with local time as text in the
                    // form yyyy-MM-dd HH:mm:ss.
                    await conn.ExecuteAsync(queueSql, new
                    {
                        ProductId = productId,
                        TestDataId = testDataId,
                        CreateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    }, transaction);
                }

                // The commit happens only after every run has been written. An error in any run
                // rolls back all of them, including a newly created product.
                transaction.Commit();
                return new("添加测试数据成功");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new(DbResponseCode.InsertFailed, ex, "数据添加异常");
            }
        }

        /// <summary>
        /// 获取上传队列
        /// </summary>
        /// <returns></returns>
        public async Task<DbResponse<List<UploadQueue>>> GetUploadQueue()
        {
            using var conn = await _dbService.GetConnection();
            try
            {
                // Returns every pending queue row. With no ORDER BY, the order is whatever SQLite
                // produces.
                var list = await conn.QueryAsync<UploadQueue>(@"SELECT * FROM upload_queue");
                return new(list.ToList());
            }
            catch (Exception ex)
            {
                return new(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 添加上传结果
        /// </summary>
        /// <returns></returns>
        public async Task<DbResponse> AddUploadResult(UploadQueue uploadQueue)
        {
            using var conn = await _dbService.GetConnection();
            // The transaction ties the upload_result insert to the queue delete, so a run is never
            // recorded as uploaded while still queued, or the other way round.
            using var transaction = conn.BeginTransaction();
            try
            {
                // This row is what QueryProductionData uses to set IsUploaded for the run.
                await conn.ExecuteAsync(@"INSERT INTO upload_result 
                        (product_id, test_data_id, upload_time) 
                        VALUES (@ProductId, @TestDataId, @UploadTime)", new
                {
                    uploadQueue.ProductId,
                    uploadQueue.TestDataId,
                    UploadTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                }, transaction);

                // Deleting by the queue row's Id removes it from later GetUploadQueue results. An
                // Id that matches nothing deletes nothing, and the method still reports success.
                await conn.ExecuteAsync(@"DELETE FROM upload_queue 
                            WHERE id = @Id", new { uploadQueue.Id }, transaction);

                transaction.Commit();

                return new("上传结果更新成功");
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                return new(DbResponseCode.InsertFailed, ex, "上传结果更新异常");
            }
        }
    }
}
