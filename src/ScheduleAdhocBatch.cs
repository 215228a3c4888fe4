/*
 * Console program that adds or removes a job-group/job-name entry in the Oracle table
 * ADHOC_QUEUE_JOBS and returns a ReturnCode value as the exit status. Main checks the argument
 * count, then the constructor parses and validates the arguments and locates the configuration
 * file. CreateTables makes sure the three ADHOC tables exist, and Schedule checks the current rows
 * before inserting or deleting the entry. Each of those two methods reads the password through
 * ConfigurationManager and opens and closes its own connection. The job group and job name are
 * static so that Main can still print them after the instance is gone or its construction has
 * failed.
 */
using System;
using System.IO;
using System.Reflection;
using Oracle.ManagedDataAccess.Client;
using ElredorEPLibrary;

namespace QuavoVel
{
    class ScheduleAdhocBatch
    {
        /// <summary>
        /// The success code is positive and the failure codes are negative, so a caller can tell
        /// success by the sign of the exit status.
        /// </summary>
        protected enum ReturnCode
        {
            REQUEST_COMPLETED = 9000,
            CANNOT_COMPLETE = -9001,
            ARGUMENT_MISSING = -9002
        }

        static int Main(string[] args)
        {
            // Starts as a failure so that only a path that explicitly reports success gives 9000.
            Int32 exitStatus = (Int32)ReturnCode.CANNOT_COMPLETE;

            // Five arguments are required and a sixth is optional; any arguments past the sixth
            // are ignored.
            if (args.Length >= 5)
            {
                try
                {
                    // The constructor throws when the action or once-only flag is invalid; the
                    // catch below turns that into CANNOT_COMPLETE.
                    ScheduleAdhocBatch adhocScheduler = new ScheduleAdhocBatch(args);
                    // CreateTables prints and swallows its own errors, so Schedule always runs
                    // after it, and a table that could not be created surfaces as a failure inside
                    // Schedule.
                    adhocScheduler.CreateTables();
                    exitStatus = adhocScheduler.Schedule();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    exitStatus = (Int32)ReturnCode.CANNOT_COMPLETE;
                }
            }
            else
            {
                exitStatus = (Int32)ReturnCode.ARGUMENT_MISSING;
            }

            // Casts the integer back to the enum; REQUEST_COMPLETED (9000) has no case of its own
            // and falls to default.
            switch ((ReturnCode)exitStatus)
            {
                case ReturnCode.ARGUMENT_MISSING:
                    Console.WriteLine("Usage: [user] [data source] [action] [job group] [job name] [once only]");
                    break;
                case ReturnCode.CANNOT_COMPLETE:
                    // Action and flag validation run after the job group and job name are stored,
                    // so a rejected action still produces a message with the given names.
                    Console.WriteLine(String.Format("Cannot complete request for Job Name {0} in Job Group {1}", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                    break;
                default:
                    Console.WriteLine(String.Format("Request has been completed for Job Name {0} in Job Group {1}", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                    break;
            }

            return exitStatus;
        }

        /// <summary>
        /// Static rather than instance fields because Main reads them after the instance is out of
        /// scope or was never built.
        /// </summary>
        private static string jobGroup = String.Empty;
        private static string jobName = String.Empty;
        private readonly string action = String.Empty;
        private readonly string configurationPath = String.Empty;
        private readonly string dataSource = String.Empty;
        private readonly string login = String.Empty;
        private readonly string onceOnly = String.Empty;

        private ScheduleAdhocBatch(string[] args)
        {
            this.login = args[0].Trim();
            this.dataSource = args[1].Trim();
            // Upper-cased, so "add" and "Remove" pass the check below.
            this.action = args[2].Trim().ToUpper();
            ScheduleAdhocBatch.jobGroup = args[3].Trim();
            ScheduleAdhocBatch.jobName = args[4].Trim();

            // The sixth argument, when given, is the once-only flag; otherwise it defaults to "T",
            // which is stored as 1 in ONCE_ONLY.
            if (args.Length >= 6)
            {
                this.onceOnly = args[5].Trim().ToUpper();
            }
            else
            {
                this.onceOnly = "T";
            }

            if (this.action != "ADD" && this.action != "REMOVE")
            {
                throw new Exception("Action value must be either 'ADD' or 'REMOVE'");
            }

            if (this.onceOnly != "T" && this.onceOnly != "F")
            {
                throw new Exception("Once Only value must be either 'T' or 'F'");
            }

            // Configuration file path
            String programDirectory = new FileInfo(Assembly.GetEntryAssembly().Location).Directory.ToString();
            // The configuration file is expected in the same directory as the entry assembly.
            this.configurationPath = Path.Combine(programDirectory, "EPBatchFacility.xml");
        }

        private void CreateTables()
        {
            // Both CreateTables and Schedule initialise the shared instance with the same path
            // before they read a password.
            ConfigurationManager configurationManager = ElredorEPLibrary.ConfigurationManager.Instance;
            configurationManager.Initialize(this.configurationPath);
            // The login is passed both as the key and as the second argument of the password
            // lookup.
            String password = configurationManager.PasswordForKey(this.login, this.login);
            String connectionString = String.Format("Data Source={0};User ID={1};Password={2}", this.dataSource, this.login, password);
            OracleConnection dbConnection = new OracleConnection(connectionString);

            try
            {
                dbConnection.Open();
                // Each table is created only when absent, so running the program repeatedly leaves
                // existing tables and their rows untouched.
                ScheduleAdhocBatch.CreateTable(dbConnection, "CREATE TABLE ADHOC_BATCH_QUEUE (JOB_GROUP VARCHAR2(32) NOT NULL)", "ADHOC_BATCH_QUEUE");
                ScheduleAdhocBatch.CreateTable(dbConnection, "CREATE TABLE ADHOC_QUEUE_JOBS (JOB_GROUP VARCHAR2(32) NOT NULL, JOB_NAME VARCHAR2(32) NOT NULL, ONCE_ONLY NUMBER(1) NOT NULL)", "ADHOC_QUEUE_JOBS");
                ScheduleAdhocBatch.CreateTable(dbConnection, "CREATE TABLE ADHOC_BATCH_JOB (JOB_NAME VARCHAR2(32) NOT NULL, COMMAND_LINE VARCHAR2(2000) NOT NULL)", "ADHOC_BATCH_JOB");
            }
            catch (Exception ex)
            {
                // The error is only printed, not rethrown, so Main never learns that table
                // creation failed.
                System.Console.WriteLine(ex.Message);
            }
            finally
            {
                dbConnection.Close();
            }
        }

        /// <summary>
        /// Checks USER_TABLES, which lists only tables owned by the connected user, for the exact
        /// name given; Oracle stores unquoted names in upper case, so the names passed here are
        /// upper case. When the count is 0, the same command object is reused for the CREATE
        /// statement after its parameters are cleared.
        /// </summary>
        private static void CreateTable(OracleConnection dbConnection, string commandText, string tableName)
        {
            OracleCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.BindByName = true;
            dbCommand.CommandText = "SELECT COUNT(*) FROM USER_TABLES WHERE TABLE_NAME = :tableName";
            dbCommand.Parameters.Add("tableName", tableName);
            object value = dbCommand.ExecuteScalar();

            // A null count skips creation instead of attempting it.
            if (value != null)
            {
                if (Convert.ToInt32(value) == 0)
                {
                    dbCommand.Parameters.Clear();
                    dbCommand.CommandText = commandText;
                    dbCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns REQUEST_COMPLETED only when every check and the insert or delete succeed; any
        /// thrown exception, including the rule checks below, becomes CANNOT_COMPLETE.
        /// </summary>
        private Int32 Schedule()
        {
            Int32 exitStatus = (Int32)ReturnCode.CANNOT_COMPLETE;

            ConfigurationManager configurationManager = ElredorEPLibrary.ConfigurationManager.Instance;
            configurationManager.Initialize(this.configurationPath);
            String password = configurationManager.PasswordForKey(this.login, this.login);
            String connectionString = String.Format("Data Source={0};User ID={1};Password={2}", this.dataSource, this.login, password);
            OracleConnection dbConnection = new OracleConnection(connectionString);

            try
            {
                dbConnection.Open();

                OracleCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.BindByName = true;
                // Counts rows for the exact pair; the count decides which actions are allowed
                // below.
                dbCommand.CommandText = "SELECT COUNT(*) FROM ADHOC_QUEUE_JOBS WHERE JOB_NAME=:jobName AND JOB_GROUP=:jobGroup";
                dbCommand.Parameters.Add("jobName", ScheduleAdhocBatch.jobName);
                dbCommand.Parameters.Add("jobGroup", ScheduleAdhocBatch.jobGroup);
                Object value = dbCommand.ExecuteScalar();

                if (value != null)
                {
                    int rows = Convert.ToInt32(value);

                    // ADD requires zero matching rows and REMOVE requires at least one; for
                    // example, adding an existing pair (count 1) fails here.
                    if (rows > 0 && this.action == "ADD")
                    {
                        throw new Exception(String.Format("Job Name {0} in Job Group {1} is already scheduled", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                    }

                    if (rows == 0 && this.action == "REMOVE")
                    {
                        throw new Exception(String.Format("Job Name {0} in Job Group {1} is not scheduled", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                    }
                }

                // Before inserting, the group must exist in ADHOC_BATCH_QUEUE and the job in
                // ADHOC_BATCH_JOB; each check throws on a zero count.
                if (this.action == "ADD")
                {
                    dbCommand.Parameters.Clear();
                    dbCommand.CommandText = "SELECT COUNT(*) FROM ADHOC_BATCH_QUEUE WHERE JOB_GROUP=:jobGroup";
                    dbCommand.Parameters.Add("jobGroup", ScheduleAdhocBatch.jobGroup);
                    value = dbCommand.ExecuteScalar();

                    if (value != null)
                    {
                        int rows = Convert.ToInt32(value);

                        if (rows == 0)
                        {
                            throw new Exception(String.Format("Job Group {0} is unknown", ScheduleAdhocBatch.jobGroup));
                        }
                    }

                    dbCommand.Parameters.Clear();
                    dbCommand.CommandText = "SELECT COUNT(*) FROM ADHOC_BATCH_JOB WHERE JOB_NAME=:jobName";
                    dbCommand.Parameters.Add("jobName", ScheduleAdhocBatch.jobName);
                    value = dbCommand.ExecuteScalar();

                    if (value != null)
                    {
                        int rows = Convert.ToInt32(value);

                        if (rows == 0)
                        {
                            throw new Exception(String.Format("Job Name {0} is unknown", ScheduleAdhocBatch.jobName));
                        }
                    }

                    dbCommand.Parameters.Clear();
                    dbCommand.CommandText = "INSERT INTO ADHOC_QUEUE_JOBS (JOB_GROUP, JOB_NAME, ONCE_ONLY) VALUES (:jobGroup, :jobName, :onceOnly)";
                    dbCommand.Parameters.Add("jobGroup", ScheduleAdhocBatch.jobGroup);
                    dbCommand.Parameters.Add("jobName", ScheduleAdhocBatch.jobName);
                    // The once-only flag is stored as a number: "T" becomes 1 and "F" becomes 0.
                    dbCommand.Parameters.Add("onceOnly", (this.onceOnly == "T" ? 1 : 0));
                    // ExecuteNonQuery returns the affected row count as an int, which is boxed
                    // into value, so the null check that follows always passes.
                    value = dbCommand.ExecuteNonQuery();

                    if (value != null)
                    {
                        int rows = Convert.ToInt32(value);

                        if (rows == 0)
                        {
                            throw new Exception(String.Format("Job Name {0} for Job Group {1} was not scheduled", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                        }
                    }
                }

                if (this.action == "REMOVE")
                {
                    dbCommand.Parameters.Clear();
                    dbCommand.CommandText = "DELETE FROM ADHOC_QUEUE_JOBS WHERE JOB_GROUP=:jobGroup AND JOB_NAME=:jobName";
                    dbCommand.Parameters.Add("jobGroup", ScheduleAdhocBatch.jobGroup);
                    dbCommand.Parameters.Add("jobName", ScheduleAdhocBatch.jobName);
                    // Deletes every row matching the pair, so duplicate rows are removed together.
                    value = dbCommand.ExecuteNonQuery();

                    if (value != null)
                    {
                        int rows = Convert.ToInt32(value);

                        if (rows == 0)
                        {
                            throw new Exception(String.Format("Job Name {0} for Job Group {1} was not removed", ScheduleAdhocBatch.jobName, ScheduleAdhocBatch.jobGroup));
                        }
                    }
                }

                // Reached only when no exception was thrown in the steps above.
                exitStatus = (Int32)ReturnCode.REQUEST_COMPLETED;
            }
            catch (Exception ex)
            {
                // Prints the specific reason; Main then adds its general "Cannot complete" line.
                System.Console.WriteLine(ex.Message);
                exitStatus = (Int32)ReturnCode.CANNOT_COMPLETE;
            }
            finally
            {
                // Closing in finally releases the connection on both the success and the failure
                // path.
                dbConnection.Close();
            }

            return exitStatus;
        }
    }
}
