/*
 * Exercises DetachDataReader on version 9, 10 and newer or upgraded .mdf files. It covers
 * file-type detection, the database name and file list, object-name parsing, the .NET types values
 * decode to, schema-only and streamed reads, text, ntext and image blobs, and the catalog tables.
 * It also covers pages of a second file read on demand and the resource messages used for errors.
 * Each test opens a fresh reader through open; files a test writes to the temp folder are removed
 * in its finally block.
 */
using System;
using System.Data;
using System.IO;
using Quest.DatabaseReader.SqlServer.PL.Exceptions;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    public class DetachDataReaderTests
    {
        private static DetachDataReader open(string file)
        {
            DetachDataReader reader = new DetachDataReader();
            reader.Open(TestData.Path(file));
            return reader;
        }

        [Theory]
        [InlineData("sql2005_pubs.mdf", 9, @"C:\PROSSEAPPS\CHAPTER13\WINCHAP13\WINCHAP13\PUBS.MDF")]
        [InlineData("sql2008_pubs.mdf", 10, @"C:\DBS\PUBS.MDF")]
        public void ReadsAuthorsOfPubs(string file, int version, string name)
        {
            // TestFileType classifies the file without a reader being opened.
            Assert.Equal(DbFileType.PrimaryData, DetachDataReader.TestFileType(TestData.Path(file)));
            DetachDataReader reader = open(file);

            Assert.Equal(version, reader.ServerVersion);
            // DatabaseName is the path stored inside the file, not the name of the test-data file.
            Assert.Equal(name, reader.DatabaseName);
            Assert.Equal(2, reader.Files.Count);
            Assert.Equal(DbFileType.TransactionLog, reader.Files[1].Type);
            Assert.Equal("pubs_log.ldf", reader.Files[1].OriginalName);
            Assert.Equal(TestData.Path("pubs_log.ldf"), reader.Files[1].FileName);
            // GetDatabaseInfo reports the same name.
            Assert.Equal(reader.GetDatabaseInfo().DatabaseName, name);

            int id = reader.FindObjectID("authors");
            Assert.Equal(id, reader.FindObjectID("dbo.authors"));
            // Owner and table may each be bracketed and still resolve to the same id.
            Assert.Equal(id, reader.FindObjectID("[dbo].[authors]"));

            DataTable authors = reader.ReadTable("authors");
            Assert.Equal(23, authors.Rows.Count);
            Assert.Equal(new object[] { "172-32-1176", "White", "Johnson", "408 496-7223", "10932 Bigge Rd.", "Menlo Park", "CA", "94025", true },
                authors.Rows[0].ItemArray);
            reader.Close();
        }

        [Theory]
        [InlineData("sql2008r2_northwind_upgraded.mdf", "Orders", 830)]
        [InlineData("sql2008r2_northwind_upgraded.mdf", "[Order Details]", 2155)]
        [InlineData("sql2008r2_northwind_upgraded.mdf", "Customers", 91)]
        [InlineData("sql2012_nerddinner.mdf", "Dinner", 4)]
        public void ReadsTablesOfNewerFiles(string file, string table, int rows)
        {
            // Tables of an upgraded file and a newer file must yield their full row counts, e.g.
            // 2155 for [Order Details].
            Assert.Equal(rows, open(file).ReadTable(table).Rows.Count);
        }

        [Fact]
        public void TornBitsAreRestored()
        {
            // 405 of the pages of this file carry torn bits: names and values only read right when they are restored
            DetachDataReader reader = open("sql2008r2_northwind_upgraded.mdf");
            Assert.Equal("NORTHWND", reader.DatabaseName);
            // Rows[1] is the second order; its accented text, date and money values would come out
            // wrong if any restored byte were left unrestored.
            DataRow order = reader.ReadTable("Orders").Rows[1];
            Assert.Equal(10249, order["OrderID"]);
            Assert.Equal("TOMSP", order["CustomerID"]);
            Assert.Equal("Toms Spezialitäten", order["ShipName"]);
            Assert.Equal("Münster", order["ShipCity"]);
            Assert.Equal(new DateTime(1996, 7, 5), order["OrderDate"]);
            // Freight is compared as a double to 4 decimal places, 11.61.
            Assert.Equal(11.61, (double)order["Freight"], 4);
        }

        [Fact]
        public void DecodesValuesOfEveryType()
        {
            DetachDataReader pubs = open("sql2008_pubs.mdf");

            DataRow title = pubs.ReadTable("titles").Rows[0];
            Assert.Equal("BU1032", title["title_id"]);
            // price is compared as a double to 4 places, pubdate as a DateTime and royalty as an
            // int.
            Assert.Equal(19.99, (double)title["price"], 4);
            Assert.Equal(new DateTime(1991, 6, 12), title["pubdate"]);
            Assert.Equal(10, title["royalty"]);

            DataTable discounts = pubs.ReadTable("discounts");
            Assert.Equal(3, discounts.Rows.Count);
            // A decimal column comes back as decimal, 10.5m, and a NULL value as DBNull.Value.
            Assert.Equal(10.5m, discounts.Rows[0]["discount"]);
            Assert.Equal(DBNull.Value, discounts.Rows[0]["stor_id"]);

            DataRow employee = pubs.ReadTable("employee").Rows[0];
            // The two small integer columns come back as byte and short rather than widened to
            // int.
            Assert.IsType<byte>(employee["job_lvl"]);
            Assert.IsType<short>(employee["job_id"]);

            DetachDataReader northwind = open("sql2008r2_northwind_upgraded.mdf");
            DataRow detail = northwind.ReadTable("[Order Details]").Rows[0];
            // Discount comes back as float, Quantity as short and Discontinued as bool.
            Assert.Equal(0f, detail["Discount"]);
            Assert.Equal((short)12, detail["Quantity"]);
            Assert.Equal(false, northwind.ReadTable("Products").Rows[0]["Discontinued"]);
            Assert.Equal("Beverages", northwind.ReadTable("Categories").Rows[0]["CategoryName"]);

            DataRow dinner = open("sql2012_nerddinner.mdf").ReadTable("Dinner").Rows[0];
            Assert.Equal("Nerd Night(For winners)", dinner["Title"]);
            // Latitude is compared as a double to 4 decimal places.
            Assert.Equal(47.5465, (double)dinner["Latitude"], 4);
        }

        [Fact]
        public void ReadsSchemaAndStreamsRows()
        {
            DetachDataReader reader = open("sql2005_pubs.mdf");

            DataTable schema = reader.ReadSchema("authors");
            // The schema has no rows and 9 columns.
            Assert.Equal(0, schema.Rows.Count);
            Assert.Equal(9, schema.Columns.Count);
            Assert.Equal(typeof(bool), schema.Columns["contract"].DataType);

            using (ITableDataReader rows = reader.OpenReader("authors"))
            {
                // The ordinal is looked up once before reading, and GetName maps it back to the
                // column name.
                int count = 0, address = rows.GetOrdinal("address");
                Assert.Equal("address", rows.GetName(address));
                while (rows.Read())
                {
                    // Only the first row's value is compared; every row must have a non-null
                    // address, and all 23 must be read.
                    if (count++ == 0)
                        Assert.Equal("10932 Bigge Rd.", rows.GetValue(address));
                    Assert.False(rows.IsDBNull(address));
                }
                Assert.Equal(23, count);
            }
        }

        [Theory]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        public void ReadsTextAndImageBlobs(string file)
        {
            DetachDataReader reader = open(file);
            DataTable pubInfo = reader.ReadTable("pub_info");

            // a small root (logo) and a large root over internal and data nodes (pr_info of 0736)
            byte[] logo = (byte[])reader.ReadBlob((BlobPointer)pubInfo.Rows[0]["logo"]);
            Assert.Equal(643, logo.Length);
            Assert.Equal("GIF89a", System.Text.Encoding.ASCII.GetString(logo, 0, 6));

            string text = (string)reader.ReadBlob((BlobPointer)pubInfo.Rows[0]["pr_info"]);
            Assert.Equal(65071, text.Length);
            Assert.StartsWith("This is sample text data for New Moon Books, publisher 0736", text);
            // The 65071-character text must contain no '\0'; TrimEnd lets trailing whitespace pass
            // before the ending is checked.
            Assert.DoesNotContain('\0', text);
            Assert.EndsWith("New Moon Books, publisher 0736 in the pubs database. New Moon Books is located in Boston, Massachusetts.", text.TrimEnd());
        }

        [Fact]
        public void ReadsNTextAndImageBlobsOfAnUpgradedFile()
        {
            DetachDataReader reader = open("sql2008r2_northwind_upgraded.mdf");
            DataRow beverages = reader.ReadTable("Categories").Rows[0];
            // The ntext column comes back as string and the image column as byte[] of 10746 bytes.
            Assert.Equal("Soft drinks, coffees, teas, beers, and ales", reader.ReadBlob((BlobPointer)beverages["Description"]));
            Assert.Equal(10746, ((byte[])reader.ReadBlob((BlobPointer)beverages["Picture"])).Length);
        }

        [Fact]
        public void ReadsSystemAndUserTablesOfTheCatalog()
        {
            DetachDataReader reader = open("sql2008_pubs.mdf");
            // In this file objects are listed in sysschobjs, read by its SystemTableID_2008 value.
            Table objects = reader.GetInternalSystemTable((int)SystemTableID_2008.sysschobjs);
            Assert.Contains(objects.Rows, row => row["name"].ToString() == "authors");

            Table authors = reader.GetInternalUserTable(reader.FindObjectID("authors"));
            Assert.Equal(23, authors.Rows.Count);
            Assert.Equal("White", authors.Rows[0]["au_lname"]);
        }

        [Theory]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        public void RowsetColumnsKeepTheIdentityOfTheSchemaColumn(string file)
        {
            DetachDataReader reader = open(file);
            // The identity settings of the schema column, seed 1 and increment 1, stay reachable
            // from a column of a row read from the rowset.
            ColumnInfo jobId = reader.GetInternalUserTable(reader.FindObjectID("jobs")).Rows[0].FindColumn("job_id");
            Assert.True(jobId.IsIdentity);
            Assert.Equal(1, jobId.IdentitySeed);
            Assert.Equal(1, jobId.IdentityIncr);
        }

        [Fact]
        public void ReadsPagesOfTheFilesThatSysfiles1Lists()
        {
            // the file that sysfiles1 lists beside the primary file is opened when one of its pages is read
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // A fresh folder is used for each run; pubs_log.ldf is a byte copy of the .mdf, so
            // page 9 of file 2 is the copy's boot page, reached through the IPageReader interface.
            Directory.CreateDirectory(dir);
            string mdf = Path.Combine(dir, "pubs.mdf");
            File.Copy(TestData.Path("sql2008_pubs.mdf"), mdf);
            File.Copy(mdf, Path.Combine(dir, "pubs_log.ldf"));
            DetachDataReader reader = new DetachDataReader();
            try
            {
                reader.Open(mdf);
                Assert.Equal(PageType.BOOT_PAGE, ((IPageReader)reader).GetPage(new PAGE_ID(9, 2)).Header.Type);
            }
            finally
            {
                // Close runs before the folder is deleted, whether Open succeeded or not.
                reader.Close();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ReportsErrorsWithTheLibrarysMessages()
        {
            string bak = TestData.Path("sql2012_pubs.bak");
            // A backup file is classified Unknown, and Open rejects it with
            // Error_FileNotPrimaryData formatted with its path, leaving IsOpen false.
            Assert.Equal(DbFileType.Unknown, DetachDataReader.TestFileType(bak));

            DetachDataReader reader = new DetachDataReader();
            Exception e = Assert.ThrowsAny<Exception>(() => reader.Open(bak));
            Assert.Equal(Resources.GetString("Error_FileNotPrimaryData", bak), e.Message);
            Assert.False(reader.IsOpen);

            // A read after the failed Open gives the Error_DbNotOpen text.
            e = Assert.ThrowsAny<Exception>(() => reader.ReadTable("authors"));
            Assert.Equal(Resources.GetString("Error_DbNotOpen"), e.Message);

            reader = open("sql2008_pubs.mdf");
            Assert.Throws<TableNotFoundException>(() => reader.FindObjectID("nosuchtable"));
            Assert.Throws<TableNotFoundException>(() => reader.FindObjectID("nobody.authors"));
            // Empty, blank, three-part and owner-only names all fail with Error_InvalidObjectName,
            // unlike well-formed names that simply are not found.
            foreach (string name in new[] { "", "  ", "pubs.dbo.authors", "dbo." })
            {
                e = Assert.ThrowsAny<Exception>(() => reader.FindObjectID(name));
                Assert.Equal(Resources.GetString("Error_InvalidObjectName"), e.Message);
            }
        }

        [Fact]
        public void RefusesALogFileAsPrimary()
        {
            // the first page of a log file says it is a log file
            string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ldf");
            // Only the first 8192 bytes, one page of the data file, are copied.
            byte[] page = new byte[8192];
            Array.Copy(File.ReadAllBytes(TestData.Path("sql2008_pubs.mdf")), page, page.Length);
            // The Int16 at offset 4 into row 0 of that page is set to 2; TestFileType then reports
            // TransactionLog, and Open refuses the file with the same message used for a backup.
            PageRow header = new Page(page).GetRow(0);
            DataReader.WriteInt16(page, header.Offset + 4, 2);
            File.WriteAllBytes(log, page);
            try
            {
                Assert.Equal(DbFileType.TransactionLog, DetachDataReader.TestFileType(log));
                Exception e = Assert.ThrowsAny<Exception>(() => new DetachDataReader().Open(log));
                Assert.Equal(Resources.GetString("Error_FileNotPrimaryData", log), e.Message);
            }
            finally
            {
                File.Delete(log);
            }
        }
    }
}
