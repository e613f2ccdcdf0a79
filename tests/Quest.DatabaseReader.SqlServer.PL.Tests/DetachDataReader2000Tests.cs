/*
 * Exercises DetachDataReader on version 8 files: the file list, name and owner lookup, table,
 * schema and streamed reads, blobs, and the catalog tables. Helpers pick rows out of the
 * sysindexes system table returned by GetInternalSystemTable and decode its page-address columns
 * into PAGE_ID. Several tests compare the row count that sysindexes records for a table with the
 * number of rows ReadTable returns.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Quest.DatabaseReader.SqlServer.PL.Exceptions;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    public class DetachDataReader2000Tests
    {
        private static DetachDataReader open(string file)
        {
            DetachDataReader reader = new DetachDataReader();
            reader.Open(TestData.Path(file));
            return reader;
        }

        /// <summary>
        /// Single throws when no row or more than one row matches, so each (id, indid) pair must
        /// appear exactly once in sysindexes.
        /// </summary>
        private static TableRow sysindexesRow(DetachDataReader reader, int objectId, int indid)
        {
            return reader.GetInternalSystemTable(SystemTables.InternalTables.SysIndexes).Rows
                .Single(row => Convert.ToInt32(row["id"]) == objectId && Convert.ToInt32(row["indid"]) == indid);
        }

        private static PAGE_ID page(TableRow row, string column)
        {
            // The column holds raw bytes, and ReadStruct lays a PAGE_ID over them from offset 0.
            return (PAGE_ID)DataReader.ReadStruct((byte[])row[column], 0, typeof(PAGE_ID));
        }

        [Fact]
        public void ReadsPubsAndNorthwind()
        {
            DetachDataReader pubs = open("sql2000_pubs.mdf");
            Assert.Equal("pubs", pubs.DatabaseName);
            Assert.Equal(8, pubs.ServerVersion);
            Assert.Equal(2, pubs.Files.Count);
            Assert.Equal(DbFileType.TransactionLog, pubs.Files[1].Type);
            Assert.Equal("pubs_log.ldf", pubs.Files[1].OriginalName);
            // The log file is looked for beside the opened .mdf, so FileName is pubs_log.ldf in
            // the test-data folder while OriginalName keeps the stored name.
            Assert.Equal(TestData.Path("pubs_log.ldf"), pubs.Files[1].FileName);

            // An unqualified name and the dbo-qualified name resolve to the same object id.
            Assert.Equal(pubs.FindObjectID("authors"), pubs.FindObjectID("dbo.authors"));
            DataTable authors = pubs.ReadTable("dbo.authors");
            Assert.Equal(23, authors.Rows.Count);
            // The last column comes back as bool.
            Assert.Equal(new object[] { "172-32-1176", "White", "Johnson", "408 496-7223", "10932 Bigge Rd.", "Menlo Park", "CA", "94025", true },
                authors.Rows[0].ItemArray);

            // ReadSchema gives the same typed columns as ReadTable but no rows.
            DataTable schema = pubs.ReadSchema("authors");
            Assert.Equal(0, schema.Rows.Count);
            Assert.Equal(typeof(bool), schema.Columns["contract"].DataType);
            using (ITableDataReader rows = pubs.OpenReader("authors"))
            {
                int count = 0;
                while (rows.Read())
                    count++;
                Assert.Equal(23, count);
            }

            DataRow newMoon = pubs.ReadTable("pub_info").Rows[0];
            byte[] logo = (byte[])pubs.ReadBlob((BlobPointer)newMoon["logo"]);
            Assert.Equal("GIF89a", Encoding.ASCII.GetString(logo, 0, 6));
            Assert.Equal(643, logo.Length);
            string text = (string)pubs.ReadBlob((BlobPointer)newMoon["pr_info"]);
            Assert.Equal(65071, text.Length);
            Assert.StartsWith("This is sample text data for New Moon Books, publisher 0736", text);

            DetachDataReader northwind = open("sql2000_northwind.mdf");
            Assert.Equal("Northwind", northwind.DatabaseName);
            Assert.Equal(8, northwind.ServerVersion);
            // A bracketed name containing a space is accepted.
            Assert.Equal(2155, northwind.ReadTable("[Order Details]").Rows.Count);
            DataRow beverages = northwind.ReadTable("Categories").Rows[0];
            Assert.Equal("Soft drinks, coffees, teas, beers, and ales", northwind.ReadBlob((BlobPointer)beverages["Description"]));
            Assert.Equal(10746, ((byte[])northwind.ReadBlob((BlobPointer)beverages["Picture"])).Length);
        }

        /// <summary>
        /// indid picks the sysindexes row whose rowcnt is checked, 1 for a clustered table and 0
        /// for a heap; rowcnt must equal what ReadTable returns, e.g. 830 rows for Orders.
        /// </summary>
        [Theory]
        // clustered tables with stale copies of their pages left in the file: read from sysindexes.root
        [InlineData("sql2000_pubs.mdf", "authors", 1, 23)]
        [InlineData("sql2000_northwind.mdf", "Customers", 1, 91)]
        [InlineData("sql2000_northwind.mdf", "Orders", 1, 830)]
        // heaps: read from sysindexes.FirstIAM
        [InlineData("sql2000_pubs.mdf", "discounts", 0, 3)]
        [InlineData("sql2000_pubs.mdf", "roysched", 0, 86)]
        public void ReadsTheRowsThatSysindexesCounts(string file, string table, int indid, int rows)
        {
            DetachDataReader reader = open(file);
            TableRow index = sysindexesRow(reader, reader.FindObjectID(table), indid);
            // rowcnt is read as a long, hence the cast before comparing.
            Assert.Equal((long)rows, index["rowcnt"]);
            Assert.Equal(rows, reader.ReadTable(table).Rows.Count);
        }

        [Fact]
        public void SysindexesStartsAtTheBootPageAndLocatesTheCurrentPages()
        {
            DetachDataReader reader = open("sql2000_pubs.mdf");
            // This is the row sysindexes keeps about itself, with indid 1; its "first" column must
            // agree with the FirstSysIndexes address held in DBInfo, which is page 24 of file 1.
            TableRow sysindexes = sysindexesRow(reader, SystemTables.InternalTables.SysIndexes, 1);
            Assert.Equal(new PAGE_ID(24, 1), reader.DBInfo.FirstSysIndexes);
            Assert.Equal(reader.DBInfo.FirstSysIndexes, page(sysindexes, "first"));

            // page 88 holds a stale copy of authors
            TableRow authors = sysindexesRow(reader, reader.FindObjectID("authors"), 1);
            Assert.Equal("UPKCL_auidind", authors["name"]);
            // The three addresses differ (197, 199 and 198 of file 1), so reading from the right
            // column decides which pages are used.
            Assert.Equal(new PAGE_ID(197, 1), page(authors, "first"));
            Assert.Equal(new PAGE_ID(199, 1), page(authors, "root"));
            Assert.Equal(new PAGE_ID(198, 1), page(authors, "FirstIAM"));
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf", "authors")]
        [InlineData("sql2000_northwind.mdf", "[Order Details]")]
        public void FindsOwnersThroughSysusers(string file, string table)
        {
            DetachDataReader reader = open(file);
            int id = reader.FindObjectID(table);
            // The owner may be bare or bracketed and still give the same id.
            Assert.Equal(id, reader.FindObjectID("dbo." + table));
            Assert.Equal(id, reader.FindObjectID("[dbo]." + table));

            // guest is a user of the database but owns nothing
            Assert.Contains(reader.GetInternalSystemTable(SystemTables.InternalTables.SysUsers).Rows, row => row["name"].ToString() == "guest");
            // An owner listed in sysusers but owning nothing and an owner not listed at all both
            // give TableNotFoundException rather than a name-format error.
            Assert.Throws<TableNotFoundException>(() => reader.FindObjectID("guest." + table));
            Assert.Throws<TableNotFoundException>(() => reader.FindObjectID("nobody." + table));
        }

        [Fact]
        public void ReadsTheOtherSystemTablesThroughTheCatalog()
        {
            DetachDataReader reader = open("sql2000_pubs.mdf");
            Table objects = reader.GetInternalSystemTable(SystemObjectIndex.Object);
            // Maps an object id to its sysobjects name; Single requires exactly one catalog row
            // per id.
            Func<int, string> nameOf = id => objects.Rows.Single(row => Convert.ToInt32(row["id"]) == id)["name"].ToString();
            Assert.Equal("sysobjects", nameOf(SystemObjectIndex.Object));
            Assert.Equal("sysindexes", nameOf(SystemObjectIndex.Index2000));
            Assert.Equal("syscolumns", nameOf(SystemObjectIndex.Column));
            Assert.Equal("systypes", nameOf(SystemObjectIndex.UserType));
            Assert.Equal("syscomments", nameOf(SystemObjectIndex.Comment2000));
            Assert.Equal("sysusers", nameOf(SystemObjectIndex.Users));
            Assert.Equal("sysreferences", nameOf(SystemObjectIndex.References));

            // GetInternalUserTable reads a catalog table by object id; the systypes row named
            // varchar must carry xtype 167.
            Table types = reader.GetInternalUserTable(SystemObjectIndex.UserType);
            Assert.Contains(types.Rows, row => row["name"].ToString() == "varchar" && Convert.ToInt32(row["xtype"]) == 167);

            int byroyalty = reader.FindObjectID("byroyalty");
            TableRow comment = reader.GetInternalUserTable(SystemObjectIndex.Comment2000).Rows.Single(row => Convert.ToInt32(row["id"]) == byroyalty);
            // ctext holds the procedure's source as bytes, decoded here as ASCII.
            Assert.Contains("CREATE PROCEDURE byroyalty", Encoding.ASCII.GetString((byte[])comment["ctext"]));

            // sysreferences in the second file must hold 13 rows.
            Assert.Equal(13, open("sql2000_northwind.mdf").GetInternalUserTable(SystemObjectIndex.References).Rows.Count);
        }
    }
}
