using System;
using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// FILEHEADER_ROW
    /// </summary>
    public class FileHeaderRow : PageRow
    {
        /// <summary>
        /// Wraps an existing row. Every property reads from the shared Data buffer at offsets that
        /// GetColumnArea resolves by column ordinal.
        /// </summary>
        public FileHeaderRow(PageRow pageRow)
            : base(pageRow)
        {
        }

        /// <summary>
        /// FileID Type
        /// </summary>
        public DbFileType FileType
        {
            get
            {
                // This reads a 16-bit value at a fixed Offset + 4 and does not go through
                // GetColumnArea. Any value other than 0, 1 or 2 maps to Unknown rather than
                // throwing.
                switch (DataReader.ReadInt16(this.Data, this.Offset + 4))
                {
                    case 0x0000:
                        return DbFileType.PrimaryData;
                    case 0x0001:
                        return DbFileType.SecondaryData;
                    case 0x0002:
                        return DbFileType.TransactionLog;
                    default:
                        return DbFileType.Unknown;
                }
            }
        }

        /// <summary>
        /// Restoring file. 0 -> is not restoring, else -> is restoring!
        /// </summary>
        public int InRestore
        {
            get
            {
                // Int: Column_8 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                // Every property follows the same pattern. The value is read only when the column
                // is found and its length equals the expected width. Otherwise a zero or empty
                // default is returned, so a missing or short column looks the same as a stored
                // zero.
                if (GetColumnArea(new ColumnInfo("InRestore", 2, (int)ColumnType.Int, 0, 4, -1), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// BindingID - GUID
        /// </summary>
        public Guid BindingID
        {
            get
            {
                // GUID: Column_2 [36]Offset [0, 16]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("BindingID", 3, (int)ColumnType.UniqueIdentifier, 0, 16, -2), out offset, out length)
                    && length == 16)
                {
                    // Guid(byte[]) takes the 16 raw bytes in stored order, so the first three
                    // fields are read little-endian.
                    return new Guid(DataReader.ExtractBytes(this.Data, offset, length));
                }
                return Guid.Empty;
            }
        }

        /// <summary>
        /// FileID: WORD [72|56+16]Offset [0, 2]Length
        /// </summary>
        public Int32 FileID
        {
            get
            {
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FileId", 4, (int)ColumnType.SmallInt, 0, 2, -3), out offset, out length)
                    && length == 2)
                {
                    return DataReader.ReadInt16(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// FileGroup ID
        /// </summary>
        public Int32 FileGroupID
        {
            get
            {
                // SMALLINT: Column_1 [52]Off [0, 2]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FileGroupId", 5, (int)ColumnType.SmallInt, 0, 2, -4), out offset, out length)
                    && length == 2)
                {
                    return DataReader.ReadInt16(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// Current Size (8kb pages)
        /// </summary>
        public Int32 Size
        {
            get
            {
                int offset = 0, length = 0;
                // The value counts 8 KB pages, so 128 means 1 MB.
                if (GetColumnArea(new ColumnInfo("Size", 6, (int)ColumnType.Int, 0, 4, -5), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// Max Size (8kb pages)
        /// </summary>
        public Int32 MaxSize
        {
            get
            {
                // Int: Column_7 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("MaxSize", 7, (int)ColumnType.Int, 0, 4, -6), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// Growth (8kb pages)
        /// </summary>
        public Int32 Growth
        {
            get
            {
                // Int: Column_6 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("Growth", 8, (int)ColumnType.Int, 0, 4, -7), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// Performance?
        /// </summary>
        public Int32 Perf
        {
            get
            {
                // Int: Column_4 [56]Off [0, 4]Length(8 * 8byte)
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("Perf", 9, (int)ColumnType.Int, 0, 4, -8), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// BackupLsn LSN
        /// </summary>
        public SQL_LSN BackupLsn
        {
            get
            {
                // LSN: Column_8 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                // LSN columns are 10 bytes and are copied into SQL_LSN. The length check keeps
                // ReadStruct within the column. If the column is missing, default(SQL_LSN) is
                // returned, which holds all zeros.
                if (GetColumnArea(new ColumnInfo("BackupLsn", 10, (int)ColumnType.Binary, 0, 10, -9), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// FirstUpdateLsn LSN
        /// </summary>
        public SQL_LSN FirstUpdateLsn
        {
            get
            {
                // LSN: Column_10 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FirstUpdateLsn", 11, (int)ColumnType.Binary, 0, 10, -10), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// FirstCreateIndexLsn LSN
        /// </summary>
        public SQL_LSN FirstCreateIndexLsn
        {
            get
            {
                // LSN: Column_11 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FirstCreateIndexLsn", 12, (int)ColumnType.Binary, 0, 10, -11), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// FirstNonloggedUpdateLsn LSN
        /// </summary>
        public SQL_LSN FirstNonloggedUpdateLsn
        {
            get
            {
                // LSN: Column_12 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FirstNonloggedUpdateLsn", 13, (int)ColumnType.Binary, 0, 10, -12), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// Gets initial size of file (8kb pages)
        /// </summary>
        public Int32 MinSize
        {
            get
            {
                // INT: Column_5 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("MinSize", 14, (int)ColumnType.Int, 0, 4, -13), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// File status
        /// </summary>
        public DbFileStatus Status
        {
            get
            {
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("Status", 15, (int)ColumnType.Int, 0, 4, -14), out offset, out length)
                    && length == 4)
                {
                    // The cast to the enum does not validate, so unknown flag bits are passed
                    // through unchanged. NoFileFlags is returned only when the column is absent or
                    // has the wrong width.
                    return (DbFileStatus)(int)DataReader.ReadInt32(this.Data, offset);
                }
                return DbFileStatus.NoFileFlags;
            }
        }

        /// <summary>
        /// Gets minimum file size in 8KB extents, which DBCC SHRINKFILE can shrink to.
        /// </summary>
        public Int32 UserShrinkSize
        {
            get
            {
                // INT: Column_4 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("UserShrinkSize", 16, (int)ColumnType.Int, 0, 4, -15), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

        /// <summary>
        /// Gets sector size of the file
        /// </summary>
        public Int32 SectorSize
        {
            get
            {
                // INT: Column_9 [56]Offset [0, 4]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("SectorSize", 17, (int)ColumnType.Int, 0, 4, -16), out offset, out length)
                    && length == 4)
                {
                    return (int)DataReader.ReadInt32(this.Data, offset);
                }
                return 0;
            }
        }

          /// <summary>
        /// Gets the LSN of the 
        /// * last record for which the file has been backed up or
        /// * highest LSN on the file if the file has not yet been backed up. 
        ///   If the file has not yet been backed up, the LSN is the maximum LSN in the file.
        /// </summary>
        public SQL_LSN MaxLsn
        {
            get
            {
                // LSN: Column_14 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                // This uses ordinal 18. The next property uses 20, so no property here reads
                // ordinal 19.
                if (GetColumnArea(new ColumnInfo("MaxLsn", 18, (int)ColumnType.Binary, 0, 10, -17), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// Gets first LSN (Create LSN) in log.
        /// </summary>
        public SQL_LSN FirstLsn
        {
            get
            {
                // LSN: Column_16 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("FirstLsn", 20, (int)ColumnType.Binary, 0, 10, -19), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// Gets create lsn of the file.
        /// </summary>
        public SQL_LSN CreateLsn
        {
            get
            {
                // LSN: Column_16 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                // The ordinal passed to ColumnInfo decides which column is read. The Column_N note
                // above does not.
                if (GetColumnArea(new ColumnInfo("CreateLsn", 21, (int)ColumnType.Binary, 0, 10, -20), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// Returns the LSN from which the current logs can be applied to
        /// the data file (in a differential backup, the diff_map points 
        /// to those data pages that have changed since that LSN), 
        /// LSN of each extent is recorded on the diff_map page.
        /// </summary>
        public SQL_LSN DiffBaseLsn
        {
            get
            {
                // LSN: Column_17 [173]Offset [0, 10]Length
                int offset = 0, length = 0;
                if (GetColumnArea(new ColumnInfo("DiffBaseLsn", 22, (int)ColumnType.Binary, 0, 10, -21), out offset, out length)
                    && length == 10)
                {
                    return (SQL_LSN)DataReader.ReadStruct(this.Data, offset, typeof(SQL_LSN));
                }
                return default(SQL_LSN);
            }
        }

        /// <summary>
        /// Returns the full database backup or filegoup backup that was used as 
        /// base backup of the last differential backup.
        /// </summary>
        public Guid DiffBaseGuid
        {
            get
            {
                // GUID: Column_18 [36]Offset [0, 16]Length
                int offset = 0, length = 0;
                // As with BindingID, a missing or wrongly sized column gives Guid.Empty.
                if (GetColumnArea(new ColumnInfo("DiffBaseGuid", 23, (int)ColumnType.UniqueIdentifier, 0, 16, -22), out offset, out length)
                    && length == 16)
                {
                    return new Guid(DataReader.ExtractBytes(this.Data, offset, length));
                }
                return Guid.Empty;
            }
        }

    }

}
