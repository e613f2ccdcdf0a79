/*
 * Holds the attributes of one type as read from a system-table row. Init_2000, Init_2005 and
 * Init_2008 fill it from rows with different column names, and the owner name comes from an
 * optional second row. The copy constructor, used by Clone, copies all eleven fields.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// Stores type information.
    /// </summary>
    public class TypeInfo
    {
        #region fields
        private int m_id;
        /// <summary>
        /// These start empty, so an instance created with the parameterless constructor reports
        /// empty strings rather than null.
        /// </summary>
        private string m_name = string.Empty;
        private string m_owner = string.Empty;
        private ColumnType m_type;       // xtype
        private bool m_nullable;        // iff (status & 1) == 0
        private int m_length;
        private int m_precision;
        private int m_scale;
        private int m_collationId;
        private int m_defId;
        private int m_chkId;
        #endregion

        #region ctor
        protected internal TypeInfo(){}

        /// <summary>
        /// Field-by-field copy. The string fields share references with the source, and strings are
        /// immutable.
        /// </summary>
        protected internal TypeInfo(TypeInfo source)
        {
            m_id = source.m_id;
            m_name = source.m_name;
            m_owner = source.m_owner;
            m_type = source.m_type;
            m_nullable = source.m_nullable;
            m_length = source.m_length;
            m_precision = source.m_precision;
            m_scale = source.m_scale;
            m_collationId = source.m_collationId;
            m_defId = source.m_defId;
            m_chkId = source.m_chkId;
        }
        #endregion

        #region properties
        public int ID { get { return m_id; } }
        public string Name { get { return m_name; } }
        public string Owner { get { return m_owner; } }
        public ColumnType XType { get { return m_type; } }
        public bool Nullable { get { return m_nullable; } }
        public int Length { get { return m_length; } }
        public int Precision { get { return m_precision; } }
        public int Scale { get { return m_scale; } }
        public int DefaultId { get { return m_defId; } }
        public int CheckId { get { return m_chkId; } }
        public int CollationId { get { return m_collationId; } }
        #endregion

        #region methods
        /// <summary>
        /// Virtual; the base version builds a plain TypeInfo through the copy constructor.
        /// </summary>
        public virtual TypeInfo Clone()
        {
            return new TypeInfo(this);
        }
        #endregion

        #region internal functions
        /// <summary>
        /// Fills the fields from a row using the column names xusertype, xprec, xscale, tdefault
        /// and domain.
        /// </summary>
        protected internal void Init_2000(TableRow row, TableRow usrrow)
        {
            m_id = Convert.ToInt32(row["xusertype"]);
            m_name = row["name"].ToString().Trim();
            // The int is narrowed to byte before the enum cast, which keeps only the low 8 bits in
            // the default unchecked context. For example, 423 becomes 167.
            m_type = (ColumnType)(byte)Convert.ToInt32(row["xtype"]);
            // A set bit 0 in status means not nullable. Status 3 gives false, and status 2 gives
            // true.
            m_nullable = (Convert.ToInt32(row["status"]) & 1) == 0;

            // Each DBNull numeric column becomes 0, so 0 also stands for an absent value in every
            // numeric field.
            if (row["length"] is DBNull)
                m_length = 0;
            else
                m_length = Convert.ToInt32(row["length"]);

            if (row["xprec"] is DBNull)
                m_precision = 0;
            else
                m_precision = Convert.ToInt32(row["xprec"]);

            if (row["xscale"] is DBNull)
                m_scale = 0;
            else
                m_scale = Convert.ToInt32(row["xscale"]);

            if (row["collationid"] is DBNull)
                m_collationId = 0;
            else
                m_collationId = Convert.ToInt32(row["collationid"]);

            if (row["tdefault"] is DBNull)
                m_defId = 0;
            else
                m_defId = Convert.ToInt32(row["tdefault"]);

            if (row["domain"] is DBNull)
                m_chkId = 0;
            else
                m_chkId = Convert.ToInt32(row["domain"]);

            // The owner comes from the optional user row with trailing spaces and NUL characters
            // removed. The type name uses Trim, which only strips whitespace.
            if (usrrow != null)
                m_owner = usrrow["name"].ToString().TrimEnd(' ', '\0');
            else
                m_owner = string.Empty;
        }

        /// <summary>
        /// Same steps as Init_2000, but the id, precision, scale, default and check values come
        /// from the columns id, prec, scale, dflt and chk.
        /// </summary>
        protected internal void Init_2005(TableRow row, TableRow usrrow)
        {
            m_id = Convert.ToInt32(row["id"]);
            m_name = row["name"].ToString().Trim();
            m_type = (ColumnType)(byte)Convert.ToInt32(row["xtype"]);
            m_nullable = (Convert.ToInt32(row["status"]) & 1) == 0;

            if (row["length"] is DBNull)
                m_length = 0;
            else
                m_length = Convert.ToInt32(row["length"]);

            if (row["prec"] is DBNull)
                m_precision = 0;
            else
                m_precision = Convert.ToInt32(row["prec"]);

            if (row["scale"] is DBNull)
                m_scale = 0;
            else
                m_scale = Convert.ToInt32(row["scale"]);

            if (row["collationid"] is DBNull)
                m_collationId = 0;
            else
                m_collationId = Convert.ToInt32(row["collationid"]);

            if (row["dflt"] is DBNull)
                m_defId = 0;
            else
                m_defId = Convert.ToInt32(row["dflt"]);

            if (row["chk"] is DBNull)
                m_chkId = 0;
            else
                m_chkId = Convert.ToInt32(row["chk"]);

            if (usrrow != null)
                m_owner = usrrow["name"].ToString().TrimEnd(' ', '\0');
            else
                m_owner = string.Empty;
        }

        /// <summary>
        /// Reads exactly the same columns as Init_2005.
        /// </summary>
        protected internal void Init_2008(TableRow row, TableRow usrrow)
        {
            m_id = Convert.ToInt32(row["id"]);
            m_name = row["name"].ToString().Trim();
            m_type = (ColumnType)(byte)Convert.ToInt32(row["xtype"]);
            m_nullable = (Convert.ToInt32(row["status"]) & 1) == 0;

            if (row["length"] is DBNull)
                m_length = 0;
            else
                m_length = Convert.ToInt32(row["length"]);

            if (row["prec"] is DBNull)
                m_precision = 0;
            else
                m_precision = Convert.ToInt32(row["prec"]);

            if (row["scale"] is DBNull)
                m_scale = 0;
            else
                m_scale = Convert.ToInt32(row["scale"]);

            if (row["collationid"] is DBNull)
                m_collationId = 0;
            else
                m_collationId = Convert.ToInt32(row["collationid"]);

            if (row["dflt"] is DBNull)
                m_defId = 0;
            else
                m_defId = Convert.ToInt32(row["dflt"]);

            if (row["chk"] is DBNull)
                m_chkId = 0;
            else
                m_chkId = Convert.ToInt32(row["chk"]);

            if (usrrow != null)
                m_owner = usrrow["name"].ToString().TrimEnd(' ', '\0');
            else
                m_owner = string.Empty;
        }
        #endregion
   }
}
