/*
 * Gives each test its own SQLite database file under a unique temp folder, plus helpers that
 * initialise the service, build products and runs, and add them while asserting success. Service
 * is created with each test instance, and InitAsync points it at the database file at DbPath.
 * Dispose deletes the whole folder afterwards.
 */
using SyneZo.DB.Interfaces;
using SyneZo.DB.Models;
using SyneZo.DB.Services;

namespace SyneZo.DB.Tests;

/// <summary>
/// 每个测试使用临时文件夹中的新数据库文件
/// </summary>
public abstract class ServiceTestBase : IDisposable
{
    /// <summary>
    /// A new GUID for each instance keeps tests from sharing a database, and the "N" format leaves
    /// no dashes in the folder name.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "synezo-db-tests", Guid.NewGuid().ToString("N"));
    protected readonly IDBOperateService Service = new SqlSugarOperateService();

    protected string DbPath => Path.Combine(Folder, "data", "station.db");

    protected async Task InitAsync() => Assert.True((await Service.InitializeDB(new SQLiteDBService(DbPath))).IsSuccess);

    protected static TestProductWithData Product(string serialNumber, params TestDataWithDetails[] runs) =>
        new() { Product = new TestProduct { SerialNumber = serialNumber }, TestDatas = [.. runs] };

    /// <summary>
    /// By default a run passes at station ST-01, with no ticket and no details, and its start time
    /// falls back to the current time.
    /// </summary>
    protected static TestDataWithDetails Run(string result = "Pass", string station = "ST-01", string? ticket = null,
        DateTime? start = null, params int[] detailNumbers) =>
        new()
        {
            MainData = new TestData
            {
                StartTime = start ?? DateTime.Now, TestTime = 10, TestResult = result, StationNumber = station, TicketNumber = ticket
            },
            Details = [.. detailNumbers.Select(n => new TestDataDetail
            {
                TestNumber = n, TestItem = "Item" + n, LowerLimit = "0", UpperLimit = "10", TestValue = "5", ValueUnit = "V", TestResult = "Pass"
            })]
        };

    /// <summary>
    /// When the helper is called without a limit, it passes -1 as testUpperLimit.
    /// </summary>
    protected async Task AddAsync(TestProductWithData product, int testUpperLimit = -1) =>
        Assert.True((await Service.AddTestData(product, testUpperLimit)).IsSuccess);

    public void Dispose()
    {
        // The folder may not exist if no database file was created; the recursive delete removes
        // the database file along with it.
        if (Directory.Exists(Folder))
        {
            Directory.Delete(Folder, true);
        }
    }
}
