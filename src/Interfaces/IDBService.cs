/*
 * Sets up the database and returns its SqlSugar connection settings inside a DbResponse.
 */
using System.Threading.Tasks;
using SqlSugar;
using SyneZo.DB.Models;

namespace SyneZo.DB.Interfaces;

public interface IDBService
{
    public Task<DbResponse<ConnectionConfig>> InitializeDB();


}
