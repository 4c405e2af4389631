/*
 * Tests the telnet client against a loopback TcpListener that plays the device. Open connects the
 * client and accepts the peer stream, and Send writes bytes from that peer and waits until they
 * are readable, so each Rxd_FF_FF call sees a known amount of input. The TX, RX and Delay_Next
 * tests use a fresh client that never connects.
 */
namespace CSharp_Telnet_Client {
	using System;
	using System.Diagnostics;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using Xunit;

	public class TelnetTests {
		// The tests run on pool threads, and Connected blocks one while the connect completes on another; with
		// the pool's few threads busy, that completion can wait past the 500 ms that Connected allows.
		static TelnetTests() {
			ThreadPool.SetMinThreads(8, 8);
		}

		static int Port(TcpListener listener) {
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}

		/// <summary>
		/// Port 0 lets the system pick a free port, so parallel tests never share one; Port reads
		/// it back.
		/// </summary>
		static TcpListener Listen() {
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			return listener;
		}

		static telnet Open(TcpListener listener, out NetworkStream peer) {
			var t = new telnet();
			bool ok = false;
			// The client reports success only on the third Connected call of an attempt, so Open
			// makes three calls.
			for (int i = 0; i < 3; i++) ok = t.Connected("127.0.0.1", Port(listener));
			Assert.True(ok);
			peer = listener.AcceptTcpClient().GetStream();
			// A missing write then fails the read after five seconds instead of hanging the test.
			peer.ReadTimeout = 5000;
			return t;
		}

		// Sends bytes from the peer and waits until the client can read them.
		static void Send(telnet t, NetworkStream peer, params byte[] bytes) {
			// Counting from the bytes already waiting makes the loop wait only for this write;
			// after five seconds it returns and leaves the failure to the assertions.
			int before = t.client.Available;
			peer.Write(bytes, 0, bytes.Length);
			var watch = Stopwatch.StartNew();
			while (t.client.Available < before + bytes.Length && watch.ElapsedMilliseconds < 5000) Thread.Sleep(5);
		}

		[Fact]
		public void Connected_retries_after_a_refused_port_and_then_connects() {
			var dead = Listen();
			// The stopped listener leaves a port with nobody listening, so every attempt there is
			// refused.
			int dead_port = Port(dead);
			dead.Stop();
			var t = new telnet();
			for (int i = 0; i < 3; i++) Assert.False(t.Connected("127.0.0.1", dead_port));

			var listener = Listen();
			var old = t.client;
			Assert.False(t.Connected("127.0.0.1", Port(listener)));
			Assert.NotSame(old, t.client);
			Assert.False(t.Connected("127.0.0.1", Port(listener)));
			Assert.True(t.Connected("127.0.0.1", Port(listener)));
			Assert.True(listener.AcceptTcpClient().Connected);
		}

		[Fact]
		public void TX_output_sends_the_command_and_drains_earlier_bytes() {
			var t = Open(Listen(), out var peer);
			// This frame sits unread when TX_output runs, and the final Rxd_FF_FF returning 0
			// shows it was dropped.
			Send(t, peer, 0xff, 0xff, 3, 1, 4);
			t.TX.clear();
			t.TX.ck_sum_clear();
			// Positions 1000 down to 1 write 1, 2, 3, 4; the sum 0x31+0x32+0x33+0x34 = 0xCA gives
			// "CA".
			for (UInt64 pos = 1000; pos > 0; pos /= 10) t.TX.write_uint64_to_ascii(1234, pos);
			t.TX.write_ck_sum_2byte_Ascii();
			t.TX_output();

			var got = new byte[6];
			for (int n = 0; n < 6; ) n += peer.Read(got, n, 6 - n);
			Assert.Equal("1234CA", Encoding.ASCII.GetString(got));
			Assert.Equal(0, t.Rxd_FF_FF());
		}

