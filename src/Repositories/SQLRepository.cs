/*
 * Reads and writes process CPU samples in a SQL Server table through one static connection that
 * each method opens and closes in a finally block. Insert stamps each row with the server's clock,
 * and getAll loads rows into a list before returning them as a query.
 */
using HighCPUUsageProcessDisplayer.Store;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace HighCPUUsageProcessDisplayer.Repositories
{
    public class SQLRepository
    {
        #region
        /// <summary>
        /// The MONITORDB_CONNECTION environment variable, when set, replaces the built-in
        /// connection string.
        /// </summary>
        private static string connStr = Environment.GetEnvironmentVariable("MONITORDB_CONNECTION") ?? "Data Source=203.0.113.5;Initial Catalog=MonitorDb;Integrated Security=False;User Id=sa;Password=<PASSWORD>;MultipleActiveResultSets=True";
        private static SqlConnection conn = new SqlConnection(connStr);
        private static SqlCommand command;
        private static SqlDataReader reader;
        private static string query;
        #endregion

        public IQueryable<cpuData> getAll()
        {
            List<cpuData> cpuDataList = new List<cpuData>();

            try
            {
                conn.Open();

                // Returns at most five rows, and the reader below expects the columns in exactly
                // this order: text, int, datetime.
                query = "SELECT TOP 5 a.ProcessName, a.CpuUsage, a.time FROM [dbo].[cpuData] AS a ";

                command = new SqlCommand(query, conn);

                reader = command.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        cpuDataList.Add(new cpuData { ProcessName = reader.GetString(0), CpuUsage = reader.GetInt32(1), time = reader.GetDateTime(2) });
                    }
                }
            }
            finally
            {
                conn.Close();
            }
            // The rows are already in memory, so the returned query runs against the list, not the
            // database.
            return cpuDataList.AsQueryable();
        }

        public void Insert(string processName, int cpuUsage) //Fundamental insert method, move around parameters and make sure the number of items in the parameters 
                                                             //matches the amount of columns in the insert statement and it should be fine.
        {
            try
            {
                conn.Open();

                query = "INSERT INTO [dbo].[cpuData] ([ProcessName] ,[CpuUsage] ,[time]) VALUES(@processName, @cpuUsage, GETDATE())";

                command = new SqlCommand(query, conn);
                // A null name is stored as empty text rather than failing.
                command.Parameters.AddWithValue("@processName", processName ?? string.Empty);
                command.Parameters.AddWithValue("@cpuUsage", cpuUsage);

                command.ExecuteNonQuery();
            }
            finally
            {
                conn.Close();
            }
        }


    }

}
