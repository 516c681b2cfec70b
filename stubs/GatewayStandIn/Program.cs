// Stand-in for the payment gateway and the card terminal: starts the listener on the loopback
// address given as the argument and runs until the process is stopped.
namespace GatewayStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using var standIn = new StandIn(prefix);
            standIn.Start();
            Console.WriteLine($"Gateway stand-in listening on {standIn.Prefix}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