		[Fact]
		public void TX_checksum_digits_and_buffer_end() {
			var tx = new telnet().TX;
			tx.write(0xa9);
			tx.write_ck_sum_2byte_Ascii();
			Assert.Equal("A9", Encoding.ASCII.GetString(tx.data, 1, 2));

			// clear keeps the sum: 0x10 alone is sent as "10"; ck_sum_clear then clears it.
			tx.ck_sum_clear();
			tx.write(0x10);
			tx.clear();
			tx.write_ck_sum_2byte_Ascii();
			tx.ck_sum_clear();
			tx.write_ck_sum_2byte_Ascii();
			Assert.Equal("1000", Encoding.ASCII.GetString(tx.data, 0, 4));

			tx.clear();
			// One write past the buffer size shows length stopping at its last slot, where the
			// extra byte lands.
			for (int i = 0; i < tx.data.Length; i++) tx.write(1);
			tx.write(2);
			Assert.Equal(tx.data.Length - 1, tx.length);
			Assert.Equal(1, tx.data[tx.length - 1]);
			Assert.Equal(2, tx.data[tx.length]);
		}

		[Fact]
		public void Rxd_FF_FF_takes_a_frame_whose_checksum_matches() {
			var t = Open(Listen(), out var peer);
			Assert.Equal(0, t.Rxd_FF_FF());
			// The checksum is (3 + 0x7f) & 0x7f = 0x02.
			Send(t, peer, 0xff, 0xff, 3, 0x7f, 0x02);
			Assert.Equal(1, t.Rxd_FF_FF());
			Assert.Equal(0x7f, t.RX.data[1]);
		}

		[Fact]
		public void Rxd_FF_FF_joins_a_split_frame_and_refuses_a_bad_checksum() {
			var t = Open(Listen(), out var peer);
			Send(t, peer, 0xff, 0xff, 4);
			Assert.Equal(0, t.Rxd_FF_FF());
			Send(t, peer, 1, 2, 7);
			Assert.Equal(1, t.Rxd_FF_FF());
			// 4 + 1 + 2 = 7 matches; 8 does not, which gives -1.
			Send(t, peer, 0xff, 0xff, 4, 1, 2, 8);
			Assert.Equal(-1, t.Rxd_FF_FF());
		}

		[Fact]
		public void RX_decodes_7bit_fields_and_bits() {
			var rx = new telnet().RX;
			rx.data = new byte[] { 1, 0, 0, 5, 2, 3, 0x04 };
			// Each byte carries 7 bits: 1<<21 + 5 = 2097157, and Get_2byte gives 2<<7 + 3 = 259.
			Assert.Equal(2097157, rx.Get_4byte(0));
			Assert.Equal(259, rx.Get_2byte(4));
			Assert.Equal(1, rx.Get_1bit(6, 0x04));
			Assert.Equal(0, rx.Get_1bit(6, 0x08));
			Assert.Equal(0, rx.Get_1bit_invert(6, 0x04));
			Assert.Equal(1, rx.Get_1bit_invert(6, 0x08));
		}

		[Fact]
		public void Disconnect_check_drops_the_link_on_the_empty_call_after_max() {
			var listener = Listen();
			var t = Open(listener, out var peer);
			t.Disconnect_check(0, 2);
			t.Disconnect_check(5, 2);
			t.Disconnect_check(0, 2);
			Assert.True(t.Connected("127.0.0.1", Port(listener)));
			t.Disconnect_check(0, 2);
			var old = t.client;
			Assert.False(t.Connected("127.0.0.1", Port(listener)));
			// After the drop, Connected starts a new attempt on a new client.
			Assert.NotSame(old, t.client);
		}

		[Fact]
		public void Delay_checks_times_and_clears() {
			var d = new telnet().Delay_Next;
			// The first Check starts the watch and reports false.
			Assert.False(d.Check(500, true));
			Thread.Sleep(700);
			Assert.Equal(0, d.Remaining(500));
			Assert.True(d.Check(500, true));
			// The watch stopped, so this call begins a new interval.
			Assert.False(d.Check(500, true));
			Thread.Sleep(700);
			// Get_And_Celar returns the elapsed milliseconds and resets them, so the next call
			// reads 0.
			Assert.True(d.Get_And_Celar() >= 600);
			Assert.Equal(0, d.Get_And_Celar());
		}
	}
}
