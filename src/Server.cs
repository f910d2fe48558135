/*
 * Wraps a TcpExceedTester as an echo server: every received block is sent straight back to its
 * sender, while connection and byte totals are kept. The constructor wires the tester's four
 * callbacks to private handlers, and each handler raises one ETEventArgs event with a message.
 * Startup, receive and socket errors go out through ErrorOccured and are also logged to file.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExceedTester;

namespace TestKit
{
	#region ESocketServer
	public class Server
	{
		private int 					listenPort;
		// members
		private TcpExceedTester			mTester = null;
		/// <summary>
		/// Changed only through Interlocked, so concurrent connect and disconnect callbacks don't
		/// lose counts.
		/// </summary>
		private int						mConnectionCount = 0;
		private ulong					mDataProcessed = 0;
		/// <summary>
		/// Guards mDataProcessed, because a 64-bit total is not read or written atomically on every
		/// platform.
		/// </summary>
		private ReaderWriterLock		mStatsLock = new ReaderWriterLock();
		// events
		public event			ETEventHandler			Connected;
		public event			ETEventHandler			DisConnected;
		public event			ETEventHandler			Received;
		public event			ETEventHandler			ErrorOccured;
		public event			ETEventHandler			Started;		
		
		// publics
		public Server(int port, int capacity) 
		{
			mTester = new TcpExceedTester(port, capacity);
			listenPort = port;
			mTester.OnConnected = new ClientEvent(this.OnClientConnected);
			mTester.OnDisconnected = new ClientEvent(this.OnClientDisconnected);
			mTester.OnData = new ClientDataEvent(this.OnClientData);			
			mTester.OnError = new ClientErrorEvent(this.OnClientError);
		}

		// start listening
		public void Start()
		{
			try
			{
				mTester.Start();
				
				OnStarted();
			}
			catch
			{
				// A failure to start is reported to subscribers and written to Log.txt, and it is
				// not rethrown.
				ETEventArgs arg = new ETEventArgs("本地网络初始化失败，请重新启动程序！");
				if (ErrorOccured != null)
					ErrorOccured(this, arg);

				arg.Log();
			}
		}

		// stop server and close all connections
		public void Stop()
		{
			try
			{
				GC.Collect();
				mTester.Stop();			
			}
			// 可能已经执行过stop了
			catch
			{
				// After a failure it waits 100 ms and calls itself again, so it returns only once
				// the tester's Stop completes without throwing.
				Thread.Sleep(100);
				this.Stop();
			}
		}
		

		
		// 连接到当前远程服务器的连接数目
		public int ConnectionCount 
		{
			get {
				return mConnectionCount;
			}
		}

		// 已处理的字节总数
		public ulong BytesProcessed
		{
			get {
				ulong total = 0;
				mStatsLock.AcquireReaderLock(Timeout.Infinite);
				total = mDataProcessed;
				mStatsLock.ReleaseReaderLock();
				return total;
			}

		}

		private void OnClientConnected(System.Net.IPEndPoint client)
		{
			Interlocked.Increment(ref mConnectionCount);
			if (Connected != null)
				Connected(this, new ETEventArgs("已经跟"+client.ToString()+"建立起连接！"));
		}

		private void OnClientDisconnected(System.Net.IPEndPoint client)
		{
			Interlocked.Decrement(ref mConnectionCount);

			if (DisConnected != null)
				DisConnected(this, new ETEventArgs("已跟"+client.ToString()+"断开连接！"));
		}

		// 收到数据
		private void OnClientData(IPEndPoint client, byte[] data)
		{
			
			try 
			{
				// 这里用于简单的回带，不作任何数据处理了
				mTester.Send(client, data);
				
				// Counted after the echo send, so a send that throws adds nothing to the total.
				mStatsLock.AcquireWriterLock(Timeout.Infinite);
				mDataProcessed += (ulong)data.Length;
				mStatsLock.ReleaseWriterLock();
				
				if (Received != null)
					Received(this, new ETEventArgs("收到"+data.Length+"字节来自"+client.ToString()+"的数据！"));

			}
			catch
			{			
				// Exceptions from the send, the counter or a Received handler all end here and are
				// reported and logged.
				ETEventArgs arg = new ETEventArgs("接收"+client.ToString()+"数据时发生错误！");
				if (ErrorOccured != null)
					ErrorOccured(this, arg);

				arg.Log();
			}
		}




		private void OnClientError(System.Net.IPEndPoint client, SocketException error)
		{
			// The message includes the SocketError name taken from the exception's
			// SocketErrorCode.
			ETEventArgs arg = new ETEventArgs("与"+client.ToString()+"通信发生错误，Socket错误号为"+error.SocketErrorCode);
			if (ErrorOccured != null)
				ErrorOccured(this, arg);

			arg.Log();
		}


		private void OnStarted()
		{
			ETEventArgs arg = new ETEventArgs("开始监听本地的"+listenPort+"端口");
			if (Started != null)
				Started(this, arg);
		}

		
	}
	#endregion
}
