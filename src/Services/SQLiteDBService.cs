/*
 * Prepares a SQLite database file and returns the connection settings that other services use to
 * reach it. InitializeDB makes sure the folder exists, then checks an existing file by reading the
 * newest row of the version table. A missing table, a different version string or any error while
 * checking marks the file for an upgrade. An upgrade copies the file to a time-stamped backup and
 * drops its unique indexes. SqlSugar's code-first step then builds the tables and indexes from the
 * entity attributes, and a version row is appended whenever the stored version differs.
 */
using SqlSugar;
using System.IO;
using SyneZo.DB.Enums;
using SyneZo.DB.Interfaces;
using SyneZo.DB.Models;

namespace SyneZo.DB.Services
{
    /// <summary>
    ///  SQLite数据库服务
    /// </summary>
    public class SQLiteDBService : IDBService
    {
        /// <summary>
        /// Used for the connection string, the file and folder checks, and the backup name; a
        /// relative path is resolved against the process's current directory.
        /// </summary>
        private string _databaseFilePath;
        // 当前数据库版本
        private string _databaseVersion = "1.2.0";

        /// <summary>
        /// （构造函数）SQLite数据库服务
        /// </summary>
        /// <param name="databaseFilePath">数据库文件路径</param>
        public SQLiteDBService(string databaseFilePath)
        {
            _databaseFilePath = databaseFilePath;
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        /// <returns></returns>
        public async Task<DbResponse<ConnectionConfig>> InitializeDB()
        {
            try
            {
                // InitKeyType.Attribute makes table, column and index definitions come from the
                // Sugar attributes on the entity classes.
                var config = new ConnectionConfig()
                {
                    ConnectionString = $"Data Source={_databaseFilePath};Version=3;",
                    DbType = DbType.Sqlite,
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute
                };

                // GetFullPath comes first because a bare name such as data.db has no directory
                // part, and an empty directory name cannot be created.
                var dataDirectory = Path.GetDirectoryName(Path.GetFullPath(_databaseFilePath));
                if (!Directory.Exists(dataDirectory))
                {
                    Directory.CreateDirectory(dataDirectory);
                }

                bool isExists = File.Exists(_databaseFilePath);
                bool needBackup = false;

                // Only an existing file is checked, so a new file never needs a backup and never
                // has its indexes dropped.
                if (isExists)
                {
                    try
                    {
                        using var dbCheck = new SqlSugarClient(config);
                        // 检查数据库是否包含版本表
                        var tableExists = dbCheck.DbMaintenance.IsAnyTable("database_version", false);
                        // A database without the version table is treated as an older layout and
                        // upgraded.
                        if (!tableExists)
                        {
                            needBackup = true;
                        }
                        else
                        {
                            // 检查数据库版本
                            var lastVersion = await dbCheck.Queryable<DatabaseVersion>()
                                .OrderBy(it => it.Id, OrderByType.Desc)
                                .FirstAsync();
                            // An empty version table yields "0.0.0", which never matches the
                            // current version and so also triggers the upgrade.
                            var dbVersionLast = lastVersion?.VersionLast ?? "0.0.0";
                            // Any difference counts, including a stored version higher than the
                            // current one.
                            if (dbVersionLast != _databaseVersion)
                            {
                                needBackup = true;
                            }
                        }
                    }
                    catch
                    {
                        // 如果数据库损坏或无法访问，标记需要备份
                        needBackup = true;
                    }

                    // 如果需要备份，复制数据库文件
                    if (needBackup)
                    {
                        // The copy is taken before anything writes to the file, so the backup
                        // holds the old schema and data.
                        CopyDateBaseFileAsync();
                    }
                }

                using var db = new SqlSugarClient(config);

                // 如果需要备份（版本升级），先删除唯一索引，让 InitTables 重建
                if (needBackup)
                {
                    // Runs before InitTables, so unique indexes from the old schema are gone;
                    // InitTables then creates the indexes declared on the current entities.
                    DropUniqueIndexes(db);
                }

                // 自动建表（创建主表、唯一索引、普通索引）
                db.CodeFirst.InitTables(
                    typeof(DatabaseVersion),
                    typeof(TestProduct),
                    typeof(TestData),
                    typeof(TestDataDetail),
                    typeof(DataUnlockRecord),
                    typeof(UploadQueue),
                    typeof(UploadResult)
                );

                // 插入或更新数据库版本信息
                var lastDb = await db.Queryable<DatabaseVersion>()
                    .OrderBy(it => it.Id, OrderByType.Desc)
                    .FirstAsync();
                // This is read again after InitTables because the version table may only now
                // exist. For a new file this gives "0.0.0", so the first row stores
                // VersionPrevious "0.0.0".
                var dbLastVersion = lastDb?.VersionLast ?? "0.0.0";
                if (dbLastVersion != _databaseVersion)
                {
                    await db.Insertable<DatabaseVersion>(new DatabaseVersion
                    {
                        VersionPrevious = dbLastVersion,
                        VersionLast = _databaseVersion,
                        UpdateTime = DateTime.Now
                    }).ExecuteCommandAsync();
                }

                // The caller receives the configuration rather than a client and builds its own
                // clients from it.
                return new DbResponse<ConnectionConfig>(config, "数据库初始化成功");
            }
            catch (Exception ex)
            {
                return new DbResponse<ConnectionConfig>(DbResponseCode.DBConnectionError, ex, "数据库初始化失败");
            }
        }

        /// <summary>
        /// 删除数据库所有唯一索引
        /// 用于数据库升级时移除旧的唯一约束
        /// </summary>
        private void DropUniqueIndexes(ISqlSugarClient db)
        {
            // The SQL finds indexes whose stored CREATE statement contains UNIQUE and skips
            // SQLite's own indexes, which have the sqlite_ name prefix. Every failure is
            // swallowed, so initialization still reaches InitTables.
            try
            {
                // 查询 SQLite 所有唯一约束索引
                var uniqueIndexes = db.Ado.SqlQuery<string>(
                    @"SELECT name FROM sqlite_master 
                      WHERE type='index' AND sql LIKE '%UNIQUE%' AND name NOT LIKE 'sqlite_%'");

                if (uniqueIndexes != null && uniqueIndexes.Count > 0)
                {
                    foreach (var indexName in uniqueIndexes)
                    {
                        // Each index is dropped on its own, so one failure does not stop the rest.
                        // Double quotes inside a name are doubled, so the name stays one quoted
                        // identifier.
                        try
                        {
                            // 删除唯一索引
                            db.Ado.ExecuteCommand($"DROP INDEX IF EXISTS \"{indexName?.Replace("\"", "\"\"")}\"");
                        }
                        catch
                        {
                            // 忽略删除索引失败的情况
                        }
                    }
                }
            }
            catch
            {
                // 忽略查询失败的情况
            }
        }

        /// <summary>
        /// 复制数据库文件，添加日期后缀
        /// </summary>
        public void CopyDateBaseFileAsync()
        {
            try
            {
                if (File.Exists(_databaseFilePath))
                {
                    var dbFileName = Path.GetFileNameWithoutExtension(_databaseFilePath);
                    var dbFileExtension = Path.GetExtension(_databaseFilePath);
                    // For data.db the backup is data_yyyyMMddHHmmss.db in the same folder. A
                    // second backup within the same second targets an existing file, so File.Copy
                    // throws without overwriting, and the empty catch keeps the first backup.
                    var newDatabaseBackupPath = Path.Combine(Path.GetDirectoryName(_databaseFilePath)!, $"{dbFileName}_{DateTime.Now.ToString("yyyyMMddHHmmss")}{dbFileExtension}");
                    File.Copy(_databaseFilePath, newDatabaseBackupPath);
                }
            }
            catch
            {
            }
        }
    }
}
