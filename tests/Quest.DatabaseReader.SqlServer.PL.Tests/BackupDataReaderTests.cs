using System;
using System.Data;
using System.IO;
using Quest.DatabaseReader.SqlServer.PL.Memory;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
	public class BackupDataReaderTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance of the class for every test, so each test gets its own
		/// folder under the temp path, and Dispose removes it afterwards.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "backup-tests-" + Guid.NewGuid().ToString("N"));

		private static BackupDataReader open(string file)
		{
			BackupDataReader reader = new BackupDataReader(new MemoryPages());
			reader.Open(TestData.Path(file));
			return reader;
		}

		private string tempFile(string name)
		{
			// The folder is made only when a test first asks for a file; creating it again when it
			// already exists does nothing.
			Directory.CreateDirectory(m_folder);
			return Path.Combine(m_folder, name);
		}

		public void Dispose()
		{
			// Tests that never call tempFile leave no folder, so the delete has to be guarded.
			if (Directory.Exists(m_folder))
				Directory.Delete(m_folder, true);
		}

		[Fact]
		public void OpensNativeBackupAndReadsItsTables()
		{
			string file = TestData.Path("sql2008r2_entrepot.bak");
			// TestBackupType is static and checks the file without opening a reader.
			Assert.Equal(BackupType.Native, BackupDataReader.TestBackupType(file));

			BackupDataReader reader = new BackupDataReader(new MemoryPages());
			reader.Open(file);
			Assert.True(reader.IsValid);
			Assert.Equal("Entrepot", reader.DatabaseName);
			Assert.Equal(10, reader.ServerVersion);

			DataTable clients = reader.ReadTable("Client");
			Assert.Equal(91, clients.Rows.Count);
			Assert.Equal(new object[] { 1, "Maria Anders", "Berlin", "Germany", "Europe" }, clients.Rows[0].ItemArray);
			Assert.Equal(77, reader.ReadTable(reader.FindObjectID("Produit")).Rows.Count);
			DataTable schema = reader.ReadSchema("Client");
			// ReadSchema gives the columns of the table with no rows.
			Assert.Equal(0, schema.Rows.Count);
			Assert.Equal("NomContact", schema.Columns[1].ColumnName);

			int rows = 0;
			using (ITableDataReader table = reader.OpenReader("Client"))
				while (table.Read())
					rows++;
			Assert.Equal(91, rows);

			reader.Close();
			Assert.False(reader.IsOpen);
			// After Close, a read fails with the not-open message rather than any other error.
			Assert.Equal(Resources.GetString("Error_BackupNotOpen"), Assert.Throws<Exception>(() => reader.ReadTable("Client")).Message);
		}

		[Theory]
		[InlineData("sql2008r2_entrepot.bak", @"G264-14\MSSQLSERVER_G264", "10.50.1600", 661, "236:250:237", "236:347:1", "2015-02-19 10:43:50", "2015-02-19 11:49:49", 100, 8, "e9b53961-fa10-42ed-9ba5-27bd943c9bbb")]
		[InlineData("sql2012_pubs.bak", "DESKTOP-7LEAC57", "11.0.6020", 706, "191:464:37", "192:16:1", "2023-08-08 13:45:44", "2026-04-27 10:29:52", 110, 12, "352c042b-cc1d-4c2d-b38e-02e7f674ebfb")]
		[InlineData("sql2016_restoretimeclean.bak", @"WIN-JNMR8KM0U3B\SQL2016", "13.0.5081", 852, "39:488:71", "39:518:1", "2019-05-02 19:20:02", "2019-05-02 21:00:55", 100, 5, "e4b9b1b7-255c-4866-af1f-eb4a29e8c2c9")]
		[InlineData("sql2008r2_dbareports_full.bak", "SQL2008", "10.50.1600", 661, "28:34:94", "28:72:1", "2017-02-17 00:40:47", "2017-05-18 04:17:39", 100, 15, "3fcd9219-1107-4d08-b94a-92f870084f3c")]
		public void ReadsBackupInfo(string file, string server, string version, int dbVersion, string firstLsn, string lastLsn,
			string created, string started, int level, int dbId, string family)
		{
			BackupInfo info = open(file).BackupInfo;
			Assert.Equal(server, info.ServerName);
			Assert.Equal(version, string.Format("{0}.{1}.{2}", info.ServerVersion.Major, info.ServerVersion.Minor, info.ServerVersion.Build));
			Assert.Equal(dbVersion, info.DatabaseVersion);
			Assert.Equal(firstLsn, info.FirstLsn.ToString());
			// In every sample the checkpoint LSN is the same as the first LSN.
			Assert.Equal(firstLsn, info.CheckpointLsn.ToString());
			Assert.Equal(lastLsn, info.LastLsn.ToString());
			Assert.Equal(DateTime.Parse(created), info.DatabaseCreationDate);
			Assert.Equal(DateTime.Parse(started), info.BackupCreationDate);
			Assert.Equal(level, info.CompatibilityLevel);
			Assert.Equal(dbId, info.DatabaseID);
			Assert.Equal(new Guid(family), info.DatabaseFamilyID);
		}

		[Fact]
		public void PubsBackupHoldsTheValuesOfThePubsDataFile()
		{
			BackupDataReader backup = open("sql2012_pubs.bak");
			DetachDataReader mdf = new DetachDataReader();
			mdf.Open(TestData.Path("sql2008_pubs.mdf"));

			DataTable authors = backup.ReadTable("authors");
			DataTable mdfAuthors = mdf.ReadTable("authors");
			Assert.Equal(23, authors.Rows.Count);
			Assert.Equal(new object[] { "172-32-1176", "White", "Johnson", "408 496-7223", "10932 Bigge Rd.", "Menlo Park", "CA", "94025", true },
				authors.Rows[0].ItemArray);
			for (int i = 0; i < authors.Rows.Count; i++)
				Assert.Equal(mdfAuthors.Rows[i].ItemArray, authors.Rows[i].ItemArray);

			DataTable info = backup.ReadTable("pub_info");
			DataTable mdfInfo = mdf.ReadTable("pub_info");
			Assert.Equal(8, info.Rows.Count);
			for (int i = 0; i < info.Rows.Count; i++)
			{
				Assert.Equal(mdf.ReadBlob((BlobPointer)mdfInfo.Rows[i]["logo"]), backup.ReadBlob((BlobPointer)info.Rows[i]["logo"]));
				// the 2012 script put one line break between the paragraphs where the 2008 one put two
				Assert.Equal(((string)mdf.ReadBlob((BlobPointer)mdfInfo.Rows[i]["pr_info"])).Replace("\r\n\r\n", "\r\n"),
					backup.ReadBlob((BlobPointer)info.Rows[i]["pr_info"]));
			}
		}

		[Fact]
		public void AppendsDifferentialBackup()
		{
			BackupDataReader reader = open("sql2008r2_dbareports_full.bak");
			reader.Append(TestData.Path("sql2008r2_dbareports_diff.bak"));

			// After Append, the last LSN comes from the differential backup while the first LSN
			// stays that of the full one.
			Assert.Equal("28:94:1", reader.BackupInfo.LastLsn.ToString());
			Assert.Equal("28:34:94", reader.BackupInfo.FirstLsn.ToString());
			Assert.Equal(new Guid("cb87b478-291a-4010-9b29-a4a7c3088d58"), reader.BackupInfo.LastFullBackupID);
			Assert.Equal(15, reader.ReadTable("Databases").Rows.Count);
			DataRow instance = reader.ReadTable("SQLInfo").Rows[0];
			Assert.Equal("SQL2008", instance[3]);
			Assert.Equal("10.50.1600.1", instance[5]);
			Assert.Equal(2, reader.ReadTable("InstanceList").Rows.Count);
		}

		[Theory]
		[InlineData(null, "sql2008r2_dbareports_diff.bak", "Error_FullBackupNotOpen")]
		[InlineData("sql2008r2_dbareports_diff.bak", null, "Error_BackupIsNotFullBackup1")]
		[InlineData("sql2008_pubs.mdf", null, "Error_FileIsNotBackup")]
		[InlineData("MSSQ", null, "Error_FileIsNativeCompressedBakcup")]
		[InlineData("sql2008r2_dbareports_full.bak", "sql2008r2_cubequeryhistory_diff.bak", "Error_BackupErrDb")]
		[InlineData("sql2008r2_dbareports_full.bak", "sql2008r2_dbareports_full.bak", "Error_BackupIsNotDiffBackup")]
		public void RefusesWhatItCannotRead(string openFile, string appendFile, string key)
		{
			BackupDataReader reader = new BackupDataReader(new MemoryPages());
			// Several cases pass no file to open; for those the path is built but only the
			// appended file is used.
			string file = TestData.Path(openFile ?? "");
			if (openFile == "MSSQ")
			{
				file = tempFile("compressed.bak");
				// A file holding only these four characters must be refused with the
				// compressed-backup message, not the not-a-backup one.
				File.WriteAllText(file, "MSSQ");
			}
			Exception e;
			if (appendFile == null)
				e = Assert.Throws<Exception>(() => reader.Open(file));
			else
			{
				if (openFile != null)
					reader.Open(file);
				file = TestData.Path(appendFile);
				e = Assert.Throws<Exception>(() => reader.Append(file));
			}
			// By this point file is the path last handed to Open or Append, so the expected
			// message names the refused file.
			Assert.Equal(Resources.GetString(key, file, 1), e.Message);

			if (openFile != null && appendFile != null)
			{
				// a refused file leaves the opened backup as it was
				Assert.Equal("28:72:1", reader.BackupInfo.LastLsn.ToString());
				Assert.Equal(15, reader.ReadTable("Databases").Rows.Count);
			}
			else
				Assert.False(reader.IsOpen);
		}

		[Theory]
		[InlineData("sql2008r2_entrepot.bak", 231, 263)]
		[InlineData("sql2012_pubs.bak", 349, 376)]
		[InlineData("sql2016_restoretimeclean.bak", 291, 294)]
		[InlineData("sql2008r2_dbareports_full.bak", 197, 205)]
		public void PlacesEveryPageOfTheBackup(string file, int pages, int highest)
		{
			// the blocks and streams around the pages differ (soft filemarks of 512 and 4096 bytes, checksum streams)
			IPageReader reader = open(file);
			int found = 0;
			// The scan runs eight numbers past the highest page, so pages beyond it must also come
			// back null.
			for (int no = 0; no <= highest + 8; no++)
			{
				Page page = reader.GetPage(new PAGE_ID(no, 1));
				if (page == null)
					continue;
				// Each page found has to carry the ID it was asked for, whichever block or stream
				// it sat in.
				Assert.Equal(new PAGE_ID(no, 1), page.Header.PageID);
				found++;
			}
			Assert.Equal(pages, found);
			Assert.Equal(PageType.FILEHEADER_PAGE, reader.GetPage(new PAGE_ID(0, 1)).Header.Type);
			// Page 4 is in none of the backups, and asking for it gives null rather than an error.
			Assert.Null(reader.GetPage(new PAGE_ID(4, 1)));
		}

		[Theory]
		[InlineData(false, "28:74:3")]
		[InlineData(true, "28:26:2")]
		public void ReplacesAPageOnlyByANewerOne(bool olderInDiff, string bootPageLsn)
		{
			// the boot page 1:9 is 28:26:2 in the full backup and 28:74:3 in the differential one (at 0x13E00)
			string diff = tempFile("diff.bak");
			// The change is made on a copy, so the shared test file stays untouched for the other
			// tests.
			File.Copy(TestData.Path("sql2008r2_dbareports_diff.bak"), diff);
			if (olderInDiff)
				using (FileStream stream = new FileStream(diff, FileMode.Open))
				{
					// These ten bytes go 40 bytes into the boot page of the copy and make it older
					// than the full backup's page, which must then be kept.
					stream.Position = 0x13E00 + 40;
					stream.Write(new byte[] { 28, 0, 0, 0, 1, 0, 0, 0, 1, 0 }, 0, 10);
				}

			BackupDataReader reader = open("sql2008r2_dbareports_full.bak");
			reader.Append(diff);
			Assert.Equal(bootPageLsn, ((IPageReader)reader).GetPage(new PAGE_ID(9, 1)).Header.Lsn.ToString());
			Assert.Equal("dbareports", reader.GetDatabaseInfo().DatabaseName);
		}
	}
}

