// Stand-in for EntLibContrib's MySQL database (EntLibContrib.Data.MySql.MySqlDatabase), which no
// package registry here serves: an Enterprise Library Database over MySql.Data's provider factory.
using Microsoft.Practices.EnterpriseLibrary.Data;
using MySql.Data.MySqlClient;

namespace EntLibContrib.Data.MySql
{
    public class MySqlDatabase : Database
    {
        public MySqlDatabase(string connectionString)
            : base(connectionString, MySqlClientFactory.Instance)
        {
        }
    }
}
