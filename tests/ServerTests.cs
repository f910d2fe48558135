/*
 * Exercises Server over loopback: each test starts a server whose events all append their message
 * text to one concurrent queue, drives it with TcpClient connections, and polls the queue and
 * counters until the expected state appears or about five seconds pass. Assertions match message
 * substrings rather than whole lines.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TestKit.Tests
{
	public class ServerTests
	{
		private int mPort;
		private Server mServer;
		private ConcurrentQueue<string> mMessages = new ConcurrentQueue<string>();

		private void Start(int capacity)
		{
			// A free port is found once by binding port 0 and reading what the system assigned;
			// later Start calls in the same test reuse it, which puts the second server on an
			// occupied port.
			if (mPort == 0)
			{
				TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				mPort = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			mServer = new Server(mPort, capacity);
			ETEventHandler handler = (sender, e) => mMessages.Enqueue(e.message);
			mServer.Connected += handler;
			mServer.DisConnected += handler;
			mServer.Received += handler;
			mServer.ErrorOccured += handler;
			mServer.Started += handler;
			mServer.Start();
		}

		private TcpClient Connect()
		{
			return new TcpClient("127.0.0.1", mPort) { ReceiveTimeout = 5000 };
		}

		private static string Echo(TcpClient client, string text)
		{
			byte[] data = Encoding.ASCII.GetBytes(text);
			client.GetStream().Write(data, 0, data.Length);
			// The send buffer is reused for the reply, and one Read returns whatever has arrived,
			// which for these short strings is expected to be the whole echo.
			return Encoding.ASCII.GetString(data, 0, client.GetStream().Read(data, 0, data.Length));
		}

		private static bool Until(Func<bool> done)
		{
			// Polls up to 100 times at 50 ms, about five seconds, then checks once more so the
			// result reflects the final state.
			for (int i = 0; i < 100 && !done(); i++)
				Thread.Sleep(50);
			return done();
		}

		private bool Seen(string part)
		{
			return Until(() => Array.Exists(mMessages.ToArray(), m => m.Contains(part)));
		}

		[Fact]
		public void EchoesEachClientAndCounts()
		{
			Start(10);
			Assert.True(Seen("开始监听本地的" + mPort));
			TcpClient a = Connect();
			TcpClient b = Connect();
			Assert.Equal("hello", Echo(a, "hello"));
			Assert.Equal("abc", Echo(b, "abc"));
			// Five bytes from a plus three from b make 8.
			Assert.True(Until(() => mServer.BytesProcessed == 8));
			Assert.Equal(2, mServer.ConnectionCount);
			Assert.True(Seen("收到5字节"));
			a.Close();
			Assert.True(Until(() => mServer.ConnectionCount == 1));
			Assert.True(Seen("断开连接"));
			mServer.Stop();
		}

		[Fact]
		public void StartOnTakenPortReportsAndLogs()
		{
			Start(10);
			Server first = mServer;
			// The log's line count is taken before the failing start, so exactly one new line is
			// expected from it.
			int lines = File.Exists("Log.txt") ? File.ReadAllLines("Log.txt").Length : 0;
			Start(10);
			first.Stop();
			Assert.True(Seen("本地网络初始化失败"));
			Assert.Single(mMessages.ToArray(), m => m.Contains("开始监听"));
			Assert.Equal(lines + 1, File.ReadAllLines("Log.txt").Length);
		}

		[Fact]
		public void StopClosesEveryClient()
		{
			Start(10);
			TcpClient a = Connect();
			TcpClient b = Connect();
			Assert.True(Until(() => mServer.ConnectionCount == 2));
			mServer.Stop();
			Assert.Equal(0, a.GetStream().Read(new byte[1], 0, 1));
			Assert.Equal(0, b.GetStream().Read(new byte[1], 0, 1));
			Assert.Equal(0, mServer.ConnectionCount);
			mServer.Stop();
		}

		[Fact]
		public void RefusesClientsBeyondCapacity()
		{
			Start(1);
			TcpClient a = Connect();
			TcpClient b = Connect();
			Assert.Equal(0, b.GetStream().Read(new byte[1], 0, 1));
			Assert.Equal("x", Echo(a, "x"));
			Assert.Equal(1, mServer.ConnectionCount);
			Assert.Single(mMessages.ToArray(), m => m.Contains("建立起连接"));
			mServer.Stop();
		}

		[Fact]
		public void ResetClientReportsSocketError()
		{
			Start(10);
			TcpClient client = Connect();
			Assert.True(Until(() => mServer.ConnectionCount == 1));
			// A zero linger timeout makes Close reset the connection instead of ending it
			// gracefully, which the server is expected to report as ConnectionReset.
			client.Client.LingerState = new LingerOption(true, 0);
			client.Client.Close();
			Assert.True(Seen("Socket错误号为ConnectionReset"));
			Assert.True(Until(() => mServer.ConnectionCount == 0));
			mServer.Stop();
		}
	}
}
