using System;
using System.Windows.Forms;
using LorriRio;

namespace SolvoLix
{
public partial class OPCControllerNode
{
    ///////////////////////////////////////////////////////////
    // The controller thread: while shouldRun, read every tag
    // from the controller at host and publish it (quality 192,
    // or 20 for a tag that could not be read), then wait the
    // update rate. A controller with no host idles. state is
    // 1 while the controller answers, 0 when it does not, and
    // connected is the time that state began.
    ///////////////////////////////////////////////////////////
    public virtual void run()
    {
        while (shouldRun)
        {
            string h = host;
            if (h != null && h.Length > 0)
            {
                bool ok;
                try
                {
                    bc = BinaryConnection.getConnection(h);
                    ok = bc != null;
                }
                catch (DataError)
                {
                    bc = null;
                    ok = false;
                }
                foreach (OPCTagNode otn in tagsNow())
                {
                    bool read = false;
                    if (bc != null)
                    {
                        try
                        {
                            otn.updateValue(bc);
                            read = true;
                        }
                        catch (DataError) { }
                    }
                    otn.updateOPCValue(read ? (short)192 : (short)20);
                    ok &= read;
                }
                setState(ok ? 1 : 0);
            }
            int rate = update.intValue();
            for (int waited = 0; shouldRun && waited < rate; waited += 100)
                java.lang.Thread.sleep(Math.Min(100, rate - waited));
        }
        running = false;
    }

    // the tag nodes at this moment; the tree may change under another thread
    private OPCTagNode[] tagsNow()
    {
        try
        {
            TreeNode[] nodes = new TreeNode[Nodes.Count];
            Nodes.CopyTo(nodes, 0);
            return Array.ConvertAll(nodes, n => (OPCTagNode)n);
        }
        catch (ArgumentException)
        {
            return new OPCTagNode[0];
        }
    }

    private void setState(int s)
    {
        if (s != state)
            connected = DateTime.Now;
        state = s;
    }
}
}
