/*
 * Hosts a Server in a window: the port and capacity fields feed a new Server on Start, every
 * server event is appended as a line to the message list, and a half-second timer polls the
 * server's connection and byte counts into the stats label. Start and Stop toggle each other's
 * Enabled state so only one is clickable at a time.
 */
using System;
using System.Windows.Forms;

namespace TestKit
{
	public class Form1 : Form
	{
		private NumericUpDown	mPort = new NumericUpDown();
		private NumericUpDown	mCapacity = new NumericUpDown();
		private Button			mStart = new Button();
		private Button			mStop = new Button();
		private Label			mStats = new Label();
		private ListBox			mMessages = new ListBox();
		private Timer			mTimer = new Timer();
		private Server			mServer = null;

		public Form1()
		{
			Text = "TestKit";
			Width = 640;
			// Maximum is raised before Value is set, because NumericUpDown defaults to a maximum
			// of 100 and assigning 8000 first would throw.
			mPort.Maximum = 65535;
			mPort.Value = 8000;
			mCapacity.Maximum = 100000;
			mCapacity.Value = 100;
			mStart.Text = "开始";
			mStop.Text = "停止";
			mStop.Enabled = false;
			mStats.AutoSize = true;
			mStart.Click += new EventHandler(OnStartClick);
			mStop.Click += new EventHandler(OnStopClick);
			mTimer.Tick += new EventHandler(OnTimerTick);
			mTimer.Interval = 500;
			mTimer.Start();

			FlowLayoutPanel bar = new FlowLayoutPanel();
			bar.Dock = DockStyle.Top;
			bar.AutoSize = true;
			bar.Controls.AddRange(new Control[] { new Label { Text = "端口", AutoSize = true }, mPort,
				new Label { Text = "最大连接数", AutoSize = true }, mCapacity, mStart, mStop, mStats });
			// The fill list is added before the top-docked bar so the bar claims its strip first
			// and the list takes the remaining space.
			mMessages.Dock = DockStyle.Fill;
			Controls.Add(mMessages);
			Controls.Add(bar);
		}

		private void OnStartClick(object sender, EventArgs e)
		{
			mServer = new Server((int)mPort.Value, (int)mCapacity.Value);
			ETEventHandler handler = new ETEventHandler(OnServerEvent);
			mServer.Connected += handler;
			mServer.DisConnected += handler;
			mServer.Received += handler;
			mServer.ErrorOccured += handler;
			mServer.Started += handler;
			mServer.Start();
			mStart.Enabled = false;
			mStop.Enabled = true;
		}

		private void OnStopClick(object sender, EventArgs e)
		{
			mServer.Stop();
			mStart.Enabled = true;
			mStop.Enabled = false;
		}

		private void OnServerEvent(object sender, ETEventArgs e)
		{
			// BeginInvoke queues the add onto the UI thread without waiting, so handlers raised on
			// other threads can update the list.
			BeginInvoke(new MethodInvoker(delegate { mMessages.Items.Add(e.message); }));
		}

		private void OnTimerTick(object sender, EventArgs e)
		{
			// Nothing is shown until Start has created a server; after Stop the same server's
			// counts are still polled.
			if (mServer != null)
				mStats.Text = "连接数：" + mServer.ConnectionCount + "  已处理字节：" + mServer.BytesProcessed;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			if (mServer != null)
				mServer.Stop();
			base.OnFormClosing(e);
		}
	}
}
