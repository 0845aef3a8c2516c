// Stand-in for the PBX's UCI.NET server, as a console program:
// UciServer.exe [-port NAME] [phone ...]; commands are read from standard input.
using System;
using Cyteren.Integration.Uci.V20;

namespace UciServerStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string port = UciServerConstants.IpcPortToTsp;
            int first = 0;
            if (args.Length > 1 && args[0] == "-port")
            {
                port = args[1];
                first = 2;
            }
            string[] phones = new string[args.Length - first];
            Array.Copy(args, first, phones, 0, phones.Length);
            using (UciServerStub server = new UciServerStub(port, phones))
            {
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    Console.WriteLine(server.Command(line));
                }
            }
        }
    }
}
