// 示例：测试工位程序对 SyneZo.DB 的调用过程。用法：dotnet run --project example -- <数据库文件>
using SyneZo.DB.Interfaces;
using SyneZo.DB.Models;
using SyneZo.DB.Services;

// The script needs exactly one argument, the path of the database file; with none or more than one
// it prints the usage line and exits with code 1.
if (args.Length != 1)
{
    Console.WriteLine("用法: dotnet run --project example -- <数据库文件>");
    return 1;
}

// Every later call in this script goes through this one service object, and InitializeDB is the
// first of them, opened on the SQLite file named by the argument.
IDBOperateService service = new SqlSugarOperateService();
Print("初始化数据库", await service.InitializeDB(new SQLiteDBService(args[0])));

// SN-0001 gets two runs on station ST-01, a passing one with two detail rows and a failing one
// whose voltage 13.9 lies above the 12.5 upper limit.
Print("添加测试数据 SN-0001（两次测试）", await service.AddTestData(Product("SN-0001",
    Run("Pass", "ST-01", "T1001", Detail(1, "电压", "12.1", "V", "11.5", "12.5", "Pass"), Detail(2, "电流", "0.52", "A", "0.4", "0.6", "Pass")),
    Run("Fail", "ST-01", "T1002", Detail(1, "电压", "13.9", "V", "11.5", "12.5", "Fail"))), 5));
Print("添加测试数据 SN-0002（一次测试）", await service.AddTestData(Product("SN-0002",
    Run("Pass", "ST-02", "T2001", Detail(1, "电压", "12.0", "V", "11.5", "12.5", "Pass"))), 5));

var count = await service.GetProductTestCount("SN-0001");
Print("SN-0001 测试次数", count, count.ResponseData);
// The plain count and the normal count are asked for the same serial number, so the two printed
// values can be compared; the normal count is asked again for SN-0002 after its data is made
// invalid.
var normalCount = await service.GetProductTestNormalCount("SN-0001");
Print("SN-0001 正常测试次数", normalCount, normalCount.ResponseData);

// The first query asks for page 1 with 10 rows and no filter, while the second sets only a station
// filter and leaves PageIndex and PageSize at the values TestProductQuery gives them.
foreach (var query in new[]
         {
             new TestProductQuery { PageIndex = 1, PageSize = 10 },
             new TestProductQuery { SearchCondition = new TestProductSearchCondition { TestStation = "ST-02" } }
         })
{
    var list = await service.QueryProductionDataList(query);
    // The null-conditional and empty-list fallbacks keep the line printable when a call fails and
    // ResponseData is null, so only the total and the serial numbers of a successful page appear.
    Print($"产品列表（工位筛选: {query.SearchCondition?.TestStation ?? "无"}）", list,
        $"TotalCount={list.ResponseData?.TotalCount}: " + string.Join(", ", list.ResponseData?.Select(p => p.SerialNumber) ?? []));
}

var data = await service.QueryProductionData("SN-0001");
Print("SN-0001 测试数据", data);
foreach (var run in data.ResponseData?.TestDatas ?? [])
{
    Console.WriteLine($"    {run.MainData.GuidId} {run.MainData.StartTime:yyyy-MM-dd HH:mm:ss} {run.MainData.TestResult} " +
                      $"{run.MainData.StationNumber} {run.MainData.TicketNumber} {run.MainData.DataStatus} 已上传={run.IsUploaded}");
    foreach (var detail in run.Details)
    {
        Console.WriteLine($"        {detail.TestNumber}. {detail.TestItem} {detail.TestValue}{detail.ValueUnit} " +
                          $"[{detail.LowerLimit}, {detail.UpperLimit}] {detail.TestResult}");
    }
}

// The queue is printed, its first item is marked as uploaded, and the queue is printed again so
// the two listings show the effect; with an empty queue both later steps are skipped.
var queue = await PrintUploadQueue();
if (queue.Count > 0)
{
    Print("标记第一项已上传", await service.AddUploadResult(queue[0]));
    await PrintUploadQueue();
}

var unlockGuid = Guid.NewGuid().ToString();
Print($"SN-0002 数据作废（解锁码 {unlockGuid}）", await service.SetProductTestDataInvalid("SN-0002", unlockGuid));
// The same unlock code is passed a second time so that the printed response shows how a repeated
// code is answered; nothing here checks the outcome.
Print("同一解锁码再次使用", await service.SetProductTestDataInvalid("SN-0002", unlockGuid));
var invalidCount = await service.GetProductTestNormalCount("SN-0002");
Print("SN-0002 正常测试次数", invalidCount, invalidCount.ResponseData);
return 0;

// The local function captures the service and returns the items, or an empty list when
// ResponseData is null, so the caller can test Count and take the first item.
async Task<List<UploadQueue>> PrintUploadQueue()
{
    var response = await service.GetUploadQueue();
    var items = response.ResponseData ?? [];
    Print("上传队列", response, string.Join(", ", items.Select(q => $"产品{q.ProductId}/数据{q.TestDataId}")));
    return items;
}

// Each line shows the response code as a number and as its name, then the message in quotes; the
// error detail and the data are appended only when they are not null.
static void Print(string step, DbResponse response, object? data = null)
{
    Console.WriteLine($"{step}: {(int)response.ResponseCode} {response.ResponseCode} \"{response.ResponseInfo}\"" +
                      (response.ResponseErrorDetail == null ? "" : $" 错误: {response.ResponseErrorDetail}") +
                      (data == null ? "" : $" => {data}"));
}

static TestProductWithData Product(string serialNumber, params TestDataWithDetails[] runs) =>
    new() { Product = new TestProduct { SerialNumber = serialNumber }, TestDatas = [.. runs] };

// Every run gets the current time as StartTime and a TestTime of 30, and every detail row built by
// Detail gets a TestTime of 1, so only the arguments differ between runs.
static TestDataWithDetails Run(string result, string station, string ticket, params TestDataDetail[] details) =>
    new()
    {
        MainData = new TestData { StartTime = DateTime.Now, TestTime = 30, TestResult = result, StationNumber = station, TicketNumber = ticket },
        Details = [.. details]
    };

static TestDataDetail Detail(int number, string item, string value, string unit, string lower, string upper, string result) =>
    new() { TestNumber = number, TestTime = 1, TestItem = item, LowerLimit = lower, UpperLimit = upper, TestValue = value, ValueUnit = unit, TestResult = result };
