/*
 * Builds T-SQL creation scripts for tables, indexes, constraints and user types, and returns the
 * stored text of modules, by scanning system tables obtained from GetSystemTable. Each private
 * helper does a linear scan of one system table: object rows by id, columns by table id, index
 * rows by table and index id, owner names by uid, and comment text by id. The public Get...Script
 * overrides combine these results into statements built in a StringBuilder. When a lookup finds
 * nothing, most public methods return String.Empty. Module text that getSyscomment declines to
 * decode comes back as the Info_Encrypted resource string instead.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Runtime.InteropServices;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Works from the Comment2000 and Index2000 system tables and the Init_2000/CreateColumn_2000
    /// initialisers, together with the Object, Column, Users, UserType and References tables.
    /// </summary>
    public class ScriptGenerator_2000 : ScriptGenerator
    {
        /// <summary>
        /// Passes the reader to the base constructor; all system-table access below goes through
        /// GetSystemTable.
        /// </summary>
        protected internal ScriptGenerator_2000(IDatabaseReader reader)
            : base(reader)
        {
        }

        /// <summary>
        /// Concatenates, in table order, the ctext chunks of every syscomment row with a matching
        /// id. With colid 0 all rows of the object are used; otherwise only rows whose number field
        /// equals colid are used, which is how getColumnDefinition fetches computed-column text.
        /// Returns String.Empty when no row matches.
        /// </summary>
        private string getSyscomment(int id, int colid)
        {
            Table sysCommentTable = GetSystemTable(SystemObjectIndex.Comment2000);

            StringBuilder sb = new StringBuilder();

            foreach (TableRow row in sysCommentTable.Rows)
            {
                if (Convert.ToInt32(row["id"]) != id) continue;
                if (colid != 0 && Convert.ToInt32(row["number"]) != colid) continue;

                int status = Convert.ToInt16(row["status"]);

                // A matching row with status bit 1 makes the whole result null, even if earlier
                // chunks were already appended; callers turn this null into the Info_Encrypted
                // message or treat it as missing text.
                if ((status & 1) != 0)
                {
                    return null;
                }

                byte[] data = (byte[])row["ctext"];

                // Bit 2 selects single-byte text. It is decoded with DefaultCodePage, or with
                // ASCII when the code page is 0 or Encoding.GetEncoding throws for it. Without bit
                // 2 the chunk is decoded as UTF-16 (Encoding.Unicode).
                if ((status & 2) != 0)
                {
                    if (DefaultCodePage == 0)
                    {
                        sb.Append(Encoding.ASCII.GetString(data));
                    }
                    else
                    {
                        try
                        {
                            sb.Append(Encoding.GetEncoding(DefaultCodePage).GetString(data));
                        }
                        catch
                        {
                            sb.Append(Encoding.ASCII.GetString(data));
                        }
                    }
                }
                else
                {
                    sb.Append(Encoding.Unicode.GetString(data));
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Returns the first sysobjects row with the given id, or null; callers read its name, uid
        /// and status columns.
        /// </summary>
        private TableRow getObjectRow(int id)
        {
            Table sysObjectTable = GetSystemTable(SystemObjectIndex.Object);

            foreach (TableRow row in sysObjectTable.Rows)
            {
                if (Convert.ToInt32(row["id"]) != id) continue;
                return row;
            }
            return null;
        }
        /// <summary>
        /// Creates one ColumnInfo per syscolumns row of the table, in the order the rows appear in
        /// the system table, so CREATE TABLE lists columns in that order. An unknown id yields an
        /// empty list.
        /// </summary>
        private List<ColumnInfo> getTableColumns(int id)
        {
            Table sysColumnTable = GetSystemTable(SystemObjectIndex.Column);

            List<ColumnInfo> columns = new List<ColumnInfo>();

            foreach (TableRow row in sysColumnTable.Rows)
            {
                if (Convert.ToInt32(row["id"]) != id) continue;
                columns.Add(ColumnInfo.CreateColumn_2000(row));
            }

            return columns;
        }
        /// <summary>
        /// An index row is identified by the pair (table id, indid); returns the first row that
        /// matches both, or null.
        /// </summary>
        private TableRow getIndexRow(int id, int indid)
        {
            Table sysIndexTable = GetSystemTable(SystemObjectIndex.Index2000);

            foreach (TableRow row in sysIndexTable.Rows)
            {
                int checkid = Convert.ToInt32(row["id"]);
                int checkindid = Convert.ToInt32(row["indid"]);
                if (checkid != id || checkindid != indid) continue;
                return row;
            }

            return null;
        }
        /// <summary>
        /// Returns every sysindexes row of the table in system-table order; GetPrimaryKeyScript
        /// walks them looking for the primary flag.
        /// </summary>
        private List<TableRow> getAllIndexRow(int id)
        {
            List<TableRow> rows = new List<TableRow>();

            Table sysIndexTable = GetSystemTable(SystemObjectIndex.Index2000);

            foreach (TableRow row in sysIndexTable.Rows)
            {
                int checkid = Convert.ToInt32(row["id"]);
                if (checkid != id) continue;
                rows.Add(row);
            }

            return rows;
        }
        /// <summary>
        /// Turns the packed keys blob of one index row into the table's ColumnInfo objects, in key
        /// order. There are keycnt entries, and entry i is a KEYINFO struct read at byte offset i *
        /// sizeof(KEYINFO). Entries with KeyStatus bit 1 are skipped, and an entry whose colid
        /// matches no column is dropped, so the result can be shorter than keycnt.
        /// </summary>
        private List<ColumnInfo> getIndexKeys(TableRow sysindexesRow)
        {
            int id = Convert.ToInt32(sysindexesRow["id"]);
            int indid = Convert.ToInt32(sysindexesRow["indid"]);

            //Get id of all columns, which belongs to the table that hold the index
            List<ColumnInfo> tableColumns = getTableColumns(id);

            List<ColumnInfo> indexColumns = new List<ColumnInfo>();
            int keyCount = Convert.ToInt16(sysindexesRow["keycnt"]);
            byte[] indexKeys = (byte[])sysindexesRow["keys"];

            for (int i = 0; i < keyCount; i++)
            {
                KEYINFO keyinfo = (KEYINFO)DataReader.ReadStruct(indexKeys, i * Marshal.SizeOf(typeof(KEYINFO)), typeof(KEYINFO));
                if ((keyinfo.KeyStatus & 1) != 0) continue;

                int colid = keyinfo.Colid;

                foreach (ColumnInfo column in tableColumns)
                {
                    if (column.Id != colid)
                        continue;

                    // The ordinal passed is the entry's position in the keys blob (i + 1), not its
                    // position in the result. For example, with keycnt 3 and the second entry
                    // skipped, the kept columns get ordinals 1 and 3.
                    column.Init_2000_Key(i + 1, keyinfo);
                    indexColumns.Add(column);
                    break;
                }
            }
            return indexColumns;
        }
        /// <summary>
        /// Maps a uid to the trimmed name from sysusers. Returns String.Empty when no row matches,
        /// which lets GetUDTScript leave out the owner argument.
        /// </summary>
        private string getOwnerName(int uid)
        {
            Table sysUsersTable = GetSystemTable(SystemObjectIndex.Users);
            foreach (TableRow row in sysUsersTable.Rows)
            {
                int urid = Convert.ToInt32(row["uid"]);
                if (urid == uid)
                    return row["name"].ToString().Trim();
            }
            return String.Empty;
        }
        /// <summary>
        /// View, procedure, trigger, rule and default scripts are simply the stored module text. A
        /// null from getSyscomment is replaced with the localized Info_Encrypted message, while an
        /// object with no comment rows yields an empty string.
        /// </summary>
        public override string GetViewScript(int id)
        {
            string ret = getSyscomment(id, 0);
            if (ret == null) return Resources.GetString("Info_Encrypted");

            return ret;
        }
        public override string GetProcedureScript(int id)
        {
            string ret = getSyscomment(id, 0);
            if (ret == null) return Resources.GetString("Info_Encrypted");

            return ret;
        }
        public override string GetTriggerScript(int id)
        {
            string ret = getSyscomment(id, 0);
            if (ret == null) return Resources.GetString("Info_Encrypted");

            return ret;
        }
        /// <summary>
        /// Emits CREATE TABLE with one line per column. When name is empty, both name and owner are
        /// taken from the object row, replacing any owner passed in; otherwise the given owner and
        /// name are used unchanged. Returns String.Empty when the object row or its columns are
        /// missing.
        /// </summary>
        public override string GetTableScript(int id, string owner, string name)
        {
            TableRow objRow = getObjectRow(id);
            if (objRow == null) return String.Empty;

            if (name == String.Empty)
            {
                name = objRow["name"].ToString().Trim();
                owner = getOwnerName(Convert.ToInt32(objRow["uid"]));
            }

            GetSystemTable(SystemObjectIndex.Column);

            List<ColumnInfo> columns = getTableColumns(id);
            if (columns.Count == 0) return String.Empty;


            StringBuilder sb = new StringBuilder();
            sb.Append("CREATE TABLE " + ScriptGenerator.GetBracketName(owner, name) + " (");
            sb.Append(Environment.NewLine);

            // The last column closes the parenthesis instead of taking a comma, so with two
            // columns the first line ends with ',' and the second with ')', each followed by a
            // newline.
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnInfo column = columns[i];

                sb.Append(" " + ScriptGenerator.GetBracketName(column.Name) + " ");
                // Computed columns are written as the name, then 'as', then the expression text
                // that getColumnDefinition returns.
                if (column.IsComputed)
                    sb.Append("as ");
                sb.Append(getColumnDefinition(id, column));

                if (i < columns.Count - 1)
                    sb.Append(",");
                else
                    sb.Append(")");

                sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the text that follows the column name. For ordinary columns this is the type,
        /// then identity, rowguidcol, collate and null/not null, in that fixed order. For computed
        /// columns it is only the stored expression.
        /// </summary>
        private string getColumnDefinition(int objectId, ColumnInfo column)
        {
            StringBuilder sb = new StringBuilder();

            if (!column.IsComputed)
            {
                // Equal Utype and Xtype means the column uses a system type, so
                // ColumnInfo.TypeName is used. Otherwise the user type name is looked up in
                // systypes by xusertype, falling back to TypeName when no row matches.
                if (column.Utype == (int)column.Xtype)
                {
                    sb.Append(column.TypeName);
                }
                else
                {
                    Table sysUserTypeTable = GetSystemTable(SystemObjectIndex.UserType);
                    String typeName = String.Empty;

                    foreach (TableRow row in sysUserTypeTable.Rows)
                    {
                        int xusertype = Convert.ToInt32(row["xusertype"]);
                        if (xusertype == column.Utype)
                        {
                            typeName = row["name"].ToString().Trim();
                            break;
                        }
                    }
                    if (typeName == string.Empty)
                    {
                        sb.Append(column.TypeName);
                    }
                    else
                    {
                        sb.Append(ScriptGenerator.GetBracketName(typeName));
                    }
                }

                if (column.IsIdentity)
                {
                    sb.Append(" identity");

                    // Seed and increment are written only when the increment is non-zero;
                    // otherwise plain ' identity' is emitted. For example, seed 1 and increment 1
                    // give ' identity(1,1)'.
                    if (column.IdentityIncr != 0)
                        sb.Append("(" + column.IdentitySeed + "," + column.IdentityIncr + ")");

                    if ((column.Status & ColumnStatus.CPM_ID_REPL) != 0)
                        sb.Append(" not for replication");
                }

                if ((column.Status & ColumnStatus.CPM_ROWGUIDCOL) != 0)
                    sb.Append(" rowguidcol");

                // A collation is emitted only for a non-zero id that Collations maps to a
                // non-empty name.
                if (column.CollationId != 0)
                {
                    string collationName = Collations.CollationNameFromID(column.CollationId);
                    if (collationName != string.Empty)
                        sb.Append(" collate " + collationName);
                }

                if (column.Nullable)
                {
                    sb.Append(" null");
                }
                else
                {
                    sb.Append(" not null");
                }
            }
            else
            {
                // Computed-column text is stored under the table id with number equal to the
                // column id. A null result appends nothing, which leaves only the 'as' keyword
                // after the name.
                sb.Append(getSyscomment(objectId, column.Id));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Scripts, through GetIndexScript, the first index row whose status has IND_PRIMARY;
        /// returns String.Empty when no row has it.
        /// </summary>
        public override string GetPrimaryKeyScript(int id)
        {
            List<TableRow> indexRows = getAllIndexRow(id);

            foreach (TableRow row in indexRows)
            {
                IndexInfo indexInfo = new IndexInfo();
                indexInfo.Init_2000(row);

                if ((indexInfo.Status & IndexStatus.IND_PRIMARY) != 0)
                {
                    return GetIndexScript(id, indexInfo.IndexID);
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Builds ALTER TABLE ... ADD CONSTRAINT ... DEFAULT &lt;expr&gt; FOR &lt;column&gt; for
        /// the first column of table id whose DefaultId equals defid. The expression is the
        /// syscomments text of the default object itself, and no matching column means
        /// String.Empty.
        /// </summary>
        public override string GetDefaulConstraintScript(int id, int defid)
        {
            TableRow objRow = getObjectRow(id);
            if (objRow == null) return String.Empty;

            string tableName = objRow["name"].ToString().Trim();
            string ownerName = getOwnerName(Convert.ToInt32(objRow["uid"]));

            TableRow defRow = getObjectRow(defid);
            if (defRow == null) return String.Empty;

            string constraintName = defRow["name"].ToString().Trim();
            string constraintExpression = getSyscomment(defid, 0);
            // Both null and empty text end the method, so an undecoded default yields String.Empty
            // rather than the Info_Encrypted message.
            if (constraintExpression == String.Empty || constraintExpression == null) return String.Empty;

            List<ColumnInfo> columns = getTableColumns(id);
            foreach (ColumnInfo column in columns)
            {
                if (column.DefaultId != defid) continue;

                StringBuilder sb = new StringBuilder();
                sb.Append("ALTER TABLE " + ScriptGenerator.GetBracketName(ownerName, tableName));
                sb.Append(Environment.NewLine);
                sb.Append("ADD CONSTRAINT " + ScriptGenerator.GetBracketName(constraintName));
                sb.Append(Environment.NewLine);
                sb.Append("DEFAULT " + constraintExpression + " FOR " + ScriptGenerator.GetBracketName(column.Name));
                sb.Append(Environment.NewLine);

                return sb.ToString();
            }

            return String.Empty;
        }
        /// <summary>
        /// Scripts a CHECK constraint from the constraint object's sysobjects row and its
        /// syscomments text. Unlike a default, it is not tied to a column.
        /// </summary>
        public override string GetCheckConstraintScript(int id, int chkid)
        {
            TableRow objRow = getObjectRow(id);
            if (objRow == null) return String.Empty;

            string tableName = objRow["name"].ToString().Trim();
            string ownerName = getOwnerName(Convert.ToInt32(objRow["uid"]));

            TableRow checkRow = getObjectRow(chkid);
            if (checkRow == null) return String.Empty;

            string constraintName = checkRow["name"].ToString().Trim();
            int chkstatus = Convert.ToInt32(checkRow["status"]);

            string constraintExpression = getSyscomment(chkid, 0);
            if (constraintExpression == String.Empty || constraintExpression == null) return String.Empty;

            StringBuilder sb = new StringBuilder();
            sb.Append("ALTER TABLE " + ScriptGenerator.GetBracketName(ownerName, tableName));
            sb.Append(Environment.NewLine);
            sb.Append("ADD CONSTRAINT " + ScriptGenerator.GetBracketName(constraintName) + " CHECK");
            // Bit 1024 of the constraint row's status adds NOT FOR REPLICATION after CHECK.
            if ((chkstatus & 1024) != 0)
                sb.Append(" NOT FOR REPLICATION");
            sb.Append(Environment.NewLine);
            sb.Append(constraintExpression);
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }

        public override string GetRuleScript(int id)
        {
            string ret = getSyscomment(id, 0);
            if (ret == null) return Resources.GetString("Info_Encrypted");

            return ret;
        }

        public override string GetDefaultScript(int id)
        {
            string ret = getSyscomment(id, 0);
            if (ret == null) return Resources.GetString("Info_Encrypted");

            return ret;
        }

        /// <summary>
        /// Finds the systypes row whose xusertype equals id and emits an sp_addtype call. Its
        /// arguments are the type name, the base type text from ColumnInfo.GetTypeName (using
        /// TypeInfo's length, precision and scale), the nullability literal, and the owner only
        /// when the uid resolves to a name.
        /// </summary>
        public override string GetUDTScript(int id)
        {
            Table sysUserTypeTable = GetSystemTable(SystemObjectIndex.UserType);

            TableRow userTypeRow = null;

            foreach (TableRow row in sysUserTypeTable.Rows)
            {
                if (Convert.ToInt32(row["xusertype"]) == id)
                {
                    userTypeRow = row;
                    break;
                }
            }

            if (userTypeRow == null) return String.Empty;

            string typeName = userTypeRow["name"].ToString().Trim();

            string ownerName = getOwnerName(Convert.ToInt32(userTypeRow["uid"]));

            TypeInfo typeInfo = new TypeInfo();
            typeInfo.Init_2000(userTypeRow, null);

            StringBuilder sb = new StringBuilder();
            sb.Append("EXEC sp_addtype");
            sb.Append(" N'" + typeName + "'");
            sb.Append(", N'" + ColumnInfo.GetTypeName(typeInfo.XType, typeInfo.Length, typeInfo.Precision, typeInfo.Scale) + "'");
            if (typeInfo.Nullable)
                sb.Append(", N'NULL'");
            else
                sb.Append(", N'NOT NULL'");
            if (ownerName != String.Empty)
            {
                sb.Append(", N'" + ownerName + "'");
            }
            return sb.ToString();
        }
        /// <summary>
        /// Scripts one index in one of three forms chosen by its status. IND_CREATE_STATS gives
        /// CREATE STATISTICS, primary keys and unique constraints give ALTER TABLE ADD CONSTRAINT,
        /// and anything else gives CREATE INDEX. The statistics test comes first, so a row with
        /// both statistics and constraint flags is scripted as statistics. Returns String.Empty
        /// when the index row, its key columns or the table row is missing.
        /// </summary>
        public override string GetIndexScript(int id, int indid)
        {
            TableRow sysIndexesRow = getIndexRow(id, indid);
            if (sysIndexesRow == null) return String.Empty;

            IndexInfo indexInfo = new IndexInfo();
            indexInfo.Init_2000(sysIndexesRow);

            List<ColumnInfo> indexKeys = getIndexKeys(sysIndexesRow);
            // An index whose keys were all skipped or unresolved produces no script.
            if (indexKeys.Count == 0) return String.Empty;

            TableRow objRow = getObjectRow(id);
            if (objRow == null) return String.Empty;

            string tableName = objRow["name"].ToString().Trim();
            string ownerName = getOwnerName(Convert.ToInt32(objRow["uid"]));
            StringBuilder sb = new StringBuilder();

            // Statistics list only column names, with no ASC/DESC markers.
            if ((indexInfo.Status & IndexStatus.IND_CREATE_STATS) != 0)
            {
                string keyColumns = String.Empty;
                foreach (ColumnInfo key in indexKeys)
                {
                    if (keyColumns != String.Empty) keyColumns += ", ";
                    keyColumns += ScriptGenerator.GetBracketName(key.Name);
                }

                if (keyColumns == String.Empty) return String.Empty;

                sb.Append("CREATE STATISTICS " + ScriptGenerator.GetBracketName(indexInfo.Name));
                sb.Append(Environment.NewLine);
                sb.Append("ON " + ScriptGenerator.GetBracketName(ownerName, tableName));
                sb.Append(" (" + keyColumns + ")");

                if ((indexInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("WITH NORECOMPUTE");
                }
            }
            else if ((indexInfo.Status & IndexStatus.IND_UNIQUE_CO) != 0 || (indexInfo.Status & IndexStatus.IND_PRIMARY) != 0)
            {
                string keyColumns = String.Empty;
                foreach (ColumnInfo key in indexKeys)
                {
                    if (keyColumns != String.Empty) keyColumns += ", ";
                    keyColumns += ScriptGenerator.GetBracketName(key.Name);

                    if ((key.KeyStatus & KeyStatus.DESC_KEY) != 0)
                        keyColumns += " DESC";
                    else
                        keyColumns += " ASC";
                }

                sb.Append("ALTER TABLE " + ScriptGenerator.GetBracketName(ownerName, tableName));
                sb.Append(Environment.NewLine);
                sb.Append("ADD CONSTRAINT " + ScriptGenerator.GetBracketName(indexInfo.Name));
                sb.Append(Environment.NewLine);

                // PRIMARY KEY takes precedence when both the primary and unique flags are set.
                if ((indexInfo.Status & IndexStatus.IND_PRIMARY) != 0)
                    sb.Append("PRIMARY KEY");
                else if ((indexInfo.Status & IndexStatus.IND_UNIQUE_CO) != 0)
                    sb.Append("UNIQUE");
                else
                    return String.Empty;

                // In this branch clustering comes from the IND_CLUST flag, whereas the CREATE
                // INDEX branch below derives it from the index id.
                if ((indexInfo.Status & IndexStatus.IND_CLUST) != 0)
                    sb.Append(" CLUSTERED");
                else
                    sb.Append(" NONCLUSTERED");

                sb.Append(" (" + keyColumns + ")");

                // The fill factor is written only when it lies between 1 and 100; 0 or any other
                // value writes nothing.
                if (indexInfo.FillFactor > 0 && indexInfo.FillFactor <= 100)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("WITH FILLFACTOR=" + indexInfo.FillFactor);
                }

                sb.Append(Environment.NewLine);
            }
            else
            {
                string keyColumns = String.Empty;
                foreach (ColumnInfo key in indexKeys)
                {
                    if (keyColumns != String.Empty) keyColumns += ", ";
                    keyColumns += ScriptGenerator.GetBracketName(key.Name);

                    if ((key.KeyStatus & KeyStatus.DESC_KEY) != 0)
                        keyColumns += " DESC";
                    else
                        keyColumns += " ASC";
                }

                if (keyColumns == String.Empty) return String.Empty;

                sb.Append("CREATE ");

                if ((indexInfo.Status & IndexStatus.IND_UNIQUE) != 0)
                    sb.Append("UNIQUE ");
                // Index id 0 or 1 is scripted as CLUSTERED, and any higher id as NONCLUSTERED.
                if (indexInfo.IndexID <= 1)
                    sb.Append("CLUSTERED ");
                else
                    sb.Append("NONCLUSTERED ");
                sb.Append("INDEX " + ScriptGenerator.GetBracketName(indexInfo.Name));
                sb.Append(Environment.NewLine);
                sb.Append("ON " + ScriptGenerator.GetBracketName(ownerName, tableName));
                sb.Append(" (" + keyColumns + ")");

                sb.Append(Environment.NewLine);
                // Options are joined with ', ' in a fixed order. For example, PAD_INDEX set and
                // fill factor 80 give 'WITH PAD_INDEX, FILLFACTOR=80'. With no options the WITH
                // line is left out.
                string withOptions = String.Empty;

                if ((indexInfo.Status & IndexStatus.IND_PADINDEX) != 0)
                    withOptions = withOptions + (withOptions == "" ? "" : ", ") + "PAD_INDEX";
                if (indexInfo.FillFactor > 0 && indexInfo.FillFactor <= 100)
                    withOptions = withOptions + (withOptions == "" ? "" : ", ") + "FILLFACTOR=" + indexInfo.FillFactor;
                if ((indexInfo.Status & IndexStatus.IND_DPKEYS) != 0)
                    withOptions = withOptions + (withOptions == "" ? "" : ", ") + "IGNORE_DUP_KEY";
                if ((indexInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                    withOptions = withOptions + (withOptions == "" ? "" : ", ") + "STATISTICS_NORECOMPUTE";

                if (withOptions != String.Empty)
                {
                    sb.Append(Environment.NewLine);
                    sb.Append("WITH " + withOptions);
                }
            }

            // Every form ends with this newline; the constraint form already added one, so it ends
            // with two.
            sb.Append(Environment.NewLine);
            return sb.ToString();
        }

        /// <summary>
        /// Statistics are rows in the same index table, so the statistics branch of GetIndexScript
        /// scripts them.
        /// </summary>
        public override string GetStatisticScript(int id, int indid)
        {
            return GetIndexScript(id, indid);
        }
        /// <summary>
        /// Scripts a foreign key from three rows. The constraint's own sysobjects row (keyid) gives
        /// its name and option bits. The sysreferences row whose constid equals keyid gives the
        /// referenced table (rkeyid), the key count and the two column-id arrays. Table id gives
        /// the referencing table. The output is an ADD CONSTRAINT statement, a GO separator, and a
        /// second ALTER TABLE that sets CHECK or NOCHECK on the constraint.
        /// </summary>
        public override string GetForeignKeyScript(int id, int keyid)
        {
            TableRow objRow = getObjectRow(keyid);
            if (objRow == null) return String.Empty;

            string constraintName = objRow["name"].ToString();

            //Foreign key constraint
            TableRow fkeyRow = null;
            Table sysReferencesTable = GetSystemTable(SystemObjectIndex.References);
            if (sysReferencesTable == null) return String.Empty;

            foreach (TableRow row in sysReferencesTable.Rows)
            {
                int constid = Convert.ToInt32(row["constid"]);
                if (constid == keyid)
                {
                    fkeyRow = row;
                    break;
                }
            }

            if (fkeyRow == null) return String.Empty;

            TableRow tableObjRow = getObjectRow(id);
            if (tableObjRow == null) return String.Empty;

            TableRow referencesObjRow = getObjectRow(Convert.ToInt32(fkeyRow["rkeyid"]));
            if (referencesObjRow == null) return String.Empty;

            string tableName = tableObjRow["name"].ToString().Trim();
            string ownerName = getOwnerName(Convert.ToInt32(tableObjRow["uid"]));

            string references = referencesObjRow["name"].ToString().Trim();
            string referencesOwner = getOwnerName(Convert.ToInt32(referencesObjRow["uid"]));

            List<ColumnInfo> keyColumns = getTableColumns(id);
            List<ColumnInfo> referencesColumns = getTableColumns(Convert.ToInt32(fkeyRow["rkeyid"]));

            int keycnt = Convert.ToInt32(fkeyRow["keycnt"]);

            // forkeys and refkeys each hold keycnt 16-bit column ids, with entry i at byte offset
            // i * 2, so for keycnt 2 the ids are read at offsets 0 and 2. An id with no matching
            // column adds no name, and the two lists are paired only by position.
            string keys = String.Empty;
            byte[] keysBytes = (byte[])fkeyRow["forkeys"];
            for (int i = 0; i < keycnt; i++)
            {
                int colid = DataReader.ReadInt16(keysBytes, i * 2);
                foreach (ColumnInfo column in keyColumns)
                {
                    if (column.Id != colid) continue;
                    if (keys != String.Empty) keys += ", ";
                    keys += ScriptGenerator.GetBracketName(column.Name);
                    break;
                }
            }

            String referencesKeys = String.Empty;
            byte[] referencesKeysBytes = (byte[])fkeyRow["refkeys"];
            for (int i = 0; i < keycnt; i++)
            {
                int refkeyid = DataReader.ReadInt16(referencesKeysBytes, i * 2);
                foreach (ColumnInfo column in referencesColumns)
                {
                    if (column.Id != refkeyid) continue;
                    if (referencesKeys != String.Empty) referencesKeys += ", ";
                    referencesKeys += ScriptGenerator.GetBracketName(column.Name);
                    break;
                }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("ALTER TABLE " + ScriptGenerator.GetBracketName(ownerName, tableName));
            sb.Append(Environment.NewLine);
            sb.Append("ADD CONSTRAINT " + ScriptGenerator.GetBracketName(constraintName));
            sb.Append(Environment.NewLine);
            sb.Append("FOREIGN KEY (" + keys + ")");
            sb.Append(Environment.NewLine);
            sb.Append("REFERENCES " + ScriptGenerator.GetBracketName(referencesOwner, references) + " (" + referencesKeys + ")");
            sb.Append(Environment.NewLine);

            // The option bits come from the constraint's sysobjects status. 4096 adds ON DELETE
            // CASCADE, 8192 adds ON UPDATE CASCADE, 1024 adds NOT FOR REPLICATION, and 256 selects
            // NOCHECK over CHECK in the trailing statement.
            int status = Convert.ToInt32(objRow["status"]);
            if ((status & 4096) != 0)
            {
                sb.Append("ON DELETE CASCADE");
                sb.Append(Environment.NewLine);
            }
            if ((status & 8192) != 0)
            {
                sb.Append("ON UPDATE CASCADE");
                sb.Append(Environment.NewLine);
            }
            if ((status & 1024) != 0)
            {
                sb.Append("NOT FOR REPLICATION");
                sb.Append(Environment.NewLine);
            }

            // GO puts the CHECK/NOCHECK statement in a separate batch that runs after the
            // constraint is created.
            sb.Append("GO" + Environment.NewLine);
            sb.Append("ALTER TABLE " + ScriptGenerator.GetBracketName(ownerName, tableName));
            if ((status & 256) != 0)
                sb.Append(" NOCHECK");
            else
                sb.Append(" CHECK");

            sb.Append(" CONSTRAINT " + ScriptGenerator.GetBracketName(constraintName));
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }

    }
}
