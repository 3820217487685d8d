using CatMQ.Service.Models.Data;
using System.Text.Json;

namespace CatMQ.Service.Configuration;

/// <summary>
/// The service's own settings files, kept in the data folder.
/// </summary>
public static class Configs
{
    private static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly Lock fileLock = new();

    /// <summary>
    /// Set once by Program from the DataPath setting.
    /// </summary>
    public static string DataPath { get; set; }

    /// <summary>
    /// Held by a caller across reading, changing and writing the accounts, so that two changes at
    /// the same time do not lose one of them.
    /// </summary>
    public static Lock.Scope EnterAccountsLock() => fileLock.EnterScope();

    private static string AccountsFile => Path.Combine(DataPath, "accounts.json");

    /// <summary>
    /// The accounts in accounts.json; a missing file reads as none.
    /// </summary>
    public static List<Account> GetAccounts()
    {
        lock (fileLock)
        {
            return File.Exists(AccountsFile)
                ? JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(AccountsFile), jsonOptions) ?? []
                : [];
        }
    }

    public static void PutAccounts(List<Account> accounts)
    {
        lock (fileLock)
        {
            Directory.CreateDirectory(DataPath);
            File.WriteAllText(AccountsFile, JsonSerializer.Serialize(accounts, jsonOptions));
        }
    }
}
