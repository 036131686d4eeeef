// Stand-in for the SLIK-DA OPC server control (NDI.SLIKDA.Interop), an ActiveX/COM host that these machines
// lack. A plain control, invisible at run time, that keeps the published tags (the server's address space) and
// raises the control's events; only the members SolvoLix uses.
using System;
using System.Collections.Generic;
using System.ComponentModel;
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

        public void StartServer()
        {
        }

        public void RequestDisconnect(string reason)
        {
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}
