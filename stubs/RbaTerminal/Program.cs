// Starts the stand-in RBA terminal (RbaTerminal.cs): RbaTerminal <port> <card number>; with a third
// argument "fpe" the stand-in FPE terminal (FpeTerminal.cs).
using System;
using System.Threading;

namespace RbaTerminal
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: RbaTerminal <port> <card number> [fpe]");
				return 2;
			}
			Terminal terminal = args.Length > 2 && args[2] == "fpe" ? new FpeTerminal(int.Parse(args[0]), args[1]) : new Terminal(int.Parse(args[0]), args[1]);
			terminal.Start();
			Console.WriteLine("{0} stand-in terminal listening on 127.0.0.1:{1}; Enter stops it", terminal is FpeTerminal ? "FPE" : "RBA", terminal.Port);
			// With no console input (started in the background) it runs until killed.
			if (Console.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			terminal.Stop();
			return 0;
		}
	}
}
