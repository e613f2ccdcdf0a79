/*
 * Exercises the library's public reading classes directly, against small byte arrays, in-memory
 * streams and sample database files from TestData. Private fakes stand in for collaborators:
 * NoRows misses every row lookup, Recorder captures progress and continue queries and answers from
 * its flags, UnsteadyStream returns short reads and can fail once, and StoredIndex loads an index
 * from a system table row. Each test builds its own objects, so tests share no state. The
 * serialize helper turns any Serialize method into a byte array, so two objects can be compared
 * field for field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Quest.DatabaseReader.SqlServer.PL.Memory;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    public class PublicClassesTests
    {
        /// <summary>
        /// Every lookup returns null, so a blob pointer or row reference read through it cannot be
        /// resolved.
        /// </summary>
        private class NoRows : IRowReader
        {
            public PageRow GetRow(RECORD_ID recordId) { return null; }
        }

        private class Recorder : ICallbackHandler
        {
            /// <summary>
            /// Each percent sent to the handler, in order, so a test can compare the whole
            /// sequence.
            /// </summary>
            public List<int> Progress = new List<int>();
            /// <summary>
            /// The type string of each QueryContinue call, one entry per call.
            /// </summary>
            public List<string> Queries = new List<string>();
            /// <summary>
            /// Continue is the answer QueryContinue gives, and Cancel is what IsCanceled reports.
            /// </summary>
            public bool Continue, Cancel;
            public void InitSteps(string[] stepNames) { }
            public void StartStep(int stepIndex, string stepName) { }
            public void ProgressStep(int percent) { Progress.Add(percent); }
            public void FinishStep() { }
            public bool QueryContinue(string type, bool repeat, string message) { Queries.Add(type); return Continue; }
            public bool QueryPassword(object target, out string password) { password = null; return false; }
            public bool QueryData() { return false; }
            public bool IsCanceled { get { return Cancel; } }
            public void ShowWarning(string message) { }
        }

        // Hands out at most three bytes a read, and fails once when asked to.
        private class UnsteadyStream : MemoryStream
        {
            /// <summary>
            /// Set it to make the next Read throw IOException; it clears itself first, so only one
            /// read fails.
            /// </summary>
            public bool Fail;
            public UnsteadyStream(byte[] data) : base(data) { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Fail) { Fail = false; throw new IOException(); }
                // Capping each read at three bytes makes a reader that expects a full buffer from
                // one call come up short, so it must loop.
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }

        private class StoredIndex : IndexInfo
        {
            /// <summary>
            /// A null row leaves the index uninitialised, as a blank target for Deserialize.
            /// </summary>
            public StoredIndex(TableRow row) { if (row != null) Init_2005(row); }
        }

        [Fact]
        public void TableDataReaderResolvesBlobsOrAsksTheCallback()
        {
            DetachDataReader detached = new DetachDataReader();
            detached.Open(TestData.Path("sql2008_pubs.mdf"));
            Table pubInfo = detached.GetInternalUserTable(detached.FindObjectID("pub_info"));
            // Reading through the detached database itself lets blob pointers in the row be
            // followed to their data.
            using (TableDataReader reader = new TableDataReader(pubInfo, (IRowReader)detached, null))
            {
                reader.Read();
                Assert.Equal("GIF", Encoding.ASCII.GetString((byte[])reader["logo"], 0, 3));
                Assert.StartsWith("This is sample text data for New Moon Books", (string)reader["pr_info"]);
            }

            // With NoRows no blob can be found, and QueryContinue answering true makes the reader
            // give DBNull instead of failing.
            Recorder callback = new Recorder { Continue = true };
            TableDataReader lost = new TableDataReader(pubInfo, new NoRows(), callback);
            lost.Read();
            Assert.Equal(DBNull.Value, lost["logo"]);
            // The single entry shows the missing blob raised exactly one query.
            Assert.Equal(new[] { "BLOB_NO_RESTORE" }, callback.Queries);
            // The column is resolved again on the next access, so with the answer now false the
            // same column throws.
            callback.Continue = false;
            Assert.Equal(Resources.GetString("Error_CannotRestoreBlob"), Assert.Throws<Exception>(() => lost["logo"]).Message);

            BlobPointer empty = new BlobPointer(BlobPointerType.Image, 0, new byte[1]);
            Assert.Equal(string.Empty, empty.PointerInfo);
            Assert.Null(empty.Read(new NoRows()));
        }

        [Fact]
        public void RaidStreamInterleavesBlocksOfItsMedia()
        {
            // Judging by the reads, logical block n comes from media n % 2 at block n / 2, with
            // four-byte blocks: AAAA and CCCC sit on media 0, and BBBB and DDDD on media 1.
            RaidStream raid = new RaidStream(4, 1);
            raid.Open();
            // Only the four bytes from offset 2 are taken, which skips the leading dashes.
            raid.Write(0, new MemoryStream(Encoding.ASCII.GetBytes("--AAAA")), 2, 4);
            raid.Write(1, new MemoryStream(Encoding.ASCII.GetBytes("BBBBDDDD")), 0, 8);
            // A second write to media 0 adds its next block and does not replace the first.
            raid.Write(0, new MemoryStream(Encoding.ASCII.GetBytes("CCCC")), 0, 4);
            byte[] buffer = new byte[16];
            raid.Position = 0;
            raid.Read(buffer, 0, 16);
            Assert.Equal("AAAABBBBCCCCDDDD", Encoding.ASCII.GetString(buffer));
            // Position 6 lies inside logical block 1 (BBBB at 4..7), so a four-byte read takes its
            // last two bytes and the first two of block 2.
            raid.Seek(6, SeekOrigin.Begin);
            Assert.Equal(4, raid.Read(buffer, 0, 4));
            Assert.Equal("BBCC", Encoding.ASCII.GetString(buffer, 0, 4));
            // Six bytes is not a whole number of four-byte blocks, so the write is refused.
            Assert.Equal(Resources.GetString("Error_InvalidBlockSize"), Assert.Throws<Exception>(() => raid.Write(0, new MemoryStream(new byte[8]), 0, 6)).Message);
        }

        [Fact]
        public void RaidStreamLoadsWholeBlocksOrFails()
        {
            RaidStream raid = new RaidStream(4, 1);
            raid.Open();
            // Media 0 hands out its block three bytes at a time, so a full eight-byte read shows
            // that the stream loops until each block is complete.
            UnsteadyStream first = new UnsteadyStream(Encoding.ASCII.GetBytes("AAAA"));
            raid.Write(0, first, 0, 4);
            raid.Write(1, new MemoryStream(Encoding.ASCII.GetBytes("BBBBDDDD")), 0, 8);
            byte[] buffer = new byte[8];
            raid.Position = 0;
            Assert.Equal(8, raid.Read(buffer, 0, 8));
            Assert.Equal("AAAABBBB", Encoding.ASCII.GetString(buffer));

            // The one failure comes through as IOException, and the read after it loads the block
            // again and succeeds.
            first.Fail = true;
            raid.Position = 0;
            Assert.Throws<IOException>(() => raid.Read(buffer, 0, 4));
            Assert.Equal(4, raid.Read(buffer, 0, 4));
            Assert.Equal("AAAA", Encoding.ASCII.GetString(buffer, 0, 4));

            // the third block lies beyond the first media's one block
            raid.Position = 8;
            Assert.Equal(Resources.GetString("Error_InvalidBlockSize"), Assert.Throws<Exception>(() => raid.Read(buffer, 0, 4)).Message);
        }

        [Fact]
        public void DataReaderParsesSizesAndReadsWholeStructs()
        {
            // Only the integer counts; the surrounding spaces and the unit are dropped.
            Assert.Equal(12, DataReader.GetIntPart(" 12 KB"));
            // Read little-endian, bytes 1, 2, 0, 0 give the 0x201 of the first PAGE_ID argument,
            // and bytes 3, 0 give the 3. The six bytes arrive in two short reads, so ReadStruct
            // gathers the whole struct.
            PAGE_ID page = (PAGE_ID)DataReader.ReadStruct(new UnsteadyStream(new byte[] { 1, 2, 0, 0, 3, 0 }), typeof(PAGE_ID));
            Assert.Equal(new PAGE_ID(0x201, 3), page);
        }

        [Fact]
        public void KeyDataReadsFixedAndVariableKeys()
        {
            // 3 bytes before the record; status, int, nchar(2), then at 12 the variable part
            byte[] data = new byte[] { 9, 9, 9,
                0x16, 42, 0, 0, 0, (byte)'X', 0, (byte)'Y', 0, 0, 0, 0,
                2, 0, 20, 0, 23, 0, (byte)'a', (byte)'b', (byte)'x', (byte)'y', (byte)'z' };
            KeyData key = new KeyData(data, 3, new ColumnInfo[] {
                new ColumnInfo("id", 1, (int)ColumnType.Int, 0, 4, 0, 0, 10, 0, 1, 1, 0),
                new ColumnInfo("code", 2, (int)ColumnType.NChar, 0, 4, 0, 0, 0, 0, 2, 5, 0),
                new ColumnInfo("name", 3, (int)ColumnType.VarChar, 0, 10, 0, 0, 0, 0, 3, -1, 0),
                new ColumnInfo("city", 4, (int)ColumnType.VarChar, 0, 10, 0, 0, 0, 0, 4, -2, 0) });

            // Counting from the record start, the variable part begins at 12 with a count of 2 and
            // then end offsets 20 and 23. The data follows at 18, so name spans 18..19 (ab) and
            // city spans 20..22 (xyz).
            Assert.Equal(42, key["id"]);
            // nchar is UTF-16, so its four bytes give two characters.
            Assert.Equal("XY", key["code"]);
            Assert.Equal("ab", key["name"]);
            Assert.Equal("xyz", key["city"]);
        }

        [Fact]
        public void CallbackConverterFoldsStepsIntoOneProgress()
        {
            Recorder callback = new Recorder { Continue = true };
            // Four steps each take a quarter of the whole. So 50 percent of step one reports 12
            // (12.5 becomes 12), and the finished steps report 25, 50, 75 and 100.
            CallbackConverter converter = new CallbackConverter(callback, 4);
            converter.ProgressStep(50);
            converter.CallbackProcedure(this, 50);
            converter.NextStep();
            converter.CallbackProcedure(this, 250);
            converter.NextStep();
            converter.NextStep();
            converter.NextStep();
            // Seven calls produce five values, so not every call adds a report.
            Assert.Equal(new[] { 12, 25, 50, 75, 100 }, callback.Progress);

            // Once the handler reports cancellation, both calls return false, so a caller can
            // stop.
            callback.Cancel = true;
            Assert.False(converter.CallbackProcedure(this, 0));
            Assert.False(converter.NextStep());
        }

        [Fact]
        public void MemoryPagesSpillToTheirFileAndReuseFreedPages()
        {
            const int count = 150;
            using (MemoryPages pages = new MemoryPages(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".tmp")))
            {
                for (int i = 0; i < count; i++)
                {
                    // Each page is disposed right after its last byte is written; reading them all
                    // back later shows that disposal keeps the data.
                    using (MemoryPage page = pages.AllocPage())
                        page.Data[MemoryPages.PageSize - 1] = (byte)i;
                }
                // The check expects at least the 50 pages beyond the first 100 to have reached the
                // file.
                Assert.True(pages.Length >= (count - 100) * (long)MemoryPages.PageSize);
                for (int i = 0; i < count; i++)
                {
                    using (MemoryPage page = pages.ReadPage(i))
                        Assert.Equal((byte)i, page.Data[MemoryPages.PageSize - 1]);
                }
                // A freed id is handed out before a new one, so 7 comes back, and the allocation
                // after it continues at 150.
                pages.FreePage(7);
                Assert.Equal(7, pages.AllocPage().PageId);
                Assert.Equal(count, pages.AllocPage().PageId);
            }
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf", false, "0:0:0")]
        [InlineData("sql2005_pubs.mdf", true, "0:0:0")]
        [InlineData("sql2008_pubs.mdf", true, "24:207:37")]
        [InlineData("sql2008r2_northwind_upgraded.mdf", true, "48:182:37")]
        public void FileHeaderRowDescribesTheFile(string file, bool hasDiffBase, string diffBaseLsn)
        {
            byte[] data = File.ReadAllBytes(TestData.Path(file));
            // Row 0 of page 0 is the file header row.
            FileHeaderRow header = new FileHeaderRow(new Page(data).GetRow(0));
            Assert.Equal(DbFileType.PrimaryData, header.FileType);
            Assert.Equal(1, header.FileID);
            // Size is counted in pages, so it equals the file length divided by the page size.
            Assert.Equal(data.Length / Page.Size, header.Size);
            // the differential base guid is also in the boot page (1:9) of 2005+, record offset 500
            Assert.Equal(hasDiffBase ? new Guid(new ReadOnlySpan<byte>(data, 9 * Page.Size + 96 + 500, 16)) : Guid.Empty, header.DiffBaseGuid);
            // Both the 2000 and the 2005 files print a zero LSN, but only the 2005 file and later
            // carry a differential base guid.
            Assert.Equal(diffBaseLsn, header.DiffBaseLsn.ToString());
        }

        [Fact]
        public void ForwardingStubPointsToItsRecord()
        {
            // After the first byte, four bytes give page number 200, the next two give the 1 of
            // the PAGE_ID, and the last two give slot 3.
            byte[] data = new byte[] { 0x04, 200, 0, 0, 0, 1, 0, 3, 0 };
            RECORD_ID target = new ForwardingStubRow(new PageRow(data, 0, data.Length)).ForwardTo;
            Assert.Equal(new PAGE_ID(200, 1), target.PageID);
            Assert.Equal(3, target.SlotID);
        }

        [Fact]
        public void SqlVariantReadsStoredValues()
        {
            // The value 42 is read little-endian from the last four bytes.
            SqlVariant number = new SqlVariant(new byte[] { 0x38, 1, 42, 0, 0, 0 }, 0, 6);
            Assert.Equal(42, number.Value);

            // Bytes 2 and 3 give MaxLength 40, and the next four, read little-endian, give
            // collation 0x34000008. The rest is UTF-16 text.
            byte[] text = new byte[] { 0xE7, 1, 40, 0, 0x08, 0, 0, 0x34, (byte)'h', 0, (byte)'i', 0 };
            SqlVariant name = new SqlVariant(text, 0, text.Length);
            Assert.Equal("hi", name.Value);
            Assert.Equal(40, name.MaxLength);
            Assert.Equal(0x34000008, name.CollationId);

            // Bytes 3 and 4 are precision 5 and scale 2. Read little-endian, 0x39, 0x30 is 12345,
            // which scale 2 turns into 123.45.
            SqlVariant price = new SqlVariant(new byte[] { 0x6A, 1, 5, 2, 1, 0x39, 0x30, 0, 0 }, 0, 9);
            Assert.Equal(ColumnType.Decimal, price.XType);
            Assert.Equal(5, price.Precision);
            Assert.Equal(2, price.Scale);
            Assert.Equal(123.45m, price.Value);
        }

        [Fact]
        public void ColumnAndIndexDescriptionsSurviveSerialization()
        {
            DetachDataReader detached = new DetachDataReader();
            detached.Open(TestData.Path("sql2008_pubs.mdf"));
            ColumnInfo column = detached.GetInternalUserTable(detached.FindObjectID("authors")).Columns[1];
            TableRow indexRow = detached.GetInternalSystemTable((int)SystemTableID_2008.sysidxstats).Rows
                .Find(row => "UPKCL_auidind".Equals(row["name"]));

            // A placeholder column that receives the copy. Comparing serialized bytes checks every
            // serialized field at once.
            ColumnInfo columnCopy = new ColumnInfo(string.Empty, 0, 0, 0, 0, 0);
            columnCopy.Deserialize(new BinaryReader(new MemoryStream(serialize(column.Serialize))));
            Assert.Equal(serialize(column.Serialize), serialize(columnCopy.Serialize));
            Assert.Equal("au_lname", columnCopy.Name);

            // The copy starts blank, so everything it holds after Deserialize came from the
            // stream.
            StoredIndex index = new StoredIndex(indexRow), indexCopy = new StoredIndex(null);
            indexCopy.Deserialize(new BinaryReader(new MemoryStream(serialize(index.Serialize))));
            Assert.Equal(serialize(index.Serialize), serialize(indexCopy.Serialize));
            Assert.Equal("UPKCL_auidind", indexCopy.Name);
        }

        /// <summary>
        /// Runs a Serialize method against a writer over a fresh memory stream and returns the
        /// bytes written.
        /// </summary>
        private static byte[] serialize(Action<BinaryWriter> write)
        {
            MemoryStream stream = new MemoryStream();
            write(new BinaryWriter(stream));
            return stream.ToArray();
        }
    }
}
