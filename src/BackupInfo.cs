/*
 * Holds the header values of one database backup, such as server version, log sequence numbers,
 * dates, backup type and database identity. The fields are internal, so code in the same assembly
 * can set them, while other callers can only read them through getter-only properties.
 */
using System;
using Quest.DatabaseReader.SqlServer.SLS;

namespace Quest.DatabaseReader.SqlServer.PL
{
    public class BackupInfo
    {
        internal SQL_VERSION m_serverVersion;
        internal SQL_LSN m_firstLsn;
        internal SQL_LSN m_lastLsn;
        internal SQL_LSN m_checkpointLsn;
        internal SQL_LSN m_databaseBackupLsn;
        /// <summary>
        /// Both dates start at DateTime.MinValue, so a date that was never set reads as that value
        /// rather than as a real creation time.
        /// </summary>
        internal DateTime m_databaseCreationDate = DateTime.MinValue;
        internal DateTime m_backupCreationDate = DateTime.MinValue;
        internal SQL_BACKUP_TYPE m_backupType;
        internal int m_compatibilityLevel;
        internal int m_databaseID;
        internal int m_databaseVersion;
        /// <summary>
        /// The name fields start as empty strings, so DatabaseName and ServerName return empty
        /// rather than null when never set.
        /// </summary>
        internal string m_databaseName = string.Empty;
        internal string m_serverName = string.Empty;
        internal GUID m_lastFullDatabaseBackup;
        internal GUID m_databaseFamilyID;

        public SQL_VERSION ServerVersion { get { return m_serverVersion; } }
        public SQL_LSN FirstLsn { get { return m_firstLsn; } }
        public SQL_LSN LastLsn { get { return m_lastLsn; } }
        public SQL_LSN CheckpointLsn { get { return m_checkpointLsn; } }
        public SQL_LSN DatabaseBackupLsn { get { return m_databaseBackupLsn; } }
        public DateTime DatabaseCreationDate { get { return m_databaseCreationDate; } }
        public DateTime BackupCreationDate { get { return m_backupCreationDate; } }
        public SQL_BACKUP_TYPE BackupType { get { return m_backupType; } }
        public int CompatibilityLevel { get { return m_compatibilityLevel; } }
        public int DatabaseID { get { return m_databaseID; } }
        public int DatabaseVersion { get { return m_databaseVersion; } }
        public string DatabaseName { get { return m_databaseName; } } 
        public string ServerName { get { return m_serverName; } }
        /// <summary>
        /// Unlike the other getters, these two return the Value of the stored GUID rather than the
        /// field itself, and LastFullBackupID reads m_lastFullDatabaseBackup.
        /// </summary>
        public Guid DatabaseFamilyID { get { return m_databaseFamilyID.Value; } }
        public Guid LastFullBackupID { get { return m_lastFullDatabaseBackup.Value; } }
    }
}
