// Starts the stand-in RBA terminal (RbaTerminal.cs): RbaTerminal <port> <card number>; "cpx" or "fpe"
// first starts the stand-in CPX (CpxTerminal.cs) or FPE terminal (FpeTerminal.cs).
using System;
using System.Threading;

namespace RbaTerminal
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length > 0 && args[0] == "cpx") return CpxTerminal.Run(args);
			bool fpe = args.Length == 3 && args[0] == "fpe";
			if (fpe) args = new[] { args[1], args[2] };
			if (args.Length != 2 && (args.Length != 3 || args[2] != "p2pe"))
			{
				Console.Error.WriteLine("usage: RbaTerminal [cpx|fpe] <port> <card number> [p2pe]");
				return 2;
			}
			Terminal terminal = fpe ? new FpeTerminal(int.Parse(args[0]), args[1]) : new Terminal(int.Parse(args[0]), args[1]);
			terminal.P2pe = args.Length == 3;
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
