// TdsServer: a stand-in for SQL Server answering only the statements the library's DatabaseDataReader sends,
// over TDS, serving .mdf files. This file recognises those statements and answers them from the .mdf files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Quest.DatabaseReader.SqlServer.PL.Stubs
{
    /// <summary>An error to report to the client as a TDS ERROR token.</summary>
    internal sealed class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    /// <summary>Executes one SQLBatch or RPC request.</summary>
    internal sealed class Statements
    {
        private const int PageSize = 8192, BootRecord = 96;
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex XpMsver = new Regex(@"^\s*EXEC(UTE)?\s+master\.dbo\.xp_msver\s+N?'ProductVersion'\s*;?\s*$", Opts);
        private static readonly Regex AllocUnits = new Regex(@"^\s*SELECT\s+allocation_unit_id\s*,\s*root_page\s+FROM\s+\[((?:[^\]]|\]\])*)\]\.sys\.system_internals_allocation_units\s+WHERE\s+allocation_unit_id\s*=\s*(-?\d+)\s*;?\s*$", Opts);
        private static readonly Regex TraceFlag = new Regex(@"^\s*DBCC\s+TRACEO(N|FF)\s*\(\s*3604\s*\)\s*;?\s*$", Opts);
        private static readonly Regex DbccPage = new Regex(@"^\s*DBCC\s+PAGE\s*\(\s*N?'((?:[^']|'')*)'\s*,\s*(\d+)\s*,\s*(\d+)\s*,\s*2\s*\)\s*WITH\s+TABLERESULTS\s*;?\s*$", Opts);
        private static readonly Regex DbId = new Regex(@"^\s*SELECT\s+db_id\s*\(\s*@(\w+)\s*\)\s*;?\s*$", Opts);

        private readonly TdsServer m_server;
        private readonly string m_database;
        private bool m_rpc;

        public Statements(TdsServer server, string database) { m_server = server; m_database = database; }

        public void Run(bool rpc, ArraySegment<byte> body, TdsTokens t)
        {
            m_rpc = rpc;
            try
            {
                var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                string sql = rpc ? ParseExecuteSql(body, parameters) : Encoding.Unicode.GetString(body.Array, body.Offset, body.Count);
                Execute(sql, parameters, t);
            }
            catch (SqlError e)
            {
                t.Error(e.Number, 1, 16, e.Message);
                t.Done(rpc ? TdsTokens.TokDoneProc : TdsTokens.TokDone, TdsTokens.DoneError, 0, 0);
            }
        }

        /// <summary>Reads an RPC request of sp_executesql: statement, parameter definitions, parameters.</summary>
        private static string ParseExecuteSql(ArraySegment<byte> body, Dictionary<string, object> parameters)
        {
            byte[] b = body.Array;
            int p = body.Offset, end = body.Offset + body.Count;
            int nameLength = BitConverter.ToUInt16(b, p); p += 2;
            bool isExecuteSql;
            if (nameLength == 0xFFFF) { isExecuteSql = BitConverter.ToUInt16(b, p) == 10; p += 2; }
            else
            {
                isExecuteSql = Encoding.Unicode.GetString(b, p, nameLength * 2).EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase);
                p += nameLength * 2;
            }
            // A real server runs any procedure by name or by id; this stub takes only
            // sp_executesql (well-known id 10) and answers every other call with error 2812.
            if (!isExecuteSql) throw new SqlError(2812, "The stand-in server only runs sp_executesql.");
            p += 2; // option flags
            var values = new List<object>();
            while (p < end)
            {
                int n = b[p++];
                string name = Encoding.Unicode.GetString(b, p, n * 2).TrimStart('@');
                p += n * 2 + 1; // name, status flags
                byte type = b[p++];
                object value;
                // Only nvarchar, nchar and intn parameters are read here, and nvarchar(max) is
                // refused; a real server accepts every parameter type.
                if (type == 0xE7 || type == 0xEF) // NVARCHAR / NCHAR, not (max)
                {
                    if (BitConverter.ToUInt16(b, p) == 0xFFFF) throw new SqlError(8000, "nvarchar(max) parameters are not supported by the stand-in server.");
                    p += 2 + 5; // max length, collation
                    int length = BitConverter.ToUInt16(b, p); p += 2;
                    value = length == 0xFFFF ? null : Encoding.Unicode.GetString(b, p, length);
                    if (length != 0xFFFF) p += length;
                }
                else if (type == 0x26) // INTN
                {
                    int length = b[p + 1]; p += 2;
                    value = length == 0 ? null : length == 8 ? BitConverter.ToInt64(b, p) : (object)(long)BitConverter.ToInt32(b, p);
                    p += length;
                }
                else throw new SqlError(8000, string.Format("Parameter type 0x{0:X2} is not supported by the stand-in server.", type));
                values.Add(value);
                if (values.Count > 2) parameters[name] = value;
            }
            if (values.Count == 0 || !(values[0] is string)) throw new SqlError(8000, "sp_executesql needs a statement.");
            return (string)values[0];
        }

        private void Execute(string sql, Dictionary<string, object> parameters, TdsTokens t)
        {
            Match m;
            if ((m = XpMsver.Match(sql)).Success)
            {
                int major, minor;
                // A real xp_msver reports the running server's build; here the version is derived
                // from dbi_version in the boot page of the login database.
                string version = ProductVersion(BootVersion(m_database), out major, out minor);
                t.Columns(("Index", Col.Int), ("Name", Col.NVarChar), ("Internal_Value", Col.Int), ("Character_Value", Col.NVarChar));
                t.Row(2, "ProductVersion", major * 65536 + minor, version);
                Finish(t, 1);
            }
            else if ((m = AllocUnits.Match(sql)).Success)
            {
                string db = m.Groups[1].Value.Replace("]]", "]");
                // A real server looks the unit up in its catalog; this stub echoes the requested
                // id unchanged and returns the first-sysindexes root page from the boot page,
                // whatever id is asked for.
                byte[] boot = ReadPage(db, 1, 9, 911);
                byte[] root = new byte[6];
                Buffer.BlockCopy(boot, BootRecord + 516, root, 0, 6); // dbi_firstSysIndexes: int32 page, int16 file
                t.Columns(("allocation_unit_id", Col.BigInt), ("root_page", Col.Binary6));
                t.Row(long.Parse(m.Groups[2].Value), root);
                Finish(t, 1);
            }
            else if (TraceFlag.IsMatch(sql))
            {
                // Trace flag 3604 is accepted but has no effect, and the DONE carries no row
                // count.
                Finish(t, 0, false);
            }
            else if ((m = DbccPage.Match(sql)).Success)
            {
                DbccPageResult(m.Groups[1].Value.Replace("''", "'"), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value), t);
            }
            else if ((m = DbId.Match(sql)).Success && parameters.ContainsKey(m.Groups[1].Value))
            {
                int index = m_server.FindDatabase(parameters[m.Groups[1].Value] as string);
                t.Columns(("", Col.Int));
                // Here db_id is 5 plus the position in the served list, not an id from a real
                // catalog; unknown names give NULL, as on a real server.
                t.Row(index < 0 ? null : (object)(5 + index));
                Finish(t, 1);
            }
            else
            {
                throw new SqlError(2812, "The stand-in SQL Server does not support this statement: " + sql);
            }
        }

        /// <summary>Ends a successful statement: DONE, or DONEINPROC + RETURNSTATUS + DONEPROC for RPC.</summary>
        private void Finish(TdsTokens t, long rows, bool count = true)
        {
            ushort status = count ? TdsTokens.DoneCount : (ushort)0;
            if (!m_rpc) { t.Done(TdsTokens.TokDone, status, rows); return; }
            t.Done(TdsTokens.TokDoneInProc, (ushort)(status | TdsTokens.DoneMore), rows);
            t.Byte(0x79); t.Int(0); // RETURNSTATUS 0
            t.Done(TdsTokens.TokDoneProc, 0, 0, 0xE0);
        }

        private void DbccPageResult(string db, int file, int pageNo, TdsTokens t)
        {
            byte[] page = ReadPage(db, file, pageNo, 2520);
            // The buffer and page addresses are made up from the page number and point to no
            // memory.
            long address = 0x0000000010000000L + (long)pageNo % 0x8000 * PageSize;
            string buf = string.Format("BUF @0x{0:X16}", address - 0x100), hdr = string.Format("Page @0x{0:X16}", address);
            t.Columns(("ParentObject", Col.NVarChar), ("Object", Col.NVarChar), ("Field", Col.NVarChar), ("VALUE", Col.NVarChar));
            t.Row("BUFFER:", buf, "bpage", string.Format("0x{0:X16}", address));
            t.Row("PAGE HEADER:", hdr, "m_pageId", string.Format("({0}:{1})", BitConverter.ToUInt16(page, 36), BitConverter.ToInt32(page, 32)));
            t.Row("PAGE HEADER:", hdr, "m_headerVersion", page[0].ToString());
            t.Row("PAGE HEADER:", hdr, "m_type", page[1].ToString());
            t.Row("PAGE HEADER:", hdr, "m_typeFlagBits", "0x" + page[2].ToString("x"));
            t.Row("PAGE HEADER:", hdr, "m_level", page[3].ToString());
            t.Row("PAGE HEADER:", hdr, "m_flagBits", "0x" + BitConverter.ToUInt16(page, 4).ToString("x"));
            t.Row("PAGE HEADER:", hdr, "m_objId (AllocUnitId.idObj)", BitConverter.ToInt32(page, 24).ToString());
            t.Row("PAGE HEADER:", hdr, "m_indexId (AllocUnitId.idInd)", BitConverter.ToUInt16(page, 6).ToString());
            t.Row("PAGE HEADER:", hdr, "m_slotCnt", BitConverter.ToUInt16(page, 22).ToString());
            string dump = string.Format("Memory Dump @0x{0:X16}", address);
            int rows = 10;
            for (int offset = 0; offset < PageSize; offset += 20, rows++)
            {
                // "ADDRESS:   01234567 89abcdef ... †chars": groups of 4 bytes in file order, 20 bytes a line.
                var hex = new StringBuilder();
                var chars = new StringBuilder();
                for (int i = offset; i < offset + 20 && i < PageSize; i++)
                {
                    if (i > offset && (i - offset) % 4 == 0) hex.Append(' ');
                    hex.Append(page[i].ToString("X2"));
                    chars.Append(page[i] >= 0x20 && page[i] < 0x7F ? (char)page[i] : '.');
                }
                string field = string.Format("{0:X16}:", address + offset);
                t.Row("DATA:", dump, field, string.Format("{0}   {1} †{2}", field, hex.ToString().PadRight(44), chars));
            }
            // A real DBCC PAGE lists more header fields and one offset-table row per slot; this
            // stub gives nine header rows and one blank offset-table row.
            t.Row("OFFSET TABLE:", "", "", "");
            Finish(t, rows + 1);
        }

        /// <summary>Reads one page of file 1 of a served database; errorNumber is used for an unknown database.</summary>
        private byte[] ReadPage(string db, int file, long pageNo, int errorNumber)
        {
            int index = m_server.FindDatabase(db);
            if (index < 0)
            {
                throw new SqlError(errorNumber, errorNumber == 911
                    ? string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", db)
                    : string.Format("Could not find database '{0}'. The database either does not exist, or was dropped before a statement tried to use it. Verify if the database exists by querying the sys.databases catalog view.", db));
            }
            if (file != 1) throw new SqlError(8968, string.Format("File {0} does not exist in database '{1}' (the stand-in serves file 1 only).", file, db));
            byte[] page = new byte[PageSize];
            using (var fs = new FileStream(m_server.Databases[index].Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if ((pageNo + 1) * PageSize > fs.Length || pageNo < 0) throw new SqlError(8968, string.Format("Page ({0}:{1}) is beyond the end of the file of database '{2}'.", file, pageNo, db));
                fs.Position = pageNo * PageSize;
                fs.ReadExactly(page, 0, PageSize);
            }
            return page;
        }

        /// <summary>dbi_version: int16 at offset 4 of the first record (offset 96) of the boot page 1:9.</summary>
        private int BootVersion(string db)
        {
            return BitConverter.ToUInt16(ReadPage(db, 1, 9, 911), BootRecord + 4);
        }

        /// <summary>Product version of the SQL Server release that writes the given dbi_version.</summary>
        internal static string ProductVersion(int dbiVersion, out int major, out int minor)
        {
            string v = dbiVersion <= 539 ? "8.00.2039" : dbiVersion <= 612 ? "9.00.5000.00" : dbiVersion <= 655 ? "10.0.5500.0"
                : dbiVersion <= 661 ? "10.50.6000.34" : dbiVersion <= 706 ? "11.0.7001.0" : dbiVersion <= 782 ? "12.0.6024.0" : "13.0.5026.0";
            string[] parts = v.Split('.');
            major = int.Parse(parts[0]);
            minor = int.Parse(parts[1]);
            return v;
        }
    }
}
