// Stand-in for Oracle's client (Oracle.ManagedDataAccess.Client) and database, backed by SQLite
// through Microsoft.Data.Sqlite. Only the members that ScheduleAdhocBatch calls are here. Data Source
// in the connection string names the SQLite file; User ID and Password are read but not checked.
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection
    {
        private readonly SqliteConnection connection;

        public OracleConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            this.connection = new SqliteConnection(String.Format("Data Source={0}", builder["Data Source"]));
        }

        public void Open()
        {
            this.connection.Open();
            // Oracle's USER_TABLES, as a TEMP view of this connection; a pooled connection keeps it.
            SqliteCommand command = this.connection.CreateCommand();
            command.CommandText = "CREATE TEMP VIEW IF NOT EXISTS USER_TABLES AS SELECT UPPER(name) AS TABLE_NAME FROM sqlite_master WHERE type = 'table'";
            command.ExecuteNonQuery();
        }

        public void Close()
        {
            this.connection.Close();
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand(this.connection.CreateCommand());
        }
    }

    public class OracleCommand
    {
        private readonly SqliteCommand command;

        internal OracleCommand(SqliteCommand command)
        {
            this.command = command;
            this.Parameters = new OracleParameterCollection(command.Parameters);
        }

        // SQLite always binds :name parameters by name.
        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; private set; }

        public string CommandText
        {
            get
            {
                return this.command.CommandText;
            }
            set
            {
                this.command.CommandText = value;
            }
        }

        public object ExecuteScalar()
        {
            return this.command.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return this.command.ExecuteNonQuery();
        }
    }

    public class OracleParameterCollection
    {
        private readonly SqliteParameterCollection parameters;

        internal OracleParameterCollection(SqliteParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public void Add(string name, object value)
        {
            this.parameters.AddWithValue(":" + name, value);
        }

        public void Clear()
        {
            this.parameters.Clear();
        }
    }
}
