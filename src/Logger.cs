/*
 * Appends plain-text progress lines for the sub-meter reading copy to ScadaLog.txt on the current
 * user's desktop. Each method opens the file, writes one line and closes it, so lines land in call
 * order and nothing stays open between calls. A write error is thrown to the caller.
 */
using System;
using System.IO;

namespace DataPoolingService
{
    class Logger
    {
        /// <summary>
        /// Captured when the Logger is constructed; StartLogEvent prints this value, while every
        /// other method prints DateTime.Now at the moment of writing.
        /// </summary>
        DateTime currentDate = DateTime.Now;

        /// <summary>
        /// Static, so resolved once per process for all Logger instances; the folder is the desktop
        /// of the account the program runs under.
        /// </summary>
        static string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        static string logFilePath = Path.Combine(desktopPath, "ScadaLog.txt");


        public void StartLogEvent()
        {
            bool fileExists = File.Exists(logFilePath);
            // The append flag is true when the file exists; when it does not, false makes
            // StreamWriter create it, so the first write starts a new file.
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Logging process started at: {0}", currentDate));
            }
        }

        public void EndLogEvent()
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Logging process ended at: {0}", DateTime.Now));
            }
        }

        /// <summary>
        /// Writes the three values passed, with units in the current culture's number format.
        /// </summary>
        public void RowSuccessLog(string meter_no,int site_id , double units)
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Row inserted successfully - Meter No: {0}, Site ID: {1}, Units: {2}", meter_no, site_id, units));
            }
        }

        public void RowFailedLog(string meter_no, int site_id, double units)
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Row insertion failed - Meter No: {0}, Site ID: {1}, Units: {2}", meter_no, site_id, units));
            }
        }

        public void RowAlreadyExistsLog(string meter_no, int site_id, double units)
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Row already exists - Meter No: {0}, Site ID: {1}, Units: {2}", meter_no, site_id, units));
            }
        }


        /// <summary>
        /// Takes no row arguments; the line carries only the time of writing.
        /// </summary>
        public void RecordExistLog()
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Record already exist ------ Date: {0} ", DateTime.Now));
            }
        }


        public void NotFoundLog()
        {
            bool fileExists = File.Exists(logFilePath);
            using (StreamWriter writer = new StreamWriter(logFilePath, fileExists))
            {
                // Write the event message to the log file
                writer.WriteLine(string.Format("Record not found ------ Date: {0} ", DateTime.Now));
            }
        }

    }
}
