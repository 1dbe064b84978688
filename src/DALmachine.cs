using System;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;

namespace DataPoolingService
{
    /// <summary>
    /// Copies today's machine_production rows from SQL Server to MySQL, but only when MySQL holds
    /// no row at all for today.
    /// </summary>
    class DALmachine
    {

        ConnectionClass ConnectionClass = new ConnectionClass();
        Logger Logger = new Logger();

        SqlCommand sqlCommand = new SqlCommand();
        DataTable dataTable = new DataTable();
        SqlDataAdapter SqlDataAdapter = new SqlDataAdapter();
        private MySqlCommand  MySqlCommand = new MySqlCommand();

        bool check = false;
        /// <summary>
        /// Static fields are shared by every instance and are overwritten for each row.
        /// </summary>
        static int machine_id;
        static double hrs;
        static int count;
        static double efficiency;
        static DateTime date;

        public void executeProcess()
        {
            try
            {
                ConnectionClass.OpenConnection();

                // The day is taken from the SQL Server clock, while CheckRecordExist uses the
                // MySQL clock through CURDATE(), so both servers must agree on the date.
                string query = "Select * from machine_production a where CONVERT(date,a.reading_timestamp)= CONVERT(date,GETDATE())";

                sqlCommand = new SqlCommand(query, ConnectionClass.connection);
                SqlDataAdapter.SelectCommand = sqlCommand;
                // dataTable is a field and is not cleared, so a second executeProcess on the same
                // instance appends to the rows of the earlier run.
                SqlDataAdapter.Fill(dataTable);

                ConnectionClass.CloseConnection();

                if (dataTable.Rows.Count > 0)
                {
                    // All or nothing per day: one existing row for today skips the whole batch, so
                    // rows added in SQL Server later that day are not copied.
                    if (!CheckRecordExist())
                    {
                        InsertingData(dataTable);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception ends the run with a message on the console.
                Console.WriteLine("Error: " + ex.Message);
                ConnectionClass.CloseConnection();
            }


        }

        private bool CheckRecordExist()
        {
            try
            {
                // Open the MySQL connection
                ConnectionClass.OpenConnectionMysql();

                // The SQL query
                string query = @"  SELECT * FROM machine_production WHERE DATE(reading_timestamp) = CURDATE() limit 1";

                // Create the MySQL command
                MySqlCommand cmd = new MySqlCommand(query, ConnectionClass.MySqlConnection);

                // Execute the query
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    // Check if there are any rows in the result set
                    if (reader.HasRows)
                    {
                        // Data exists for today
                        check = true;
                        return true;
                    }
                }

                // No data exists for today
                check = false;
                return false;
            }
            catch (Exception ex)
            {
                // Handle any exceptions that may occur
                Console.WriteLine("Error: " + ex.Message);
                // A failed check ends the run, so today's rows are not inserted on a guess.
                throw;
            }
            finally
            {
                // Ensure the connection is always closed
                ConnectionClass.CloseConnectionMysql();
            }
        }

        private void InsertingData(DataTable dt)
        {
            try
            {
                ConnectionClass.OpenConnectionMysql();

                // One transaction for the day's rows: a failure leaves none of them behind.
                using (MySqlTransaction transaction = ConnectionClass.MySqlConnection.BeginTransaction())
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        machine_id = Convert.ToInt32(row["machine_id"]);
                        hrs = Convert.ToDouble(row["hrs"]);
                        count = Convert.ToInt32(row["count"]);
                        efficiency = Convert.ToDouble(row["efficiency"]);
                        date = Convert.ToDateTime(row["reading_timestamp"]);
                        // Sent as text in a form MySQL parses as DATETIME; fractional seconds are
                        // dropped.
                        string formattedDate = date.ToString("yyyy-MM-dd HH:mm:ss");

                        string query = "INSERT INTO machine_production (machine_id, hrs, count, efficiency, reading_timestamp) VALUES (@machine_id, @hrs, @count, @efficiency, @date)";

                        using (MySqlCommand cmd = new MySqlCommand(query, ConnectionClass.MySqlConnection, transaction))
                        {
                            cmd.Parameters.AddWithValue("@machine_id", machine_id);
                            cmd.Parameters.AddWithValue("@hrs", hrs);
                            cmd.Parameters.AddWithValue("@count", count);
                            cmd.Parameters.AddWithValue("@efficiency", efficiency);
                            cmd.Parameters.AddWithValue("@date", formattedDate);

                            // Execute the query
                            cmd.ExecuteNonQuery();
                        }
                    }

                    transaction.Commit();
                }

                ConnectionClass.CloseConnectionMysql();
            }
            catch (Exception ex)
            {
                // A failure mid-loop rolls back the earlier rows, so a later run copies the day
                // whole.
                Console.WriteLine("Error: " + ex.Message);
                ConnectionClass.CloseConnectionMysql();
            }
        }



    }
}
