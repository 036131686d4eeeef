/*
 * Runs a short check against one controller, named by the only argument: it lists the controllers
 * found at that address, writes 1234 to register 100 and reads it back, then reads one double cell
 * and the size of table 36112. It exits with 2 on wrong usage, 1 on a controller DataError, and 0
 * otherwise.
 */
using System;
using LorriRio;

// A caller of LorriRio: Example <controller address>, for example Example 127.0.0.1
static class Example
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.WriteLine("usage: Example <controller address>");
            return 2;
        }
        string host = args[0];

        // Ask the controller at that address rather than broadcasting.
        BinaryConnection.discoveryAddress = host;
        Console.WriteLine("controllers found: " + string.Join(", ", BinaryConnection.discoverControllers()));

        BinaryConnection bc = BinaryConnection.getConnection(host);
        try
        {
            bc.put1(100, 1234);
            Console.WriteLine("register 100 = " + bc.get1(100));
            // Asks for row 0, column 1 of table 36112 as VARIANT_DOUBLE.
            Console.WriteLine("table 36112 (0,1) = " + bc.get1v(36112, BinaryConnection.VARIANT_DOUBLE, 0, 1));
            int rows, cols;
            bc.getvprops(36112, out rows, out cols);
            Console.WriteLine("table 36112 size = " + rows + " x " + cols);
        }
        catch (DataError e)
        {
            Console.WriteLine("controller error: " + e.Message);
            return 1;
        }
        return 0;
    }
}
