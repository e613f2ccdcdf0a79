/*
 * Looks up rows in the SQL Server catalog tables that GetSystemTable supplies and turns them into
 * strings, rows and ColumnInfo lists for the script builders of ScriptGenerator_2005. Each helper
 * scans its whole system table and returns the first match, or every match for the list helpers. A
 * miss gives null, an empty string or an empty list, and callers test for these. Object text comes
 * from syscomments, may first be fetched through Reader.ReadBlob, and is decoded according to a
 * flag bit and DefaultCodePage. ScriptGenerator_2008 reuses all of this unchanged.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;

using System.Text;

using Quest.Windows.Utils.Logger;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public partial class ScriptGenerator_2005 : ScriptGenerator
    {
        protected internal ScriptGenerator_2005(IDatabaseReader reader) : base(reader)
        {
        }

        // 从sys.syscomments中获取数据
        private string getSyscomment(int id, int colid)
        {
            // Returns the text stored for object id. With colid 0 this is the object's own text;
            // otherwise it is the text of the column whose subobjid equals colid, which
            // getColumnDefinition uses for computed columns. The first qualifying row decides the
            // result.
            Table syscomments = GetSystemTable((int)SystemTableId.syscomments);

            foreach (TableRow row in syscomments.Rows)
            {
                if (Convert.ToInt32(row["objid"]) == id)
                {
                    int valClass = Convert.ToInt32(row["valclass"]);
                    // Rows with valclass 1 serve colid 0 and rows with valclass 2 serve a column.
                    // For example, id 7 with colid 3 skips a valclass 1 row and takes the valclass
                    // 2 row with subobjid 3. A valclass 5 row for colid 0 returns its value column
                    // directly as the text.
                    if ((valClass == 1 && colid == 0) || (valClass == 2 && colid != 0))
                    {
                        if (colid != 0 && Convert.ToInt32(row["subobjid"]) != colid)
                            continue;

                        // value holds the flag word for the bytes in imageval. If it is not an
                        // int, the lookup stops with an empty string instead of scanning further
                        // rows.
                        if (!(row["value"] is int))
                            return string.Empty;
                        
                        int valStatus = (int)row["value"];
                        // imageval is either the bytes themselves or a BlobPointer resolved
                        // through Reader.ReadBlob. Anything that is still not a byte array is
                        // skipped, and the scan moves on to later rows.
                        object value = row["imageval"];
                        
                        // 如果是BlobPointer则读取对应的Blob数据
                        if (value is BlobPointer)
                            value = Reader.ReadBlob(value as BlobPointer);
                        
                        if (!(value is byte[]))
                            continue;

                        // 是否按单字节来解码
                        if ((valStatus & 0x02) != 0)
                        {
                            // Bit 0x02 selects single-byte decoding. Code page 0 means ASCII;
                            // otherwise DefaultCodePage is used, with ASCII again if GetEncoding
                            // throws for it.
                            if (DefaultCodePage == 0)
                                return Encoding.ASCII.GetString((byte[])value);
                            
                            try
                            {
                                return Encoding.GetEncoding(DefaultCodePage).GetString((byte[])value);
                            }
                            catch
                            {
                                return Encoding.ASCII.GetString((byte[])value);
                            }
                        }
                        
                        // Without that bit, the bytes are read as UTF-16 little-endian.
                        return Encoding.Unicode.GetString((byte[])value);
                    }
                    else if (valClass == 5 && colid == 0)
                        return row["value"].ToString();
                }
            }

            return string.Empty;
        }

        // 从sys.sysobjects中取信息行
        private TableRow getObjectRow(int id)
        {
            // Callers treat a null result as a missing object and return an empty script.
            Table sysobjects = GetSystemTable((int)SystemTableId.sysobjects);

            foreach (TableRow row in sysobjects.Rows)
            {
                if (Convert.ToInt32(row["id"]) == id)
                    return row;
            }

            return null;
        }

        // 从sys.syscolumns中取列信息
        private List<ColumnInfo> getTableColumns(int id)
        {
            Table syscolumns = GetSystemTable((int)SystemTableId.syscolumns);
            List<ColumnInfo> cols = new List<ColumnInfo>();

            foreach (TableRow row in syscolumns.Rows)
            {
                // Columns are kept in catalog row order with nothing sorting them, so CREATE TABLE
                // lists them in that order.
                if (Convert.ToInt32(row["id"]) == id)
                    cols.Add(ColumnInfo.CreateColumn_2005(row));
            }

            return cols;
        }

        // 从sys.sysidxstats中取索引行信息
        private TableRow getIndexRow(int id, int indid)
        {
            Table sysidxstats = GetSystemTable((int)SystemTableId.sysidxstats);

            foreach (TableRow row in sysidxstats.Rows)
            {
                if (Convert.ToInt32(row["id"]) == id && Convert.ToInt32(row["indid"]) == indid)
                    return row;
            }

            return null;
        }

        private List<TableRow> getAllIndexRow(int id)
        {
            List<TableRow> idxRows = new List<TableRow>();
            Table sysidxstats = GetSystemTable((int)SystemTableId.sysidxstats);

            foreach (TableRow row in sysidxstats.Rows)
            {
                // Rows with indid 0 are left out; each returned row is later parsed by
                // IndexInfo.Init_2005.
                if (Convert.ToInt32(row["id"]) == id && Convert.ToInt32(row["indid"]) != 0)
                    idxRows.Add(row);
            }

            return idxRows;
        }

        // 获取一个索引的key列
        private List<ColumnInfo> getIndexKeys(TableRow sysidxstatsRow)
        {
            int id = Convert.ToInt32(sysidxstatsRow["id"]);
            int indid = Convert.ToInt32(sysidxstatsRow["indid"]);
            int status = Convert.ToInt32(sysidxstatsRow["status"]);

            // A fresh column list is read so that each key column found below can be matched by Id
            // and then given its key data through Init_2005_Key.
            List<ColumnInfo> tableCols = getTableColumns(id);
            List<ColumnInfo> keyCols = new List<ColumnInfo>();

            Table sysidxstatcols = GetSystemTable((int)SystemTableId.sysidxstatcols);

            foreach (TableRow row in sysidxstatcols.Rows)
            {
                if (Convert.ToInt32(row["idmajor"]) == id && Convert.ToInt32(row["idminor"]) == indid)
                {
                    // For an XML index, only rows with bit 0x02 in their own status count, and
                    // tinyprop1 becomes the tag. A tag of 0 on an index id of 32000 or more is
                    // forced to 1, so tinyprop1 0 with indid 32001 gives tag 1.
                    if ((status & 0x01) != 0) // XML Index
                    {
                        int auxStatus = Convert.ToInt32(row["status"]);
                        
                        if ((auxStatus & 0x02) != 0)
                        {
                            int tag = Convert.ToInt32(row["tinyprop1"]);
                            if (tag == 0 && indid >= 32000)
                                tag = 1; // primary

                            int colId = Convert.ToInt32(row["intprop"]);

                            // Takes the first column whose Id equals intprop. A row whose column
                            // id is not found adds nothing to the key list.
                            foreach (ColumnInfo column in tableCols)
                            {
                                if (column.Id == colId)
                                {
                                    column.Init_2005_Key(tag, row);
                                    keyCols.Add(column);
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        int keyNo = Convert.ToInt32(row["subid"]);
                        int colId = Convert.ToInt32(row["intprop"]);

                        foreach (ColumnInfo column in tableCols)
                        {
                            if (column.Id == colId)
                            {
                                column.Init_2005_Key(keyNo, row);
                                keyCols.Add(column);
                                break;
                            }
                        }
                    }
                }
            }

            return keyCols;
        }

        // 获取对象的schema名
        private string getSchemaName(int nsid)
        {
            Table sysschemas = GetSystemTable((int)SystemTableId.sysschemas);

            foreach (TableRow row in sysschemas.Rows)
            {
                // Matches schema rows by class 50 and the given id. Returns the trimmed name, or
                // an empty string when no row matches.
                if (Convert.ToInt32(row["class"]) == 50 && Convert.ToInt32(row["id"]) == nsid)
                    return row["name"].ToString().Trim();
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// SQL脚本生成器(2008)
    /// </summary>
    public class ScriptGenerator_2008 : ScriptGenerator_2005
    {
        /// <summary>
        /// Adds nothing to the 2005 generator, so 2008 catalogs are scripted with exactly the same
        /// lookups and output.
        /// </summary>
        protected internal ScriptGenerator_2008(IDatabaseReader reader) : base(reader)
        {
        }
    }
}
