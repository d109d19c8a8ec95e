/*
 * Runs a database server in the test process, seeded from erp.sql beside the test binaries and
 * backed by a temporary file, and exposes the connection string that reaches it. Execute and
 * Scalar each open and close their own connection. Change builds on Execute to write rows into a
 * change table the way the tracking trigger would. Dispose stops the server and removes the file.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using SqlServer;

namespace Szpieg.Tests
{
    /// <summary>
    /// A fresh erp.sql database behind an in-process SqlServer stand-in on a free port.
    /// </summary>
    public sealed class Baza : IDisposable
    {
        private readonly TdsServer server;
        private readonly string file = Path.GetTempFileName();

        public readonly string ConnectionString;

        public Baza()
        {
            // Port 0 is passed in, so the connection string below reads the actual port back from
            // server.Port once the server is built.
            server = new TdsServer(0, file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp.sql"));
            ConnectionString = "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=ERP;User ID=sa;Password=x";
        }

        public int Execute(string sql, params object[] nameValuePairs)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            {
                SqlCommand cmd = new SqlCommand(sql, con);
                for (int i = 0; i < nameValuePairs.Length; i += 2)
                {
                    // Arguments alternate name, value; an odd count throws when the missing value
                    // is read. A null value is sent as DBNull.Value, because a parameter holding
                    // plain null is not sent to the server at all.
                    cmd.Parameters.AddWithValue((string)nameValuePairs[i], nameValuePairs[i + 1] ?? DBNull.Value);
                }
                con.Open();
                // Returns the number of rows affected.
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records a change in zzd_sz2_[table]_zmiany as the tracking trigger's INSERT would.
        /// </summary>
        public void Change(string table, string kind, int key, string column, string oldValue, string newValue, DateTime date,
                           string user = "Anna Nowak", int? parentId = null, int? dokTyp = null, string objectName = null)
        {
            // For table tw__Towar the prefix is sz2_tw__Towar_, so the columns read
            // sz2_tw__Towar_TransId and so on, in table zzd_sz2_tw__Towar_zmiany.
            string p = "sz2_" + table + "_";
            string columns = p + "TransId," + p + "Typ," + p + "PK," + p + "NazwaKolumny," + p + "OldVal," + p + "NewVal,"
                             + p + "UpdateDate," + p + "UserName," + p + "PCName," + p + "NazwaObiektu";
            string values = "1,@Typ,@PK,@Column,@Old,@New,@Date,@User,'KASA-1',@Name";
            // ParentID and DokTyp are named only when given, because not every change table has
            // those columns; their parameters are still always passed, and the statement ignores
            // them when unused.
            if (parentId != null)
            {
                columns += "," + p + "ParentID";
                values += ",@ParentID";
            }
            if (dokTyp != null)
            {
                columns += "," + p + "DokTyp";
                values += ",@DokTyp";
            }
            Execute("INSERT INTO zzd_sz2_" + table + "_zmiany (" + columns + ") VALUES (" + values + ")",
                    "@Typ", kind, "@PK", key, "@Column", column, "@Old", oldValue, "@New", newValue, "@Date", date,
                    "@User", user, "@Name", objectName, "@ParentID", parentId, "@DokTyp", dokTyp);
        }

        public object Scalar(string sql)
        {
            using (SqlConnection con = new SqlConnection(ConnectionString))
            {
                con.Open();
                return new SqlCommand(sql, con).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            // The server is disposed before its file is deleted, since the file was handed to it.
            server.Dispose();
            File.Delete(file);
        }
    }
}
