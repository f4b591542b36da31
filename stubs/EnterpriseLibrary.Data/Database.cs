// Stand-in for Enterprise Library's data access block (Microsoft.Practices.EnterpriseLibrary.Data:
// Database, GenericDatabase), which no package registry here serves. Only the members solreDor
// calls; the work is handed on to the ADO.NET provider factory the database is made with.
using System;
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public abstract class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        protected Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            if (dbProviderFactory == null) throw new ArgumentNullException("dbProviderFactory");
            this.connectionString = connectionString;
            this.factory = dbProviderFactory;
        }

        public DbConnection CreateConnection()
        {
            var connection = factory.CreateConnection();
            connection.ConnectionString = connectionString;
            return connection;
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return CreateCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            return CreateCommand(CommandType.Text, query);
        }

        public void LoadDataSet(DbCommand command, DataSet dataSet, string tableName)
        {
            Run(command, c =>
            {
                var adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = c;
                return adapter.Fill(dataSet, tableName);
            });
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, c => c.ExecuteNonQuery());
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, c => c.ExecuteScalar());
        }

        private DbCommand CreateCommand(CommandType type, string text)
        {
            var command = factory.CreateCommand();
            command.CommandType = type;
            command.CommandText = text;
            return command;
        }

        /// <summary>
        /// Runs on the command's own connection when the caller opened one, else on a connection
        /// opened for this call only.
        /// </summary>
        private T Run<T>(DbCommand command, Func<DbCommand, T> action)
        {
            if (command.Connection != null && command.Connection.State == ConnectionState.Open)
                return action(command);
            using (var connection = CreateConnection())
            {
                connection.Open();
                command.Connection = connection;
                try
                {
                    return action(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }

    public class GenericDatabase : Database
    {
        public GenericDatabase(string connectionString, DbProviderFactory dbProviderFactory)
            : base(connectionString, dbProviderFactory)
        {
        }
    }
}
