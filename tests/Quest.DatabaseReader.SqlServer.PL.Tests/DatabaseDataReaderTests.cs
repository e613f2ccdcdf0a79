/*
 * Checks that DatabaseDataReader, reading pubs over a SqlConnection to a local TdsServer, returns
 * the same object ids, rows, row counts and blob contents as DetachDataReader reading the same
 * .mdf file directly, for three server versions. It also checks that it fails on an unknown
 * database and on calls made before a successful Open. Each test starts a TdsServer serving one
 * test-data file under the catalog name "pubs", connects to it with SqlClient, and disposes the
 * server when its using block ends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using Quest.DatabaseReader.SqlServer.PL.Stubs;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    public class DatabaseDataReaderTests
    {
        /// <summary>
        /// Port 0 is passed in and connect later reads the real port from server.Port, so the
        /// server must be started before a connection string is built.
        /// </summary>
        private static TdsServer startServer(string file)
        {
            TdsServer server = new TdsServer(0, new Dictionary<string, string> { { "pubs", TestData.Path(file) } });
            server.Start();
            return server;
        }

        private static SqlConnection connect(TdsServer server)
        {
            // Pooling is off, so every call yields a connection of its own to this server's port,
            // and encryption is off.
            return new SqlConnection("Data Source=127.0.0.1," + server.Port + ";Initial Catalog=pubs;User ID=sa;Password=x;Encrypt=false;Pooling=false");
        }

        private static string[] rows(DataTable table)
        {
            List<string> result = new List<string>();
            foreach (DataRow row in table.Rows)
                result.Add(string.Join("|", row.ItemArray));
            return result.ToArray();
        }

        [Theory]
        [InlineData("sql2008_pubs.mdf", 10)]
        [InlineData("sql2005_pubs.mdf", 9)]
        [InlineData("sql2000_pubs.mdf", 8)]
        public void ReadsLiveDatabaseLikeTheDetachedFile(string file, int serverVersion)
        {
            // The detached reader over the same file gives the expected values each live result is
            // compared with.
            DetachDataReader detached = new DetachDataReader();
            detached.Open(TestData.Path(file));
            using (TdsServer server = startServer(file))
            {
                DatabaseDataReader reader = new DatabaseDataReader();
                reader.Open(connect(server), "pubs");

                Assert.Equal(serverVersion, reader.ServerVersion);
                Assert.Equal(5, reader.GetDatabaseInfo().DatabaseId);
                Assert.Equal(detached.FindObjectID("authors"), reader.FindObjectID("authors"));
                Assert.Equal(rows(detached.ReadTable("authors")), rows(reader.ReadTable("authors")));

                ITableDataReader tableReader = reader.OpenReader("authors");
                int count = 0;
                while (tableReader.Read())
                    count++;
                Assert.Equal(23, count);

                // The first pub_info row's blob columns hold BlobPointer values that ReadBlob
                // resolves: the image column comes back as byte[] and the text column as string.
                DataRow pubInfo = reader.ReadTable("pub_info").Rows[0];
                byte[] logo = (byte[])reader.ReadBlob((BlobPointer)pubInfo["logo"]);
                Assert.Equal("GIF89a", Encoding.ASCII.GetString(logo, 0, 6));
                Assert.Equal(643, logo.Length);
                string prInfo = (string)reader.ReadBlob((BlobPointer)pubInfo["pr_info"]);
                Assert.Equal(65071, prInfo.Length);
                Assert.StartsWith("This is sample text data for New Moon Books", prInfo);
                Assert.EndsWith("located in Boston, Massachusetts.", prInfo);
            }
            detached.Close();
        }

        [Fact]
        public void FailsOnUnknownDatabaseAndBeforeOpen()
        {
            using (TdsServer server = startServer("sql2008_pubs.mdf"))
            {
                DatabaseDataReader reader = new DatabaseDataReader();
                // The server's own SqlException passes through Open, and the reader is left not
                // open.
                SqlException error = Assert.Throws<SqlException>(() => reader.Open(connect(server), "nosuch"));
                Assert.Contains("Database 'nosuch' does not exist", error.Message);
                Assert.False(reader.IsOpen);

                // After the failed Open each read method throws a plain Exception with the
                // Error_DbNotOpen resource text, even ReadBlob given null, so the open check comes
                // before the argument is used.
                string notOpen = Resources.GetString("Error_DbNotOpen");
                Assert.Equal(notOpen, Assert.Throws<Exception>(() => reader.FindObjectID("authors")).Message);
                Assert.Equal(notOpen, Assert.Throws<Exception>(() => reader.ReadTable("authors")).Message);
                Assert.Equal(notOpen, Assert.Throws<Exception>(() => reader.OpenReader("authors")).Message);
                Assert.Equal(notOpen, Assert.Throws<Exception>(() => reader.ReadBlob(null)).Message);
            }
        }
    }
}
