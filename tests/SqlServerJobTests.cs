/*
 * Runs the DALscada and DALmachine jobs on seeded rows in both databases and checks the rows and
 * log lines they leave. Each test first clears the tables it uses, since all tests share the
 * databases and run one at a time. today is 8 a.m. on the current day and yesterday the same hour
 * a day earlier, so each row falls clearly on one date.
 */
using System;
using System.Data;
using Xunit;

namespace DataPoolingService.Tests
{
    /// <summary>
    /// The jobs that cross SQL Server, through the SQL Server stand-in.
    /// </summary>
    public class SqlServerJobTests
    {
        static readonly DateTime today = DateTime.Today.AddHours(8), yesterday = today.AddDays(-1);

        [Fact]
        public void SyncReplacesSqlServerMetersWithMySqlOnes()
        {
            Db.MySql("DELETE FROM utility_sub_meter");
            string insert = "INSERT INTO utility_sub_meter (id, utility_type, uom_id, allocation_type, site_id, unit_id, meter_number, location, added_by, date_time_added, install_capacity, scada_tag, description, is_active, reading_method) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)";
            Db.MySql(insert, 7, "SOLAR", 1, "SITE", 3, 4, "S-7", "Roof", "admin", yesterday, 150.50m, "TAG7", "Solar panel", 1, "READING");
            Db.MySql(insert, 8, "ELECTRICITY", 1, "UNIT", 3, 4, "E-8", "Hall", "admin", yesterday, 75.25m, "TAG8", "Main line", 0, "CONSUMPTION");
            Db.Sql("DELETE FROM utility_sub_meter");
            // SQL Server starts with one meter, 99, that MySQL does not have, which the sync must
            // remove.
            Db.Sql("INSERT INTO utility_sub_meter (meter_id, meter_number) VALUES (@p0, @p1)", 99, "OLD");
            // An earlier job on the same instance leaves its own rows behind.
            Db.MySql("DELETE FROM utility_sub_meter_reading");
            Db.MySql("INSERT INTO utility_sub_meter_reading (meter_number, reading, reading_timestamp) VALUES (@p0, @p1, @p2), (@p0, @p3, @p4)", "S-7", 1.0, yesterday, 2.0, today);
            var dal = new DALscada();
            dal.InsertReadingDiff();

            dal.SyncUtilitySubMeterData();

            DataTable meters = Db.Sql("SELECT meter_id, meter_number, reading_method, install_capacity FROM utility_sub_meter ORDER BY meter_id");
            // Only the two MySQL meters remain: 99 is gone, and meter 8 is copied even though it
            // is inactive.
            Assert.Equal(2, meters.Rows.Count);
            Assert.Equal(new object[] { 7, "S-7", "READING", 150.50m }, meters.Rows[0].ItemArray);
            Assert.Equal(new object[] { 8, "E-8", "CONSUMPTION", 75.25m }, meters.Rows[1].ItemArray);
        }

        /// <summary>
        /// SQL Server gets three meters with today's rows, N-0 with a null value, C-1 read by
        /// consumption and R-2 read by reading, plus an R-2 row from yesterday. MySQL starts with
        /// no readings.
        /// </summary>
        void GivenSqlServerReadings()
        {
            Db.MySql("DELETE FROM utility_sub_meter_reading");
            Db.Sql("DELETE FROM utility_sub_meter; DELETE FROM utility_sub_meter_reading");
            Db.Sql("INSERT INTO utility_sub_meter (meter_id, meter_number, reading_method) VALUES (@p0, @p1, @p2)", 0, "N-0", "READING");
            Db.Sql("INSERT INTO utility_sub_meter (meter_id, meter_number, reading_method) VALUES (@p0, @p1, @p2)", 1, "C-1", "CONSUMPTION");
            Db.Sql("INSERT INTO utility_sub_meter (meter_id, meter_number, reading_method) VALUES (@p0, @p1, @p2)", 2, "R-2", "READING");
            string insert = "INSERT INTO utility_sub_meter_reading (meter_id, meter_number, site_id, uom_id, units, date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)";
            // A meter that sent no value today comes first.
            Db.Sql(insert, 0, "N-0", 3, 4, DBNull.Value, today);
            Db.Sql(insert, 1, "C-1", 3, 4, 12.5, today);
            Db.Sql(insert, 2, "R-2", 3, 4, 340.25, today);
            Db.Sql(insert, 2, "R-2", 3, 4, 330.0, yesterday);
        }

