/*
 * Writes sql2008r2_entrepot.bak into a deflate-compressed file, optionally AES-encrypted, and
 * checks what BackupDataReader does with it. The reader must detect it as BackupType.LiteSpeed and
 * return the same backup info and rows as when reading the native backup. For an encrypted file it
 * must ask for the password through an ICallbackHandler or, when none is given, through the
 * PasswordQuery event. Each test instance gets its own temp folder, created by writeLiteSpeed and
 * deleted by Dispose, which xUnit calls after every test.
 */
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Quest.DatabaseReader.SqlServer.PL.Memory;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
	public class LiteSpeedTests : IDisposable
	{
		/// <summary>
		/// The "N" format drops the dashes of the Guid, giving each instance a distinct folder
		/// name.
		/// </summary>
		private readonly string m_folder = Path.Combine(Path.GetTempPath(), "litespeed-tests-" + Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			if (Directory.Exists(m_folder))
				Directory.Delete(m_folder, true);
		}

		// Writes sql2008r2_entrepot.bak as each of the given media in the stand-in's format (stubs/LiteSpeed/SlsStream.cs).
		private string writeLiteSpeed(string password, int medias)
		{
			Directory.CreateDirectory(m_folder);
			byte[] native = File.ReadAllBytes(TestData.Path("sql2008r2_entrepot.bak"));
			MemoryStream packed = new MemoryStream();
			// leaveOpen is true so packed is still usable after the DeflateStream is disposed, and
			// disposing it first writes the last compressed block before ToArray.
			using (DeflateStream deflate = new DeflateStream(packed, CompressionLevel.Fastest, true))
				deflate.Write(native, 0, native.Length);
			byte[] data = packed.ToArray();

			string file = Path.Combine(m_folder, password == null ? "plain.sls" : "encrypted.sls");
			using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
			{
				// The header is a fixed UTF-16 marker, the media count as int, then a flag byte
				// that is 1 when encrypted.
				writer.Write(Encoding.Unicode.GetBytes("AB467008-8B95-12D1-92DB-"));
				writer.Write(medias);
				writer.Write((byte)(password == null ? 0 : 1));
				byte[] iv = null;
				if (password != null)
				{
					// The key comes from the password through PBKDF2 with SHA-256, 10000
					// iterations and a random 16-byte salt; the salt and the SHA-256 hash of the
					// key follow the flag byte.
					byte[] salt = RandomNumberGenerator.GetBytes(16);
					byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 10000, HashAlgorithmName.SHA256, 32);
					writer.Write(salt);
					writer.Write(SHA256.HashData(key));
					using (Aes aes = Aes.Create())
					{
						aes.Key = key;
						// The IV that Aes generated is kept so it can be written before each
						// media's data.
						iv = aes.IV;
						data = aes.EncryptCbc(data, iv);
					}
				}
				// Each media repeats the whole backup: uncompressed length as long, stored length
				// as int, the IV when encrypted, then the compressed bytes.
				for (int media = 0; media < medias; media++)
				{
					writer.Write((long)native.Length);
					writer.Write(data.Length);
					if (iv != null)
						writer.Write(iv);
					writer.Write(data);
				}
			}
			return file;
		}

		[Fact]
		public void ReadsLiteSpeedBackupAsTheNativeFile()
		{
			string file = writeLiteSpeed(null, 1);
			Assert.Equal(BackupType.LiteSpeed, BackupDataReader.TestBackupType(file));

			BackupDataReader native = new BackupDataReader(new MemoryPages());
			native.Open(TestData.Path("sql2008r2_entrepot.bak"));
			BackupDataReader reader = new BackupDataReader(new MemoryPages());
			reader.Open(file);

			Assert.True(reader.IsValid);
			Assert.Equal("Entrepot", reader.DatabaseName);
			Assert.Equal(native.BackupInfo.ServerName, reader.BackupInfo.ServerName);
			Assert.Equal(native.BackupInfo.LastLsn, reader.BackupInfo.LastLsn);
			Assert.Equal(native.BackupInfo.DatabaseFamilyID, reader.BackupInfo.DatabaseFamilyID);

			DataTable clients = reader.ReadTable("Client");
			DataTable nativeClients = native.ReadTable("Client");
			Assert.Equal(91, clients.Rows.Count);
			// Every row is compared by value with the same row of the native backup.
			for (int i = 0; i < clients.Rows.Count; i++)
				Assert.Equal(nativeClients.Rows[i].ItemArray, clients.Rows[i].ItemArray);
		}

		private class PasswordCallback : ICallbackHandler
		{
			private string m_password;
			public PasswordCallback(string password) { m_password = password; }

			/// <summary>
			/// Returns false when built with null, which the test expects to end as
			/// Error_BackupEncrypted.
			/// </summary>
			public bool QueryPassword(object target, out string password)
			{
				password = m_password;
				return m_password != null;
			}

			/// <summary>
			/// The remaining members do nothing; QueryContinue and QueryData always answer true.
			/// </summary>
			public bool IsCanceled { get { return false; } }
			public void InitSteps(string[] stepNames) { }
			public void StartStep(int stepIndex, string stepName) { }
			public void ProgressStep(int percent) { }
			public void FinishStep() { }
			public bool QueryContinue(string type, bool repeat, string message) { return true; }
			public bool QueryData() { return true; }
			public void ShowWarning(string message) { }
		}

		/// <summary>
		/// With a callback the event is never raised; without one it is raised once. E.g. (false,
		/// "wrong") asks once, then Open throws Error_InvalidPassword and IsOpen stays false.
		/// </summary>
		[Theory]
		[InlineData(true, "s3cret", null)]
		[InlineData(true, null, "Error_BackupEncrypted")]
		[InlineData(false, "s3cret", null)]
		[InlineData(false, null, null)]
		[InlineData(false, "", "Error_BackupEncrypted")]
		[InlineData(false, "wrong", "Error_InvalidPassword")]
		public void AsksForThePasswordOfAnEncryptedBackup(bool callback, string answer, string error)
		{
			// answer null: the callback refuses, or the PasswordQuery event is cancelled, and the second media is not asked for
			string file = writeLiteSpeed("s3cret", answer == null ? 2 : 1);
			BackupDataReader reader = new BackupDataReader(new MemoryPages());
			int asked = 0;
			reader.PasswordQuery += delegate(object sender, PasswordQueryEventArgs e)
			{
				asked++;
				Assert.Equal(file, e.FileName);
				e.Password = answer;
				e.Cancel = answer == null;
			};
			// Media index 0 is passed; a null handler leaves the PasswordQuery event as the only
			// way to get a password.
			Action open = () => reader.Open(file, 0, callback ? new PasswordCallback(answer) : null);

			if (error != null)
				Assert.Equal(Resources.GetString(error), Assert.Throws<Exception>(open).Message);
			else
				open();
			Assert.Equal(callback ? 0 : 1, asked);
			// Only the right password leaves the reader open, with BackupPassword holding it and
			// all 91 Client rows readable.
			Assert.Equal(answer == "s3cret", reader.IsOpen);
			if (reader.IsOpen)
			{
				Assert.Equal("s3cret", reader.BackupPassword);
				Assert.Equal(91, reader.ReadTable("Client").Rows.Count);
			}
		}
	}
}
