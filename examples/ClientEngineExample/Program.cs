/*
 * The example runs each SqlHelper call in turn on a pig table. It drops and recreates the table,
 * inserts three rows through parameters, counts the heavy ones, reads the vaccinated rows into a
 * DataTable and streams rows with a reader. Last it passes that table through Utils' byte
 * conversion and back, and prints each result.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SuperSocket.ClientEngine;

namespace ClientEngineExample
{
    /// <summary>
    /// Uses SqlHelper on the database that SQLHELPER_CONNECTION_STRING names, and Utils on what it reads.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // The table is dropped first so the example can run again on the same database.
            Console.WriteLine("drop: " + SqlHelper.ExecuteNonQuery("DROP TABLE IF EXISTS pig"));
            Console.WriteLine("create: " + SqlHelper.ExecuteNonQuery("CREATE TABLE pig (id INT, name NVARCHAR(50), weight FLOAT, vaccinated BIT)"));
            var pigs = new[] { (1, "Rosa", 112.5, true), (2, "Bruno", 98.0, false), (3, "Mia", 120.25, true) };
            foreach (var (id, name, weight, vaccinated) in pigs)
                Console.WriteLine("insert: " + SqlHelper.ExecuteNonQuery("INSERT INTO pig VALUES (@id, @name, @weight, @vaccinated)",
                    new SqlParameter("@id", id), new SqlParameter("@name", name), new SqlParameter("@weight", weight), new SqlParameter("@vaccinated", vaccinated)));

            // Rosa (112.5) and Mia (120.25) are over 100, so the count printed is 2.
            Console.WriteLine("heavier than 100: " + SqlHelper.ExecuteScalar("SELECT COUNT(*) FROM pig WHERE weight > @min", new SqlParameter("@min", 100.0)));

            // Rows 1 and 3 are vaccinated, so the table holds 2 rows in id order.
            var table = SqlHelper.ExecuteDataTable("SELECT id, name, weight, vaccinated FROM pig WHERE vaccinated = @vaccinated ORDER BY id", new SqlParameter("@vaccinated", true));
            Console.WriteLine($"data table: {table.Rows.Count} rows");

            // With id >= 2 this reads Bruno and then Mia, and the using block disposes the reader
            // when the loop ends.
            using (var reader = SqlHelper.ExecuteReader("SELECT id, name, weight FROM pig WHERE id >= @id ORDER BY id", new SqlParameter("@id", 2)))
            {
                while (reader.Read())
                    Console.WriteLine($"reader: {reader.GetInt32(0)} {reader.GetString(1)} {reader.GetDouble(2)}");
            }

            // The cast holds only if the object rebuilt from the bytes is a DataTable.
            var copy = (DataTable)Utils.GetObjFromBytes(Utils.SetBytesFormT(table));
            foreach (DataRow row in copy.Rows)
                Console.WriteLine("from bytes: " + string.Join(", ", row.ItemArray));
        }
    }
}
