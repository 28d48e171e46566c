using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;

namespace ValriTia_Multi.Code
{
    /// <summary>
    /// One SQLite database in the program folder's Data folder, opened (created when missing) for
    /// as long as the helper lives.
    /// </summary>
    public class SQLiteHelper
    {
        private readonly SqliteConnection connection;

        public SQLiteHelper(string dbName)
        {
            string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            Directory.CreateDirectory(dbPath);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(dbPath, dbName), Pooling = false }.ToString());
            connection.Open();
        }

        /// <summary>
        /// False when the statement fails, such as an insert of a key that is already stored.
        /// </summary>
        public bool ExecuteNonQuery(string sql)
        {
            try
            {
                using SqliteCommand cmd = new SqliteCommand(sql, connection);
                cmd.ExecuteNonQuery();
                return true;
            }
            catch (SqliteException)
            {
                return false;
            }
        }

        public SqliteDataReader ExecuteReader(string sql)
        {
            SqliteCommand cmd = new SqliteCommand(sql, connection);
            return cmd.ExecuteReader();
        }

        public bool TableExists(string table)
        {
            using SqliteCommand cmd = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = $name", connection);
            cmd.Parameters.AddWithValue("$name", table);
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }

        /// <summary>
        /// The column names of a table, null when it has none (it does not exist).
        /// </summary>
        public List<string>? GetFields(string table)
        {
            List<string> fields = new List<string>();
            using SqliteCommand cmd = new SqliteCommand("SELECT name FROM pragma_table_info($table)", connection);
            cmd.Parameters.AddWithValue("$table", table);
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                fields.Add(reader.GetString(0));
            }
            return fields.Count > 0 ? fields : null;
        }

        public void Close()
        {
            connection.Close();
        }
    }
}
