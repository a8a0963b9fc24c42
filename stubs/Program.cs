// Stand-in for the installer that the patch link delivers (a host program not rebuilt here):
// it only prints the file it was started as.
using System;

namespace Setup
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("setup started as " + Environment.GetCommandLineArgs()[0]);
        }
    }
}
