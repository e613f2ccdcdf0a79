/*
 * Checks the T-SQL that ScriptGenerator produces for objects of the pubs sample files from SQL
 * Server 2000, 2005, 2008 and 2012. Each test opens its file with open: .bak files are read
 * through BackupDataReader over a MemoryPages, and the rest are read as detached data files. The
 * test then gets a generator matching that reader's ServerVersion. Object ids come from
 * FindObjectID or, for constraints with generated names, from a prefix search of the system
 * objects table. Whitespace in stored module text is normalized before comparing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Quest.DatabaseReader.SqlServer.PL.Memory;
using Xunit;

namespace Quest.DatabaseReader.SqlServer.PL.Tests
{
    public class ScriptGeneratorTests
    {
        /// <summary>
        /// Generated scripts end their lines with the platform newline, so the expected text is
        /// built with it.
        /// </summary>
        private static readonly string NL = Environment.NewLine;

        private static IDatabaseReader open(string file)
        {
            if (file.EndsWith(".bak"))
            {
                // The backup reader needs page storage while reading, supplied here by a
                // MemoryPages from the default constructor.
                BackupDataReader backup = new BackupDataReader(new MemoryPages());
                backup.Open(TestData.Path(file));
                return backup;
            }
            DetachDataReader reader = new DetachDataReader();
            reader.Open(TestData.Path(file));
            return reader;
        }

        // the object whose name starts with prefix (constraint names end with a generated number)
        private static TableRow objectRow(IDatabaseReader reader, string prefix)
        {
            // Version 8 and earlier keep objects in SysObjects; later versions use SysObjects2005.
            Table objects = reader.GetInternalSystemTable(reader.ServerVersion <= 8
                ? SystemTables.InternalTables.SysObjects : SystemTables.InternalTables.SysObjects2005);
            return objects.Rows.First(r => r["name"].ToString().Trim().StartsWith(prefix));
        }

        private static string words(string text)
        {
            // Collapses every run of whitespace to one space, so stored texts compare regardless
            // of line breaks and indentation.
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf", "[id]", "Chinese_PRC_CI_AS")]
        [InlineData("sql2005_pubs.mdf", "[dbo].[id]", "SQL_Latin1_General_CP1_CI_AS")]
        [InlineData("sql2008_pubs.mdf", "[dbo].[id]", "Latin1_General_CI_AS")]
        [InlineData("sql2012_pubs.bak", "[dbo].[id]", "SQL_Latin1_General_CP1_CI_AS")]
        public void TableScriptHasEveryColumnWithTypeCollationAndNullability(string file, string idType, string collation)
        {
            IDatabaseReader reader = open(file);
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);
            // Each character column repeats the database collation, which differs from file to
            // file.
            string c = " collate " + collation;

            // The 2000 file types au_id as [id], without the schema that the later versions add.
            Assert.Equal("CREATE TABLE [dbo].[authors] (" + NL +
                " [au_id] " + idType + c + " not null," + NL +
                " [au_lname] varchar(40)" + c + " not null," + NL +
                " [au_fname] varchar(20)" + c + " not null," + NL +
                " [phone] char(12)" + c + " not null," + NL +
                " [address] varchar(40)" + c + " null," + NL +
                " [city] varchar(20)" + c + " null," + NL +
                " [state] char(2)" + c + " null," + NL +
                " [zip] char(5)" + c + " null," + NL +
                " [contract] bit not null)" + NL,
                generator.GetTableScript(reader.FindObjectID("authors")));
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf")]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        [InlineData("sql2012_pubs.bak")]
        public void KeyAndIndexScriptsNameTheirColumnsAndOptions(string file)
        {
            IDatabaseReader reader = open(file);
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);
            int authors = reader.FindObjectID("authors");

            string pk = generator.GetPrimaryKeyScript(authors);
            // Index id 2 of authors is the nonclustered name index.
            string index = generator.GetIndexScript(authors, 2);

            Assert.StartsWith("ALTER TABLE [dbo].[authors]" + NL + "ADD CONSTRAINT [UPKCL_auidind]" + NL +
                "PRIMARY KEY CLUSTERED ([au_id] ASC)" + NL, pk);
            Assert.StartsWith("CREATE NONCLUSTERED INDEX [aunmind]" + NL +
                "ON [dbo].[authors] ([au_lname] ASC, [au_fname] ASC)" + NL, index);
            // Asking for the statistic of an index gives the same script as the index itself.
            Assert.Equal(index, generator.GetStatisticScript(authors, 2));
            // the clustered key that a nonclustered index carries is no key of its own
            Assert.StartsWith("CREATE NONCLUSTERED INDEX [auidind]" + NL + "ON [dbo].[titleauthor] ([au_id] ASC)" + NL,
                generator.GetIndexScript(reader.FindObjectID("titleauthor"), 2));
            // none of these keys ignores duplicates, pads or stops recomputing its statistics
            Assert.DoesNotMatch(@"(IGNORE_DUP_KEY|PAD_INDEX|NORECOMPUTE)(?!=OFF)", pk + index);
            Assert.DoesNotContain("LOCKS=OFF", pk + index);
        }

        [Fact]
        public void AutoCreatedStatisticIsScriptedAsStatistics()
        {
            IDatabaseReader reader = open("sql2008_pubs.mdf");
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);

            // Statistic 3 of titles is auto-created, so it is scripted with CREATE STATISTICS and
            // no sort order.
            Assert.Equal("CREATE STATISTICS [_WA_Sys_00000004_060DEAE8]" + NL + "ON [dbo].[titles] ([pub_id])" + NL,
                generator.GetStatisticScript(reader.FindObjectID("titles"), 3));
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf")]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        [InlineData("sql2012_pubs.bak")]
        public void ConstraintScriptsHoldTheirColumnsAndExpressions(string file)
        {
            IDatabaseReader reader = open(file);
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);
            int authors = reader.FindObjectID("authors");
            // Constraint names end in generated numbers, so they are found by prefix, and the real
            // name goes into the expected text.
            TableRow fkRow = objectRow(reader, "FK__titleauth__au_id__");
            int fk = Convert.ToInt32(fkRow["id"]);
            int df = Convert.ToInt32(objectRow(reader, "DF__authors__phone__")["id"]);
            int ck = Convert.ToInt32(objectRow(reader, "CK__authors__au_id__")["id"]);
            string fkName = "[" + fkRow["name"].ToString().Trim() + "]";

            // The key is added first and then enabled for checking in a separate batch after GO.
            Assert.Equal("ALTER TABLE [dbo].[titleauthor]" + NL + "ADD CONSTRAINT " + fkName + NL +
                "FOREIGN KEY ([au_id])" + NL + "REFERENCES [dbo].[authors] ([au_id])" + NL + "GO" + NL +
                "ALTER TABLE [dbo].[titleauthor] CHECK CONSTRAINT " + fkName + NL,
                generator.GetForeignKeyScript(reader.FindObjectID("titleauthor"), fk));
            Assert.EndsWith(NL + "DEFAULT ('UNKNOWN') FOR [phone]" + NL, generator.GetDefaulConstraintScript(authors, df));
            Assert.EndsWith(" CHECK" + NL +
                "([au_id] like '[0-9][0-9][0-9]-[0-9][0-9]-[0-9][0-9][0-9][0-9]')" + NL,
                generator.GetCheckConstraintScript(authors, ck));
            // For the default constraint itself, GetDefaultScript gives just its expression.
            Assert.Equal("('UNKNOWN')", generator.GetDefaultScript(df).Trim());
            // authors is a table, neither a rule nor a default, so both calls give an empty
            // string.
            Assert.Equal(string.Empty, generator.GetRuleScript(authors));
            Assert.Equal(string.Empty, generator.GetDefaultScript(authors));
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf")]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        [InlineData("sql2012_pubs.bak")]
        public void ModuleScriptsAreTheStoredTexts(string file)
        {
            IDatabaseReader reader = open(file);
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);

            Assert.Equal("CREATE VIEW titleview AS select title, au_ord, au_lname, price, ytd_sales, pub_id " +
                "from authors, titles, titleauthor where authors.au_id = titleauthor.au_id " +
                "AND titles.title_id = titleauthor.title_id",
                words(generator.GetViewScript(reader.FindObjectID("titleview"))));
            Assert.Equal("CREATE PROCEDURE byroyalty @percentage int AS select au_id from titleauthor " +
                "where titleauthor.royaltyper = @percentage",
                words(generator.GetProcedureScript(reader.FindObjectID("byroyalty"))));
            string trigger = words(generator.GetTriggerScript(reader.FindObjectID("employee_insupd")));
            // The stored text keeps its keywords' original casing, as in insert beside UPDATE.
            Assert.StartsWith("CREATE TRIGGER employee_insupd ON employee FOR insert, UPDATE AS", trigger);
            Assert.Contains("raiserror ('The level for job_id:%d should be between %d and %d.', 16, 1, @job_id, @min_lvl, @max_lvl)", trigger);
            Assert.EndsWith("ROLLBACK TRANSACTION end", trigger);
        }

        [Theory]
        [InlineData("sql2000_pubs.mdf")]
        [InlineData("sql2005_pubs.mdf")]
        [InlineData("sql2008_pubs.mdf")]
        [InlineData("sql2012_pubs.bak")]
        public void UserTypeScriptsGiveTheBaseType(string file)
        {
            IDatabaseReader reader = open(file);
            ScriptGenerator generator = ScriptGenerator.CreateInstance(reader.ServerVersion, reader);
            string[,] types = { { "id", "varchar(11)" }, { "tid", "varchar(6)" }, { "empid", "char(9)" } };

            // User types 257 to 259 are id, tid and empid in every file. Version 8 and earlier
            // script them with sp_addtype, later versions with CREATE TYPE.
            for (int i = 0; i < 3; i++)
                Assert.Equal(reader.ServerVersion <= 8
                    ? "EXEC sp_addtype N'" + types[i, 0] + "', N'" + types[i, 1] + "', N'NOT NULL', N'dbo'"
                    : "CREATE TYPE [dbo].[" + types[i, 0] + "]" + NL + "FROM " + types[i, 1] + " NOT NULL",
                    generator.GetUDTScript(257 + i));
        }
    }
}
