using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Galsara
{
	/// <summary>
	/// Link to the GALSARA 300 simulator, used by Wellenor when Simulation is set.
	/// Each frame goes over TCP to the simulator on this machine, and its reply comes back.
	/// </summary>
	public class Conduit
	{
		/// <summary>
		/// The TCP port on which the simulator listens.
		/// </summary>
		public const int Port = 3300;

		TcpClient client;

		/// <summary>
		/// Sends the frame and "\r", and returns the reply without its "\r".
		/// Returns "" when no simulator answers.
		/// </summary>
		public string TransactCommand(string sendstring)
		{
			try
			{
				if(client == null)
				{
					client = new TcpClient("localhost", Port);
					client.ReceiveTimeout = 3000;
				}
				NetworkStream stream = client.GetStream();
				byte[] frame = Encoding.ASCII.GetBytes(sendstring + "\r");
				stream.Write(frame, 0, frame.Length);
				StringBuilder reply = new StringBuilder();
				int c;
				while((c = stream.ReadByte()) != '\r')
				{
					if(c == -1)
						throw new IOException("The simulator closed the connection");
					reply.Append((char)c);
				}
				return reply.ToString();
			}
			catch(Exception e) when (e is SocketException || e is IOException)
			{
				if(client != null)
					client.Close();
				client = null;
				return "";
			}
		}
	}
}
