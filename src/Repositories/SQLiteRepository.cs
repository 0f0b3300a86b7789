/*
 * Keeps per-process CPU samples in a local SQLite file and reports the five processes with the
 * highest average. The constructor recreates the file, CreateSQL adds the table and InsertSQL
 * appends one row per sample. ReadSQL and GetCpuDataSQL group the rows by name, average them and
 * take the top five. Each method opens its own connection, so no connection state is shared
 * between calls.
 */
using HighCPUUsageProcessDisplayer.Store;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace HighCPUUsageProcessDisplayer.Repositories
{
    public class SQLiteRepository
    {
        private  string TableName = "CPUTable";
        private  string DbFileName = @"databaseFile.db3";
        /// <summary>
        /// The table name here is written out rather than taken from TableName, so renaming the
        /// table means changing both.
        /// </summary>
        private  string createTableQuery = $@"
                        CREATE TABLE IF NOT EXISTS [CPUTable] (
                        [ID] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                        [ProcessName] VARCHAR(100)  NULL,
                        [CPUUsage] INT  NULL
                        )";
        private  string deleteTableQuery = $@"DROP TABLE IF EXISTS [CPUTable]";
        public SQLiteRepository()
        {
            // Replaces any existing file, so the averages only cover samples from the current run.
            SQLiteConnection.CreateFile(DbFileName);
        }
        public  void CreateSQL()
        {
            using (SQLiteConnection connection = new SQLiteConnection($"data source={DbFileName}"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.Open();
                    command.CommandText = createTableQuery;
                    command.ExecuteNonQueryAsync();
                    connection.Close();
                }
            }
        }

        public  void InsertSQL(string processName, int cpu)
        {

            using (SQLiteConnection connection = new SQLiteConnection($"data source={DbFileName}"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.OpenAsync();
                    // CPU arrives in hundredths of a percent, as scaled by the caller.
                    command.CommandText = $@"INSERT INTO { TableName } (ProcessName,CPUUsage) Values (@processName,@cpu)";
                    command.Parameters.AddWithValue("@processName", processName ?? string.Empty);
                    command.Parameters.AddWithValue("@cpu", cpu);
                    command.ExecuteNonQuery();
                    connection.Close();
                }
            }
          
        }
        public  void ReadSQL(ref bool Initialize)
        {
            using (SQLiteConnection connection = new SQLiteConnection($"data source={DbFileName}"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.OpenAsync();
                    // Averaging across all stored rows means a process's rank reflects its whole
                    // history in this run, not just the last sample.
                    command.CommandText = $@"SELECT ProcessName, AVG(CPUUsage) AS CPU FROM {TableName} GROUP BY ProcessName " +
                                     $@" ORDER BY CPU DESC " +
                                      " LIMIT 5";
                    using (var reader = command.ExecuteReader())
                    {
                        // Clearing first makes each call redraw the screen instead of scrolling.
                        Console.Clear();
                        Console.WriteLine("CPU Data Aggregator");
                        while (reader.Read())
                        {
                            // Divides out the hundredths scaling, so an average of 750 prints as
                            // 07.50 and 2500 prints as 25.00.
                            Console.WriteLine((reader.GetDecimal(1)/100).ToString("00.00") +  "% : " + reader.GetString(0));
                           
                        }
                        // Set once the first report has been drawn, and the caller's flag stays
                        // false afterwards.
                        Initialize = false;
                    }
                    connection.Close();
                }
            }
            
        }

        public  List<cpuData> GetCpuDataSQL()
        {
            List<cpuData> cpuDataList = new List<cpuData>();
            using (SQLiteConnection connection = new SQLiteConnection($"data source={DbFileName}"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.OpenAsync();
                    command.CommandText = $@"SELECT ProcessName, AVG(CPUUsage) AS CPU FROM {TableName} GROUP BY ProcessName " +
                                     $@" ORDER BY CPU DESC " +
                                      " LIMIT 5";
                    using (var reader = command.ExecuteReader())
                    {
                        Console.Clear();
                        Console.WriteLine("CPU Data Aggregator");
                        while (reader.Read())
                        {
                            // The average is truncated to an int and stays in hundredths of a
                            // percent, so 1234.7 becomes 1234.
                            cpuDataList.Add(new cpuData { ProcessName = reader.GetString(0), CpuUsage = (int)reader.GetDecimal(1) });
                        }
                    }
                    connection.Close();
                }
            }
            return cpuDataList;
        }
        public void DeleteSQL()
        {
            using (SQLiteConnection connection = new SQLiteConnection($"data source={DbFileName}"))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    connection.Open();
                    // Drops the table with its rows, so CreateSQL must run again before further
                    // inserts.
                    command.CommandText = deleteTableQuery;
                    command.ExecuteNonQueryAsync();
                    connection.Close();
                }
            }
        }




    }
}
