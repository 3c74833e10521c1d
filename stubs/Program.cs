// Runs stand-in devices until the program is ended: Stubs.exe ADDRESS:TYPE [ADDRESS:TYPE ...],
// for example Stubs.exe 127.0.0.2:EPack 127.0.0.3:EPack. Each prints its state as it changes.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Stubs.exe ADDRESS:TYPE [ADDRESS:TYPE ...]");
                return 1;
            }
            foreach (string device in args)
            {
                string[] parts = device.Split(':');
                new StandInDevice(parts[0], parts.Length > 1 ? parts[1] : "EPack");
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
