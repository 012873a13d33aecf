// Starts the messenger stand-in: MessengerServer <port> [accounts file], on 127.0.0.1.
using System;
using System.IO;
using System.Threading;

namespace MessengerServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string accounts = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "accounts.txt");
            Server server = new Server(accounts, int.Parse(args[0]));
            server.Start();
            Console.WriteLine("Messenger stand-in on http://127.0.0.1:" + server.Port + "/ with " + accounts);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
