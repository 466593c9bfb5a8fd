// Stand-in of the home server: starts UploaderServer on the address given (default
// http://127.0.0.1:5077/) and serves until the process is stopped. Not part of the program.
using System;
using System.Threading;

namespace UploaderApi
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new UploaderServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5077/");
            server.Start();
            Console.WriteLine("Home server stand-in listening on " + server.Prefix);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
