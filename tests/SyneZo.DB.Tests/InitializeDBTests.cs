/*
 * Tests database initialization through the service against a real SQLite file, then reads that
 * file with a separate Dapper connection to check its tables, indexes, version row and any backup.
 * The cases are a new file initialized twice, a file in an older layout holding rows, a bare file
 * name, and a path that is a folder. Each case checks the result on disk or in the response, not
 * only that the call returned.
 */
using System.Data.SQLite;
using Dapper;
using SyneZo.DB.Enums;
using SyneZo.DB.Services;

namespace SyneZo.DB.Tests;

public class InitializeDBTests : ServiceTestBase
{
    /// <summary>
    /// A new connection is opened for each call, so the checks read the file on disk rather than
    /// going through the service's own connection.
    /// </summary>
    private List<T> Query<T>(string sql)
    {
        using var connection = new SQLiteConnection($"Data Source={DbPath}");
        return connection.Query<T>(sql).ToList();
    }

    [Fact]
    public async Task NewFile_GetsTablesAndOneVersionRow_AndRestartAddsNothing()
    {
        await InitAsync();
        await InitAsync();

        var tables = Query<string>("SELECT name FROM sqlite_master WHERE type = 'table'");
        // Superset lets the file hold further tables besides these seven.
        Assert.Superset(new HashSet<string> { "database_version", "test_product", "test_data", "test_data_detail",
            "data_unlock_record", "upload_queue", "upload_result" }, tables.ToHashSet());
        // Exactly one version row after two runs shows that the second initialization adds no row,
        // and a new file is recorded as coming from 0.0.0.
        Assert.Equal(["0.0.0 1.2.0"], Query<string>("SELECT version_previous || ' ' || version_last FROM database_version"));
        // Only the database file is in the folder, so a new file gets no station_*.db backup,
        // unlike the older file in the next test.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DbPath)!));
    }

    [Fact]
    public async Task OlderFile_IsBackedUp_AndUpgradedKeepingItsRows()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
        using (var connection = new SQLiteConnection($"Data Source={DbPath}"))
        {
            // The hand-made older layout has a unique index on serial_number and a test_data table
            // without ticket_number and data_status, with one product and one run in it.
            connection.Execute("""
                CREATE TABLE test_product (id INTEGER PRIMARY KEY AUTOINCREMENT, serial_number TEXT NOT NULL);
                CREATE UNIQUE INDEX idx_unique_serial_number ON test_product (serial_number);
                CREATE TABLE test_data (id INTEGER PRIMARY KEY AUTOINCREMENT, guid_id TEXT NOT NULL, product_id INTEGER,
                    start_time DATETIME, test_time INTEGER, test_result TEXT NOT NULL, station_number TEXT NOT NULL);
                INSERT INTO test_product (serial_number) VALUES ('OLD-1');
                INSERT INTO test_data (guid_id, product_id, start_time, test_time, test_result, station_number)
                    VALUES ('g-1', 1, '2024-01-01 08:00:00', 5, 'Pass', 'ST-01');
                """);
        }

        await InitAsync();

        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(DbPath)!, "station_*.db"));
        // sqlite_master holds NULL sql for indexes that SQLite makes itself for UNIQUE
        // constraints, so this LIKE only finds indexes made by CREATE INDEX, and the old
        // idx_unique_serial_number must be gone.
        Assert.Empty(Query<string>("SELECT name FROM sqlite_master WHERE type = 'index' AND sql LIKE '%UNIQUE%'"));
        // A file without a version table is also recorded as upgraded from 0.0.0.
        Assert.Equal(["0.0.0 1.2.0"], Query<string>("SELECT version_previous || ' ' || version_last FROM database_version"));
        // 旧行获得新列的默认值（data_status = 'Normal'），新表可以写入
        Assert.Equal(1, (await Service.GetProductTestNormalCount("OLD-1")).ResponseData);
        await AddAsync(Product("OLD-1", Run(ticket: "T1")));
        var data = (await Service.QueryProductionData("OLD-1")).ResponseData;
        // The new run carries ticket T1 and the old row has no ticket, and the assertion requires
        // the new run to come first in TestDatas.
        Assert.Equal(["T1", null], data.TestDatas.Select(t => t.MainData.TicketNumber));
    }

    [Fact]
    public async Task BareFileName_IsCreatedInTheWorkingFolder()
    {
        // A random name keeps parallel or repeated runs apart, and the finally block removes the
        // file even when an assertion fails.
        var fileName = $"synezo-{Guid.NewGuid():N}.db";
        try
        {
            Assert.True((await Service.InitializeDB(new SQLiteDBService(fileName))).IsSuccess);
            Assert.True(File.Exists(fileName));
        }
        finally
        {
            File.Delete(fileName);
        }
    }

    [Fact]
    public async Task PathThatCannotBeADatabase_GivesDBConnectionError()
    {
        Directory.CreateDirectory(Folder);

        // The folder exists as a directory, so opening it as a database fails, and the test
        // expects that failure as a response with DBConnectionError rather than as an exception.
        var response = await Service.InitializeDB(new SQLiteDBService(Folder));

        Assert.False(response.IsSuccess);
        Assert.Equal(DbResponseCode.DBConnectionError, response.ResponseCode);
    }
}
