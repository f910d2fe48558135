/*
 * Event data carrying one message that can be appended, with a timestamp, to Log.txt.
 */
using System;
using System.IO;

namespace TestKit
{
	public delegate void ETEventHandler(object sender, ETEventArgs e);

	public class ETEventArgs : EventArgs
	{
		public string message = "";
		
		public ETEventArgs(string msg) 
		{
			message = msg;
		}

		public void Log()
		{
			StreamWriter sw = null;
			try 
			{
				sw = new StreamWriter("Log.txt",true);
				sw.WriteLine(DateTime.Now.ToString()+" : " + message);
			}
			catch {}
			
			
			// Reached even after a failed write, so a writer that was opened still gets closed.
			if (sw != null)
				sw.Close();
		}
	}
}
