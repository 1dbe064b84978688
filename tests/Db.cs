using System;
using System.Data;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataPoolingService.Tests
{
    /// <summary>
    /// The test databases named in the tests' config.json, reached the way the program reaches them.
    /// </summary>
    static class Db
    {
        static readonly dynamic config = JsonConvert.DeserializeObject(File.ReadAllText("config.json"));

        public static DataTable MySql(string sql, params object[] values)
        {
            using (var connection = new MySqlConnection((string)config.MySqlConnection))
            using (var command = new MySqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                var table = new DataTable();
                new MySqlDataAdapter(command).Fill(table);
                return table;
            }
        }
    }
}
