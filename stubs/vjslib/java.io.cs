// Stand-in for J#'s java.io readers and writers (vjslib): only what CSVReader and CSVWriter call.
using System.IO;

namespace java.io
{
    public class IOException : System.Exception
    {
        public IOException(string message, System.Exception cause) : base(message, cause)
        {
        }
    }

    public class Reader
    {
        private readonly TextReader reader;

        protected Reader(TextReader reader)
        {
            this.reader = reader;
        }

        /// <summary>The next character, or -1 at the end.</summary>
        public int read()
        {
            try { return reader.Read(); }
            catch (System.Exception e) { throw new IOException(e.Message, e); }
        }

        public void close()
        {
            reader.Dispose();
        }
    }

    public class FileReader : Reader
    {
        public FileReader(string fileName) : base(Open(fileName))
        {
        }

        private static TextReader Open(string fileName)
        {
            // A file that cannot be opened throws this IOException itself; Java's FileReader
            // throws FileNotFoundException, a subclass of IOException, and no such class is
            // declared here.
            try { return new StreamReader(fileName); }
            catch (System.Exception e) { throw new IOException(e.Message, e); }
        }
    }

    public class Writer
    {
        private readonly TextWriter writer;

        protected Writer(TextWriter writer)
        {
            this.writer = writer;
        }

        public void write(string s)
        {
            try { writer.Write(s); }
            catch (System.Exception e) { throw new IOException(e.Message, e); }
        }

        public void close()
        {
            try { writer.Dispose(); }
            catch (System.Exception e) { throw new IOException(e.Message, e); }
        }
    }

    public class FileWriter : Writer
    {
        public FileWriter(string fileName) : base(Open(fileName))
        {
        }

        private static TextWriter Open(string fileName)
        {
            try { return new StreamWriter(fileName, false); }
            catch (System.Exception e) { throw new IOException(e.Message, e); }
        }
    }
}
