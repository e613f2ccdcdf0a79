// TdsServer: a stand-in for SQL Server answering only the statements the library's DatabaseDataReader sends,
// over TDS, serving .mdf files. This file builds the TDS response tokens (MS-TDS 2.2.7).
using System;
using System.IO;
using System.Text;

namespace Quest.DatabaseReader.SqlServer.PL.Stubs
{
    /// <summary>Column kinds the stand-in can return.</summary>
    internal enum Col { Int, BigInt, NVarChar, Binary6 }

    /// <summary>Writes a TDS token stream (little endian) into memory.</summary>
    internal sealed class TdsTokens
    {
        // SQL_Latin1_General_CP1_CI_AS
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

        private readonly MemoryStream m_stream = new MemoryStream();
        private readonly BinaryWriter m_w;
        private Col[] m_columns = new Col[0];

        public TdsTokens() { m_w = new BinaryWriter(m_stream, Encoding.Unicode); }

        public byte[] ToArray() { return m_stream.ToArray(); }

        public void Byte(byte b) { m_w.Write(b); }
        public void Bytes(byte[] b) { m_w.Write(b); }
        public void UShort(int v) { m_w.Write((ushort)v); }
        public void Int(int v) { m_w.Write(v); }

        /// <summary>B_VARCHAR: length in characters as one byte, then UTF-16.</summary>
        public void BString(string s) { m_w.Write((byte)s.Length); m_w.Write(Encoding.Unicode.GetBytes(s)); }

        /// <summary>US_VARCHAR: length in characters as two bytes, then UTF-16.</summary>
        public void UsString(string s) { m_w.Write((ushort)s.Length); m_w.Write(Encoding.Unicode.GetBytes(s)); }

        /// <summary>Writes a token with a 2-byte length prefix filled in after <paramref name="body"/>.</summary>
        public void Token(byte token, Action body)
        {
            m_w.Write(token);
            long lengthPos = m_stream.Position;
            m_w.Write((ushort)0);
            body();
            long end = m_stream.Position;
            m_stream.Position = lengthPos;
            m_w.Write((ushort)(end - lengthPos - 2));
            m_stream.Position = end;
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, () => { Byte(type); BString(newValue); BString(oldValue); });
        }

        public void Error(int number, byte state, byte severity, string message)
        {
            Token(0xAA, () =>
            {
                Int(number); Byte(state); Byte(severity);
                UsString(message); BString("TDSSTUB"); BString(""); Int(1);
            });
        }

        public void Done(byte token, ushort status, long rowCount, ushort curCmd = 0xC1)
        {
            Byte(token); UShort(status); UShort(curCmd); m_w.Write(rowCount);
        }

        /// <summary>COLMETADATA token.</summary>
        public void Columns(params (string Name, Col Kind)[] columns)
        {
            m_columns = new Col[columns.Length];
            Byte(0x81); UShort(columns.Length);
            for (int i = 0; i < columns.Length; i++)
            {
                m_columns[i] = columns[i].Kind;
                Int(0);          // UserType
                UShort(0x0001);  // Flags: nullable
                switch (columns[i].Kind)
                {
                    case Col.Int: Byte(0x26); Byte(4); break;                            // INTN(4)
                    case Col.BigInt: Byte(0x26); Byte(8); break;                         // INTN(8)
                    case Col.NVarChar: Byte(0xE7); UShort(8000); Bytes(Collation); break; // NVARCHAR(4000)
                    case Col.Binary6: Byte(0xAD); UShort(6); break;                      // BINARY(6)
                }
                BString(columns[i].Name);
            }
        }

        /// <summary>ROW token; values follow the last COLMETADATA, null gives NULL.</summary>
        public void Row(params object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < values.Length; i++)
            {
                object v = values[i];
                switch (m_columns[i])
                {
                    case Col.Int:
                        if (v == null) Byte(0); else { Byte(4); Int((int)v); }
                        break;
                    case Col.BigInt:
                        if (v == null) Byte(0); else { Byte(8); m_w.Write((long)v); }
                        break;
                    case Col.NVarChar:
                        if (v == null) UShort(0xFFFF);
                        else { byte[] b = Encoding.Unicode.GetBytes((string)v); UShort(b.Length); Bytes(b); }
                        break;
                    case Col.Binary6:
                        if (v == null) UShort(0xFFFF); else { UShort(((byte[])v).Length); Bytes((byte[])v); }
                        break;
                }
            }
        }
    }
}
