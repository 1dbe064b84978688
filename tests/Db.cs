/*
 * Runs test SQL directly against the program's MySQL and SQL Server databases and reads the
 * program's log. Tests record LogLength before a job and pass it to LogSince afterwards, so they
 * see only the lines that job appended.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataPoolingService.Tests
{
    /// <summary>
    /// The test databases named in the tests' config.json, reached the way the program reaches them,
    /// and the program's desktop log. Values go in as parameters @p0, @p1, ...
    /// </summary>
    static class Db
    {
        /// <summary>
        /// Read once, from the current directory, when Db is first used, so a missing or malformed
        /// config.json fails every use of Db.
        /// </summary>
        static readonly dynamic config = JsonConvert.DeserializeObject(File.ReadAllText("config.json"));

        public static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "ScadaLog.txt");

        public static DataTable MySql(string sql, params object[] values)
        {
            return Fill(new MySqlDataAdapter(sql, (string)config.MySqlConnection), values);
        }

        public static DataTable Sql(string sql, params object[] values)
        {
            return Fill(new SqlDataAdapter(sql, (string)config.SqlConnection), values);
        }

        /// <summary>
        /// The adapter opens and closes its own connection, so each call runs on a fresh connection
        /// and returns whatever result set the SQL yields, empty for DELETE or INSERT.
        /// </summary>
        static DataTable Fill(DbDataAdapter adapter, object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                DbParameter parameter = adapter.SelectCommand.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i];
                adapter.SelectCommand.Parameters.Add(parameter);
            }
            var table = new DataTable();
            adapter.Fill(table);
            return table;
        }

        public static long LogLength()
        {
            // Returns 0 when no log exists yet, so a later LogSince reads the whole file from its
            // start.
            return File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
        }

        public static string LogSince(long length)
        {
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read))
            {
                // Skips what was already there, so only text appended after the recorded length is
                // returned.
                stream.Position = length;
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