        [Fact]
        public void TodaysReadingsAreCopiedOncePerMeterAndDay()
        {
            GivenSqlServerReadings();
            long log = Db.LogLength();

            new DALscada().GetAndInsertData();

            DataTable rows = Db.MySql("SELECT meter_id, meter_number, site_id, uom_id, reading, reading_diff, reading_timestamp FROM utility_sub_meter_reading ORDER BY meter_id");
            // Two rows, not four: yesterday's R-2 row is not copied, and N-0 is logged as failed
            // and not inserted.
            Assert.Equal(2, rows.Rows.Count);
            // A CONSUMPTION meter's units land in reading_diff with reading null, and a READING
            // meter's units land in reading with reading_diff null.
            Assert.Equal(new object[] { 1, "C-1", 3, 4, DBNull.Value, 12.5, today }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, "R-2", 3, 4, 340.25, DBNull.Value, today }, rows.Rows[1].ItemArray);
            string written = Db.LogSince(log);
            Assert.Contains("Row inserted successfully - Meter No: C-1, Site ID: 3", written);
            Assert.Contains("Row inserted successfully - Meter No: R-2, Site ID: 3", written);
            Assert.Contains("Row insertion failed - Meter No: N-0", written);

            log = Db.LogLength();
            // A second run on the same day adds nothing and logs the existing row instead.
            new DALscada().GetAndInsertData();

            Assert.Equal(2, Db.MySql("SELECT * FROM utility_sub_meter_reading").Rows.Count);
            Assert.Contains("Row already exists - Meter No: C-1", Db.LogSince(log));
        }

        [Fact]
        public void NoReadingsTodayLogsRecordNotFound()
        {
            GivenSqlServerReadings();
            // Removes every reading dated from today's midnight on, leaving only R-2's row from
            // yesterday.
            Db.Sql("DELETE FROM utility_sub_meter_reading WHERE date >= @p0", DateTime.Today);
            long log = Db.LogLength();

            new DALscada().GetAndInsertData();

            Assert.Contains("Record not found", Db.LogSince(log));
            Assert.Equal(0, Db.MySql("SELECT * FROM utility_sub_meter_reading").Rows.Count);
        }

        [Fact]
        public void MachineProductionIsCopiedOnlyWhenMySqlHasNoneToday()
        {
            Db.MySql("DELETE FROM machine_production");
            Db.Sql("DELETE FROM machine_production");
            string insert = "INSERT INTO machine_production (machine_id, hrs, count, efficiency, reading_timestamp) VALUES (@p0, @p1, @p2, @p3, @p4)";
            Db.Sql(insert, 1, 7.5, 120, 0.85, today);
            Db.Sql(insert, 2, 6.0, 90, 0.75, today);
            Db.Sql(insert, 3, 8.0, 100, 0.9, yesterday);

            new DALmachine().executeProcess();

            DataTable rows = Db.MySql("SELECT machine_id, hrs, count, efficiency, reading_timestamp FROM machine_production ORDER BY machine_id");
            // Only today's two rows are copied; machine 3's row from yesterday is not.
            Assert.Equal(2, rows.Rows.Count);
            Assert.Equal(new object[] { 1, 7.5, 120, 0.85, today }, rows.Rows[0].ItemArray);
            Assert.Equal(new object[] { 2, 6.0, 90, 0.75, today }, rows.Rows[1].ItemArray);

            Db.MySql("DELETE FROM machine_production WHERE machine_id = @p0", 2);
            // MySQL still has machine 1 for today, so this run copies nothing and machine 2 stays
            // deleted.
            new DALmachine().executeProcess();

            Assert.Single(Db.MySql("SELECT * FROM machine_production").Rows);

            // A row that fails after others were inserted leaves none of today's rows in MySQL.
            Db.MySql("DELETE FROM machine_production");
            // Machine 4 has no efficiency. With MySQL emptied, the next run takes on all three of
            // today's rows.
            Db.Sql("INSERT INTO machine_production (machine_id, hrs, count, reading_timestamp) VALUES (@p0, @p1, @p2, @p3)", 4, 5.0, 50, today);
            new DALmachine().executeProcess();

            Assert.Empty(Db.MySql("SELECT * FROM machine_production").Rows);
        }
    }
}
