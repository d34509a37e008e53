/*
 * The Twitter API stand-in: a small loopback web server that answers what TLib, the sign-in and
 * the key list ask of Twitter. Start: dotnet run --project stubs/TwitterStandIn -- [port]
 * It prints its address and the keys of the two apps it makes.
 */
using System;
using System.Threading;

namespace TwitterStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var api = new TwitterApi();
            var first = api.AddApp();
            var second = api.AddApp();
            using var host = new HttpHost(api.Handle, args.Length > 0 ? int.Parse(args[0]) : 0);
            Console.WriteLine($"Twitter stand-in at {host.Url} (key list: {host.Url}/keys)");
            Console.WriteLine($"ConsumerKey={first.ConsumerKey} ConsumerSecret={first.ConsumerSecret} BearerToken={first.BearerToken}");
            Console.WriteLine($"second app: ConsumerKey={second.ConsumerKey} ConsumerSecret={second.ConsumerSecret} BearerToken={second.BearerToken}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
