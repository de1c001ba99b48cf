// The host's part: starts the service host on 127.0.0.1, on the port that the command line gives.
using System;
using System.Threading;

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            new ServiceHost().Start(port);
            Console.WriteLine("Serving on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
