/*
 * Decodes key values from a byte buffer that holds a row image at a given offset, using an array
 * of ColumnInfo descriptors. A key with a positive KeyOffset is read in place from the fixed part.
 * A key with a negative KeyOffset is found through the variable-length part that follows the fixed
 * part. A key that is missing, or that falls outside the buffer, yields DBNull.Value instead of an
 * exception.
 */
using System;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// バックアップログ中に保持する行データの概要と格納場所を表します。
    /// </summary>
    public class KeyData
    {
        byte[] m_data;
        int m_offset;
        ColumnInfo[] m_keys;

        /// <summary>
        /// 新しく KeyData のインスタンスを初期化します。
        /// </summary>
        /// <param name="data">データ。</param>
        /// <param name="offset">データ中のオフセット。</param>
        /// <param name="keys">キーの概要。</param>
        public KeyData(byte[] data, int offset, ColumnInfo[] keys)
        {
            m_data = data;
            m_offset = offset;
            m_keys = keys;
        }

        /// <summary>
        /// キーの要約を取得します。
        /// </summary>
        public ColumnInfo[] Keys
        {
            get { return m_keys; }
        }

        /// <summary>
        /// 指定したキーの値を取得します。
        /// </summary>
        public object this[string name]
        {
            get
            {
                // Linear search by exact name: the first match wins, and an unknown name gives
                // DBNull.Value.
                foreach (ColumnInfo key in m_keys)
                {
                    if (key.Name == name)
                        return this[key];
                }
                return DBNull.Value;
            }
        }

        /// <summary>
        /// 指定したキーの値を取得します。
        /// </summary>
        public object this[ColumnInfo key]
        {
            get
            {
                // A KeyOffset of zero matches neither branch and yields DBNull.Value.
                if (key.KeyOffset > 0)
                {
                    // Fixed length mode
                    return DataReader.ReadSqlValue(
                        m_data, m_offset + key.KeyOffset,
                        key.KeyBitpos, key.LengthX, key.Xtype,
                        key.Precision, key.Scale, key.CollationId);
                }
                else if (key.KeyOffset < 0)
                {
                    // Variable length mode
                    int org = 1;
                    // The fixed area ends after the furthest fixed key, taken as the largest
                    // KeyOffset + LengthX, with 1 as the smallest end.
                    foreach (ColumnInfo item in m_keys)
                    {
                        if (item.KeyOffset > 0
                            && org < item.KeyOffset + item.LengthX)
                        {
                            org = item.KeyOffset + item.LengthX;
                        }
                    }
                    // After alignment through DataReader.ShiftToWord, the variable part starts
                    // with a 2-byte column count, followed by one 2-byte end offset per column.
                    org = DataReader.ShiftToWord(org);
                    if (m_data.Length < m_offset + org + 2)
                        return DBNull.Value;
                    int colCount = DataReader.ReadInt16(m_data, m_offset + org);
                    org += 2;
                    if (colCount > 0)
                    {
                        // Data of the first variable column starts just after the end-offset
                        // array; for example, count 2 found at org 8 makes org 10 and start 14.
                        int start = org + colCount * 2;
                        for (int i = 0; i < colCount; i++)
                        {
                            if (m_data.Length < m_offset + org + 2)
                                return DBNull.Value;
                            int len = DataReader.ReadInt16(m_data, m_offset + org);
                            org += 2;
                            // KeyOffset -1 means the first variable column, -2 the second, and so
                            // on; with start 14 and an end offset of 20, the value is 6 bytes
                            // long.
                            if (key.KeyOffset == -(i + 1))
                            {
                                if (m_data.Length < m_offset + len)
                                    return DBNull.Value;
                                return DataReader.ReadSqlValue(
                                    m_data, m_offset + start,
                                    0, len - start, key.Xtype,
                                    key.Precision, key.Scale, key.CollationId);
                            }
                            // Each column's end offset is where the next column begins.
                            start = len;
                        }
                    }
                }
                return DBNull.Value;
            }
        }
    }
}
