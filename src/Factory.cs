/*
 * Base class for entity factories: it holds a nestable counter for SQL statement logging and a
 * per-instance change-log switch. Because the static fields live in a generic class, each closed
 * type Factory<T> has its own counter and its own log writer.
 */
using System;
using System.IO;
using Zalvalin.Basics;

namespace Zalvalin.Frame
{
    /// <summary>
    /// Basisklasse für DatabaseTables-Factories
    /// </summary>
    public class Factory<T> : IDisposable
    {
        /// <summary>
        /// A counter rather than a flag, so each enable needs a matching disable: two enables and
        /// one disable leave logging on.
        /// </summary>
        private static int SqlLoggingActive = 0;

        /// <summary>
        /// Sql-Logging aktiv - Statements werden in Loggingdatei (SqlLog.txt) geschrieben
        /// </summary>
        public static void EnableSqlLogging()
        {
            SqlLoggingActive++;
        }

        public static void DisableSqlLogging()
        {
            if (SqlLoggingActive > 0) SqlLoggingActive--;
        }

        /// <summary>
        /// SQL-Logging aktiv
        /// </summary>
        public static bool IsSqlLoggingEnabled
        {
            get { return SqlLoggingActive>0; }
        }

        private static Report sqlReport = null;
        public static void SqlLog(string cmd, string sql)
        {
            if (SqlLoggingActive <= 0) return;
            // The Report is created on the first logged statement and writes to SqlLog.txt in its
            // ReportDirectory, so no log file is set up while logging is off.
            if (sqlReport == null)
            {
                sqlReport = new Report();
                sqlReport.FileName = Path.Combine(sqlReport.ReportDirectory, "SqlLog.txt");
            }
            sqlReport.Write(cmd + " - " + sql);
        }

        public virtual void Dispose()
        {

        }
        
        /// <summary>
        /// Change logging is on by default.
        /// </summary>
        private bool _isChangeLogEnabled = true;


        /// <summary>
        /// Konstruktor
        /// </summary>
        public Factory()
        {
            // OnInit is virtual and is called from the base constructor, so an override runs
            // before the derived class's own constructor body.
            OnInit();
        }

        /// <summary>
        /// Initialisierung
        /// </summary>
        protected virtual void OnInit()
        {
        }

        /// <summary>
        /// Change-Log schreiben ?
        /// </summary>
        public bool IsChangeLogEnabled
        {
            get { return _isChangeLogEnabled; }
            set { _isChangeLogEnabled = value; }
        }

    }
}
