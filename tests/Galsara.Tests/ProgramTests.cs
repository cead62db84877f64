/*
 * Runs programs built on Wellenor against the in-process simulator and checks their console lines
 * and port writes; the simulator logs each frame at the start of a line, so the lines starting
 * with ">" are its own.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Galsara.Tests
{
	[Collection("Module")]
	public class ProgramTests
	{
		[Fact]
		public void TrafficSwitchesBitsZeroToTwoOffAndBackOn()
		{
			var lines = Module.Run(new string[0], Traffic.SignalBitTester.Measure);
			// Each pair clears one of bits zero to two, then sets the port back to FF.
			Assert.Equal(new[] { "FE", "FF", "FD", "FF", "FB", "FF" }, Module.PortWrites(lines));
		}

		[Fact]
		public void LoggerLightsTheRedLedForReadingsAtOrBelowTheThreshold()
		{
			string hwId = null;
			var lines = Module.Run(new[] { "AIN0=0.5,0.5,0.5,0.6,0.3,0.45,0.2,0.7,0.35,0.55,0.1,0.42,0.38" }, daq =>
			{
				hwId = daq.HwId;
				Logger.LightIntensityMonitor.Measure(daq);
			});
			Assert.Equal(new[]
			{
				hwId,
				"Red LED will light up if Light Intensity in Lux is less than 533",
				"799", "399", "599", "266", "933", "466", "733", "133", "559", "506",
				"Max 933", "Min 133", "Average 539"
			}, lines.Where(l => !l.StartsWith(">")));
			// There is one write per printed reading: FB, with bit 2 low, for each reading below
			// 533, such as 399, and FF for the others.
			Assert.Equal(new[] { "FF", "FB", "FF", "FB", "FF", "FB", "FF", "FB", "FF", "FB" }, Module.PortWrites(lines));
		}

		[Fact]
		public void TrafficWithoutModuleOrSimulatorSaysNotFound()
		{
			var console = Console.Out;
			var output = new StringWriter();
			Console.SetOut(output);
			Console.SetIn(new StringReader(""));
			try
			{
				typeof(Traffic.SignalBitTester).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
			}
			finally
			{
				Console.SetOut(console);
			}
			Assert.Contains("DAQ Module NOT Found", output.ToString());
		}
	}
}
