using System;
using System.Net.Sockets;

namespace Print1
{
	/* one open conversation with a printer: its spooler handle and, for a network printer, its socket */
	public class PrinterSocket
	{
		public IntPtr hPrinter;
		public Socket socket;
		public bool bNetwork;
	}
}
