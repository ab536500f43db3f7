/*
 * Writes log entries through the shared Report.Instanz, creating the folder whenever it is
 * missing. Each entry starts with a local timestamp to the millisecond. The exception overload
 * writes the level, the title and the exception's full text as one entry.
 */
using System;
using System.IO;

namespace Zalvalin.Basics
{
    public enum ReportLevel
    {
        Urgent
    }

    /// <summary>
    /// Appends lines to a text file in the Report folder beside the program.
    /// </summary>
    public class Report
    {
        public static Report Instanz = new Report();

        public string ReportDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Report");
        public string FileName;

        public Report()
        {
            FileName = Path.Combine(ReportDirectory, "Report.txt");
        }

        public void Write(string text)
        {
            // Locking the instance keeps concurrent writes through it from interleaving; a second
            // Report instance writing to the same file is not covered by this lock.
            lock (this)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }

        public void Write(string title, Exception ex, ReportLevel level)
        {
            Write(level + " " + title + ": " + ex);
        }
    }
}
