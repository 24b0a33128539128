// Stand-in for the Midapex FTP library, which is not served: NetDebuger only writes the
// library's error messages to the console's error output.
using System;

namespace Midapex.Net
{
    public static class NetDebuger
    {
        public static void PrintErrorMessage(string message)
        {
            Console.Error.WriteLine("[Midapex.Net] " + message);
        }
    }
}
