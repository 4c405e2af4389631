// A stand-in for the device, not the device itself: it listens on 127.0.0.1 at the port given, serves one
// connection after another, and answers a command of decimal digits, two hex checksum characters and '\r'
// with the number in a frame FF FF 06, four 7-bit bytes high first, checksum. A bad checksum gets no answer.
namespace CSharp_Telnet_Client {
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;

	class Device {
		static void Main(string[] args) {
			var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			while (true) {
				using (var client = listener.AcceptTcpClient()) {
					var stream = client.GetStream();
					var cmd = new StringBuilder();
					int b;
					try {
						while ((b = stream.ReadByte()) >= 0) {
							if (b != '\r') {
								cmd.Append((char)b);
								continue;
							}
							Answer(stream, cmd.ToString());
							cmd.Clear();
						}
					}
					catch (IOException) { }
				}
			}
		}

		static void Answer(NetworkStream stream, string cmd) {
			if (cmd.Length < 3) return;
			string digits = cmd.Substring(0, cmd.Length - 2);
			uint sum = 0;
			foreach (char c in digits) sum += c;
			if (!uint.TryParse(digits, NumberStyles.None, null, out uint num)) return;
			if (cmd.Substring(digits.Length) != (sum & 0xff).ToString("X2")) return;

			byte[] frame = { 0xff, 0xff, 6, (byte)(num >> 21 & 0x7f), (byte)(num >> 14 & 0x7f), (byte)(num >> 7 & 0x7f), (byte)(num & 0x7f), 0 };
			for (int i = 2; i < 7; i++) frame[7] += frame[i];
			frame[7] &= 0x7f;
			stream.Write(frame, 0, frame.Length);
		}
	}
}
