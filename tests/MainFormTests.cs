/*
 * Checks that showing MainForm runs one full pooling pass. MySQL holds the meter and yesterday's
 * reading, while SQL Server holds today's reading and a machine-production row.
 */
using System;
using System.Data;
using Xunit;

namespace DataPoolingService.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void LoadingTheFormRunsTheJobsInOrder()
        {
            DateTime today = DateTime.Today.AddHours(8), yesterday = today.AddDays(-1);
            Db.MySql("DELETE FROM utility_sub_meter; DELETE FROM utility_sub_meter_reading; DELETE FROM machine_production");
            Db.MySql("INSERT INTO utility_sub_meter (id, meter_number, utility_type, reading_method) VALUES (@p0, @p1, @p2, @p3)", 5, "S-5", "SOLAR", "READING");
            Db.MySql("INSERT INTO utility_sub_meter_reading (meter_id, meter_number, reading, reading_timestamp) VALUES (@p0, @p1, @p2, @p3)", 5, "S-5", 1520.5, yesterday);
            // SQL Server has today's reading but not the meter: the mirror must run before the copy.
            Db.Sql("DELETE FROM utility_sub_meter; DELETE FROM utility_sub_meter_reading; DELETE FROM machine_production");
            Db.Sql("INSERT INTO utility_sub_meter_reading (meter_id, meter_number, site_id, uom_id, units, date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", 5, "S-5", 3, 4, 1544.0, today);
            Db.Sql("INSERT INTO machine_production (machine_id, hrs, count, efficiency, reading_timestamp) VALUES (@p0, @p1, @p2, @p3, @p4)", 1, 7.5, 120, 0.85, today);

            // Show raises Load, which runs PoolData before Show returns. Disposing the form also
            // disposes its timer, so no hourly tick follows.
            using (var form = new MainForm())
                form.Show();

            Assert.Equal(5, Db.Sql("SELECT meter_id FROM utility_sub_meter").Rows[0]["meter_id"]);
            DataTable reading = Db.MySql("SELECT reading, reading_diff FROM utility_sub_meter_reading WHERE DATE(reading_timestamp) = CURDATE()");
            // Today's 1544.0 is copied from SQL Server, and its diff is 1544.0 − 1520.5 = 23.5
            // against yesterday's MySQL reading, which only works if the meter was mirrored first.
            Assert.Equal(new object[] { 1544.0, 23.5 }, reading.Rows[0].ItemArray);
            Assert.Single(Db.MySql("SELECT * FROM machine_production").Rows);
        }
    }
}
