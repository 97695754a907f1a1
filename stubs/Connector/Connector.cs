// Stand-in for the connector that a release's launcher starts. It says which version folder it
// runs from and its process id, then runs until it is closed or ended.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Connector {
	private static void Main() {
		Console.WriteLine("连接器 " + Path.GetFileName(Environment.CurrentDirectory) + " pid " + Process.GetCurrentProcess().Id);
		Thread.Sleep(Timeout.Infinite);
	}
}
