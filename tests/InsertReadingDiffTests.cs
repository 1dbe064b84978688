/*
 * Checks that InsertReadingDiff sets today's reading_diff for a SOLAR meter to today's reading
 * minus yesterday's, and leaves a WATER meter's reading_diff null, starting from emptied MySQL
 * tables.
 */
using System;
using Xunit;

namespace DataPoolingService.Tests
{
    public class InsertReadingDiffTests
    {
        [Fact]
        public void SolarMeterGetsTodayMinusYesterday()
        {
            Db.MySql("DELETE FROM utility_sub_meter; DELETE FROM utility_sub_meter_reading");
            Db.MySql("INSERT INTO utility_sub_meter (id, meter_number, utility_type) VALUES (@p0, @p1, @p2), (@p3, @p4, @p5)", 1, "S-1", "SOLAR", 2, "W-1", "WATER");
            DateTime today = DateTime.Today.AddHours(8), yesterday = today.AddDays(-1);
            foreach (string meter in new[] { "S-1", "W-1" })
                Db.MySql("INSERT INTO utility_sub_meter_reading (meter_number, reading, reading_timestamp) VALUES (@p0, @p1, @p2), (@p0, @p3, @p4)", meter, 1520.5, yesterday, 1544.0, today);

            new DALscada().InsertReadingDiff();

            var rows = Db.MySql("SELECT meter_number, reading_diff FROM utility_sub_meter_reading WHERE DATE(reading_timestamp) = CURDATE() ORDER BY meter_number");
            // 1544.0 − 1520.5 = 23.5 for S-1, which sorts before W-1.
            Assert.Equal(23.5, rows.Rows[0]["reading_diff"]);
            Assert.Equal(DBNull.Value, rows.Rows[1]["reading_diff"]);
        }
    }
}
