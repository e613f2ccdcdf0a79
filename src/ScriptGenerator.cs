/*
 * Base for per-version generators of SQL scripts for database objects, chosen by CreateInstance
 * from a server version number. It gives subclasses the reader, a default code page, bracket
 * quoting of names, and a system table lookup that falls back to a weakly cached user table.
 */
using System;
using System.Collections.Generic;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public abstract class ScriptGenerator
    {
        IDatabaseReader m_reader;
        int m_codePage;

        /// <summary>
        /// Weak references let cached tables be collected; a collected entry is read again on the
        /// next request.
        /// </summary>
        Dictionary<int, WeakReference> m_systables = new Dictionary<int, WeakReference>();

        protected ScriptGenerator( IDatabaseReader reader)
        {
            this.m_reader = reader;
            this.m_codePage = 0x4e4;
        }

        public static ScriptGenerator CreateInstance(int version, IDatabaseReader reader)
        {
            // Version 8 and below map to the 2000 generator, 9 to 2005, and anything higher, e.g.
            // 10, to 2008.
            if (version <= 8)
            {
                return new ScriptGenerator_2000(reader);
            }
            if (version <= 9)
            {
                return new ScriptGenerator_2005(reader);
            }
            return new ScriptGenerator_2008(reader);
        }

        public IDatabaseReader Reader
        {
            get { return m_reader; }
        }

        public int DefaultCodePage
        {
            get { return m_codePage; }
        }

        protected Table GetSystemTable(int id)
        {
            // Any exception from the system table lookup is swallowed, and the user table path is
            // tried instead.
            try
            {
                return Reader.GetInternalSystemTable(id);
            }
            catch
            {
            }

            WeakReference item = null;
            
            if (!m_systables.TryGetValue(id, out item))
            {
                Table table = m_reader.GetInternalUserTable(id);
                item = new WeakReference(table);
                m_systables.Add(id, item);
                return table;
            }

            // The table is still alive in the weak reference; otherwise it was collected, so it is
            // read again and the entry replaced.
            if (item.Target is Table cached)
            {
                return cached;
            }

            Table newtable = m_reader.GetInternalUserTable(id);
            item = new WeakReference(newtable);
            m_systables[id] = item;
            return newtable;
        }

        public static string GetBracketName(string name)
        {
            // Closing brackets are doubled so the name cannot end the quoting, e.g. a]b becomes
            // [a]]b].
            return '[' + name.Replace("]", "]]") + ']';
        }

        public static string GetBracketName(string schema, string name)
        {
            // An empty schema yields only the quoted name; otherwise ("dbo", "t") gives [dbo].[t].
            if (schema != String.Empty)
            {
                return GetBracketName(schema) + '.' + GetBracketName(name);
            }

            return GetBracketName(name);
        }

        public string GetTableScript(int id)
        {
            return GetTableScript(id, String.Empty, String.Empty);
        }

        public abstract string GetViewScript(int id);
        public abstract string GetProcedureScript(int id);
        public abstract string GetTriggerScript(int id);
        public abstract string GetTableScript(int id, string schema, string name);
        public abstract string GetPrimaryKeyScript(int id);
        public abstract string GetDefaulConstraintScript(int id, int defid);
        public abstract string GetCheckConstraintScript(int id, int chkid);
        public abstract string GetRuleScript(int id);
        public abstract string GetDefaultScript(int id);
        public abstract string GetUDTScript(int id);
        public abstract string GetIndexScript(int id, int indid);
        public abstract string GetStatisticScript(int id, int indid);
        public abstract string GetForeignKeyScript(int id, int keyid);
    }
}
