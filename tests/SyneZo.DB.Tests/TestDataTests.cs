/*
 * Tests the write side of the service: adding products with runs, per-product test counts, the run
 * limit, and invalidating a product's runs. The tests seed data through AddAsync, or call
 * AddTestData directly when checking refusals, then read back with the query, count and queue
 * methods. The expected results show that invalidated runs leave the normal count but stay in the
 * total, and that a refused add stores nothing.
 */
using SyneZo.DB.Enums;
using SyneZo.DB.Models;

namespace SyneZo.DB.Tests;

/// <summary>
/// 添加测试数据、测试次数与数据作废
/// </summary>
public class TestDataTests : ServiceTestBase
{
    [Fact]
    public async Task AddTestData_ReusesProduct_AndQueuesOrRecordsEachRun()
    {
        await InitAsync();

        await AddAsync(Product("SN-A", Run(detailNumbers: [1, 2]), Run()));
        // Adding SN-A again through the bool overload keeps one product. Runs added through
        // AddAsync are queued, so the one uploaded run among the three is this one.
        Assert.True((await Service.AddTestData(Product("SN-A", Run()), true)).IsSuccess);

        Assert.Equal(1, (await Service.QueryProductionDataList(new TestProductQuery())).ResponseData.TotalCount);
        var runs = (await Service.QueryProductionData("SN-A")).ResponseData.TestDatas;
        // Three distinct GUIDs show that each run gets its own identifier, even under the same
        // product.
        Assert.Equal(3, runs.Select(r => r.MainData.GuidId).Distinct().Count());
        Assert.Equal(1, runs.Count(r => r.IsUploaded));
        var details = runs.Single(r => r.Details.Count > 0).Details;
        Assert.Equal([1, 2], details.Select(d => d.TestNumber));
        // Details built without a standard limit read back as "-".
        Assert.All(details, d => Assert.Equal("-", d.StandardLimit));
        var queue = (await Service.GetUploadQueue()).ResponseData;
        // Compared without regard to order, the queue holds exactly the runs that are not
        // uploaded.
        Assert.Equal(runs.Where(r => !r.IsUploaded).Select(r => r.MainData.Id).Order(), queue.Select(q => q.TestDataId).Order());
    }

    [Fact]
    public async Task AddTestData_UpperLimit_CountsOnlyNormalRuns()
    {
        await InitAsync();
        await AddAsync(Product("SN-A", Run(), Run()));

        // With a limit of 2 and two normal runs, a third run is refused with InsertFailed, and the
        // message contains the limit.
        var refused = await Service.AddTestData(Product("SN-A", Run()), 2);
        Assert.Equal(DbResponseCode.InsertFailed, refused.ResponseCode);
        Assert.Contains("2", refused.ResponseErrorDetail);

        // Invalidation brings the normal count to 0, so the same limit now admits the run; the
        // total still counts the two invalid runs, which gives 3.
        await Service.SetProductTestDataInvalid("SN-A");
        await AddAsync(Product("SN-A", Run()), 2);
        Assert.Equal(3, (await Service.GetProductTestCount("SN-A")).ResponseData);
    }

    [Fact]
    public async Task AddTestData_RefusesIncompleteOrInvalidData_AndStoresNothing()
    {
        await InitAsync();

        // A missing product and a product with no runs are parameter errors, and a run whose
        // result is "Unknown" is refused as InsertFailed.
        Assert.Equal(DbResponseCode.InvalidParameter, (await Service.AddTestData(new TestProductWithData { TestDatas = [Run()] }, 0)).ResponseCode);
        Assert.Equal(DbResponseCode.InvalidParameter, (await Service.AddTestData(new TestProductWithData { Product = new TestProduct { SerialNumber = "SN-A" } }, 0)).ResponseCode);
        Assert.Equal(DbResponseCode.InsertFailed, (await Service.AddTestData(Product("SN-A", Run(), Run("Unknown")), 0)).ResponseCode);

        // Nothing from the refused batch persists: the product is unknown and the queue is empty,
        // so even its valid first run was not kept.
        Assert.Equal(DbResponseCode.QueryFailed, (await Service.QueryProductionData("SN-A")).ResponseCode);
        Assert.Empty((await Service.GetUploadQueue()).ResponseData);
    }

