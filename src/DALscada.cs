/*
 * Moves today's utility sub-meter readings from SQL Server into MySQL, computes day-over-day
 * differences for solar meters in MySQL, and replaces the SQL Server meter list with the one held
 * in MySQL. Each instance owns one ConnectionClass, so every step uses its two connection fields,
 * opening and closing them around the work. The dataTable field is shared by the jobs, and each
 * job loads a new table into it before use. The row fields are static, so all instances share
 * them. InsertReadingDiff finds rows to update only after GetAndInsertData has put today's
 * readings into MySQL.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.SqlClient;

namespace DataPoolingService
{
    class DALscada
    {

        /// <summary>
        /// Built with the instance, so config.json is read when DALscada is created, and a missing
        /// file makes that construction throw.
        /// </summary>
        ConnectionClass ConnectionClass = new ConnectionClass();
        Logger Logger = new Logger();

        SqlCommand sqlCommand = new SqlCommand();
        DataTable dataTable = new DataTable();
        SqlDataAdapter SqlDataAdapter = new SqlDataAdapter();
        private MySqlCommand MySqlCommand = new MySqlCommand();

        /// <summary>
        /// Gate read by InsertReadingDiff; only CheckRecordExist sets it, to true when MySQL
        /// already holds a reading dated today.
        /// </summary>
        bool check = false;
        /// <summary>
        /// Hold the current row's values while InsertingData works; being static they are shared by
        /// all instances and keep their last values after the loop.
        /// </summary>
        static int site_id;
        static int uom_id;
        static int meter_id;
        static string meter_no;
        static double units;
        static DateTime date;

        static string reading_method;

        public void GetAndInsertData()
        {
            try
            {
                ConnectionClass.OpenConnection();

                // The join with utility_sub_meter supplies reading_method, which picks the target
                // column in InsertingData; only readings dated today by the SQL Server clock are
                // taken.
                string query = "Select b.reading_method,a.* from utility_sub_meter_reading a ,utility_sub_meter b  WHERE CONVERT(date, date) = CONVERT(date, GETDATE()) and a.meter_id = b.meter_id";

                sqlCommand = new SqlCommand(query, ConnectionClass.connection);
                SqlDataAdapter.SelectCommand = sqlCommand;
                // A new table on each call, so a second run on the same instance does not append
                // to the first run's rows.
                dataTable = new DataTable();
                SqlDataAdapter.Fill(dataTable);

                ConnectionClass.CloseConnection();

                if (dataTable.Rows.Count > 0)
                {
                    InsertingData(dataTable);
                }
                else
                {
                    // An empty result is written to the desktop log; failures caught below go to
                    // the console.
                    Logger.NotFoundLog();
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                ConnectionClass.CloseConnection();
            }


        }

        /// <summary>
        /// Returns true when MySQL holds any reading timestamped today; on an error it prints the
        /// message and returns false, the same answer as no rows, and the connection is closed in
        /// every case.
        /// </summary>
        private bool CheckRecordExist()
        {
            try
            {
                // Open the MySQL connection
                ConnectionClass.OpenConnectionMysql();

                // The SQL query
                string query = @"SELECT * FROM utility_sub_meter_reading WHERE DATE(reading_timestamp) = CURDATE() limit 1";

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
                return false;
            }
            finally
            {
                // Ensure the connection is always closed
                ConnectionClass.CloseConnectionMysql();
            }
        }

        /// <summary>
        /// Each row has its own try, so a bad row is logged and the rest still go in; with no
        /// transaction, rows already inserted stay when a later row fails.
        /// </summary>
        private void InsertingData(DataTable dt)
        {
            try
            {
                // StartLogEvent stamps the time the Logger was created, which is when this
                // DALscada was built, not this moment.
                Logger.StartLogEvent();
                ConnectionClass.OpenConnectionMysql();


                foreach (DataRow row in dt.Rows)
                {
                    try
                    {
                        // Fields are assigned in this order; if a conversion throws, the fields
                        // after it still hold the previous row's values, and those are what
                        // RowFailedLog writes.
                        meter_id = Convert.ToInt32(row["meter_id"]);

                        meter_no = row["meter_number"].ToString();
                        site_id = Convert.ToInt32(row["site_id"]);
                        uom_id = Convert.ToInt32(row["uom_id"]);
                        units = Convert.ToDouble(row["units"]);
                        date = Convert.ToDateTime(row["date"]);

                        //Formatting Date to yyyy-MM-dd HH:mm:ss 

                        string formattedDate = date.ToString("yyyy-MM-dd HH:mm:ss");



                        // Duplicate guard per meter and calendar day: a meter with any reading on
                        // that day in MySQL is skipped, whatever its time or units. For example, a
                        // second run on the same day finds a count of 1 for every meter the first
                        // run inserted and logs each as already existing.
                        string checkQuery = "SELECT COUNT(*) FROM utility_sub_meter_reading WHERE meter_id = @meter_id  AND DATE(reading_timestamp) = DATE(@date)";
                        using (MySqlCommand checkCommand = new MySqlCommand(checkQuery, ConnectionClass.MySqlConnection))
                        {
                            checkCommand.Parameters.AddWithValue("@meter_id", meter_id);
                            checkCommand.Parameters.AddWithValue("@site_id", site_id);
                            checkCommand.Parameters.AddWithValue("@date", formattedDate);

                            // Execute the query and check if the row exists
                            int rowCount = Convert.ToInt32(checkCommand.ExecuteScalar());

                            if (rowCount == 0)
                            {
                                reading_method = row["reading_method"].ToString();


                                string query;

                                // Exact, case-sensitive match: CONSUMPTION sends the value to
                                // reading_diff, and every other value, empty included, sends it to
                                // reading; the same @units feeds either column.
                                if (reading_method == "CONSUMPTION")
                                {
                                    query = "INSERT INTO utility_sub_meter_reading (meter_id, meter_number, site_id, uom_id, reading_diff, reading_timestamp) VALUES (@meter_id, @meter_no, @site_id, @uom_id, @units, @date)";
                                }
                                else
                                {
                                    query = "INSERT INTO utility_sub_meter_reading (meter_id, meter_number, site_id, uom_id, reading, reading_timestamp) VALUES (@meter_id, @meter_no, @site_id, @uom_id, @units, @date)";
                                }


                                using (MySqlCommand cmd = new MySqlCommand(query, ConnectionClass.MySqlConnection))
                                {
                                    cmd.Parameters.AddWithValue("@meter_id", meter_id);
                                    cmd.Parameters.AddWithValue("@meter_no", meter_no);
                                    cmd.Parameters.AddWithValue("@site_id", site_id);
                                    cmd.Parameters.AddWithValue("@uom_id", uom_id);
                                    cmd.Parameters.AddWithValue("@units", units);
                                    cmd.Parameters.AddWithValue("@date", formattedDate);


                                    // ExecuteNonQuery returns the number of rows affected; a
                                    // single-row insert reports 1, and any other count is logged
                                    // as a failure without throwing.
                                    int rowsAffected = cmd.ExecuteNonQuery();

                                    if (rowsAffected == 1)
                                    {
                                        Logger.RowSuccessLog(meter_no, site_id, units);
                                    }
                                    else
                                    {
                                        Logger.RowFailedLog(meter_no, site_id, units);
                                    }
                                }
                            }
                            else
                            {
                                Logger.RowAlreadyExistsLog(meter_no, site_id, units);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A row that can't be read or inserted is logged as a failure under its
                        // meter number, and the loop continues.
                        Logger.RowFailedLog(meter_no, site_id, units);
                    }
                }

                // Reached only when the loop finishes; row exceptions are absorbed inside it, so
                // only an error outside the rows skips the close and the end line.
                ConnectionClass.CloseConnectionMysql();
                Logger.EndLogEvent();
            }
            catch (Exception ex)
            {
                // On an exception outside the row loop EndLogEvent is not written, so the log shows
                // a start without an end.
                ConnectionClass.CloseConnectionMysql();
            }


        }

        /// <summary>
        /// Current local time as text, in the same format used for the inserted timestamps.
        /// </summary>
        private string GetDate()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        }

        /// <summary>
        /// Runs only while check is false, its starting value; there is no try block here, so
        /// exceptions go to the caller.
        /// </summary>
        public void InsertReadingDiff()
        {
            if (!check) // If today data is not inserting
            {
                dataTable = new DataTable();

                // Query to calculate the daily reading_diff as the difference between today and yesterday's units
                ConnectionClass.OpenConnectionMysql();


                // Pairs each solar meter's reading from today with its reading from the day
                // before, matched on meter_number; a meter missing either day yields no row and is
                // not updated.
                string query = @"SELECT 
                    b.meter_number,
                    IF(b.units = 0, 0, b.units) AS units_yesterday,
                    c.units AS units_today,
                    DATE(b.reading_timestamp) AS date_yesterday,
                    DATE(c.reading_timestamp) AS date_today
                FROM 
                    utility_sub_meter_reading AS b
                JOIN  
                    utility_sub_meter_reading AS c
                    ON DATE(b.reading_timestamp) = DATE(c.reading_timestamp) - INTERVAL 1 DAY
                    AND b.meter_number = c.meter_number
                JOIN
                    utility_sub_meter sm
                    ON c.meter_number = sm.meter_number
                WHERE 
                    DATE(c.reading_timestamp) = CURDATE()
                    AND sm.utility_type = 'SOLAR'";

                MySqlCommand = new MySqlCommand(query, ConnectionClass.MySqlConnection);
                MySqlDataAdapter MySqlDataAdapter = new MySqlDataAdapter();
                MySqlDataAdapter.SelectCommand = MySqlCommand;
                MySqlDataAdapter.Fill(dataTable);


                if (dataTable.Rows.Count > 0)
                {
                    foreach (DataRow row in dataTable.Rows)
                    {
                        double unitsToday = Convert.ToDouble(row["units_today"]);
                        double unitsYesterday = Convert.ToDouble(row["units_yesterday"]);

                        // For example, 1250.5 units today and 1200 yesterday give a reading_diff
                        // of 50.5; a value below yesterday's gives a negative difference, which is
                        // stored as it is.
                        double readingDiff = unitsToday - unitsYesterday;

                        // Matches by meter_number and the date part of the timestamp, so every
                        // reading for that meter today receives the same difference.
                        string updateQuery = @"UPDATE utility_sub_meter_reading 
                           SET reading_diff = @reading_diff 
                           WHERE meter_number = @meter_number 
                           AND DATE(reading_timestamp) = @date_today";

                        MySqlCommand updateCommand = new MySqlCommand(updateQuery, ConnectionClass.MySqlConnection);
                        updateCommand.Parameters.AddWithValue("@reading_diff", readingDiff);
                        updateCommand.Parameters.AddWithValue("@meter_number", row["meter_number"]);
                        updateCommand.Parameters.AddWithValue("@date_today", row["date_today"]);

                        updateCommand.ExecuteNonQuery();
                    }
                }

                ConnectionClass.CloseConnectionMysql();
            }

        }

        /// <summary>
        /// Copies MySQL's utility_sub_meter into SQL Server; when MySQL returns no rows the SQL
        /// Server table is left as it was instead of being emptied. Errors from either step are
        /// printed and swallowed.
        /// </summary>
        public void SyncUtilitySubMeterData()
        {
            try
            {
                // Fetch all records from MySQL utility_sub_meter
                FetchDataFromMySQL();

                // Synchronize data with SQL Server
                if (dataTable.Rows.Count > 0)
                {
                    SynchronizeWithSQLServer();
                    Console.WriteLine("Data synchronized successfully.");
                }
                else
                {
                    Console.WriteLine("No data found in MySQL to synchronize.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error during synchronization: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads every meter row from MySQL into the shared dataTable that SynchronizeWithSQLServer
        /// then reads.
        /// </summary>
        private void FetchDataFromMySQL()
        {
            ConnectionClass.OpenConnectionMysql();

            // Query to fetch all records from MySQL utility_sub_meter
            string query = "SELECT * FROM utility_sub_meter";

            MySqlCommand = new MySqlCommand(query, ConnectionClass.MySqlConnection);
            MySqlDataAdapter MySqlDataAdapter = new MySqlDataAdapter();
            MySqlDataAdapter.SelectCommand = MySqlCommand;
            // A fresh table, so rows left by the other jobs on this instance are not synchronized.
            dataTable = new DataTable();
            MySqlDataAdapter.Fill(dataTable);

            ConnectionClass.CloseConnectionMysql();
        }

        /// <summary>
        /// The DELETE and the inserts share one transaction. If an insert throws, disposing the
        /// uncommitted transaction rolls both back, so the old meter list stays.
        /// </summary>
        private void SynchronizeWithSQLServer()
        {
            // OpenConnection swallows its own error, so a failed open shows up as the exception
            // from BeginTransaction, which SyncUtilitySubMeterData catches.
            ConnectionClass.OpenConnection();  // Open SQL Server connection

            // Start a transaction to replace the data
            using (SqlTransaction transaction = ConnectionClass.connection.BeginTransaction())
            {
                // First, clear all records in SQL Server utility_sub_meter
                using (SqlCommand deleteCommand = new SqlCommand("DELETE FROM utility_sub_meter", ConnectionClass.connection, transaction))
                {
                    deleteCommand.ExecuteNonQuery();
                }

                // Query to insert new records into SQL Server utility_sub_meter
                using (SqlCommand insertCommand = new SqlCommand(@"
            INSERT INTO utility_sub_meter 
            (meter_id, utility_type, uom_id, allocation_type, site_id, unit_id, 
            meter_number, location, added_by, date_time_added, install_capacity, scada_tag,description,is_active,reading_method) 
            VALUES 
            (@MeterID, @UtilityType, @UOMID, @AllocationType, @SiteID, @UnitID, 
            @MeterNumber, @Location, @AddedBy, @DateTimeAdded, @InstallCapacity, @ScadaTag,@Description,@IsActive,@ReadingMethod)", ConnectionClass.connection, transaction))
                {
                    // Parameters are declared once with their types and reused for every row; only
                    // their values change in the loop.
                    insertCommand.Parameters.Add("@MeterID", SqlDbType.Int);
                    insertCommand.Parameters.Add("@UtilityType", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@UOMID", SqlDbType.Int);
                    insertCommand.Parameters.Add("@AllocationType", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@SiteID", SqlDbType.Int);
                    insertCommand.Parameters.Add("@UnitID", SqlDbType.Int);
                    insertCommand.Parameters.Add("@MeterNumber", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@Location", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@AddedBy", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@DateTimeAdded", SqlDbType.DateTime);
                    insertCommand.Parameters.Add("@InstallCapacity", SqlDbType.Decimal);
                    insertCommand.Parameters.Add("@ScadaTag", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@Description", SqlDbType.VarChar);
                    insertCommand.Parameters.Add("@IsActive", SqlDbType.TinyInt);
                    insertCommand.Parameters.Add("@ReadingMethod", SqlDbType.VarChar);

                    // Insert each row from MySQL results into SQL Server
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // MySQL's id column becomes SQL Server's meter_id, keeping the same key; a
                        // DBNull in any column is sent as SQL NULL.
                        insertCommand.Parameters["@MeterID"].Value = row["id"];
                        insertCommand.Parameters["@UtilityType"].Value = row["utility_type"];
                        insertCommand.Parameters["@UOMID"].Value = row["uom_id"];
                        insertCommand.Parameters["@AllocationType"].Value = row["allocation_type"];
                        insertCommand.Parameters["@SiteID"].Value = row["site_id"];
                        insertCommand.Parameters["@UnitID"].Value = row["unit_id"];
                        insertCommand.Parameters["@MeterNumber"].Value = row["meter_number"];
                        insertCommand.Parameters["@Location"].Value = row["location"];
                        insertCommand.Parameters["@AddedBy"].Value = row["added_by"];
                        insertCommand.Parameters["@DateTimeAdded"].Value = row["date_time_added"];
                        insertCommand.Parameters["@InstallCapacity"].Value = row["install_capacity"];
                        insertCommand.Parameters["@ScadaTag"].Value = row["scada_tag"];
                        insertCommand.Parameters["@Description"].Value = row["description"];
                        insertCommand.Parameters["@IsActive"].Value = row["is_active"];
                        insertCommand.Parameters["@ReadingMethod"].Value = row["reading_method"];

                        insertCommand.ExecuteNonQuery();
                    }
                }

                // Only here do the delete and the inserts become permanent, together.
                transaction.Commit();  // Commit transaction to save changes
            }

            ConnectionClass.CloseConnection();  // Close connection
        }
    }
}
