/*
 * Sends byte frames built in TX over a polled TCP link and parses framed replies into RX.
 * Connected must be polled until it returns true, which takes at least three calls: a reset, a 500
 * ms pause, then a connect attempt bounded by 500 ms. TX_output discards unread input, sends TX
 * and restarts parsing, after which Rxd_FF_FF is polled to assemble the reply. step_rx and rxd_old
 * carry parse state between reads.
 */
namespace CSharp_Telnet_Client {
	using System;
	using System.Net.Sockets;
	using System.Threading;
	using System.Diagnostics;

	public class telnet {

		public TcpClient client;
		public NetworkStream stream;
		public class Delay {
			Stopwatch stopwatch = new Stopwatch();
			public void Start() {
				stopwatch.Restart();
			}
			/// <summary>
			/// Returns true once more than time_ms has elapsed, stopping the watch then; with
			/// restart set, a stopped watch starts a fresh period on the next call.
			/// </summary>
			public bool Check(int time_ms, bool restart) {
				bool flag = false;

				if (restart) {
					if (!stopwatch.IsRunning) stopwatch.Restart();
				}

				if (stopwatch.ElapsedMilliseconds > time_ms) {
					flag = true;
					stopwatch.Stop();
				}

				return flag;
			}

			public int Get_And_Celar() {
				int ms = Convert.ToInt32(stopwatch.ElapsedMilliseconds);
				stopwatch.Reset();
				return ms;
			}
			/// <summary>
			/// With 30 ms elapsed, Remaining(100) is 70 and Remaining(20) is clamped to 0.
			/// </summary>
			public int Remaining(int ms) {
				int ret = (ms - Convert.ToInt32(stopwatch.ElapsedMilliseconds));
				if (ret < 0)
					ret = 0;
				return ret;
			}

			public void Remaining_Sleep(int ms) {
				int ret = (ms - Convert.ToInt32(stopwatch.ElapsedMilliseconds));
				if (ret < 0)
					ret = 0;

				Thread.Sleep(ret);
			}
		}


		public class RX_val {
			public byte[] data;
			public char[] data_char;
			public int length;
			public int num;
			public int verify;
			public RX_val() {
				this.flush();
			}
			public void flush() {
				data = new byte[1000];
				data_char = new char[1000];
				length = 0;
				num = 0;
				verify = 0;
			}

			/// <summary>
			/// Joins four 7-bit groups, most significant first, into a 28-bit value: bytes 01 02 03
			/// 04 give 2097152+32768+384+4 = 2130308.
			/// </summary>
			public int Get_4byte(int start_num) {
				
				int ret = 0;
				int t = data[start_num + 0]; t = t << 21 & 0b_0000_1111_1110_0000_0000_0000_0000_0000;
				int u = data[start_num + 1]; u = u << 14 & 0b_0000_0000_0001_1111_1100_0000_0000_0000;
				int l = data[start_num + 2]; l = l << 7 & 0b_0000_0000_0000_0000_0011_1111_1000_0000;
				int e = data[start_num + 3] & 0b_0111_1111;

				ret = t + u + l + e;
				return ret;
			}

			/// <summary>
			/// Bytes 01 05 give 128+5 = 133.
			/// </summary>
			public int Get_2byte(int start_num) {
				int ret = 0;
				int u = data[start_num + 0]; u = u << 7 & 0b_0011_1111_1000_0000;
				int l = data[start_num + 1] & 0b_0111_1111;

				ret = u + l;
				return ret;
			}

			public int Get_1bit(int start_num, int bit) {
				int ret = 0;
				int rxd = data[start_num];
				if ((rxd & bit) > 0) ret = 1;

				return ret;
			}

			public int Get_1bit_invert(int start_num, int bit) {
				int ret = 1;
				int rxd = data[start_num];
				if ((rxd & bit) > 0) ret = 0;

				return ret;
			}


		}

		/// <summary>
		/// Draining stale input first means the next parsed frame follows this send.
		/// </summary>
		public void TX_output() {
			try {
				Byte[] rx_tmp = new byte[50 * 10];
				while (this.stream.DataAvailable) {
					_ = stream.Read(rx_tmp, 0, rx_tmp.Length);
				}
			}
			catch { }


			try {
				stream.Write(TX.data, 0, TX.length);
			}
			catch {
				// The next Connected call then reconnects.
				connected = false;
			}



			step_rx = 0;
			rxd_old = new int[10];

		}



		public Delay Delay_Next = new Delay();
		public Delay Count = new Delay();

		public class TX_val {
			uint ck_sum;
			public byte[] data;
			public int length;
			public TX_val() {
				ck_sum = 0;
				data = new byte[1000];
				length = 0;
			}
			private void flush() {

				data = new byte[1000];
			}

			/// <summary>
			/// Nibble 11 becomes 0x41+1, 'B'; nibble 7 becomes 0x30+7, '7'.
			/// </summary>
			private byte num_to_hex(int num, int shift_count) {
				byte ret = 0;
				num = ((num >> shift_count) & 0xf);

				if (num >= 10) {
					num = ((num - 10) & 0xf);
					ret = Convert.ToByte(num);
					ret += 0x41;
				}
				else {
					num = num & 0xf;
					ret = Convert.ToByte(num);
					ret += 0x30;
				}

				return ret;
			}

			public void write_ck_sum_2byte_Ascii() {
				// Captured before writing, so the hex characters, which are also added to ck_sum,
				// do not alter the second nibble.
				int ck_sum_int = Convert.ToInt32(ck_sum);
				this.write(num_to_hex(ck_sum_int, 4));
				this.write(num_to_hex(ck_sum_int, 0));
			}

