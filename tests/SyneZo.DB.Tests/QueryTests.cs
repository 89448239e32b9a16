/*
 * Checks the read side of the service against a fresh database in each test: the paged product
 * list and its search filters, the per-product view of runs and details, and the upload queue.
 * Each test calls InitAsync first, seeds products through AddAsync, then reads back through
 * Service and compares serial numbers, order and counts. The expected orders show that the list
 * returns the most recently added product first. SerialNumbersAsync runs most list queries, so
 * each of those also asserts a Success code.
 */
using SyneZo.DB.Enums;
using SyneZo.DB.Models;

namespace SyneZo.DB.Tests;

/// <summary>
/// 产品列表、产品数据与上传队列
/// </summary>
public class QueryTests : ServiceTestBase
{
    /// <summary>
    /// Fails the test unless the code is Success, then reduces the page to serial numbers in
    /// returned order so that whole sequences can be compared.
    /// </summary>
    private async Task<string[]> SerialNumbersAsync(TestProductQuery query)
    {
        var response = await Service.QueryProductionDataList(query);
        Assert.Equal(DbResponseCode.Success, response.ResponseCode);
        return [.. response.ResponseData.Select(p => p.SerialNumber)];
    }

    [Fact]
    public async Task List_PagesNewestFirst_WithTotalCount_AndLeavesOutProductsWithoutRuns()
    {
        await InitAsync();
        foreach (var serialNumber in new[] { "SN-1", "SN-2", "SN-3" })
        {
            await AddAsync(Product(serialNumber, Run()));
        }
        // SN-EMPTY has no run, so the TotalCount of 3 shows it is left out of both the count and
        // the pages.
        await AddAsync(Product("SN-EMPTY"));

        // Page 1 of size 2 holds the two most recently added products, SN-3 then SN-2, and page 2
        // holds the remaining SN-1, so PageIndex starts at 1.
        var page = await Service.QueryProductionDataList(new TestProductQuery { PageIndex = 1, PageSize = 2 });
        Assert.Equal(3, page.ResponseData.TotalCount);
        Assert.Equal(["SN-3", "SN-2"], page.ResponseData.Select(p => p.SerialNumber));
        Assert.Equal(["SN-1"], await SerialNumbersAsync(new TestProductQuery { PageIndex = 2, PageSize = 2 }));
    }

    [Fact]
    public async Task List_EachSearchConditionMemberFilters()
    {
        await InitAsync();
        await AddAsync(Product("SN-A1", Run("Pass", "ST-01", "T100")));
        await AddAsync(Product("SN-B1", Run("Fail", "ST-02", "T200")));
        await AddAsync(Product("SN-C1", Run("Pass", "ST-03", "T300")));
        // Invalidating SN-C1 lets the QualifiedStatus cases below separate it from the other two
        // products.
        await Service.SetProductTestDataInvalid("SN-C1");
        // The GUID of SN-A1's only run is used below to show that KeyWordLike matches on a prefix
        // of it.
        var guid = (await Service.QueryProductionData("SN-A1")).ResponseData.TestDatas[0].MainData.GuidId;

        Task<string[]> Search(TestProductSearchCondition condition) => SerialNumbersAsync(new TestProductQuery { SearchCondition = condition });
        // An empty condition returns all three products, including the invalidated SN-C1, newest
        // first.
        Assert.Equal(["SN-C1", "SN-B1", "SN-A1"], await Search(new TestProductSearchCondition()));
        Assert.Equal(["SN-B1"], await Search(new TestProductSearchCondition { SerialNumber = "B" }));
        Assert.Equal(["SN-B1"], await Search(new TestProductSearchCondition { TestStation = "ST-02" }));
        // The third argument of Run is the ticket number, so these bounds apply to tickets: T200
        // and T300 fall within T150 to T300 and T100 does not, so the upper bound is inclusive.
        Assert.Equal(["SN-C1", "SN-B1"], await Search(new TestProductSearchCondition { TestNumberDuration = ["T150", "T300"] }));
        // An empty lower bound leaves that side open, so only T100 falls at or below T150.
        Assert.Equal(["SN-A1"], await Search(new TestProductSearchCondition { TestNumberDuration = ["", "T150"] }));
        Assert.Equal(["SN-B1"], await Search(new TestProductSearchCondition { TestFinalResult = "Fail" }));
        Assert.Equal(["SN-B1", "SN-A1"], await Search(new TestProductSearchCondition { QualifiedStatus = "正常" }));
        Assert.Equal(["SN-C1"], await Search(new TestProductSearchCondition { QualifiedStatus = "无效" }));
        Assert.Equal(["SN-A1"], await Search(new TestProductSearchCondition { KeyWordLike = guid[..8] }));
        // "T3" matches only the ticket T300, so the keyword also searches ticket numbers.
        Assert.Equal(["SN-C1"], await Search(new TestProductSearchCondition { KeyWordLike = "T3" }));
    }

    [Fact]
    public async Task ProductData_RunsNewestFirst_DetailsInTestNumberOrder()
    {
        await InitAsync();
        var start = new DateTime(2026, 1, 1, 8, 0, 0);
        // The older run has ticket OLD and details added in the order 3, 1, 2; the newer run
        // starts an hour later and has no details.
        await AddAsync(Product("SN-A", Run(ticket: "OLD", start: start, detailNumbers: [3, 1, 2]), Run(ticket: "NEW", start: start.AddHours(1))));

        var data = (await Service.QueryProductionData("SN-A")).ResponseData;
        Assert.Equal("SN-A", data.Product.SerialNumber);
        // Runs come back newest start time first, and the old run's details are sorted by
        // TestNumber whatever their insert order.
        Assert.Equal(["NEW", "OLD"], data.TestDatas.Select(t => t.MainData.TicketNumber));
        Assert.Equal(start, data.TestDatas[1].MainData.StartTime);
        Assert.Equal([1, 2, 3], data.TestDatas[1].Details.Select(d => d.TestNumber));

        var unknown = await Service.QueryProductionData("SN-X");
        // An unknown serial number gives QueryFailed rather than an empty result.
        Assert.Equal(DbResponseCode.QueryFailed, unknown.ResponseCode);
    }

    [Fact]
    public async Task AddUploadResult_MovesRunFromQueueToResults()
    {
        await InitAsync();
        await AddAsync(Product("SN-A", Run(), Run()));

        // Each of the two new runs is queued for upload.
        var queue = (await Service.GetUploadQueue()).ResponseData;
        Assert.Equal(2, queue.Count);
        // Recording a result for the first entry should remove it from the queue and mark only
        // that run as uploaded.
        Assert.True((await Service.AddUploadResult(queue[0])).IsSuccess);

        Assert.Equal([queue[1].TestDataId], (await Service.GetUploadQueue()).ResponseData.Select(q => q.TestDataId));
        var runs = (await Service.QueryProductionData("SN-A")).ResponseData.TestDatas;
        Assert.Equal([queue[0].TestDataId], runs.Where(r => r.IsUploaded).Select(r => r.MainData.Id));
    }
}
