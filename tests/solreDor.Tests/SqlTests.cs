using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using solreDor.Instructions;
using solreDor.Instructions.SQL;
using solreDor.Instructions.SQL.Instructions;
using solreDor.SQL.BO;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The SQL instructions sent to the server against the local MariaDB test database
    /// (.ci/run makes the database and its user; the tests make their table and procedure).
    /// </summary>
    [Collection("server")]
    public class SqlTests
    {
        private const string MySql = "Server=127.0.0.1;Port=3306;Database=solredor_test;Uid=solredor;Pwd=solredor;";
        private const string Odbc = "Driver={MariaDB Unicode};" + MySql;
        private static readonly Lazy<bool> Schema = new Lazy<bool>(() =>
        {
            using (var connection = new MySqlConnection(MySql))
            using (var command = new MySqlCommand(
                "CREATE OR REPLACE TABLE sql_items (id INT PRIMARY KEY, name VARCHAR(20), qty INT, runs INT DEFAULT 0);" +
                "INSERT INTO sql_items (id, name, qty) VALUES (1, 'apple', 5), (2, 'pear', 12), (3, 'plum', 20);" +
                "CREATE OR REPLACE PROCEDURE pr_items_over(IN p_qty INT) SELECT name FROM sql_items WHERE qty > p_qty ORDER BY id;",
                connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            return true;
        });

        public SqlTests()
        {
            Assert.True(Schema.Value);
        }

        private static string Make(string kind, string connectionString, CommandType call, Resulttype result, string command, params object[] values)
        {
            DatabaseInstruction instruction = kind == "odbc" ? new OdbcInstruction() : (DatabaseInstruction)new MySqlServerInstruction();
            instruction.InstanceId = kind;
            instruction.ConnectionString = connectionString ?? (kind == "odbc" ? Odbc : MySql);
            instruction.CallType = call;
            instruction.ResultType = result;
            instruction.Command = command;
            for (int i = 0; i < values.Length; i += 2)
                instruction.Parameters.Add(new CommandParameter
                {
                    ParameterName = (string)values[i], Value = values[i + 1], Direction = ParameterDirection.Input,
                    DbType = values[i + 1] is int ? DbType.Int32 : DbType.String
                });
            return InstructionCoordinator.Serialize(instruction);
        }

        private static string Run(string xml, out DataTable table)
        {
            var client = ServerFixture.Client();
            string id = ServerFixture.RunAndWait(client, xml);
            Assert.DoesNotContain(client.GetLogs(id), l => l.Categories.Contains("Exception"));
            table = client.GetResultTable(id);
            return client.GetResponse(id);
        }

        [Theory]
        [InlineData("odbc", "SELECT name FROM sql_items WHERE qty > ? AND name <> ? ORDER BY id")]
        [InlineData("mysql", "SELECT name FROM sql_items WHERE qty > @qty AND name <> @name ORDER BY id")]
        public void AQueryWithParametersGivesADataSet(string kind, string query)
        {
            DataTable table;
            Run(Make(kind, null, CommandType.Text, Resulttype.DataSet, query, "@qty", 4, "@name", "pear"), out table);
            Assert.Equal(Constants.TableNameForResultSet, table.TableName);
            Assert.Equal(new[] { "apple", "plum" }, table.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Theory]
        [InlineData("odbc", "{ CALL pr_items_over(?) }")]
        [InlineData("mysql", "pr_items_over")]
        public void AStoredProcedureIsCalledWithItsParameter(string kind, string procedure)
        {
            DataTable table;
            Run(Make(kind, null, CommandType.StoredProcedure, Resulttype.DataSet, procedure, "p_qty", 10), out table);
            Assert.Equal(new[] { "pear", "plum" }, table.Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        }

        [Theory]
        [InlineData("odbc", "SELECT SUM(qty) FROM sql_items WHERE qty < ?")]
        [InlineData("mysql", "SELECT SUM(qty) FROM sql_items WHERE qty < @qty")]
        public void AScalarIsTheResponse(string kind, string query)
        {
            DataTable table;
            Assert.Equal("17", Run(Make(kind, null, CommandType.Text, Resulttype.Scalar, query, "@qty", 15), out table));
        }

        [Theory]
        [InlineData("odbc", "UPDATE sql_items SET runs = runs + 1 WHERE qty > ?")]
        [InlineData("mysql", "UPDATE sql_items SET runs = runs + 1 WHERE qty > @qty")]
        public void ANonQueryAnswersItsRowCount(string kind, string update)
        {
            DataTable table;
            Assert.Equal("2", Run(Make(kind, null, CommandType.Text, Resulttype.NonQuery, update, "@qty", 10), out table));
        }

        [Theory]
        [InlineData("odbc")]
        [InlineData("mysql")]
        public void AWrongConnectionStringIsALoggedErrorAndTheServerGoesOn(string kind)
        {
            var client = ServerFixture.Client();
            string wrong = (kind == "odbc" ? Odbc : MySql).Replace("Pwd=solredor", "Pwd=wrong");
            string id = ServerFixture.RunAndWait(client, Make(kind, wrong, CommandType.Text, Resulttype.Scalar, "SELECT 1"));
            Assert.Contains(client.GetLogs(id), l => l.Categories.Contains("Exception") && l.Message.Contains("denied"));
            Assert.Equal(string.Empty, client.GetResponse(id));
            Assert.Equal("Available", client.GetServerStatus());
        }

        [Fact]
        public void AnEncryptedConnectionStringIsDecryptedWithTheInstructionsKey()
        {
            const string key = "YA5wFxfjF+RbnuFydZWmdG==";
            string encrypted = EncodedData.Encrypt(MySql, key);
            Assert.StartsWith(Constants.CryptoToken, encrypted);
            Assert.DoesNotContain("solredor", encrypted);
            Assert.NotEqual(encrypted, EncodedData.Encrypt(MySql, key));
            // An encrypted part (the password) is decrypted in place.
            Assert.Equal(MySql, EncodedData.Decrypt(MySql.Replace("Pwd=solredor", "Pwd=" + EncodedData.Encrypt("solredor", key)), key));

            // The server gets only the encrypted text in the XML.
            string xml = Make("mysql", null, CommandType.Text, Resulttype.Scalar, "SELECT CURRENT_USER()").Replace(MySql, encrypted);
            Assert.DoesNotContain("Pwd=solredor", xml);
            DataTable table;
            Assert.StartsWith("solredor@", Run(xml, out table));
        }
    }
}
