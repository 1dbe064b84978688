/*
 * Reads the SQL Server and MySQL connection strings from config.json when constructed and keeps
 * one connection for each database in public fields. Callers open a connection, run commands
 * through the field directly, then close it. Open and close errors are shown in a message box and
 * swallowed rather than thrown.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace DataPoolingService
{
    class ConnectionClass
    {
        public string connectionStringMySql;
        public string connectionStringSql;

        public SqlConnection connection = null;
        public MySqlConnection MySqlConnection = null;

        /// <summary>
        /// Reads config.json on every construction, so each owner gets its own copy of the strings;
        /// a missing or malformed file makes construction throw.
        /// </summary>
        public ConnectionClass()
        {
            LoadConnectionStrings();
        }

        // Load connection strings from the config.json file
        public void LoadConnectionStrings()
        {
            // A relative path, resolved against the process's current working directory.
            string filePath = "config.json";  // Path to your config file
            string json = File.ReadAllText(filePath);  // Read the JSON file

            var config = JsonConvert.DeserializeObject<Config>(json);  // Deserialize the JSON content

            // Assign the connection strings to the variables
            connectionStringMySql = config.MySqlConnection;
            connectionStringSql = config.SqlConnection;
        }

        public void OpenConnection()
        {
            try
            {
                // Each call replaces the field with a new connection.
                connection = new SqlConnection(connectionStringSql);
                connection.Open();
            }
            catch (Exception ex)
            {
                // The error is shown and swallowed, so the caller carries on and its next command
                // on this connection fails there instead.
                MessageBox.Show("Error opening connection: " + ex.Message);
            }
        }

        public void CloseConnection()
        {
            try
            {
                if (connection != null)
                    connection.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error closing connection: " + ex.Message);
            }
        }

        public void OpenConnectionMysql()
        {
            try
            {
                MySqlConnection = new MySqlConnection(connectionStringMySql);
                MySqlConnection.Open();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error opening connection: " + ex.Message);
            }
        }

        public void CloseConnectionMysql()
        {
            try
            {
                if (MySqlConnection != null)
                    MySqlConnection.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error closing connection: " + ex.Message);
            }
        }

        // Define a class for holding the configuration data
        public class Config
        {
            public string MySqlConnection { get; set; }
            public string SqlConnection { get; set; }
        }
    }
}
