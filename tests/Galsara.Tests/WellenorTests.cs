/*
 * Drives Wellenor through the simulator and checks that values come back as the simulator's Code
 * and Volts make them; each Volts call takes the input's next value, so the order of the reads
 * decides what each one sees.
 */
using System.Linq;
using Xunit;

namespace Galsara.Tests
{
	[Collection("Module")]
	public class WellenorTests
	{
		/// <summary>
		/// One code step of a 24-bit reading at 2.5 V full scale.
		/// </summary>
		const double Step = 2.5 / 0xFFFFFF;

		[Fact]
		public void OpenGivesTheHardwareIdAndResetRestoresThePort()
		{
			Module.Run(new string[0], daq =>
			{
				Assert.Equal("GALSARA 300 SIMULATOR", daq.HwId);
				// A second Wellenor connects while the first stays open, since the simulator
				// serves each client on its own thread.
				Assert.True(new Wellenor { Simulation = true }.Open(false, "COM1"));
				Assert.True(daq.WriteDigitalPort(0x00));
				Assert.True(daq.Reset());
				Assert.Equal(0xFF, daq.ReadDigitalPort());
			});
		}

		[Fact]
		public void AnalogReadingsFollowTheConverterSettings()
		{
			Module.Run(new[] { "AIN1=0.1,0.2,0.3,0.4", "AIN2=0.25,0.1,0.05,0.1" }, daq =>
			{
				int raw;
				Assert.True(daq.ConfigAnalog(0.3, Wellenor.POLARITY.Bipolar, 10));
				double volts = daq.ReadAnalog(Wellenor.AIN.AIN1, Wellenor.AIN.AIN2, out raw);
				// AIN1's first value minus AIN2's first value: 0.1 - 0.25 = -0.15 V.
				Assert.Equal(-0.15, volts, Step);
				Assert.Equal(volts, raw * Step);

				double[] wave = daq.ReadAnalogWaveform(Wellenor.AIN.AIN1, Wellenor.AIN.AIN2, 2);
				// The next values, 0.2 - 0.1 and then 0.3 - 0.05, held to 16-bit precision.
				Assert.Equal(0.1, wave[0], 2.5 / 0xFFFF);
				Assert.Equal(0.25, wave[1], 2.5 / 0xFFFF);

				daq.ConfigAnalogAdvance(Wellenor.POLARITY.Unipolar, Wellenor.FILTER.Auto, Wellenor.CALIBRATION.No_Cal, false,
				                        Wellenor.REF.Internal, Wellenor.VREF.V1_25, false, Wellenor.PGA.G2, 16, 2033, 0);
				// The fourth values, 0.4 - 0.1.
				Assert.Equal(0.3, daq.ReadAnalog(Wellenor.AIN.AIN1, Wellenor.AIN.AIN2), Step);

				// A decimation past its four hex digits makes a frame that the module refuses.
				Assert.False(daq.ConfigAnalogAdvance(Wellenor.POLARITY.Unipolar, Wellenor.FILTER.Auto, Wellenor.CALIBRATION.No_Cal, false,
				                                     Wellenor.REF.Internal, Wellenor.VREF.V1_25, false, Wellenor.PGA.G2, 16, 0x10000, 0));
			});
		}

		[Fact]
		public void AnalogOutputAndPWMReachTheModule()
		{
			var lines = Module.Run(new string[0], daq =>
			{
				Assert.True(daq.WriteAnalog(0.5));
				Assert.False(daq.WriteAnalog(1.5));
				Assert.True(daq.WritePWM(1000, 25));
			});
			// The 1.5 V request sends no frame, so only the 0.5 V one reaches the module.
			Assert.Single(lines, l => l.StartsWith(">E01"));
			Assert.Contains(lines, l => l.EndsWith("analog output level 7F"));
			Assert.Contains(lines, l => l.EndsWith("PWM TurnOn 64164 TurnOff 65086"));
		}

		[Fact]
		public void DigitalBitsReadBackWithPinsHeldLowByInputs()
		{
			Module.Run(new[] { "DIN=01" }, daq =>
			{
				Assert.True(daq.ConfigDIO(0x00));
				Assert.True(daq.WriteDigitalBit(3, false));
				Assert.False(daq.ReadDigitalBit(3));
				Assert.True(daq.ReadDigitalBit(7));
				Assert.False(daq.ReadDigitalBit(0));
				// Clearing bit 3 gives F7, and DIN holds bit 0 low as well, which gives F6.
				Assert.Equal(0xF6, daq.ReadDigitalPort());
			});
		}

		[Fact]
		public void CounterGivesItsCountAndPeriod()
		{
			Module.Run(new[] { "COUNT=50" }, daq =>
			{
				double period;
				Assert.True(daq.ConfigPWMCounter(Wellenor.PWMORCNT.Count, Wellenor.EVENTORTIMED.Event, 100, 0));
				Assert.Equal(50, daq.ReadCounter(out period));
				Assert.Equal(2020, period, 1e-9);
			});
		}
	}
}
