using System.IO;

namespace Quest.DatabaseReader.SqlServer.PL
{
    /// <summary>
    /// FileStream opened read-only that reports read progress to the callback in whole percent
    /// steps.
    /// </summary>
    public class ReadFileStream : FileStream, ICallbackSupport, IFileStream
    {
        //Callback handler
        private ICallbackHandler m_callback;
        //Current file read percentage
        private int m_readPercent;
        //Length of the file in bytes
        long m_length;

        public ReadFileStream(string path, ICallbackHandler callback)
            : base(path, FileMode.Open, FileAccess.Read)
        {
            m_callback = callback;
            m_readPercent = 0;
            // Length is cached here and the override below returns this value, so progress is
            // measured against the size at opening.
            m_length = base.Length;
        }

        public override int Read(byte[] array, int offset, int count)
        {
            int result = base.Read(array, offset, count);

            if (m_callback != null && Length > 0)
            {
                // Position 512 of Length 2048 gives 25; multiplying before dividing keeps
                // whole-percent precision.
                int percent = (int)(Position * 100 / Length);
                // The callback fires only when the percent rises, at most once per new value;
                // values skipped by a large read are never reported.
                if (percent > m_readPercent)
                {
                    m_readPercent = percent;
                    m_callback.ProgressStep(m_readPercent);
                }
            }

            return result;
        }

        /// <summary>
        /// Closes the current stream and releases any resources (such as sockets and file handles) associated with the current stream.
        /// </summary>
        public override void Close()
        {
            base.Close();

            m_callback = null;
            m_readPercent = 0;
            // Length reports -1 after closing, so the Length > 0 check suppresses further
            // progress.
            m_length = -1;
        }

        //ICallbackSupport memebers
        public ICallbackHandler Callback
        {
            get { return m_callback; }
            set { m_callback = value; }
        }
        public override long Length
        {
            get { return m_length; }
        }
        //IFileStream members
        public string FileName
        {
            get { return Name; }
        }
    }
}
