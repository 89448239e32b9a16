/*
 * Stores and reads the test runs of products through SqlSugar, using a connection configuration
 * obtained once from an IDBService. InitializeDB must succeed before any other call, because every
 * method builds a fresh SqlSugarClient from the stored configuration and disposes it on return.
 * AddTestData creates the product by serial number if needed, then inserts each run with its
 * details. Each run goes either into the upload queue or straight into the upload results, and
 * UpdateUploadResult later moves a queued run into the results. Invalidating a product sets its
 * runs' DataStatus to Invalid, which removes them from the normal count and from the test limit in
 * AddTestData.
 */
#pragma warning disable CS8601, CS8602, CS8603

using SqlSugar;
using SyneZo.DB.Models;
using SyneZo.DB.Expand;
using SyneZo.DB.Enums;
using SyneZo.DB.Interfaces;

namespace SyneZo.DB.Services
{
    /// <summary>
    /// SqlSugar数据库操作服务
    /// 提供基于SqlSugar的数据库操作服务
    /// </summary>
    public class SqlSugarOperateService : IDBOperateService
    {
        /// <summary>
        /// 数据库连接配置
        /// </summary>
        private ConnectionConfig _config;

        /// <summary>
        /// 初始化数据库
        /// </summary>
        public async Task<DbResponse> InitializeDB(IDBService dbService)
        {
            // The stored configuration is replaced only on success, so a failed call keeps
            // whatever configuration an earlier call stored.
            var dbInitResponse = await dbService.InitializeDB();
            if (dbInitResponse.IsSuccess)
            {
                _config = dbInitResponse.ResponseData;
            }
            return dbInitResponse;
        }

