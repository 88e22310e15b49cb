// Starts the stand-in RBA terminal (RbaTerminal.cs): RbaTerminal <port> <card number>.
using System;
using System.Threading;

namespace RbaTerminal
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2 && (args.Length != 3 || args[2] != "p2pe"))
			{
				Console.Error.WriteLine("usage: RbaTerminal <port> <card number> [p2pe]");
				return 2;
			}
			Terminal terminal = new Terminal(int.Parse(args[0]), args[1]);
			terminal.P2pe = args.Length == 3;
			terminal.Start();
			Console.WriteLine("RBA stand-in terminal listening on 127.0.0.1:{0}; Enter stops it", terminal.Port);
			// With no console input (started in the background) it runs until killed.
			if (Console.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			terminal.Stop();
			return 0;
		}
	}
}
