// Stand-in for the GALSARA 300 data-acquisition module, which no machine here has. It is not the
// module's firmware: it listens on Galsara.Conduit.Port on this machine and answers the frames
// that Galsara.Wellenor sends in Simulation mode, as Wellenor writes and reads them.
//
// Start arguments give the inputs, named after Wellenor.AIN: AIN0=0.50,0.48,0.20 gives AIN0's
// volts, one value a reading, repeated after the last. An input not given reads 0 V. DIN=hh is
// the mask of digital pins that outside inputs hold low, and COUNT=n the counter's value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Galsara;

namespace Simulator
{
	public class Module
	{
		const string HwId = "GALSARA 300 SIMULATOR";

		Util util = new Util();
		Dictionary<int, double[]> inputs = new Dictionary<int, double[]>();
		Dictionary<int, int> next = new Dictionary<int, int>();
		TcpListener listener;
		int port, adcon0, adcon1;
		int din;
		int count;

		public Module(string[] args)
		{
			foreach(string arg in args)
			{
				string[] parts = arg.Split('=');
				if(parts[0] == "DIN")
					din = Hex(parts[1]);
				else if(parts[0] == "COUNT")
					count = int.Parse(parts[1]);
				else
				{
					Wellenor.AIN pin = (Wellenor.AIN)Enum.Parse(typeof(Wellenor.AIN), parts[0], true);
					inputs[(int)pin] = Array.ConvertAll(parts[1].Split(','), v => double.Parse(v, CultureInfo.InvariantCulture));
				}
			}
			PowerUp();
		}

		/// <summary>
		/// Port FF, and the converter at 2.5 V full scale, gain 1, unipolar.
		/// </summary>
		void PowerUp()
		{
			port = 0xFF;
			adcon0 = 0x30;
			adcon1 = 0x41;
		}

		public static void Main(string[] args)
		{
			new Module(args).Start();
			Console.WriteLine("GALSARA 300 simulator listening on port {0}", Conduit.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Conduit.Port);
			listener.Start();
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		void Accept()
		{
			try
			{
				while(true)
				{
					TcpClient client = listener.AcceptTcpClient();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch(Exception e) when (e is SocketException || e is InvalidOperationException)
			{
				// Stop ends the listening, within AcceptTcpClient or between two calls of it.
			}
		}

		void Serve(TcpClient client)
		{
			using(client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					StringBuilder frame = new StringBuilder();
					int c;
					while((c = stream.ReadByte()) != -1)
					{
						if(c != '\r')
						{
							frame.Append((char)c);
							continue;
						}
						byte[] reply = Encoding.ASCII.GetBytes(Answer(frame.ToString()) + "\r");
						stream.Write(reply, 0, reply.Length);
						frame.Clear();
					}
				}
				catch(IOException)
				{
					// The program at the other end went away.
				}
			}
		}

		/// <summary>
		/// Answers one frame, ">" + body + two check characters, which are not checked.
		/// The reply is "A" + data + its checksum, or "N" for a body that is not known.
		/// </summary>
		string Answer(string frame)
		{
			string body = frame.Length >= 3 && frame[0] == '>' ? frame.Substring(1, frame.Length - 3) : "";
			string data = "", did;
			lock(this)
			{
				if(body == "i")
				{
					data = HwId;
					did = "hardware id";
				}
				else if(body == "d")
				{
					data = (port & ~din & 0xFF).ToString("X2");
					did = "port read " + Convert.ToString(Hex(data), 2).PadLeft(8, '0');
				}
				else if(body == "h")
				{
					data = count.ToString("X");
					did = "counter " + count;
				}
				else if(body == "R")
				{
					PowerUp();
					did = "reset";
				}
				else if(body.Length == 3 && body[0] == 'D')
				{
					port = Hex(body.Substring(1));
					did = "port " + Convert.ToString(port, 2).PadLeft(8, '0');
				}
				else if(body.Length == 3 && body[0] == 't')
				{
					int pins = Hex(body.Substring(1));
					double volts = Volts(pins >> 4) - Volts(pins & 0x0F);
					data = Code(volts, 24).ToString("X6");
					did = string.Format(CultureInfo.InvariantCulture, "{0:0.######} V", volts);
				}
				else if(body.Length == 7 && body[0] == 'v')
				{
					int pins = Hex(body.Substring(1, 2));
					int samples = Hex(body.Substring(3));
					StringBuilder wave = new StringBuilder();
					for(int i = 0; i < samples; i++)
						wave.Append(Code(Volts(pins >> 4) - Volts(pins & 0x0F), 16).ToString("X4"));
					data = wave.ToString();
					did = samples + " samples";
				}
				else if(body.Length == 15 && body.StartsWith("03F"))
				{
					adcon0 = Hex(body.Substring(5, 2));
					adcon1 = Hex(body.Substring(7, 2));
					did = string.Format(CultureInfo.InvariantCulture, "converter gain {0}, full scale {1} V, {2}", 1 << (adcon0 & 0x07),
					                    1.25 * (((adcon0 >> 4) & 1) + 1), (adcon1 & 0x40) != 0 ? "unipolar" : "bipolar");
				}
				else if(body.Length == 5 && body.StartsWith("E01"))
				{
					did = "analog output level " + body.Substring(3);
				}
				else if(body.Length == 11 && body.StartsWith("EF0"))
				{
					did = string.Format("PWM TurnOn {0} TurnOff {1}", Hex(body.Substring(3, 4)), Hex(body.Substring(7)));
				}
				else if(body.Length == 7 && body.StartsWith("130") || body.Length == 11 && body.StartsWith("133"))
				{
					did = string.Format("counter MSInt {0} mode {1}", Hex(body.Substring(3, 2)), Hex(body.Substring(5, 2)));
					if(body.Length == 11)
						did += " SetCount " + Hex(body.Substring(7));
				}
				else
				{
					Console.WriteLine("{0,-24} not known", frame);
					return "N";
				}
			}
			Console.WriteLine("{0,-24} {1}", frame, did);
			return "A" + util.checksum(data);
		}

		static int Hex(string digits)
		{
			return int.Parse(digits, NumberStyles.HexNumber);
		}

		/// <summary>
		/// The input's next value; COM and inputs not given read 0 V.
		/// </summary>
		double Volts(int pin)
		{
			double[] values;
			if(!inputs.TryGetValue(pin, out values))
				return 0;
			int i;
			next.TryGetValue(pin, out i);
			next[pin] = i + 1;
			return values[i % values.Length];
		}

		/// <summary>
		/// The code of the given bits that Wellenor's scaling turns back into volts, held to the
		/// code's range.
		/// </summary>
		int Code(double volts, int bits)
		{
			int full = (1 << bits) - 1;
			int gain = 1 << (adcon0 & 0x07);
			double scale = 1.25 * (((adcon0 >> 4) & 1) + 1);
			double code = Math.Round(volts * full / scale) * gain;
			if((adcon1 & 0x40) != 0)
				return (int)Math.Max(0, Math.Min(full, code));
			// Bipolar: two's complement at half the unipolar scale.
			code = Math.Max(-(full + 1) / 2, Math.Min(full / 2, Math.Round(code / 2)));
			return (int)code & full;
		}
	}
}
