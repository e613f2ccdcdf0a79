/*
 * Builds T-SQL creation scripts for tables, views, procedures, triggers, rules, defaults, user
 * types, indexes, statistics and constraints from catalog rows read through the lookup helpers of
 * this class. Text objects are scripted by finding the object row, checking a status bit that
 * swaps the text for the Info_Encrypted resource string, and returning the stored syscomments
 * text. Structural objects are assembled in a StringBuilder from sysobjects, syscolumns, systypes,
 * sysidxstats, sysidxstatcols and syscompdeps rows. Most missing rows make a method return an
 * empty string rather than a partial script. GetPrimaryKeyScript and GetStatisticScript hand over
 * to GetIndexScript, and the nested ForeignKey class orders foreign key column pairs.
 */
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Quest.Windows.Utils.Logger;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public partial class ScriptGenerator_2005 : ScriptGenerator
    {

        /// <summary>
        /// 获取视图（sysobjects的type为V）脚本
        /// </summary>
        public override string GetViewScript(int id)
        {
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            // If status bit 0x0010000 is set, the localized Info_Encrypted string is returned
            // instead of the text. Otherwise the view's text is read from syscomments with colid
            // 0.
            int status = Convert.ToInt32(row["status"]);
            if ((status & 0x0010000) != 0)
                return Resources.GetString("Info_Encrypted");

            return getSyscomment(id, 0);
        }

        /// <summary>
        /// 获取存储过程脚本（sysobjects的type为P, RF, PC）
        /// </summary>
        public override string GetProcedureScript(int id)
        {
            // Follows the same three steps as GetViewScript. A missing row gives an empty string,
            // the 0x0010000 bit gives the Info_Encrypted string, and otherwise the stored text for
            // colid 0 is returned.
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            int status = Convert.ToInt32(row["status"]);
            if ((status & 0x0010000) != 0)
                return Resources.GetString("Info_Encrypted");

            return getSyscomment(id, 0);
        }

        /// <summary>
        /// 获取触发器脚本（sysobjects的type为TR）
        /// </summary>
        public override string GetTriggerScript(int id)
        {
            // Trigger text is fetched exactly as for views and procedures, including the status
            // bit check.
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            int status = Convert.ToInt32(row["status"]);
            if ((status & 0x0010000) != 0)
                return Resources.GetString("Info_Encrypted");

            return getSyscomment(id, 0);
        }

        // 获取表脚本
        public override string GetTableScript(int id, string schema, string name)
        {
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            // An empty name means both name and schema are read from the object row. A non-empty
            // name is used together with the schema passed in, unchanged.
            if (name == string.Empty)
            {
                name = row["name"].ToString().Trim();
                schema = getSchemaName(Convert.ToInt32(row["nsid"]));
            }

            List<ColumnInfo> tableColList = getTableColumns(id);

            // A table with no syscolumns rows yields no script at all rather than an empty column
            // list.
            if (tableColList.Count == 0)
                return string.Empty;

            StringBuilder ddlScpt = new StringBuilder();
            ddlScpt.Append("CREATE TABLE " + GetBracketName(schema, name) + " (");
            ddlScpt.Append(Environment.NewLine);

            for (int i = 0; i < tableColList.Count; i++)
            {
                ColumnInfo column = tableColList[i];

                ddlScpt.Append(" " + GetBracketName(column.Name) + " ");

                // 如果是计算列则添加as
                if (column.IsComputed)
                    ddlScpt.Append("as ");

                // A computed column gets its expression after the "as"; any other column gets its
                // type and options. Both come from getColumnDefinition.
                ddlScpt.Append(getColumnDefinition(id, column));

                // Every column but the last ends with a comma, and the last closes the
                // parenthesis. For three columns the endings are ",", "," and ")", each followed
                // by a line break.
                if (i < tableColList.Count - 1)
                    ddlScpt.Append(",");
                else
                    ddlScpt.Append(")");
                ddlScpt.Append(Environment.NewLine);
            }

            return ddlScpt.ToString();
        }

        // 创建表的列定义
        private string getColumnDefinition(int objectId, ColumnInfo column)
        {
            StringBuilder scpt = new StringBuilder();

            if (!column.IsComputed)
            {
                // When Utype equals Xtype cast to byte, TypeName is written as is. Otherwise the
                // systypes row with id Utype supplies a schema-qualified type name, falling back
                // to TypeName when no row matches.
                if (column.Utype == (byte)column.Xtype)
                {
                    scpt.Append(column.TypeName);
                }
                else
                {
                    Table systypes = GetSystemTable((int)SystemTableId.systypes);
                    string typeName = string.Empty;
                    string typeSchema = string.Empty;

                    foreach (TableRow row in systypes.Rows)
                    {
                        if (Convert.ToInt32(row["id"]) == column.Utype)
                        {
                            typeName = row["name"].ToString().Trim();
                            typeSchema = getSchemaName(Convert.ToInt32(row["schid"]));
                            break;
                        }
                    }

                    if (typeName == string.Empty)
                        scpt.Append(column.TypeName);
                    else
                        scpt.Append(GetBracketName(typeSchema, typeName));
                }

                // 如果是identity则添加contraint
                if (column.IsIdentity)
                {
                    scpt.Append(" identity");

                    // Seed and increment are written only when the increment is non-zero. Seed 1
                    // and increment 1 give " identity(1,1)", while increment 0 gives a bare "
                    // identity".
                    if (column.IdentityIncr != 0)
                        scpt.Append("(" + column.IdentitySeed + "," + column.IdentityIncr + ")");

                    if ((column.Status & ColumnStatus.CPM_ID_REPL) != 0)
                        scpt.Append(" not for replication");
                }

                // 如果是guid列则添加rowguidcol
                if ((column.Status & ColumnStatus.CPM_ROWGUIDCOL) != 0)
                    scpt.Append(" rowguidcol");

                // 添加collate设置
                if (column.CollationId != 0)
                {
                    // A collation is written only when the id is non-zero and Collations returns a
                    // name for it; unknown ids are left out silently.
                    string collationName = Collations.CollationNameFromID(column.CollationId);

                    if (collationName != string.Empty)
                        scpt.Append(" collate " + collationName);
                }

                // 添加nullable设置
                if (column.Nullable)
                    scpt.Append(" null");
                else
                    scpt.Append(" not null");
            }
            else
            {
                // The expression comes from the syscomments row whose subobjid is this column's
                // id. Nullability is written only after " persisted", and only as " not null".
                scpt.Append(getSyscomment(objectId, column.Id));

                if (column.IsPersisted)
                {
                    scpt.Append(" persisted");

                    if (!column.Nullable)
                        scpt.Append(" not null");
                }
            }

            return scpt.ToString();
        }

        /// <summary>
        /// 获取Primary key脚本
        /// </summary>
        public override string GetPrimaryKeyScript(int id)
        {
            // Walks every non-zero index row of the table and scripts the first one with
            // IND_PRIMARY through GetIndexScript. A table without such a row gives an empty
            // string.
            List<TableRow> idxInfoRows = getAllIndexRow(id);

            foreach (TableRow idxInfoRow in idxInfoRows)
            {
                IndexInfo idxInfo = new IndexInfo();
                idxInfo.Init_2005(idxInfoRow);

                if ((idxInfo.Status & IndexStatus.IND_PRIMARY) != 0)
                    return GetIndexScript(id, idxInfo.IndexID);
            }

            return string.Empty;
        }

        /// <summary>
        /// 获取默认值脚本
        /// </summary>
        public override string GetDefaulConstraintScript(int id, int defid)
        {
            // 获取表名和模式名
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            // The table name and schema are read first, then the default object's name and text.
            // If either object is missing, or the default text is empty, no script is produced.
            string tableName = row["name"].ToString().Trim();
            string schemaName = getSchemaName(Convert.ToInt32(row["nsid"]));

            // 获取默认值名和值
            TableRow defRow = getObjectRow(defid);
            if (defRow == null)
                return string.Empty;

            string defName = defRow["name"].ToString().Trim();
            string defValue = getSyscomment(defid, 0);

            if (defValue == string.Empty || defValue == null)
                return string.Empty;

            // 获取该默认值的引用列
            List<ColumnInfo> cols = getTableColumns(id);

            // Scripts the constraint against the first column whose DefaultId is defid, as three
            // lines: ALTER TABLE, ADD CONSTRAINT, and DEFAULT with the text FOR the column. With
            // no such column, nothing is returned.
            foreach (ColumnInfo col in cols)
            {
                if (col.DefaultId == defid)
                {
                    StringBuilder ddlScpt = new StringBuilder();

                    ddlScpt.Append("ALTER TABLE " + GetBracketName(schemaName, tableName));
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("ADD CONSTRAINT " + GetBracketName(defName));
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("DEFAULT " + defValue + " FOR " + GetBracketName(col.Name));
                    ddlScpt.Append(Environment.NewLine);

                    return ddlScpt.ToString();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// 获取检测约束脚本
        /// </summary>
        public override string GetCheckConstraintScript(int id, int chkid)
        {
            // 获取表名和模式名
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            string tableName = row["name"].ToString().Trim();
            string schemaName = getSchemaName(Convert.ToInt32(row["nsid"]));

            // 获取约束名和值
            TableRow ckRow = getObjectRow(chkid);
            if (ckRow == null)
                return string.Empty;

            string checkName = ckRow["name"].ToString().Trim();
            // The check object's own status decides NOT FOR REPLICATION via bit 0x00000200. Its
            // syscomments text follows on the next line, unchanged.
            int status = Convert.ToInt32(ckRow["status"]);
            string checkValue = getSyscomment(chkid, 0);

            if (checkValue == string.Empty || checkValue == null)
                return string.Empty;

            StringBuilder ddlScpt = new StringBuilder();

            ddlScpt.Append("ALTER TABLE " + GetBracketName(schemaName, tableName));
            ddlScpt.Append(Environment.NewLine);
            ddlScpt.Append("ADD CONSTRAINT " + GetBracketName(checkName) + " CHECK");

            if ((status & 0x00000200) != 0)
                ddlScpt.Append(" NOT FOR REPLICATION");

            ddlScpt.Append(Environment.NewLine);
            ddlScpt.Append(checkValue);
            ddlScpt.Append(Environment.NewLine);

            return ddlScpt.ToString();
        }

        /// <summary>
        /// 获取规则
        /// </summary>
        public override string GetRuleScript(int id)
        {
            // Rules follow the view pattern; the rule text comes from the object's own syscomments
            // row.
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            int status = Convert.ToInt32(row["status"]);
            if ((status & 0x0010000) != 0)
                return Resources.GetString("Info_Encrypted");

            return getSyscomment(id, 0);
        }

        /// <summary>
        /// 获取默认值
        /// </summary>
        public override string GetDefaultScript(int id)
        {
            // A standalone default object is scripted the same way. Compare
            // GetDefaulConstraintScript, which wraps default text in ALTER TABLE.
            TableRow row = getObjectRow(id);
            if (row == null)
                return string.Empty;

            int status = Convert.ToInt32(row["status"]);
            if ((status & 0x0010000) != 0)
                return Resources.GetString("Info_Encrypted");

            return getSyscomment(id, 0);
        }

        /// <summary>
        /// 获取UDT脚本
        /// </summary>
        public override string GetUDTScript(int id)
        {
            // Finds the systypes row by id. The script is CREATE TYPE with the schema-qualified
            // name, then FROM the base type that ColumnInfo.GetTypeName rebuilds from XType,
            // Length, Precision and Scale, then NULL or NOT NULL.
            Table systypes = GetSystemTable((int)SystemTableId.systypes);
            TableRow typeRow = null;

            foreach (TableRow row in systypes.Rows)
            {
                if (Convert.ToInt32(row["id"]) == id)
                {
                    typeRow = row;
                    break;
                }
            }

            if (typeRow == null)
                return string.Empty;

            string typeName = typeRow["name"].ToString().Trim();
            string typeSchema = getSchemaName(Convert.ToInt32(typeRow["schid"]));
            TypeInfo typeInfo = new TypeInfo();
            typeInfo.Init_2005(typeRow, null);

            StringBuilder udtScript = new StringBuilder();
            udtScript.Append("CREATE TYPE " + GetBracketName(typeSchema, typeName));
            udtScript.Append(Environment.NewLine);
            udtScript.Append("FROM " + ColumnInfo.GetTypeName(
                typeInfo.XType, typeInfo.Length, typeInfo.Precision, typeInfo.Scale));

            if (typeInfo.Nullable)
                udtScript.Append(" NULL");
            else
                udtScript.Append(" NOT NULL");

            return udtScript.ToString();
        }

        public override string GetIndexScript(int id, int indid)
        {
            // The row is handled in a fixed order: XML index type first, then the IND_CREATE_STATS
            // bit for statistics, then IND_UNIQUE_CO or IND_PRIMARY for a constraint, and
            // otherwise a plain CREATE INDEX. A non-XML row with both a statistics bit and a
            // constraint bit is therefore scripted as statistics.
            TableRow sysidxstatsRow = getIndexRow(id, indid);

            if (sysidxstatsRow == null)
                return string.Empty;

            IndexInfo idxInfo = new IndexInfo();
            idxInfo.Init_2005(sysidxstatsRow);

            List<ColumnInfo> keyCols = getIndexKeys(sysidxstatsRow);

            // No matched key columns means no script for any kind of index.
            if (keyCols.Count == 0)
                return string.Empty;

            // getIndexKeys returns columns in sysidxstatcols row order, so they are sorted by
            // KeyId before any column list is written.
            keyCols.Sort(
                delegate(ColumnInfo x, ColumnInfo y) { return x.KeyId.CompareTo(y.KeyId); }
                );

            // 获取表名和模式
            TableRow sysobjectsRow = getObjectRow(id);

            if (sysobjectsRow == null)
                return string.Empty;

            string tableName = sysobjectsRow["name"].ToString().Trim();
            string schemaName = getSchemaName(Convert.ToInt32(sysobjectsRow["nsid"]));

            StringBuilder ddlScpt = new StringBuilder();

            if (idxInfo.Type == IndexType.XML)
            {
                // XML Index需有且只有1列

                if (keyCols.Count != 1)
                    return string.Empty;

                // Uses the single XML column; the PRIMARY keyword is added only for a primary XML
                // index.
                string colName = GetBracketName(keyCols[0].Name);

                ddlScpt.Append("CREATE ");

                if (idxInfo.XmlType == XmlIndexType.PRIMARY)
                    ddlScpt.Append("PRIMARY ");

                ddlScpt.Append("XML INDEX " + GetBracketName(idxInfo.Name));
                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("ON " + GetBracketName(schemaName, tableName));
                ddlScpt.Append(" (" + colName + ")");

                // 若不是primary，需要显式添加primary常引用
                if (idxInfo.XmlType != XmlIndexType.PRIMARY)
                {
                    // A secondary XML index must name its primary. Every XML index of the table is
                    // parsed, and the first primary one whose single key column has the same Id is
                    // used. If none is found, or the secondary type is not PATH, VALUE or
                    // PROPERTY, the script is empty.
                    IndexInfo primary = null;

                    List<TableRow> allidxrow = getAllIndexRow(id);

                    foreach (TableRow row in allidxrow)
                    {
                        IndexInfo info = new IndexInfo();
                        info.Init_2005(row);

                        if (info.Type == IndexType.XML && info.XmlType == XmlIndexType.PRIMARY)
                        {
                            List<ColumnInfo> cols = getIndexKeys(row);
                            if (cols.Count == 1 && cols[0].Id == keyCols[0].Id)
                            {
                                primary = info;
                                break;
                            }
                        }
                    }

                    if (primary == null)
                        return string.Empty;

                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("USING XML INDEX " + GetBracketName(primary.Name));
                    ddlScpt.Append(" FOR ");

                    switch (idxInfo.XmlType)
                    {
                        case XmlIndexType.PATH:
                            ddlScpt.Append("PATH");
                            break;
                        case XmlIndexType.VALUE:
                            ddlScpt.Append("VALUE");
                            break;
                        case XmlIndexType.PROPERTY:
                            ddlScpt.Append("PROPERTY");
                            break;
                        default:
                            return string.Empty;
                    }
                }

                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("WITH (");
                ddlScpt.Append(Environment.NewLine);

                // 添加pad_index
                if ((idxInfo.Status & IndexStatus.IND_PADINDEX) != 0)
                    ddlScpt.Append("PAD_INDEX=ON,");
                else
                    ddlScpt.Append("PAD_INDEX=OFF,");

                // 添加fillfactor设置
                if (idxInfo.FillFactor > 0 && idxInfo.FillFactor <= 100)
                {
                    // FILLFACTOR is written only for values 1 to 100, and 0 leaves the option out;
                    // for example, 80 gives "FILLFACTOR=80,".
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("FILLFACTOR=" + idxInfo.FillFactor + ",");
                }

                // 添加统计自动更新
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=ON,");
                else
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=OFF,");

                // 添加允许行锁
                ddlScpt.Append(Environment.NewLine);
                // The lock options are inverted: a clear IND_ROWLOCK or IND_PAGELOCK bit writes ON
                // and a set bit writes OFF. The page lock option closes the WITH list with ")".
                if ((idxInfo.Status & IndexStatus.IND_ROWLOCK) == 0)
                    ddlScpt.Append("ALLOW_ROW_LOCKS=ON,");
                else
                    ddlScpt.Append("ALLOW_ROW_LOCKS=OFF,");

                // 添加允许页锁
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_PAGELOCK) == 0)
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=ON)");
                else
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=OFF)");
            }
            else if ((idxInfo.Status & IndexStatus.IND_CREATE_STATS) != 0)
            {
                // 获取key列
                string keys = string.Empty;

                // Statistics list plain column names joined by ", ", without ASC or DESC.
                foreach (ColumnInfo col in keyCols)
                {
                    if (keys != string.Empty)
                        keys += ", ";

                    keys += GetBracketName(col.Name);
                }

                if (keys == string.Empty)
                    return string.Empty;

                ddlScpt.Append("CREATE STATISTICS " + GetBracketName(idxInfo.Name));
                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("ON " + GetBracketName(schemaName, tableName));
                ddlScpt.Append(" (" + keys + ")");

                // Here IND_STAT_NORECOMP becomes a WITH NORECOMPUTE line, instead of the
                // STATISTICS_NORECOMPUTE option used by indexes.
                if ((idxInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                {
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("WITH NORECOMPUTE");
                }
            }
            else if ((idxInfo.Status & IndexStatus.IND_UNIQUE_CO) != 0 ||
                (idxInfo.Status & IndexStatus.IND_PRIMARY) != 0)
            {
                // 获取key列
                string keys = string.Empty;

                // Constraint keys always carry a direction: DESC when KeyStatus has DESC_KEY, else
                // ASC. For example, columns a and b give "a ASC, b DESC" before name formatting.
                foreach (ColumnInfo col in keyCols)
                {
                    if (keys != string.Empty)
                        keys += ", ";

                    keys += GetBracketName(col.Name);

                    if ((col.KeyStatus & KeyStatus.DESC_KEY) != 0)
                        keys += " DESC";
                    else
                        keys += " ASC";
                }

                ddlScpt.Append("ALTER TABLE " + GetBracketName(schemaName, tableName));
                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("ADD CONSTRAINT " + GetBracketName(idxInfo.Name));
                ddlScpt.Append(Environment.NewLine);

                // IND_PRIMARY is tested first, so a row with both bits set is scripted as PRIMARY
                // KEY.
                if ((idxInfo.Status & IndexStatus.IND_PRIMARY) != 0)
                    ddlScpt.Append("PRIMARY KEY");
                else if ((idxInfo.Status & IndexStatus.IND_UNIQUE_CO) != 0)
                    ddlScpt.Append("UNIQUE");
                else
                    return string.Empty;

                // 添加clustered设置
                if ((idxInfo.Status & IndexStatus.IND_CLUST) != 0)
                    ddlScpt.Append(" CLUSTERED");
                else
                    ddlScpt.Append(" NONCLUSTERED");

                // CLUSTERED here follows the IND_CLUST bit; the plain index branch decides
                // clustering from the index id instead.
                ddlScpt.Append(" (" + keys + ")");
                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("WITH (");
                ddlScpt.Append(Environment.NewLine);

                // 添加pad_index
                if ((idxInfo.Status & IndexStatus.IND_PADINDEX) != 0)
                    ddlScpt.Append("PAD_INDEX=ON,");
                else
                    ddlScpt.Append("PAD_INDEX=OFF,");

                // 添加fillfactor设置
                if (idxInfo.FillFactor > 0)
                {
                    // In this branch any positive FillFactor is written, without the 100 upper
                    // bound used by the XML and plain index branches.
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("FILLFACTOR=" + idxInfo.FillFactor + ",");
                }

                // 添加ignor_dup_key设置
                ddlScpt.Append(Environment.NewLine);
                // IGNORE_DUP_KEY follows IND_DPKEYS; the remaining options are built the same way
                // as in the XML branch.
                if ((idxInfo.Status & IndexStatus.IND_DPKEYS) != 0)
                    ddlScpt.Append("IGNORE_DUP_KEY=ON,");
                else
                    ddlScpt.Append("IGNORE_DUP_KEY=OFF,");

                // 添加统计自动更新
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=ON,");
                else
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=OFF,");

                // 添加allow_row_lock设置
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_ROWLOCK) == 0)
                    ddlScpt.Append("ALLOW_ROW_LOCKS=ON,");
                else
                    ddlScpt.Append("ALLOW_ROW_LOCKS=OFF,");

                // 添加allow_page_lock设置
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_PAGELOCK) == 0)
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=ON)");
                else
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=OFF)");
                // This line break plus the one after the branches leaves constraint scripts ending
                // in an empty line.
                ddlScpt.Append(Environment.NewLine);
            }
            else
            {
                // 获取key列
                string keys = string.Empty;
                string incCols = string.Empty;

                foreach (ColumnInfo col in keyCols)
                {
                    // Columns flagged INCLUDED go to the INCLUDE list, joined by "," without
                    // direction; the rest form the key with ASC or DESC. For example, keys a
                    // (descending) and b with included c and d give "(a DESC, b ASC)" and "INCLUDE
                    // (c,d)" before name formatting.
                    if ((col.KeyStatus & KeyStatus.INCLUDED) == 0)
                    {
                        if (keys != string.Empty)
                            keys += ", ";

                        keys += GetBracketName(col.Name);

                        if ((col.KeyStatus & KeyStatus.DESC_KEY) != 0)
                            keys += " DESC";
                        else
                            keys += " ASC";
                    }
                    else
                    {
                        if (incCols != string.Empty)
                            incCols += ',';

                        incCols += GetBracketName(col.Name);
                    }
                }

                // An index whose matched columns are all included columns has no key and is not
                // scripted.
                if (keys == string.Empty)
                    return string.Empty;

                ddlScpt.Append("CREATE ");

                // 添加unique设置
                if ((idxInfo.Status & IndexStatus.IND_UNIQUE) != 0)
                    ddlScpt.Append("UNIQUE ");

                // 添加clustered设置
                if (idxInfo.IndexID <= 1)
                    ddlScpt.Append("CLUSTERED ");
                else
                    ddlScpt.Append("NONCLUSTERED ");

                ddlScpt.Append("INDEX " + GetBracketName(idxInfo.Name));
                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("ON " + GetBracketName(schemaName, tableName));
                ddlScpt.Append(" (" + keys + ")");

                // include子句
                if (incCols != string.Empty)
                {
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("INCLUDE (" + incCols + ")");
                }

                ddlScpt.Append(Environment.NewLine);
                ddlScpt.Append("WITH (");
                ddlScpt.Append(Environment.NewLine);

                // 添加pad_index
                if ((idxInfo.Status & IndexStatus.IND_PADINDEX) != 0)
                    ddlScpt.Append("PAD_INDEX=ON,");
                else
                    ddlScpt.Append("PAD_INDEX=OFF,");

                // 添加fillfactor设置
                if (idxInfo.FillFactor > 0 && idxInfo.FillFactor <= 100)
                {
                    ddlScpt.Append(Environment.NewLine);
                    ddlScpt.Append("FILLFACTOR=" + idxInfo.FillFactor + ",");
                }

                // 添加ignor_dup_key设置
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_DPKEYS) != 0)
                    ddlScpt.Append("IGNORE_DUP_KEY=ON,");
                else
                    ddlScpt.Append("IGNORE_DUP_KEY=OFF,");

                // 添加统计自动更新
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_STAT_NORECOMP) != 0)
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=ON,");
                else
                    ddlScpt.Append("STATISTICS_NORECOMPUTE=OFF,");

                // 添加allow_row_lock设置
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_ROWLOCK) == 0)
                    ddlScpt.Append("ALLOW_ROW_LOCKS=ON,");
                else
                    ddlScpt.Append("ALLOW_ROW_LOCKS=OFF,");

                // 添加allow_page_lock设置
                ddlScpt.Append(Environment.NewLine);
                if ((idxInfo.Status & IndexStatus.IND_PAGELOCK) == 0)
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=ON)");
                else
                    ddlScpt.Append("ALLOW_PAGE_LOCKS=OFF)");
            }

            // Every branch that reaches this point gets one final line break.
            ddlScpt.Append(Environment.NewLine);
            return ddlScpt.ToString();
        }

        public override string GetStatisticScript(int id, int indid)
        {
            // Statistics take the same path as indexes; for a non-XML row, the IND_CREATE_STATS
            // bit makes GetIndexScript emit CREATE STATISTICS.
            return GetIndexScript(id, indid);
        }

        /// <summary>
        /// 获取外键脚本
        /// </summary>
        public override string GetForeignKeyScript(int id, int keyid)
        {
            #region 过滤FK
            // The constraint's own object row supplies its name and status. A keyid with no
            // sysobjects row gives no script.
            TableRow fkRow = getObjectRow(keyid);

            if (fkRow == null)
                return string.Empty;

            string fkName = fkRow["name"].ToString(); // 外键名

            // 在syscompdeps表中查询是否进入外键链
            TableRow rkRow = null; // 被引用键
            Table syscompdeps = GetSystemTable((int)SystemTableId.syscompdeps);

            if (syscompdeps == null)
                return string.Empty;

            // A key is scripted only if syscompdeps has a row with class FK, depsubid 0 and depid
            // keyid. That row's indepid names the referenced table; keys without such a row return
            // an empty string.
            foreach (TableRow row in syscompdeps.Rows)
            {
                if (Convert.ToInt32(row["class"]) == (int)ClassType.FK &&
                    Convert.ToInt32(row["depsubid"]) == 0 &&
                    Convert.ToInt32(row["depid"]) == keyid)
                {
                    rkRow = row;
                    break;
                }
            }

            if (rkRow == null)
                return string.Empty; // 筛选无用外键
            #endregion

            // 获取主表和被引用表信息
            TableRow fkTableRow = getObjectRow(id);

            if (fkTableRow == null)
                return string.Empty;

            TableRow rkTableRow = getObjectRow(Convert.ToInt32(rkRow["indepid"]));

            if (rkTableRow == null)
                return string.Empty;

            string fkTable = fkTableRow["name"].ToString().Trim();
            string fkSchema = getSchemaName(Convert.ToInt32(fkTableRow["nsid"]));
            string rkTable = rkTableRow["name"].ToString().Trim();
            string rkSchema = getSchemaName(Convert.ToInt32(rkTableRow["nsid"]));

            // 获取主表、被引用表的列
            List<ColumnInfo> fkeyCols = getTableColumns(id);
            List<ColumnInfo> rkeyCols = getTableColumns(Convert.ToInt32(rkRow["indepid"]));

            // 获取主表的外键列
            List<ForeignKey> keyNoInfos = new List<ForeignKey>();

            // Each FK_MULTI row for this key gives a key number (depsubid) and a referencing
            // column id (indepsubid). The RK_MULTI row with the same key number gives the
            // referenced column id; a missing partner, left as 0, ends the method with an empty
            // string.
            foreach (TableRow fkrow in syscompdeps.Rows)
            {
                // 判断是否为外键
                if (Convert.ToInt32(fkrow["depid"]) == keyid &&
                    Convert.ToInt32(fkrow["class"]) == (int)ClassType.FK_MULTI)
                {
                    int keyNo = Convert.ToInt32(fkrow["depsubid"]);
                    int fkeyId = Convert.ToInt32(fkrow["indepsubid"]);
                    int rkeyId = 0;

                    // 在同一个keyNo查找引用键列
                    foreach (TableRow rkrow in syscompdeps.Rows)
                    {
                        if (Convert.ToInt32(rkrow["depid"]) == keyid &&
                            Convert.ToInt32(rkrow["depsubid"]) == keyNo &&
                            Convert.ToInt32(rkrow["class"]) == (int)ClassType.RK_MULTI)
                        {
                            rkeyId = Convert.ToInt32(rkrow["indepsubid"]);
                            break;
                        }
                    }

                    if (rkeyId == 0)
                        return string.Empty;

                    keyNoInfos.Add(new ForeignKey(keyNo, fkeyId, rkeyId));
                }
            }

            // 按keyNo排序
            keyNoInfos.Sort();

            string fkeys = string.Empty;
            string rkeys = string.Empty;

            // Sort has ordered the pairs by key number through ForeignKey.CompareTo. Both column
            // lists are built in that order, so the n-th referencing column lines up with the n-th
            // referenced one. Ids are matched against each table's columns, taking the first
            // match.
            foreach (ForeignKey keyInfo in keyNoInfos)
            {
                foreach (ColumnInfo col in fkeyCols)
                {
                    if (col.Id == keyInfo.FKeyId)
                    {
                        if (fkeys != string.Empty)
                            fkeys += ", ";

                        fkeys += GetBracketName(col.Name);
                        break;
                    }
                }

                foreach (ColumnInfo col in rkeyCols)
                {
                    if (col.Id == keyInfo.RKeyId)
                    {
                        if (rkeys != string.Empty)
                            rkeys += ", ";

                        rkeys += GetBracketName(col.Name);
                        break;
                    }
                }
            }

            int status = Convert.ToInt32(fkRow["status"]);

            StringBuilder ddlScpt = new StringBuilder();
            ddlScpt.Append("ALTER TABLE " + GetBracketName(fkSchema, fkTable));
            ddlScpt.Append(Environment.NewLine);
            ddlScpt.Append("ADD CONSTRAINT " + GetBracketName(fkName));
            ddlScpt.Append(Environment.NewLine);
            ddlScpt.Append("FOREIGN KEY (" + fkeys + ")");
            ddlScpt.Append(Environment.NewLine);
            ddlScpt.Append("REFERENCES " + GetBracketName(rkSchema, rkTable) + " (" + rkeys + ")");
            ddlScpt.Append(Environment.NewLine);

            // Bits 14-15 of the status select the delete action, and bits 12-13 the update action;
            // 0 writes nothing. For example, status 0x9000 gives 2 for delete (SET NULL) and 1 for
            // update (CASCADE).
            int fdStatus = (status >> 14) & 0x3; // D-14 to D-15

            switch (fdStatus)
            {
                case 1:
                    ddlScpt.Append("ON DELETE CASCADE" + Environment.NewLine);
                    break;
                case 2:
                    ddlScpt.Append("ON DELETE SET NULL" + Environment.NewLine);
                    break;
                case 3:
                    ddlScpt.Append("ON DELETE SET DEFAULT" + Environment.NewLine);
                    break;
            }

            fdStatus = (status >> 12) & 0x3; // D-12 to D-13

            switch (fdStatus)
            {
                case 1:
                    ddlScpt.Append("ON UPDATE CASCADE" + Environment.NewLine);
                    break;
                case 2:
                    ddlScpt.Append("ON UPDATE SET NULL" + Environment.NewLine);
                    break;
                case 3:
                    ddlScpt.Append("ON UPDATE SET DEFAULT" + Environment.NewLine);
                    break;
            }

            // Bit 0x0200 adds NOT FOR REPLICATION to the constraint definition.
            if ((status & 0x0200) != 0)
            {
                ddlScpt.Append("NOT FOR REPLICATION");
                ddlScpt.Append(Environment.NewLine);
            }

            // The script holds two batches split by GO. The first adds the constraint; the second
            // ALTER TABLE switches checking on or off, using NOCHECK when status bit 0x0100 is
            // set.
            ddlScpt.Append("GO" + Environment.NewLine);

            ddlScpt.Append("ALTER TABLE " + GetBracketName(fkSchema, fkTable));

            if ((status & 0x0100) != 0)
                ddlScpt.Append(" NOCHECK");
            else
                ddlScpt.Append(" CHECK");

            ddlScpt.Append(" CONSTRAINT " + GetBracketName(fkName));
            ddlScpt.Append(Environment.NewLine);

            return ddlScpt.ToString();
        }

        /// <summary>
        /// Holds one column pair of a foreign key: the key number, the referencing column id and
        /// the referenced column id. Instances are ordered by key number for List.Sort.
        /// </summary>
        class ForeignKey : IComparable
        {
            private int m_keyNo;
            private int m_fkeyId;
            private int m_rkeyId;

            public ForeignKey(int keyNo, int fkeyId, int rkeyId)
            {
                m_keyNo = keyNo;
                m_fkeyId = fkeyId;
                m_rkeyId = rkeyId;
            }

            public int KeyNo
            {
                get { return m_keyNo; }
            }

            public int FKeyId
            {
                get { return m_fkeyId; }
            }

            public int RKeyId
            {
                get { return m_rkeyId; }
            }


            #region IComparable 成员

            /// <summary>
            /// Compares key numbers only, and returns -1 for any object that is not a ForeignKey.
            /// </summary>
            public int CompareTo(object obj)
            {
                if (obj is ForeignKey)
                    return m_keyNo.CompareTo((obj as ForeignKey).m_keyNo);

                return -1;
            }

            #endregion
        }
    }
}
