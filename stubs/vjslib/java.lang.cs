// Stand-in for the part of the J# runtime (vjslib) that SolvoLix calls: java.lang, java.util.Date and
// com.ms.vjsharp.util. No registry serves vjslib; these are small replacements with Java's behaviour.
using System.Globalization;

namespace java.lang
{
    public interface Runnable
    {
        void run();
    }

    public class InterruptedException : global::System.Exception
    {
    }

    /// <summary>A Java thread: not a background thread, so it keeps the process alive until run returns.</summary>
    public class Thread
    {
        private readonly global::System.Threading.Thread thread;

        public Thread(Runnable target)
        {
            thread = new global::System.Threading.Thread(target.run);
        }

        public void setName(string name)
        {
            thread.Name = name;
        }

        public void start()
        {
            thread.Start();
        }

        public static void sleep(long millis)
        {
            try { global::System.Threading.Thread.Sleep((int)millis); }
            catch (global::System.Threading.ThreadInterruptedException) { throw new InterruptedException(); }
        }
    }

    public class Integer
    {
        private readonly int value;

        public Integer(int value)
        {
            this.value = value;
        }

        /// <summary>
        /// Parses a decimal number as Java's Integer(String) does; other text, a number out of range included, is
        /// a FormatException.
        /// </summary>
        public Integer(string s)
        {
            try { value = int.Parse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); }
            catch (global::System.OverflowException e) { throw new global::System.FormatException(e.Message, e); }
        }

        public int intValue()
        {
            return value;
        }

        public override string ToString()
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Double
    {
        private readonly double value;

        public Double(double value)
        {
            this.value = value;
        }

        public Double(string s)
        {
            value = double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public double doubleValue()
        {
            return value;
        }

        /// <summary>Java writes a whole number with ".0" (1.0, not 1).</summary>
        public override string ToString()
        {
            string s = value.ToString("R", CultureInfo.InvariantCulture);
            return s.IndexOfAny(new char[] { '.', 'E', 'N', 'I' }) < 0 ? s + ".0" : s;
        }
    }

    public static class System
    {
        public static void exit(int status)
        {
            global::System.Environment.Exit(status);
        }
    }
}

namespace java.util
{
    public class Date
    {
        private readonly global::System.DateTime time = global::System.DateTime.Now;

        /// <summary>Java's form: "EEE MMM dd HH:mm:ss zzz yyyy", e.g. "Sun Dec 13 10:44:00 UTC 2026".</summary>
        public override string ToString()
        {
            global::System.TimeZoneInfo zone = global::System.TimeZoneInfo.Local;
            string name = zone.IsDaylightSavingTime(time) ? zone.DaylightName : zone.StandardName;
            return time.ToString("ddd MMM dd HH:mm:ss ", CultureInfo.InvariantCulture) + name
                + time.ToString(" yyyy", CultureInfo.InvariantCulture);
        }
    }

    public class ArrayList
    {
        private readonly global::System.Collections.Generic.List<object> items = new global::System.Collections.Generic.List<object>();

        public bool add(object o)
        {
            items.Add(o);
            return true;
        }

        public object get(int index)
        {
            return items[index];
        }

        public int size()
        {
            return items.Count;
        }
    }
}

namespace com.ms.vjsharp.util
{
    public static class Utilities
    {
        /// <summary>Java's (int) cast: truncates toward zero, NaN gives 0, and out-of-range values clamp.</summary>
        public static int doubleToInt(double d)
        {
            if (double.IsNaN(d)) return 0;
            if (d >= int.MaxValue) return int.MaxValue;
            if (d <= int.MinValue) return int.MinValue;
            return (int)d;
        }
    }
}