    [Fact]
    public async Task Counts_AllRuns_NormalRuns_ZeroWithoutRuns_AndQueryFailedWhenTheReadFails()
    {
        await InitAsync();
        await AddAsync(Product("SN-A", Run(), Run()));
        await Service.SetProductTestDataInvalid("SN-A");
        await AddAsync(Product("SN-A", Run()));
        await AddAsync(Product("SN-EMPTY"));

        // The total of 3 counts the two invalidated runs plus the later run, while the normal
        // count holds only the later run.
        Assert.Equal(3, (await Service.GetProductTestCount("SN-A")).ResponseData);
        Assert.Equal(1, (await Service.GetProductTestNormalCount("SN-A")).ResponseData);
        foreach (var serialNumber in new[] { "SN-EMPTY", "SN-UNKNOWN" })
        {
            // A product with no runs and an unknown product both give 0; the response code is not
            // checked here.
            Assert.Equal(0, (await Service.GetProductTestCount(serialNumber)).ResponseData);
            Assert.Equal(0, (await Service.GetProductTestNormalCount(serialNumber)).ResponseData);
        }

        // 数据库文件丢失后读取失败，两种计数都答 QueryFailed
        File.Delete(DbPath);
        Assert.Equal(DbResponseCode.QueryFailed, (await Service.GetProductTestCount("SN-A")).ResponseCode);
        Assert.Equal(DbResponseCode.QueryFailed, (await Service.GetProductTestNormalCount("SN-A")).ResponseCode);
    }

    [Fact]
    public async Task SetInvalid_WithUnlockGuid_InvalidatesAll_AndRefusesTheSameGuidForTheProduct()
    {
        await InitAsync();
        await AddAsync(Product("SN-A", Run(), Run()));
        await AddAsync(Product("SN-B", Run()));
        var guid = Guid.NewGuid().ToString();

        // Every run of SN-A becomes "Invalid" when an unlock GUID is supplied.
        Assert.True((await Service.SetProductTestDataInvalid("SN-A", guid)).IsSuccess);
        var runs = (await Service.QueryProductionData("SN-A")).ResponseData.TestDatas;
        Assert.All(runs, r => Assert.Equal("Invalid", r.MainData.DataStatus));

        // Using the same GUID again on SN-A is refused as QueryFailed with a message saying it is
        // in use, yet SN-B accepts it, so reuse is checked per product.
        var reused = await Service.SetProductTestDataInvalid("SN-A", guid);
        Assert.Equal(DbResponseCode.QueryFailed, reused.ResponseCode);
        Assert.Contains("被使用", reused.ResponseErrorDetail);
        // SN-A's invalidation leaves SN-B's run untouched.
        Assert.Equal(1, (await Service.GetProductTestNormalCount("SN-B")).ResponseData);
        Assert.True((await Service.SetProductTestDataInvalid("SN-B", guid)).IsSuccess);
    }

    [Fact]
    public async Task SetInvalid_RefusesEmptyInput_AndUnknownProduct()
    {
        await InitAsync();

        // An empty serial number or an empty GUID is a parameter error in either overload.
        Assert.Equal(DbResponseCode.InvalidParameter, (await Service.SetProductTestDataInvalid("")).ResponseCode);
        Assert.Equal(DbResponseCode.InvalidParameter, (await Service.SetProductTestDataInvalid("", "guid")).ResponseCode);
        Assert.Equal(DbResponseCode.InvalidParameter, (await Service.SetProductTestDataInvalid("SN-A", "")).ResponseCode);
        // Both overloads report an unknown product with the same code and message.
        foreach (var response in new[] { await Service.SetProductTestDataInvalid("SN-X"), await Service.SetProductTestDataInvalid("SN-X", "guid") })
        {
            Assert.Equal(DbResponseCode.QueryFailed, response.ResponseCode);
            Assert.Equal("未找到对应的产品", response.ResponseErrorDetail);
        }
    }
}
