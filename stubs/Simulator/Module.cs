// Stand-in for the GALSARA 300 data-acquisition module, which no machine here has. It is not the
// module's firmware: it listens on Galsara.Conduit.Port on this machine and answers the frames
// that Galsara.Wellenor sends in Simulation mode, as Wellenor writes and reads them.
//
// Start arguments give the inputs, named after Wellenor.AIN: AIN0=0.50,0.48,0.20 gives AIN0's
// volts, one value a reading, repeated after the last. An input not given reads 0 V.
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
		int port = 0xFF;
		// The converter's power-up settings: 2.5 V full scale, gain 1, unipolar.
		int adcon0 = 0x30;
		int adcon1 = 0x41;

		public Module(string[] args)
		{
			foreach(string arg in args)
			{
				string[] parts = arg.Split('=');
				Wellenor.AIN pin = (Wellenor.AIN)Enum.Parse(typeof(Wellenor.AIN), parts[0], true);
				inputs[(int)pin] = Array.ConvertAll(parts[1].Split(','), v => double.Parse(v, CultureInfo.InvariantCulture));
			}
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
			catch(SocketException)
			{
				// Stop ends the listening.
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
