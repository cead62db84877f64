using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Galsara.Tests
{
	/// <summary>
	/// The module simulator runs in-process on Conduit.Port, so the tests that use it run one at a time.
	/// </summary>
	[CollectionDefinition("Module", DisableParallelization = true)]
	public class ModuleCollection
	{
	}

	static class Module
	{
		/// <summary>
		/// Starts the simulator with the given start arguments, runs job on a Wellenor opened in
		/// Simulation, and returns the lines that the console showed meanwhile.
		/// </summary>
		public static string[] Run(string[] args, Action<Wellenor> job)
		{
			var module = new Simulator.Module(args);
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			module.Start();
			try
			{
				var daq = new Wellenor { Simulation = true };
				Assert.True(daq.Open());
				job(daq);
			}
			finally
			{
				module.Stop();
				Console.SetOut(console);
			}
			return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
		}

		/// <summary>
		/// The bytes written to the digital port, from the simulator's lines.
		/// </summary>
		public static string[] PortWrites(string[] lines)
		{
			return lines.Where(l => l.StartsWith(">D")).Select(l => l.Substring(2, 2)).ToArray();
		}
	}
}
