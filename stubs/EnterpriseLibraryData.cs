// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data, which NuGet does not serve here.
// Only the members that this project calls; each stored procedure runs through MySqlConnector
// against MariaDB as "CALL name(@p0, @p1, ...)", every value bound as a parameter.
using System.Data;
using System.Linq;
using MySqlConnector;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        // The name is taken as the connection string itself; the flag is accepted as callers pass it.
        public static Database CreateDatabase(string connectionString, bool flag)
        {
            return new Database(connectionString);
        }
    }

    public class Database
    {
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        // Each result set of the procedure becomes one DataTable.
        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            DataSet ds = new DataSet();
            using (MySqlCommand command = CreateCommand(storedProcedureName, parameterValues))
            using (command.Connection)
            {
                new MySqlDataAdapter(command).Fill(ds);
            }
            return ds;
        }

        public int ExecuteNonQuery(string storedProcedureName, params object[] parameterValues)
        {
            using (MySqlCommand command = CreateCommand(storedProcedureName, parameterValues))
            using (command.Connection)
            {
                command.Connection.Open();
                return command.ExecuteNonQuery();
            }
        }

        private MySqlCommand CreateCommand(string storedProcedureName, object[] parameterValues)
        {
            MySqlCommand command = new MySqlCommand("CALL " + storedProcedureName + "("
                + string.Join(", ", parameterValues.Select((value, i) => "@p" + i)) + ")", new MySqlConnection(connectionString));
            for (int i = 0; i < parameterValues.Length; i++)
            {
                command.Parameters.AddWithValue("@p" + i, parameterValues[i]);
            }
            return command;
        }
    }
}
