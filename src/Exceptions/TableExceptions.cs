/*
 * Defines the exceptions raised when an object or a rowset is not found and when a page has an
 * unexpected type. The not-found exception keeps two texts: a localized message from the
 * resources, and a fixed English detail string, read through GetDetailedInfo, that adds the system
 * tables version.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL.Exceptions
{
    /// <summary>
    /// A table or object that the database does not hold.
    /// </summary>
    public class TableNotFoundException : ApplicationException
    {
        private string m_details;

        public TableNotFoundException(string objectName, SystemTables systemTables)
            : base(Resources.GetString("Error_TableNotFound", objectName))
        {
            m_details = string.Format("Object '{0}' not found (system tables version {1}).", objectName, systemTables.Version);
        }

        public TableNotFoundException(int objectId, SystemTables systemTables)
            : base(Resources.GetString("Error_TableNotFound", objectId))
        {
            m_details = string.Format("Object id {0} not found (system tables version {1}).", objectId, systemTables.Version);
        }

        /// <summary>
        /// Used when the table itself is known but none of its rowsets is, so the detail names both
        /// the table and its object id.
        /// </summary>
        public TableNotFoundException(Table table, SystemTables systemTables)
            : base(Resources.GetString("Error_TableNotFound", table.Name))
        {
            m_details = string.Format("No rowset of table '{0}' (Id:{1}) found (system tables version {2}).", table.Name, table.ObjectID, systemTables.Version);
        }

        public string GetDetailedInfo()
        {
            return m_details;
        }
    }

    /// <summary>
    /// A page of another type than expected.
    /// </summary>
    public class InvalidPageTypeException : ApplicationException
    {
        private Page m_page;

        /// <summary>
        /// The page is kept so that a handler can inspect it.
        /// </summary>
        public InvalidPageTypeException(Page page)
            : base(Resources.GetString("Error_InvalidPageType", page.Header.PageID, page.Header.Type))
        {
            m_page = page;
        }

        public Page Page
        {
            get { return m_page; }
        }
    }
}
