/*
 * Runs the batch program's entry point in-process, then checks the queue by reading its SQLite
 * file directly. Each call passes "epbatch", the database path, an action, a group, a job and an
 * optional flag. Each test first seeds one group and one job. The last test reads the settings
 * file that ships beside the assembly.
 */
using System;
using System.IO;
using System.Reflection;
using ElredorEPLibrary;
using Microsoft.Data.Sqlite;
using Xunit;

namespace QuavoVel.Tests
{
    // One class, so the tests run one at a time: the program keeps the job name and group in static fields.
    public class ScheduleAdhocBatchTests
    {
        /// <summary>
        /// These are the entry point's return values as the tests use them: completed, refused, and
        /// too few arguments.
        /// </summary>
        private const int Completed = 9000;
        private const int CannotComplete = -9001;
        private const int ArgumentMissing = -9002;

        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own GUID-named
        /// database file.
        /// </summary>
        private readonly string dataSource = Path.Combine(Path.GetTempPath(), String.Format("adhoc-{0}.db", Guid.NewGuid()));

        private static int Run(params string[] args)
        {
            // The entry point lives in the same assembly as ConfigurationManager. It is called
            // statically with the argument array as its single parameter, and its result is cast
            // to int.
            return (int)typeof(ConfigurationManager).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        private string Query(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection(String.Format("Data Source={0}", this.dataSource)))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                // An empty result comes back from SQL as NULL and converts to "", which is how the
                // tests detect an empty queue.
                return Convert.ToString(command.ExecuteScalar());
            }
        }

        private void AddGroupAndJob()
        {
            // Any run creates the tables; this one finds nothing to remove.
            Run("epbatch", this.dataSource, "REMOVE", "NIGHTLY", "REPORT1");
            // Only NIGHTLY and REPORT1 exist, so requests naming WEEKLY or REPORT2 are refused.
            this.Query("INSERT INTO ADHOC_BATCH_QUEUE (JOB_GROUP) VALUES ('NIGHTLY'); INSERT INTO ADHOC_BATCH_JOB (JOB_NAME, COMMAND_LINE) VALUES ('REPORT1', 'report1.sh')");
        }

        private string QueueRows()
        {
            // Rows are joined with ';' and render as, for example, "NIGHTLY|REPORT1|0", where the
            // last field is ONCE_ONLY.
            return this.Query("SELECT GROUP_CONCAT(JOB_GROUP || '|' || JOB_NAME || '|' || ONCE_ONLY, ';') FROM ADHOC_QUEUE_JOBS");
        }

        [Fact]
        public void AddQueuesTheJob()
        {
            this.AddGroupAndJob();

            // The flag "F" stores ONCE_ONLY as 0.
            Assert.Equal(Completed, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1", "F"));
            Assert.Equal("NIGHTLY|REPORT1|0", this.QueueRows());
        }

        [Fact]
        public void RemoveTakesTheJobOffTheQueue()
        {
            this.AddGroupAndJob();
            // With no sixth argument, the job is queued as once-only (1).
            Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1");
            Assert.Equal("NIGHTLY|REPORT1|1", this.QueueRows());

            // The lowercase action "remove" still works, so the action is matched without regard
            // to case.
            Assert.Equal(Completed, Run("epbatch", this.dataSource, "remove", "NIGHTLY", "REPORT1"));
            Assert.Equal("", this.QueueRows());
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            this.AddGroupAndJob();

            Assert.Equal(ArgumentMissing, Run("epbatch", this.dataSource, "ADD", "NIGHTLY"));
            // An unknown action such as LIST is refused rather than treated as missing.
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "LIST", "NIGHTLY", "REPORT1"));
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1", "Y"));
            Assert.Equal("", this.QueueRows());

            // Arguments past the sixth are ignored; the sixth is still the once-only flag.
            Assert.Equal(Completed, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1", "F", "extra"));
            Assert.Equal("NIGHTLY|REPORT1|0", this.QueueRows());
        }

        [Fact]
        public void RequestsThatCannotCompleteAreRefused()
        {
            this.AddGroupAndJob();

            // Removing a job that isn't queued is refused.
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "REMOVE", "NIGHTLY", "REPORT1"));
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "ADD", "WEEKLY", "REPORT1"));
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT2"));
            Assert.Equal(Completed, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1"));
            // Adding a job that is already queued is refused, and the existing row keeps ONCE_ONLY
            // 1.
            Assert.Equal(CannotComplete, Run("epbatch", this.dataSource, "ADD", "NIGHTLY", "REPORT1", "F"));
            Assert.Equal("NIGHTLY|REPORT1|1", this.QueueRows());
        }

        [Fact]
        public void PasswordIsReadByLoginOrDefaultsToTheLogin()
        {
            string settings = Path.Combine(Path.GetDirectoryName(typeof(ConfigurationManager).Assembly.Location), "EPBatchFacility.xml");
            ConfigurationManager.Instance.Initialize(settings);

            Assert.Equal("epbatch01", ConfigurationManager.Instance.PasswordForKey("epbatch", "epbatch"));
            // A login absent from the file falls back to the given default.
            Assert.Equal("nobody", ConfigurationManager.Instance.PasswordForKey("nobody", "nobody"));
        }
    }
}
