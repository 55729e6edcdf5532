/*
 * Keeps the program's settings and hot-folder list in one SQLite file. The constructor makes sure
 * both tables exist, so a new instance is ready for Read, Write and GetHotFolders at once. Every
 * public call goes through Execute, which opens a connection for that one command and disposes it
 * afterwards, so no connection is held between calls. Setting values pass through Newtonsoft JSON
 * both ways, which lets one Key/Value table hold values of any type.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using EventQRSender.Common.Entities;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace EventQRSender.Infrastructure.Database
{
    /// <summary>
    /// The program's SQLite file with the Setting and HotFolder tables, created when missing.
    /// Setting values are kept as JSON.
    /// </summary>
    public class SettingsDatabase
    {
        private readonly string _connectionString;

        public SettingsDatabase(string path)
        {
            _connectionString = new SqliteConnectionStringBuilder {DataSource = path}.ToString();
            // Both statements run in one command, and IF NOT EXISTS makes this harmless on an
            // existing file, whose rows are kept.
            Execute("CREATE TABLE IF NOT EXISTS Setting (Key TEXT NOT NULL PRIMARY KEY, Value TEXT);" +
                    "CREATE TABLE IF NOT EXISTS HotFolder (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, FolderPath TEXT)",
                command => command.ExecuteNonQuery());
        }

        /// <summary>
        /// The file that the config's SettingsDatabase names, else EventQRSender.sqlite beside the program.
        /// </summary>
        public static string ConfiguredPath => ConfigurationManager.AppSettings["SettingsDatabase"]
                                               ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventQRSender.sqlite");

        /// <summary>
        /// The stored value of the key, or the type's default when none is stored.
        /// </summary>
        public T Read<T>(string key)
        {
            var setting = Execute("SELECT Key, Value FROM Setting WHERE Key = $key", command =>
            {
                command.Parameters.AddWithValue("$key", key);
                using (var reader = command.ExecuteReader())
                    return reader.Read() ? new SettingValue {Key = reader.GetString(0), Value = reader.GetString(1)} : null;
            });
            // A missing key gives default(T): null for classes and nullable types such as
            // CloudKind?, zero for plain value types.
            return setting == null ? default(T) : JsonConvert.DeserializeObject<T>(setting.Value);
        }

        public void Write<T>(string key, T value)
        {
            var setting = new SettingValue {Key = key, Value = JsonConvert.SerializeObject(value)};
            // INSERT OR REPLACE overwrites the row of an existing key, so writing the same key
            // twice leaves only the last value.
            Execute("INSERT OR REPLACE INTO Setting (Key, Value) VALUES ($key, $value)", command =>
            {
                command.Parameters.AddWithValue("$key", setting.Key);
                command.Parameters.AddWithValue("$value", setting.Value);
                return command.ExecuteNonQuery();
            });
        }

        public IList<HotFolder> GetHotFolders()
        {
            // Ordered by the AUTOINCREMENT Id, so folders come back in the order their rows were
            // inserted.
            return Execute("SELECT Id, FolderPath FROM HotFolder ORDER BY Id", command =>
            {
                var folders = new List<HotFolder>();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        folders.Add(new HotFolder {Id = reader.GetInt32(0), FolderPath = reader.GetString(1)});
                return folders;
            });
        }

        /// <summary>
        /// The connection and command live only while run executes; run must finish reading before
        /// it returns, since both are disposed right after.
        /// </summary>
        private TResult Execute<TResult>(string sql, Func<SqliteCommand, TResult> run)
        {
            using (var connection = new SqliteConnection(_connectionString))
            {
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    return run(command);
                }
            }
        }
    }
}
