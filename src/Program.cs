/*
 * Entry point that runs the Windows Forms message loop with the main form.
 */
using System;
using System.Windows.Forms;

namespace TestKit
{
	static class Program
	{
		/// <summary>
		/// 应用程序的主入口点。
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Form1());
		}
	}
}
