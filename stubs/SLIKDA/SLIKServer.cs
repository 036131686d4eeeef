// Stand-in for the SLIK-DA OPC server control (NDI.SLIKDA.Interop), an ActiveX/COM host that these machines
// lack. A plain control, invisible at run time, that keeps the published tags (the server's address space) and
// raises the control's events; only the members SolvoLix uses. OPC clients, which reach the real control through
// COM, reach this one on 127.0.0.1 at the port SLIKDA_PORT names (51200 when unset), one request a line:
//   READ <tag>            -> "<value>\t<quality>\t<time stamp>" after OnRead and OnUpdate for the tag
//   WRITE <tag> <value>   -> "<error code>\t<result>" that the OnWrite handler left; the value is an Int32 when
//                            the text is one, else a Double when it parses invariantly, else the text
//   LIST                  -> the published tag names, separated by tabs
// Anything else, or a tag that is not published, is answered "ERROR ..." and raises nothing. A connection raises
// OnClientConnect, and its end or RequestDisconnect raises OnClientDisconnect. Events run on the control's thread.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace NDI.SLIKDA.Interop
{
    public enum OPCDAErrorsEnum
    {
        ERROR_OK = 0
    }

    /// <summary>Arguments of ISLIKTag.SetVQT that leave the value or the time stamp as it is.</summary>
    public static class DefaultValues
    {
        public static readonly object SetVQT_Value = new object();
        public static readonly object SetVQT_Timestamp = new object();
    }

    public interface ISLIKTag
    {
        string Name { get; }
        object UserData { get; set; }
        object Value { get; }
        short Quality { get; }
        DateTime Timestamp { get; }
        void SetVQT(object value, short quality, object timestamp);
    }

    public interface ISLIKTags
    {
        int Count { get; }
        /// <summary>The published tag of that name, or null.</summary>
        ISLIKTag this[string name] { get; }
        ISLIKTag Add(string name, int accessPermissions, object value, short quality, DateTime timestamp, object extra);
        void Remove(string name);
    }

    class SLIKTag : ISLIKTag
    {
        private object value;
        private short quality;
        private DateTime timestamp;

        public SLIKTag(string name, object value, short quality, DateTime timestamp)
        {
            Name = name;
            SetVQT(value, quality, timestamp);
        }

        public string Name { get; private set; }
        public object UserData { get; set; }
        public object Value { get { lock (this) return value; } }
        public short Quality { get { lock (this) return quality; } }
        public DateTime Timestamp { get { lock (this) return timestamp; } }

        public void SetVQT(object value, short quality, object timestamp)
        {
            lock (this)
            {
                if (value != DefaultValues.SetVQT_Value) this.value = value;
                this.quality = quality;
                if (timestamp != DefaultValues.SetVQT_Timestamp) this.timestamp = (DateTime)timestamp;
            }
        }
    }

    class SLIKTags : ISLIKTags
    {
        private readonly Dictionary<string, SLIKTag> tags = new Dictionary<string, SLIKTag>();

        public int Count { get { lock (tags) return tags.Count; } }

        public ISLIKTag this[string name]
        {
            get { lock (tags) { SLIKTag t; return tags.TryGetValue(name, out t) ? t : null; } }
        }

        public ISLIKTag Add(string name, int accessPermissions, object value, short quality, DateTime timestamp, object extra)
        {
            SLIKTag t = new SLIKTag(name, value, quality, timestamp);
            lock (tags) tags[name] = t;
            return t;
        }

        public void Remove(string name)
        {
            lock (tags) tags.Remove(name);
        }

        public string[] Names()
        {
            lock (tags) return new List<string>(tags.Keys).ToArray();
        }
    }

    public class SLIKServer : Control, ISupportInitialize
    {
        public delegate void OnWriteEventHandler(object sender, OnWriteEventArgs eventArgs);
        public delegate void OnReadEventHandler(object sender, OnReadEventArgs eventArgs);
        public delegate void OnUpdateEventHandler(object sender, OnUpdateEventArgs eventArgs);
        public delegate void OnClientConnectEventHandler(object sender, OnClientConnectEventArgs eventArgs);
        public delegate void OnClientDisconnectEventHandler(object sender, OnClientDisconnectEventArgs eventArgs);

        /// <summary>A client's write of Values (an object[]) to Tags; the handler leaves a code per tag in Errors.</summary>
        public class OnWriteEventArgs : EventArgs
        {
            public int Count;
            public IList<ISLIKTag> Tags;
            public object Values;
            public OPCDAErrorsEnum[] Errors;
            public int Result;
        }

        /// <summary>A client's device read of Tags.</summary>
        public class OnReadEventArgs : EventArgs
        {
            public int Count;
            public IList<ISLIKTag> Tags;
            public OPCDAErrorsEnum[] Errors;
            public int Result;
        }

        /// <summary>Tags a client is about to read from the server's cache.</summary>
        public class OnUpdateEventArgs : EventArgs
        {
            public int Count;
            public IList<ISLIKTag> Tags;
        }

        public class OnClientConnectEventArgs : EventArgs
        {
        }

        public class OnClientDisconnectEventArgs : EventArgs
        {
        }

        public event OnWriteEventHandler OnWrite;
        public event OnReadEventHandler OnRead;
        public event OnUpdateEventHandler OnUpdate;
        public event OnClientConnectEventHandler OnClientConnect;
        public event OnClientDisconnectEventHandler OnClientDisconnect;

        private readonly SLIKTags tags = new SLIKTags();
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        public SLIKServer()
        {
            Visible = false;
        }

        /// <summary>The ActiveX control's saved state; the stand-in keeps none, and null is accepted.</summary>
        public AxHost.State OcxState { get; set; }
        public string AppID { get; set; }
        public string CLSID { get; set; }
        public string VendorName { get; set; }
        public string ProgID { get; set; }
        public string AppName { get; set; }
        public string Description { get; set; }
        public int MaxUpdateRate { get; set; }

        public ISLIKTags SLIKTags { get { return tags; } }

        /// <summary>Starts taking OPC clients on 127.0.0.1 at the port SLIKDA_PORT names (51200 when unset).</summary>
        public void StartServer()
        {
            if (listener != null)
                return;
            if (!IsHandleCreated)
                CreateHandle();
            string port = Environment.GetEnvironmentVariable("SLIKDA_PORT");
            listener = new TcpListener(IPAddress.Loopback, string.IsNullOrEmpty(port) ? 51200 : int.Parse(port));
            listener.Start();
            Background(Accept);
        }

        /// <summary>Ends every client's connection.</summary>
        public void RequestDisconnect(string reason)
        {
            lock (clients)
                foreach (TcpClient c in clients)
                    c.Close();
        }

        private static void Background(ThreadStart work)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                lock (clients)
                    clients.Add(c);
                Background(delegate { Serve(c); });
            }
        }

        private void Serve(TcpClient c)
        {
            Raise(delegate { if (OnClientConnect != null) OnClientConnect(this, new OnClientConnectEventArgs()); });
            try
            {
                StreamReader r = new StreamReader(c.GetStream());
                StreamWriter w = new StreamWriter(c.GetStream());
                w.NewLine = "\n";
                w.AutoFlush = true;
                string line;
                while ((line = r.ReadLine()) != null)
                    w.WriteLine(Answer(line));
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            lock (clients)
                clients.Remove(c);
            c.Close();
            Raise(delegate { if (OnClientDisconnect != null) OnClientDisconnect(this, new OnClientDisconnectEventArgs()); });
        }

        // connect and disconnect are announced without waiting, so a closing window never waits on a client
        private void Raise(MethodInvoker e)
        {
            try { BeginInvoke(e); }
            catch (InvalidOperationException) { }
        }

        private string Answer(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            try
            {
                if (verb == "LIST")
                    return string.Join("\t", tags.Names());
                if (verb == "READ")
                    return Read(tags[rest]);
                if (verb == "WRITE")
                {
                    // the longest published name that the line starts with; names may hold spaces
                    ISLIKTag tag = null;
                    foreach (string name in tags.Names())
                        if (rest.StartsWith(name + " ", StringComparison.Ordinal) && (tag == null || name.Length > tag.Name.Length))
                            tag = tags[name];
                    return Write(tag, tag == null ? null : rest.Substring(tag.Name.Length + 1));
                }
                return "ERROR unknown request";
            }
            catch (Exception e)
            {
                return "ERROR " + e.Message;
            }
        }

        private string Read(ISLIKTag tag)
        {
            if (tag == null)
                return "ERROR unknown tag";
            IList<ISLIKTag> list = new ISLIKTag[] { tag };
            Invoke(new MethodInvoker(delegate
            {
                OnReadEventArgs read = new OnReadEventArgs();
                read.Count = 1;
                read.Tags = list;
                read.Errors = new OPCDAErrorsEnum[1];
                if (OnRead != null) OnRead(this, read);
                OnUpdateEventArgs update = new OnUpdateEventArgs();
                update.Count = 1;
                update.Tags = list;
                if (OnUpdate != null) OnUpdate(this, update);
            }));
            return Convert.ToString(tag.Value, CultureInfo.InvariantCulture) + "\t" + tag.Quality + "\t" + tag.Timestamp.ToString("o");
        }

        private string Write(ISLIKTag tag, string text)
        {
            if (tag == null)
                return "ERROR unknown tag";
            int i;
            double d;
            object value = text;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                value = i;
            else if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                value = d;
            OnWriteEventArgs write = new OnWriteEventArgs();
            write.Count = 1;
            write.Tags = new ISLIKTag[] { tag };
            write.Values = new object[] { value };
            write.Errors = new OPCDAErrorsEnum[1];
            Invoke(new MethodInvoker(delegate { if (OnWrite != null) OnWrite(this, write); }));
            return (int)write.Errors[0] + "\t" + write.Result;
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}