			/// <summary>
			/// ck_sum is left as is; ck_sum_clear starts a new sum.
			/// </summary>
			public void clear() {
				length = 0;
				this.flush();
			}

			public void ck_sum_clear() {
				ck_sum = 0;
			}
			/// <summary>
			/// Only the low byte is stored but the full value is summed; once full, each write
			/// overwrites the last slot.
			/// </summary>
			public void write(uint val) {
				data[length] = Convert.ToByte(val & 0xff);
				ck_sum += val;

				if (data.Length - 1 > length) length++;
			}

			/// <summary>
			/// val 1234 with pos 100 writes '2'.
			/// </summary>
			public void write_uint64_to_ascii(UInt64 val, UInt64 pos) {
				UInt32 write = Convert.ToUInt32((val / pos) % 10);
				this.write(write + 0x30);
			}
		}


		public RX_val RX = new RX_val();

		public TX_val TX = new TX_val();


		public long[] rx_time;
		public int step_tx;
		public int step_rx;
		public bool step_next;
		public int rx_timeover_wait_ms = 15;
		public int cnt_err_rx = 0;

		bool connected = false;
		int step_try_connect = 0;
		public int[] rxd_old;
		

		public telnet() {
			telnet_reset();
		}

		public void telnet_reset() {
			if (this.stream != null) {
				this.stream.Close();
				stream.Dispose();
			}
			if (client != null)
				client.Close();

			this.stream = null;
			client = new TcpClient();
			client.NoDelay = true;
			// These 15 ms timeouts apply to the new client.
			client.ReceiveTimeout = 15;
			client.SendTimeout = 15;

			RX = new RX_val();

			rx_time = new long[50];
			step_tx = 0;
			step_rx = 0;
			step_next = false;
			this.cnt_err_rx = 0;
			connected = false;
			step_try_connect = 0;
			rxd_old = new int[10];
		}
		public void Disconnected() {
			connected = false;
		}

		/// <summary>
		/// Each call advances one step and returns at once.
		/// </summary>
		public bool Connected(string addr, int port) {
			if (connected == false) {
				try {
					switch (step_try_connect) {
						case 0:
							telnet_reset();
							step_try_connect++;
							break;

						case 1:
							Thread.Sleep(500);
							step_try_connect++;
							break;
						
						case 2:
							var result = client.BeginConnect(addr, port, null, null);
							if (result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(500)) && client.Connected) {
								stream = client.GetStream();
								step_try_connect = 0;
								connected = true;
							}

							// Reset to 0 either way, so a failed attempt starts over with a reset.
							step_try_connect = 0;
							break;
						
						default: step_try_connect = 0; break;
					}
					
				}
				catch {
					connected = false;
					step_try_connect = 0;
				}
			}
			return connected;
		}
		/// <summary>
		/// Counts calls with rx_count zero; once cnt_err_rx reaches max_count, the next such call
		/// marks the link down and restarts the count.
		/// </summary>
		public void Disconnect_check(int rx_count, int max_count) {
			if (rx_count == 0) {
				if (this.cnt_err_rx < max_count)
					this.cnt_err_rx++;
				else {
					this.Disconnected();
					this.cnt_err_rx = 0;
				}
			}
		}

		/*
		 * ff ff 01 sum
		 */
		public int Rxd_FF_FF() {
			// Frame is FF FF, length, payload, checksum; length counts itself, payload and
			// checksum, which is the low 7 bits of length plus payload. Returns 1 on a match, -1
			// on mismatch or overflow, 0 if no frame ended. FF FF 04 0A 0B 19 passes: 4+10+11 =
			// 0x19.
			int ret = 0;
			byte rxd;
			Byte[] rx_all = new byte[100];

			int rx_len = 0;
			int cnt_while = 0;

			try {
				if (stream.DataAvailable) {
					// A frame spread over several reads continues from step_rx.
					rx_len = stream.Read(rx_all, 0, rx_all.Length - 1);
				}
			}
			catch { }

			while (cnt_while < rx_len) {
				rxd = rx_all[cnt_while++];
		

				rxd_old[1] = rxd_old[0];
				rxd_old[0] = rxd;

				// Two FF bytes in a row restart the frame even mid-payload; clearing rxd_old stops
				// a third FF from counting as another header.
				if ((rxd == 0xff) && (rxd_old[1] == 0xff)) {
					
					rxd_old[1] = rxd_old[0] = 0;
					this.step_rx = 1;
					this.RX.flush();
				

				}
				else {
					switch (this.step_rx) {
						case 1:
							RX.data[RX.num++] = rxd;
							RX.verify += rxd;
							this.step_rx++;
							break;

						case 2:
							// With length 4, bytes fill data[1] and data[2], and the next lands in
							// data[3] as the checksum.
							if ((RX.num + 1) >= RX.data[0]) {

								RX.data[RX.num] = rxd;

								if (rxd == ((RX.verify & 0x7f))) ret = 1;
								else ret = -1;

								this.step_rx = 0;
							}
							else {
								if (RX.num <= (RX.data.Length - 1)) {
									RX.data[RX.num++] = rxd;
									RX.verify += rxd;
								}
								else {
									ret = -1;
									this.step_rx = 0;
								}
							}

							break;

						default: this.step_rx = 0; break;
					}
				}
			}
			return ret;
		}

	}
}
