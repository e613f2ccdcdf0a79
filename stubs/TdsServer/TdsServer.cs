// TdsServer: a stand-in for SQL Server answering only the statements the library's DatabaseDataReader sends,
// over TDS, serving .mdf files. This file holds the listener and the TDS packet/login handling (MS-TDS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Quest.DatabaseReader.SqlServer.PL.Stubs
{
    /// <summary>
    /// Minimal TDS 7.4 server on 127.0.0.1 without TLS. Connect with
    /// "Data Source=127.0.0.1,{Port};Initial Catalog=db;User ID=sa;Password=x;Encrypt=false;Pooling=false".
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener m_listener;
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private volatile bool m_stopped;

        internal readonly List<KeyValuePair<string, string>> Databases;

        /// <param name="port">TCP port, 0 for any free port (see <see cref="Port"/> after Start).</param>
        /// <param name="databases">Database name -> path of its .mdf file; db_id is 5 + position.</param>
        public TdsServer(int port, IDictionary<string, string> databases)
        {
            Databases = databases.ToList();
            // Listens on loopback only, unlike a real server, which can listen on any configured
            // address.
            m_listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port listened on (valid after Start).</summary>
        public int Port { get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "TdsServer accept" }.Start();
        }

        public void Stop()
        {
            if (m_stopped) return;
            m_stopped = true;
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (TcpClient c in m_clients) c.Close();
                m_clients.Clear();
            }
        }

        public void Dispose() { Stop(); }

        /// <summary>Index of the database in the list (case-insensitive), or -1.</summary>
        internal int FindDatabase(string name)
        {
            return Databases.FindIndex(d => string.Equals(d.Key, name, StringComparison.OrdinalIgnoreCase));
        }

        private void AcceptLoop()
        {
            while (!m_stopped)
            {
                TcpClient client;
                try { client = m_listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                lock (m_clients) m_clients.Add(client);
                new Thread(() => Serve(client)) { IsBackground = true, Name = "TdsServer connection" }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                client.NoDelay = true;
                new TdsConnection(this, client.GetStream()).Run();
            }
            catch (Exception) { /* connection closed or broken */ }
            finally
            {
                lock (m_clients) m_clients.Remove(client);
                client.Close();
            }
        }
    }

    /// <summary>One client connection: reads TDS messages and answers them.</summary>
    internal sealed class TdsConnection
    {
        private const byte PktBatch = 1, PktRpc = 3, PktReply = 4, PktAttention = 6, PktLogin7 = 0x10, PktPrelogin = 0x12;

        private readonly TdsServer m_server;
        private readonly Stream m_stream;
        private int m_packetSize = 4096;
        private string m_database;

        public TdsConnection(TdsServer server, Stream stream) { m_server = server; m_stream = stream; }

        public void Run()
        {
            byte type;
            byte[] msg;
            while ((msg = ReadMessage(out type)) != null)
            {
                switch (type)
                {
                    // The prelogin answer declares encryption not supported and MARS off, so
                    // sessions never use TLS, which a real server can negotiate.
                    case PktPrelogin: Send(Prelogin()); break;
                    case PktLogin7: Login(msg); break;
                    case PktAttention:
                        var t = new TdsTokens();
                        // Attention is answered at once; each request has already run to
                        // completion before the next message is read, so nothing is cancelled.
                        t.Done(TdsTokens.TokDone, TdsTokens.DoneAttn, 0, 0);
                        Send(t.ToArray());
                        break;
                    case PktBatch:
                    case PktRpc:
                        var tokens = new TdsTokens();
                        new Statements(m_server, m_database).Run(type == PktRpc, SkipAllHeaders(msg), tokens);
                        Send(tokens.ToArray());
                        break;
                    default:
                        return; // unsupported message: drop the connection
                }
            }
        }

        /// <summary>Reads packets up to one with the EOM status bit; null at end of stream.</summary>
        private byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadExactly(body, body.Length)) return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) return message.ToArray();
            }
        }

        private bool ReadExactly(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                n = m_stream.Read(buffer, read, count - read);
                if (n <= 0) return false;
            }
            return true;
        }

        /// <summary>Sends a reply message, split into packets of the negotiated size.</summary>
        private void Send(byte[] payload)
        {
            int chunk = m_packetSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int n = Math.Min(chunk, payload.Length - offset);
                bool last = offset + n == payload.Length;
                byte[] packet = new byte[n + 8];
                packet[0] = PktReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(payload, offset, packet, 8, n);
                m_stream.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < payload.Length);
            m_stream.Flush();
        }

        /// <summary>SQLBatch and RPC requests start with ALL_HEADERS (TotalLength includes itself).</summary>
        private static ArraySegment<byte> SkipAllHeaders(byte[] msg)
        {
            int total = BitConverter.ToInt32(msg, 0);
            return new ArraySegment<byte>(msg, total, msg.Length - total);
        }

        private static byte[] Prelogin()
        {
            // Options: VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT (0 = ok), MARS (off); then terminator.
            byte[][] data = { new byte[] { 10, 0, 0x15, 0x7C, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] ids = { 0, 1, 2, 4 };
            var t = new TdsTokens();
            int offset = ids.Length * 5 + 1;
            for (int i = 0; i < ids.Length; i++)
            {
                t.Byte(ids[i]);
                t.Byte((byte)(offset >> 8)); t.Byte((byte)offset);
                t.Byte(0); t.Byte((byte)data[i].Length);
                offset += data[i].Length;
            }
            t.Byte(0xFF);
            foreach (byte[] d in data) t.Bytes(d);
            return t.ToArray();
        }

        private void Login(byte[] msg)
        {
            // User name and password are never read: any login to a served database succeeds,
            // where a real server authenticates it.
            int packetSize = BitConverter.ToInt32(msg, 8);
            int dbOffset = BitConverter.ToUInt16(msg, 68), dbLength = BitConverter.ToUInt16(msg, 70);
            string database = Encoding.Unicode.GetString(msg, dbOffset, dbLength * 2);
            if (database.Length == 0 && m_server.Databases.Count > 0) database = m_server.Databases[0].Key;

            var t = new TdsTokens();
            if (m_server.FindDatabase(database) < 0)
            {
                t.Error(4060, 1, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
                t.Done(TdsTokens.TokDone, TdsTokens.DoneError, 0, 0);
                Send(t.ToArray());
                return;
            }
            m_database = m_server.Databases[m_server.FindDatabase(database)].Key;
            // The previous database is always reported as master.
            t.EnvChange(1, m_database, "master");
            // The collation sent is the same for every database, not each database's own.
            t.Token(0xE3, () => { t.Byte(7); t.Byte(5); t.Bytes(TdsTokens.Collation); t.Byte(0); }); // SQL collation
            t.Token(0xAD, () => // LOGINACK
            {
                t.Byte(1);                                         // interface: SQL
                t.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });    // TDS 7.4
                t.BString("Microsoft SQL Server");
                // LOGINACK always claims 10.0.5500 whatever version the served file has, while
                // xp_msver in Statements derives the version from the boot page.
                t.Bytes(new byte[] { 10, 0, 0x15, 0x7C });         // 10.0.5500
            });
            if (packetSize >= 512 && packetSize <= 32767)
            {
                t.EnvChange(4, packetSize.ToString(), m_packetSize.ToString());
            }
            t.Done(TdsTokens.TokDone, 0, 0, 0);
            Send(t.ToArray());
            if (packetSize >= 512 && packetSize <= 32767) m_packetSize = packetSize;
        }
    }
}
