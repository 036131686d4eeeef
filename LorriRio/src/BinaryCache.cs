/*
 * Keeps a polled copy of values from another BinaryConnection so that reads return at once without
 * a network round trip. A background thread loops over every key in cache, fetches the values from
 * the wrapped connection in batches, then under lock(cache) drops keys that failed or have not
 * been read for DELTA_DELETE ms, and merges in the keys readers added to newcache. get1, getN and
 * getNX only look up that state. A key's first read returns null until a cycle has polled it.
 * Writes and the vector and array calls go straight to the wrapped connection. handleShutdown ends
 * the loop after its current cycle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace LorriRio
{
    public class BinaryCache : BinaryConnection
    {
        /// <summary>
        /// The worker thread. Setting it to null is the stop signal that Run and shouldRun check.
        /// </summary>
        private Thread thread = null;
        /// <summary>
        /// Milliseconds a key may go unread before a cycle drops it, so 15000 keeps a key for 15 s
        /// after its last get1.
        /// </summary>
        internal long DELTA_DELETE = 15000;
        /// <summary>
        /// Number of getN attempts processRequests makes for one batch before counting the batch as
        /// failed.
        /// </summary>
        internal int RETRIES = 5;
        /// <summary>
        /// Largest number of keys sent in one getN call to the wrapped connection.
        /// </summary>
        internal int maxREQUEST = 48;
        internal BinaryConnection bc = null;
        public Dictionary<Object, CachedValue> cache = null;
        /// <summary>
        /// Readers add new keys here under a lock. The worker thread alone adds and removes keys of
        /// cache, under lock(cache) so that readers never look up a key while it changes, and
        /// merges newcache in each cycle.
        /// </summary>
        public Dictionary<Object, CachedValue> newcache = null;
        /// <summary>
        /// Running average of milliseconds spent per cached key in one cycle, updated at the end of
        /// each cycle in Run.
        /// </summary>
        private double msreg = 0;

        public BinaryCache(BinaryConnection bc, bool nRead)
        {
            this.bc = bc;
            // When nRead is false every batch holds a single key, so each key gets its own getN
            // call.
            if (!nRead) maxREQUEST = 1;
            cache = new Dictionary<object, CachedValue>();
            newcache = new Dictionary<object, CachedValue>();
            // The thread is started last, after both dictionaries exist, because Run reads cache
            // at once.
            thread = new Thread(new ThreadStart(this.Run));
            thread.Name = "BinaryCache";
            thread.IsBackground = true;
            thread.Start();
        }

        public bool shouldRun
        {
            get
            {
                return !(thread == null);
            }
        }
        public int cacheSize
        {
            get
            {
                return cache.Count;
            }
        }
        public String msPerRegisterRead
        {
            get
            {
                return msreg.ToString("f");
            }
        }
        public String totalReadTime
        {
            get
            {
                // Estimate of a full cycle: the per-key average times the current key count, e.g.
                // 0.5 ms times 40 keys gives "20.0".
                return (msreg * cacheSize).ToString("f1");
            }
        }

        public virtual void Run()
        {
            while (thread != null)
            {
                DateTime tstart = DateTime.Now;
                // Snapshot of the size before polling. It gives the divisor of the timing average
                // and chooses the sleep length.
                int csz = cache.Count;
                ArrayList reqs = new ArrayList();
                ArrayList rems = new ArrayList();
                // Keys are enumerated without the lock. processRequests changes only the fields of
                // entries, not the keys, and keys change only inside the lock below.
                foreach (Object r in cache.Keys)
                {
                    // When a batch is full it is sent, and processRequests empties reqs, so the
                    // current key starts the next batch. 100 keys give batches of 48, 48 and 4.
                    if (reqs.Count < maxREQUEST) reqs.Add(r);
                    else { processRequests(reqs, rems); reqs.Add(r); }
                }
                // Sends the last, partly filled batch.
                if (reqs.Count > 0) processRequests(reqs, rems);
                lock (cache)
                {
                    // Drops keys that processRequests gave up on.
                    foreach (Object r in rems) cache.Remove(r);
                    List<Object> remove = new List<Object>();
                    DateTime now = DateTime.Now;
                    foreach (Object r in cache.Keys)
                    {
                        // lastreq is refreshed by get1 on every read, so this is the time since
                        // any reader last asked for the key.
                        TimeSpan idle = now - cache[r].lastreq;
                        if (idle.TotalMilliseconds >= DELTA_DELETE) remove.Add(r);
                    }
                    foreach (Object r in remove) cache.Remove(r);
                    lock (newcache)
                    {
                        // A new key enters cache with its null value. For a key already there only
                        // a newer timestamp is copied. Its value and lastreq stay as they are.
                        foreach (Object r in newcache.Keys)
                            if (!cache.ContainsKey(r))
                                cache[r] = newcache[r];
                            else
                            {
                                if (newcache[r].timestamp > cache[r].timestamp)
                                    cache[r].timestamp = newcache[r].timestamp;
                            }
                        // Cleared so that each requested key is merged only once.
                        newcache.Clear();
                    }
                }
                DateTime tend = DateTime.Now;
                TimeSpan tdel = tend - tstart;
                if (csz > 0)
                {
                    // Example: 40 keys polled in 80 ms gives z = 2. If msreg was 1.0 it becomes
                    // 0.1 * 2 + 0.9 * 1.0 = 1.1.
                    double z = tdel.TotalMilliseconds / csz;
                    msreg = 0.1 * z + 0.9 * msreg;
                }
                // When the cache is empty the next cycle waits 500 ms. Otherwise it starts almost at
                // once.
                Thread.Sleep(csz == 0 ? 500 : 1);
            }
        }

        /// <summary>
        /// Tries getN up to RETRIES times. A result whose length matches reqs is stored in order
        /// into the entries, and their failure counts are reset. A mismatched length waits 10, 15,
        /// 20, 25, then 30 ms before the next try, and a DataError retries at once. After every try
        /// fails, each key's badcount goes up by one. A key that already has a count above 1, on
        /// its third failed batch in a row, gets a null value and is listed in rems. reqs is empty
        /// on return, so Run can fill it again.
        /// </summary>
        internal void processRequests(ArrayList reqs, ArrayList rems)
        {
            for (int i = 0; i < RETRIES; i++)
            {
                try
                {
                    Object[] rs = bc.getN(reqs.ToArray());
                    if (rs.Length == reqs.Count)
                    {
                        int k = 0;
                        foreach (Object r in reqs)
                        {
                            cache[r].value = rs[k++];
                            cache[r].badcount = 0;
                        }
                        reqs.Clear();
                        return;
                    }
                    else
                    {
                        Thread.Sleep(10 + 5 * i);
                    }
                }
                catch (DataError) { }
            }
            foreach (Object r in reqs)
            {
                if (cache[r].badcount > 1)
                {
                    cache[r].value = null;
                    rems.Add(r);
                }
                cache[r].badcount++;
            }
            reqs.Clear();
        }

        /// <summary>
        /// Looks the key up under lock(cache). An unknown key gets a stub entry in newcache and the
        /// call returns null. A known key has its lastreq refreshed and returns the value from the
        /// last poll, which may also be null.
        /// </summary>
        public override Object get1(Object _reg)
        {
            CachedValue cv;
            bool exists;
            lock (cache) exists = cache.TryGetValue(_reg, out cv);
            if (!exists)
            {
                CachedValue d = new CachedValue();
                d.value = null;
                d.timestamp = DateTime.Now;
                d.lastreq = DateTime.Now;
                lock (newcache)
                {
                    // Repeated reads before the next merge only refresh the pending stub's
                    // lastreq.
                    if (!newcache.ContainsKey(_reg))
                        newcache[_reg] = d;
                    else
                        newcache[_reg].lastreq = DateTime.Now;
                }
                return d.value;
            }
            else
            {
                cv.lastreq = DateTime.Now;
                return cv.value;
            }
        }

        /// <summary>
        /// Each value comes from get1, so no request reaches the wrapped connection here.
        /// </summary>
        public override object[] getN(object[] _reg)
        {
            Object[] rs = new Object[_reg.Length];
            for (int i = 0; i < _reg.Length; i++)
                rs[i] = get1(_reg[i]);
            return rs;
        }

        /// <summary>
        /// Same as getN, with each int boxed as the key. size is not read.
        /// </summary>
        public override object[] getNX(int[] _reg, int size)
        {
            Object[] rs = new Object[_reg.Length];
            for (int i = 0; i < _reg.Length; i++)
                rs[i] = get1(_reg[i]);
            return rs;
        }

        /// <summary>
        /// The cached copy reflects the written value only after a later cycle polls it.
        /// </summary>
        public override void put1(Object _reg, Object _val)
        {
            bc.put1(_reg, _val);
        }

        public override Object get1v(int _reg, int type, int x, int y)
        {
            return bc.get1v(_reg,type,x,y);
        }

        public override void put1v(int _reg, int type, int x, int y, Object _val)
        {
            bc.put1v(_reg, type, x,y, _val);
        }
        
        public override void getvprops(int _reg, out int xdim, out int ydim)
        {
            bc.getvprops(_reg, out xdim, out ydim);
        }

        public override Object[,] getvarray(int _reg, int type)
        {
            return bc.getvarray(_reg, type);
        }

        public override Object[,] getvarray(int _reg, int type, System.Windows.Forms.ProgressBar pbar)
        {
            return bc.getvarray(_reg,type,pbar);
        }

        public override object[] getvector(int _reg, int type, int x, int y, int xinc, int yinc, int n)
        {
            return bc.getvector(_reg, type, x, y, xinc, yinc, n);
        }

        public override void putvector(int _reg, int type, int x, int y, Object[] data)
        {
            bc.putvector(_reg, type, x, y, data);
        }

        public override String ConnectionType { get { return "Cached: " + bc.ConnectionType; } }

        /// <summary>
        /// Only stops the polling loop. The wrapped connection is not touched here.
        /// </summary>
        public override void handleShutdown()
        {
            thread = null;
        }
    }

    /// <summary>
    /// One cache entry. value is the last polled result, timestamp is when the entry was created,
    /// lastreq is the last reader access, and badcount counts consecutive failed batches.
    /// </summary>
    public class CachedValue
    {
        public Object value;
        public DateTime timestamp;
        public DateTime lastreq;
        public int badcount = 0;
    }

}
