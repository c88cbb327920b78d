// Stand-in for the Maticsoft.DBUtility data-access helper that the first commit calls and does not ship:
// the three calls the code makes, handed on to MySql.Data. The connection string is the appSettings key
// ConnectionString.
using System;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace Maticsoft.DBUtility
{
    public abstract class DbHelperMySQL
    {
        public static string connectionString
        {
            get { return ConfigurationManager.AppSettings["ConnectionString"]; }
        }

        public static int ExecuteSql(string SQLString, params MySqlParameter[] cmdParms)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = new MySqlCommand(SQLString, connection))
            {
                cmd.Parameters.AddRange(cmdParms);
                connection.Open();
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The reader owns its connection: closing the reader closes it.
        /// </summary>
        public static MySqlDataReader ExecuteReader(string SQLString, params MySqlParameter[] cmdParms)
        {
            MySqlConnection connection = new MySqlConnection(connectionString);
            MySqlCommand cmd = new MySqlCommand(SQLString, connection);
            cmd.Parameters.AddRange(cmdParms);
            try
            {
                connection.Open();
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                connection.Close();
                throw;
            }
        }

        public static object GetSingle(string SQLString, params MySqlParameter[] cmdParms)
        {
            using (MySqlConnection connection = new MySqlConnection(connectionString))
            using (MySqlCommand cmd = new MySqlCommand(SQLString, connection))
            {
                cmd.Parameters.AddRange(cmdParms);
                connection.Open();
                object obj = cmd.ExecuteScalar();
                return (obj == null || obj == DBNull.Value) ? null : obj;
            }
        }
    }
}