        /// <summary>
        /// 获取产品测试数据数量
        /// </summary>
        public async Task<DbResponse<int>> GetProductTestCount(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // The inner join yields one row per run, so a product that has no runs counts 0.
                var result = await db.Queryable<TestProduct>()
                    .InnerJoin<TestData>((tp, td) => tp.Id == td.ProductId)
                    .Where(tp => tp.SerialNumber == serialNumber)
                    .Select((tp, td) => td.Id)
                    .CountAsync(); // 查询总数

                // This count covers runs of every DataStatus, including Invalid and Debug.
                return new DbResponse<int>(result);
            }
            catch (Exception ex)
            {
                return new DbResponse<int>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 获取产品测试数据数量
        /// </summary>
        public async Task<DbResponse<int>> GetProductTestNormalCount(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Because the DataStatus condition is in the Where clause, a product without runs
                // yields no row and counts 0. Only Normal runs are counted: three runs with one
                // Invalid give 2.
                var result = await db.Queryable<TestProduct>()
                    .LeftJoin<TestData>((tp, td) => tp.Id == td.ProductId)
                    .Where((tp, td) => tp.SerialNumber == serialNumber && td.DataStatus == "Normal")
                    .Select((tp, td) => td.Id)
                    .CountAsync(); // 查询总数

                return new DbResponse<int>(result);
            }
            catch (Exception ex)
            {
                return new DbResponse<int>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 设置产品测试数据为无效
        /// </summary>
        /// <param name="serialNumber">产品序列号</param>
        /// <returns>返回设置结果</returns>
        public async Task<DbResponse> SetProductTestDataInvalid(string serialNumber)
        {
            // The lookup and the update share one transaction on this client, so the status change
            // is committed as a whole or not at all.
            using var db = new SqlSugarClient(_config);
            try
            {
                // 启动事务
                db.Ado.BeginTran();

                // Each early return rolls the transaction back first.
                if (string.IsNullOrEmpty(serialNumber))
                {
                    db.Ado.RollbackTran();
                    return new DbResponse(DbResponseCode.InvalidParameter, new Exception("条码不允许为空"));
                }

                // 查询产品数据
                var product = await db.Queryable<TestProduct>()
                                   .FirstAsync(it => it.SerialNumber == serialNumber);
                // An unknown serial number is a query failure, while a product with no runs still
                // succeeds and updates zero rows. In the following SetColumns, == is SqlSugar's
                // notation for assignment, so every run of the product becomes Invalid whatever
                // its earlier status.
                if (product == null)
                {
                    db.Ado.RollbackTran();
                    return new DbResponse(DbResponseCode.QueryFailed, new Exception("未找到对应的产品"));
                }

                // 更新测试数据状态为无效
                await db.Updateable<TestData>()
                               .SetColumns(it => it.DataStatus == "Invalid")
                               .Where(it => it.ProductId == product.Id)
                               .ExecuteCommandAsync();

                // 提交事务
                db.Ado.CommitTran();

                return new DbResponse("测试数据状态更新成功");
            }
            catch (Exception ex)
            {
                // 回滚事务
                db.Ado.RollbackTran();

                // Undoes any partial update before reporting UpdateFailed.
                return new DbResponse(DbResponseCode.UpdateFailed, ex, "数据更新异常");
            }
        }


        /// <summary>
        /// 设置产品测试数据为无效
        /// </summary>
        /// <param name="serialNumber">产品序列号</param>
        /// <param name="unlockGuid">秘钥</param>
        /// <returns>返回设置结果</returns>
        public async Task<DbResponse> SetProductTestDataInvalid(string serialNumber, string unlockGuid)
        {
            // This overload starts no transaction of its own, and its lookups run outside the one
            // the other overload opens. It has no catch, so a failing query or insert reaches the
            // caller as an exception.
            using var db = new SqlSugarClient(_config);
            if (string.IsNullOrEmpty(serialNumber))
            {
                return new DbResponse(DbResponseCode.InvalidParameter, new Exception("条码不允许为空"));
            }

            if (string.IsNullOrEmpty(unlockGuid))
            {
                return new DbResponse(DbResponseCode.InvalidParameter, new Exception("解锁GUID不允许为空"));
            }

            // 查询产品数据
            var product = await db.Queryable<TestProduct>()
                               .FirstAsync(it => it.SerialNumber == serialNumber);
            if (product == null)
            {
                return new DbResponse(DbResponseCode.QueryFailed, new Exception("未找到对应的产品"));
            }

            // 查询秘钥是否有重复的解锁记录
            var existsUnlockRecord = await db.Queryable<DataUnlockRecord>()
                            .FirstAsync(it => it.UnlockGuid == unlockGuid && it.ProductId == product.Id);
            // The duplicate check is per key and product, so one key can unlock several different
            // products once each. The error reports when this product used the key.
            if (existsUnlockRecord != null)
            {
                return new DbResponse(DbResponseCode.QueryFailed, new Exception($"该秘钥已在 {existsUnlockRecord.UnlockTime:yyyy-MM-dd HH:mm:ss} 被使用"));
            }

            // UnlockTime is taken before the invalidation runs.
            var unlockRecord = new DataUnlockRecord
            {
                ProductId = product.Id,
                UnlockGuid = unlockGuid,
                UnlockTime = DateTime.Now
            };
            // The unlock record is written only after the overload it calls has succeeded, so a
            // failed call leaves the key unused.
            var response = await SetProductTestDataInvalid(serialNumber);
            if (response.IsSuccess)
            {
                await db.Insertable(unlockRecord).ExecuteCommandAsync();
            }

            return response;
        }

        /// <summary>
        /// 查询产品测试数据
        /// </summary>
        /// <param name="queryModel">查询模型</param>
        /// <returns>返回查询结果</returns>
        public async Task<DbResponse<QueryDataList<TestProduct>>> QueryProductionDataList(TestProductQuery queryModel)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Run-level conditions end up inside a subquery on TestData, while product
                // conditions filter TestProduct directly.
                var whereExpr = CreateExpression(queryModel);
                // RefAsync receives the number of matching products across all pages, not the size
                // of the returned page.
                RefAsync<int> totalCount = 0;

                // 先分页查询产品
                var productList = await db.Queryable<TestProduct>()
                             .Where(whereExpr.ToExpression())
                             .OrderBy(tp => tp.Id, OrderByType.Desc)
                             .ToPageListAsync(queryModel.PageIndex, queryModel.PageSize, totalCount);

                // SqlSugar page numbers start at 1, and ordering by Id descending lists the newest
                // products first. With PageIndex 2 and PageSize 20, products 21 to 40 of that
                // order are returned.
                QueryDataList<TestProduct> queryDataList = new QueryDataList<TestProduct>
                {
                    TotalCount = totalCount
                };
                queryDataList.AddRange(productList);

                return new DbResponse<QueryDataList<TestProduct>>(queryDataList);
            }
            catch (Exception ex)
            {
                return new DbResponse<QueryDataList<TestProduct>>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 根据序列号查询产品测试数据
        /// </summary>
        /// <param name="serialNumber">产品序列号</param>
        /// <returns>返回产品及其所有测试数据</returns>
        public async Task<DbResponse<TestProductWithData>> QueryProductionData(string serialNumber)
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // 1. 查询产品信息
                var product = await db.Queryable<TestProduct>()
                    .FirstAsync(it => it.SerialNumber == serialNumber);

                // A missing product is reported as QueryFailed, with the reason carried only by
                // the exception.
                if (product == null)
                {
                    return new DbResponse<TestProductWithData>(DbResponseCode.QueryFailed, new Exception("产品不存在"));
                }

                // 2. 查询主数据
                var mainDatas = await db.Queryable<TestData>()
                    .Where(it => it.ProductId == product.Id)
                    .OrderBy(it => it.StartTime, OrderByType.Desc)
                    .ToListAsync();

                // A product without runs still counts as success: only Product is set, and
                // TestDatas keeps its default.
                if (!mainDatas.Any())
                {
                    return new DbResponse<TestProductWithData>(new TestProductWithData { Product = product });
                }

                // 3. 查询上传状态
                var uploadResults = await db.Queryable<UploadResult>()
                    .Where(it => it.ProductId == product.Id)
                    .ToListAsync();

                // 4. 批量查询所有测试数据详情
                var testDataIds = mainDatas.Select(x => x.Id).ToList();

                // All details are fetched in one query, with Contains becoming an IN list of the
                // run ids, instead of one query per run.
                var allDetails = await db.Queryable<TestDataDetail>()
                    .Where(it => testDataIds.Contains(it.TestDataId))
                    .OrderBy(it => it.TestDataId, OrderByType.Asc)
                    .OrderBy(it => it.TestNumber, OrderByType.Asc)
                    .ToListAsync();

                // 构建返回结果
                var testDatas = mainDatas.Select(m => new TestDataWithDetails
                {
                    MainData = m,
                    IsUploaded = uploadResults.Any(u => u.TestDataId == m.Id),
                    Details = allDetails.Where(d => d.TestDataId == m.Id)
                                      .OrderBy(d => d.TestNumber)
                                      .ToList()
                }).ToList();

                // A run is marked uploaded when any upload result row carries its id. Its details
                // are picked out of the single list and sorted by TestNumber, and runs keep the
                // newest-first StartTime order.
                var testProductWithData = new TestProductWithData
                {
                    Product = product,
                    TestDatas = testDatas
                };

                return new DbResponse<TestProductWithData>(testProductWithData);
            }
            catch (Exception ex)
            {
                return new DbResponse<TestProductWithData>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testDataModel">测试数据模型</param>
        /// <param name="isUploaded">是否已上传[缺省为false]</param>
        /// <returns>返回添加结果</returns>
        public async Task<DbResponse> AddTestData(TestProductWithData testDataModel, bool isUploaded = false, int testUpperLimit = -1)
        {
            // The overloads differ only in parameter order, and this one forwards to the version
            // that takes the limit first.
            return await AddTestData(testDataModel, testUpperLimit, isUploaded);
        }

        /// <summary>
        /// 添加测试数据
        /// </summary>
        /// <param name="testProductWithData">测试数据模型</param>
        /// <param name="isUploaded">是否已上传[缺省为false]</param>
        /// <returns>返回添加结果</returns>
        public async Task<DbResponse> AddTestData(TestProductWithData testProductWithData, int testUpperLimit = -1, bool isUploaded = false)
        {
            // Everything below, including product creation, runs in one transaction. A rejected or
            // failed call therefore leaves no new product, run, detail or queue row.
            using var db = new SqlSugarClient(_config);
            try
            {
                // 启动事务
                db.Ado.BeginTran();
                // This validation runs after the transaction has started, so returning here rolls
                // it back first.
                if (testProductWithData?.Product == null || testProductWithData.TestDatas == null)
                {
                    db.Ado.RollbackTran();
                    return new DbResponse(DbResponseCode.InvalidParameter, new Exception("测试数据不完整"));
                }

                // 插入或更新产品数据
                var product = await db.Queryable<TestProduct>()
                                   .FirstAsync(it => it.SerialNumber == testProductWithData.Product.SerialNumber);
                int productId;
                // The product is matched by serial number only. A new product receives just the
                // serial number; other fields of the input Product are not stored.
                if (product == null)
                {
                    productId = await db.Insertable(new TestProduct
                    {
                        SerialNumber = testProductWithData.Product.SerialNumber,
                    }).ExecuteReturnIdentityAsync();
                }
                else
                {
                    productId = product.Id;
                }

                // A limit of zero or below disables the check. Only stored Normal runs count, so
                // invalidated runs free up attempts.
                if (testUpperLimit > 0)
                {
                    var testCount = await db.Queryable<TestData>()
                                     .Where(it => it.ProductId == productId && it.DataStatus == "Normal")
                                     .CountAsync();
                    // The count covers runs already stored, not the ones in this batch. With limit
                    // 3 and three Normal runs the call is rejected, but with two Normal runs a
                    // batch of two is inserted in full.
                    if (testCount >= testUpperLimit)
                    {
                        // 回滚事务
                        db.Ado.RollbackTran();
                        return new DbResponse(DbResponseCode.InsertFailed, new Exception($"该产品测试次数已超过“{testUpperLimit}”次，已禁止继续测试"));
                    }
                }

                foreach (var testDataWithDetails in testProductWithData.TestDatas)
                {
                    // 插入主表数据
                    var mainData = testDataWithDetails.MainData;
                    // ProductId and GuidId are written onto the caller's objects, so after a
                    // successful call the input carries the product id and a freshly generated
                    // GUID.
                    mainData.ProductId = productId;
                    mainData.GuidId = Guid.NewGuid().ToString();   // 生成唯一标识
                    // The returned identity links this run's details and its upload entry.
                    var testDataId = await db.Insertable(mainData).ExecuteReturnIdentityAsync();

                    // 插入明细表数据（测试项目详情）
                    foreach (var detail in testDataWithDetails.Details)
                    {
                        // A run whose Details list is null throws here; the catch then rolls back
                        // the whole batch and reports InsertFailed.
                        detail.TestDataId = testDataId;
                    }

                    await db.Insertable(testDataWithDetails.Details).ExecuteCommandAsync();

                    // 已更新到远程服务器的，无需再进入上传队列，直接插入到UploadResult表
                    if (!isUploaded)
                    {
                        await db.Insertable(new UploadQueue
                        {
                            ProductId = productId,
                            TestDataId = testDataId,
                            CreateTime = DateTime.Now
                        }).ExecuteCommandAsync();
                    }
                    else
                    {
                        await db.Insertable(new UploadResult
                        {
                            ProductId = productId,
                            TestDataId = testDataId,
                            UploadTime = DateTime.Now,
                        }).ExecuteCommandAsync();
                    }
                }

                // 提交事务
                db.Ado.CommitTran();

                return new DbResponse("添加测试数据成功");
            }
            catch (Exception ex)
            {
                // 回滚事务
                db.Ado.RollbackTran();

                // Covers every failed insert or lookup; the rollback removes the product, runs,
                // details and queue rows added so far in this call.
                return new DbResponse(DbResponseCode.InsertFailed, ex, "数据添加异常");
            }
        }

        /// <summary>
        /// 获取上传队列中的所有项目
        /// </summary>
        /// <returns>返回上传队列数据</returns>
        public async Task<DbResponse<List<UploadQueue>>> GetUploadQueue()
        {
            using var db = new SqlSugarClient(_config);
            try
            {
                // Returns the whole queue table, unfiltered and unordered; an empty queue gives an
                // empty list with success.
                var uploadQueue = await db.Queryable<UploadQueue>().ToListAsync();
                return new DbResponse<List<UploadQueue>>(uploadQueue);
            }
            catch (Exception ex)
            {
                return new DbResponse<List<UploadQueue>>(DbResponseCode.QueryFailed, ex, "数据查询异常");
            }
        }

        /// <summary>
        /// 更新上传结果表
        /// </summary>
        /// <returns>返回更新结果</returns>
        public async Task<DbResponse> AddUploadResult(UploadQueue uploadQueue)
        {
            // Only the product and run ids of the queue item are used, not its own key.
            return await UpdateUploadResult(uploadQueue.ProductId, uploadQueue.TestDataId);
        }

        /// <summary>
        /// 更新上传结果表
        /// </summary>
        /// <returns>返回更新结果</returns>
        public async Task<DbResponse> UpdateUploadResult(int productId, int testDataId)
        {
            // The result insert and the queue delete share one transaction, so either both happen
            // or neither does.
            using var db = new SqlSugarClient(_config);
            try
            {
                // 启动事务
                db.Ado.BeginTran();

                // 将队列项目转换为上传结果
                await db.Insertable(new UploadResult
                {
                    ProductId = productId,
                    TestDataId = testDataId,
                    UploadTime = DateTime.Now,
                }).ExecuteCommandAsync();

                // 从上传队列中移除该项目
                await db.Deleteable<UploadQueue>()
                      .Where(it => it.ProductId == productId && it.TestDataId == testDataId)
                      .ExecuteCommandAsync();

                // 提交事务
                db.Ado.CommitTran();

                // The call succeeds even when no queue row matches, because the delete then just
                // removes zero rows. When several queue rows share the pair, all of them are
                // removed.
                return new DbResponse("上传结果更新成功");
            }
            catch (Exception ex)
            {
                // 回滚事务
                db.Ado.RollbackTran();
                // Any failure, including one in the delete, is reported as InsertFailed.
                return new DbResponse(DbResponseCode.InsertFailed, ex, "上传结果更新异常");
            }
        }

        #region 私有方法

        /// <summary>
        /// 根据查询模型创建查询表达式
        /// </summary>
        /// <param name="queryModel">查询模型</param>
        /// <returns>返回查询表达式</returns>
        private Expressionable<TestProduct> CreateExpression(TestProductQuery queryModel)
        {
            // Product conditions go straight onto TestProduct, while run conditions are gathered
            // separately and applied later through a TestData subquery.
            var productExpr = Expressionable.Create<TestProduct>();
            var testDataExpr = Expressionable.Create<TestData>();

            // Without a search condition, only the final subquery is added.
            if (queryModel.SearchCondition != null)
            {
                // The keyword is lowercased once and matched as a substring of either GuidId or
                // TicketNumber.
                var lowerKeyword = queryModel.SearchCondition.KeyWordLike?.ToLower();

                // Each AndIF adds its clause only when its test holds. The ticket range compares
                // strings, so a range from T100 to T200 includes T1000 as well as T150. A
                // QualifiedStatus of 合计 adds no status filter, 正常 selects Normal, and any other
                // value selects Invalid.
                testDataExpr = testDataExpr
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.TestStation), it => it.StationNumber.Contains(queryModel.SearchCondition.TestStation))
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.TestNumberDuration[0]), it => it.TicketNumber.CompareTo(queryModel.SearchCondition.TestNumberDuration[0]) >= 0)
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.TestNumberDuration[1]), it => it.TicketNumber.CompareTo(queryModel.SearchCondition.TestNumberDuration[1]) <= 0)
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.TestFinalResult), it => it.TestResult.Contains(queryModel.SearchCondition.TestFinalResult))
                    .AndIF(queryModel.SearchCondition != null && queryModel.SearchCondition.QualifiedStatus != "合计", it => it.DataStatus == (queryModel.SearchCondition.QualifiedStatus == "正常" ? "Normal" : "Invalid"))
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.KeyWordLike), it => it.GuidId.Contains(lowerKeyword) || it.TicketNumber.Contains(lowerKeyword));

                // The serial number is matched as a substring.
                productExpr = productExpr
                    .AndIF(queryModel.SearchCondition != null && !string.IsNullOrEmpty(queryModel.SearchCondition.SerialNumber), it => it.SerialNumber.Contains(queryModel.SearchCondition.SerialNumber));
            }

            // A product is listed only if at least one of its runs meets every run condition at
            // once. This also applies with no search condition, so products without runs do not
            // appear.
            productExpr.AndIF(true, it => SqlFunc.Subqueryable<TestData>().Where(testDataExpr.ToExpression()).Where(td => td.ProductId == it.Id).Any());
            return productExpr;
        }

        #endregion
    }
}
