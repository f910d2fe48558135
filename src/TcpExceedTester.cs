/*
 * Runs a TCP listener that admits a capped number of clients, giving each accepted socket its own
 * background receive thread and reporting connects, data, errors and disconnects through public
 * delegate fields. The accept thread, receive threads and Stop share the endpoint-to-socket map
 * under its lock. Drop removes an entry under that lock before closing it, so a client is closed
 * and reported disconnected once, whichever path reaches it first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExceedTester
{
	public delegate void ClientEvent(IPEndPoint client);
	public delegate void ClientDataEvent(IPEndPoint client, byte[] data);
	public delegate void ClientErrorEvent(IPEndPoint client, SocketException error);

	public class TcpExceedTester
	{
		public ClientEvent OnConnected;
		public ClientEvent OnDisconnected;
		public ClientDataEvent OnData;
		public ClientErrorEvent OnError;
		private int mPort;
		private int mCapacity;
		private Socket mListener = null;
		private Dictionary<IPEndPoint, Socket> mClients = new Dictionary<IPEndPoint, Socket>();

		public TcpExceedTester(int port, int capacity)
		{
			mPort = port;
			mCapacity = capacity;
		}

		public void Start()
		{
			Socket listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listener.Bind(new IPEndPoint(IPAddress.Any, mPort));
			listener.Listen(100);
			mListener = listener;
			new Thread(() => Accept(listener)) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			if (mListener != null)
				mListener.Close();
			mListener = null;
			List<IPEndPoint> clients;
			lock (mClients)
				clients = new List<IPEndPoint>(mClients.Keys);
			foreach (IPEndPoint client in clients)
				Drop(client);
		}

		public void Send(IPEndPoint client, byte[] data)
		{
			Socket socket;
			lock (mClients)
				socket = mClients[client];
			socket.Send(data);
		}

		private void Accept(Socket listener)
		{
			try
			{
				while (true)
				{
					Socket socket = listener.Accept();
					IPEndPoint client;
					try
					{
						client = (IPEndPoint)socket.RemoteEndPoint;
					}
					catch (SocketException)
					{
						socket.Close();
						continue;
					}
					lock (mClients)
					{
						// With capacity 1 and one client held, Count is 1, so the next socket is
						// closed at once and no connect is reported.
						if (mClients.Count >= mCapacity)
						{
							socket.Close();
							continue;
						}
						mClients[client] = socket;
					}
					if (OnConnected != null)
						OnConnected(client);
					new Thread(() => Receive(socket, client)) { IsBackground = true }.Start();
				}
			}
			// 监听已被Stop关闭
			catch {}
		}

		private void Receive(Socket socket, IPEndPoint client)
		{
			byte[] buffer = new byte[8192];
			try
			{
				int count;
				while ((count = socket.Receive(buffer)) > 0)
				{
					// Each chunk is copied into an exact-length array because the 8192-byte buffer
					// is reused by the next Receive.
					byte[] data = new byte[count];
					Array.Copy(buffer, data, count);
					if (OnData != null)
						OnData(client, data);
				}
			}
			catch (SocketException e)
			{
				bool open;
				// An error is reported only while the client is still in the map; once Stop has
				// dropped it, the exception from its closed socket stays silent.
				lock (mClients)
					open = mClients.ContainsKey(client);
				if (open && OnError != null)
					OnError(client, e);
			}
			catch (ObjectDisposedException) {}
			Drop(client);
		}

		private void Drop(IPEndPoint client)
		{
			Socket socket;
			lock (mClients)
			{
				if (!mClients.TryGetValue(client, out socket))
					return;
				mClients.Remove(client);
			}
			socket.Close();
			if (OnDisconnected != null)
				OnDisconnected(client);
		}
	}
}
