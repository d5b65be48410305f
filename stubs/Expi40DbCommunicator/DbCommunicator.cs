// Stand-in for the maker's Expi40DbCommunicator library: SQLite instead of SQL Server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Expi40DbCommunicator
{
    public class DbCommunicator
    {
        private SqliteConnection connection;

        public void Connect(string connectionString)
        {
            connection = new SqliteConnection(connectionString);
            connection.Open();
        }

        //one T per row, each column set to the property of the same name (case and underscores ignored)
        public List<T> GetProductionData<T>(string sql) where T : new()
        {
            List<T> result = new List<T>();
            var properties = typeof(T).GetProperties();
            using (SqliteCommand command = connection.CreateCommand())
            {
                //SQLite has no table hints
                command.CommandText = sql.Replace(" WITH (NOLOCK)", "");
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        T item = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var property = properties.FirstOrDefault(p => string.Equals(p.Name, reader.GetName(i).Replace("_", ""), StringComparison.OrdinalIgnoreCase));
                            property?.SetValue(item, Convert.ChangeType(reader.GetValue(i), property.PropertyType, CultureInfo.InvariantCulture));
                        }

                        result.Add(item);
                    }
                }
            }

            return result;
        }
    }
}
