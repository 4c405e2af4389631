// Example: dotnet run --project example -- ADDR PORT N... sends each number N to the device and prints
// the number that it answers.
namespace CSharp_Telnet_Client {
	using System;
	using System.Threading;

	class Example {
		static int Main(string[] args) {
			var telnet = new telnet();
			string addr = args[0];
			int port = int.Parse(args[1]);

			// Connected takes three calls an attempt; give up after three attempts.
			for (int calls = 1; !telnet.Connected(addr, port); calls++) {
				if (calls == 9) {
					Console.WriteLine("found no device at " + addr + " port " + port);
					return 1;
				}
			}

			for (int i = 2; i < args.Length; i++) {
				UInt64 n = UInt64.Parse(args[i]);
				UInt64 pos = 1;
				while (n / pos >= 10) pos *= 10;

				telnet.TX.clear();
				telnet.TX.ck_sum_clear();
				for (; pos > 0; pos /= 10) telnet.TX.write_uint64_to_ascii(n, pos);
				telnet.TX.write_ck_sum_2byte_Ascii();
				telnet.TX.write('\r');
				telnet.TX_output();

				int ret;
				telnet.Delay_Next.Start();
				while ((ret = telnet.Rxd_FF_FF()) == 0 && !telnet.Delay_Next.Check(500, false))
					Thread.Sleep(telnet.rx_timeover_wait_ms);
				telnet.Disconnect_check(ret, 3);

				if (ret == 1) Console.WriteLine(n + " " + telnet.RX.Get_4byte(1));
				else if (ret == 0) Console.WriteLine(n + ": the reply was late");
				else Console.WriteLine(n + ": the reply had a bad checksum");
			}
			return 0;
		}
	}
}
