// Stand-in for the remote booking REST service: runs BookingService.Server until the process ends.
using System;
using System.Threading;

namespace BookingService
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: BookingService PORT SLOTS.json [USER PASSWORD [API-KEY]]");
                return 1;
            }

            var server = new Server(int.Parse(args[0]), args[1],
                args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null);
            server.Start();
            Console.WriteLine($"Booking service listening on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
