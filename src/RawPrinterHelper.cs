/*
 * Sends raw bytes to Windows print queues through winspool, and reads replies back either over a
 * TCP socket to the host behind a Standard TCP/IP port or through SetPrinterData/GetPrinterData
 * calls on USB ports. The send and begin-read paths open the printer, fetch PRINTER_INFO_2 to
 * check the offline and bidi attribute bits and the port name, and then pick a path.
 * BeginResponseFromPrinter returns a PrinterSocket that holds the open handle and socket;
 * ReadFromPrinter polls it, and EndResponseFromPrinter must close it. ReadFileFromPrinter chains
 * two such sessions to pull a file from the printer with PJL FSUPLOAD. The two table calls bind
 * exports of a driver DLL at run time, and SDCardFile parses a name, type and size out of listing
 * text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;


namespace Print1
{
	// Structure and API declarions:
	public class RawPrinterHelper
	{
		/// <summary>
		/// Serves as seconds in the socket Poll (times 1,000,000 microseconds) and as a loop count
		/// elsewhere; with a pre-decrement test, 5 gives 4 tries in the bidi and FSUPLOAD wait
		/// loops.
		/// </summary>
		private const int READTIMEOUT = 5;		/* 5 seconds */
		/// <summary>
		/// Pause between bidi polls; the network read also uses it as a Poll timeout of 333,000
		/// microseconds.
		/// </summary>
		public const int PJL_DELAY = 333;		/* 333 ms */
		/// <summary>
		/// Type code passed to SetPrinterData when it triggers a bidi query.
		/// </summary>
		private const int REG_BINARY = 3;		/* ReqQueryValueEx types */
		/// <summary>
		/// The same value name is written with SetPrinterData to start a query and then read with
		/// GetPrinterData to collect the reply.
		/// </summary>
		private const string BIDI_ACTION_GET = "Get";
		private const int PRINTER_ALL_ACCESS = 983052;
		private const int PRINTER_ATTRIBUTE_LOCAL = 0x00000040;
		/// <summary>
		/// Bit masks tested against PRINTER_INFO_2.Attributes: an offline printer is refused, and
		/// reads also need the bidi bit set.
		/// </summary>
		private const int PRINTER_ATTRIBUTE_WORK_OFFLINE = 1024;
		private const int PRINTER_ATTRIBUTE_ENABLE_BIDI = 2048;		/* Win95 too */
		/// <summary>
		/// Returned by SendBytesToPrinter when the queue is marked offline.
		/// </summary>
		public const int ERROR_REDIR_PAUSED = 72;
		public const int ERROR_NO_DATA = 232;
		public const int ERROR_SUCCESS = 0;
		/// <summary>
		/// Returned by GetPortHostName when no matching port with a usable host and port is found.
		/// </summary>
		public const int ERROR_INVALID_DATA = 13;
		public const uint PRINTER_ENUM_LOCAL = 0x00000002;
		public const uint PRINTER_ENUM_CONNECTIONS = 0x00000004;

		///
		/// Import of native WIN32 Dll's. Hierfür wird System.Runtime.InteropServices benötigt.
		/// 

		/// OpenPrinter:
		[DllImport("winspool.Drv", EntryPoint="OpenPrinterW",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string szPrinter, out IntPtr hPrinter, ref PRINTER_DEFAULTS pDefault);

		/// <summary>
		/// Overload without defaults, used by SendBytesToPrinter; the ref PRINTER_DEFAULTS overload
		/// is used where PRINTER_ALL_ACCESS is requested.
		/// </summary>
		[DllImport("winspool.Drv", EntryPoint="OpenPrinterW",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true, CallingConvention=CallingConvention.StdCall)]
		public static extern bool OpenPrinter([MarshalAs(UnmanagedType.LPWStr)] string szPrinter, out IntPtr hPrinter, IntPtr pd);

		/// ClosePrinter:
		[DllImport("winspool.Drv", EntryPoint="ClosePrinter",SetLastError=true,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool ClosePrinter(IntPtr hPrinter);

		/// StartDocPrinter:
		[DllImport("winspool.Drv", EntryPoint="StartDocPrinterW",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartDocPrinter(IntPtr hPrinter, Int32 level, [In, MarshalAs(UnmanagedType.LPStruct)] DOC_INFO_1 di);

		/// EndDocPrinter:
		[DllImport("winspool.Drv", EntryPoint="EndDocPrinter",SetLastError=true,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndDocPrinter(IntPtr hPrinter);

		/// StartPagePrinter:
		[DllImport("winspool.Drv", EntryPoint="StartPagePrinter",SetLastError=true,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool StartPagePrinter(IntPtr hPrinter);

		/// EndPagePrinter:
		[DllImport("winspool.Drv", EntryPoint="EndPagePrinter",SetLastError=true,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool EndPagePrinter(IntPtr hPrinter);

		/// WritePrinter:
		[DllImport("winspool.Drv", EntryPoint="WritePrinter",SetLastError=true,ExactSpelling=true,CallingConvention=CallingConvention.StdCall)]
		public static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, Int32 dwCount, out Int32 dwWritten);

		/// GetPrinterData:
		[DllImport("winspool.Drv", EntryPoint = "GetPrinterDataW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern uint GetPrinterData(IntPtr hPrinter, string pValueName, out uint pType, byte[] pData, uint nSize, out uint pcbReturned);

		/// SetPrinterData:
		[DllImport("winspool.Drv", EntryPoint = "SetPrinterDataW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern uint SetPrinterData(IntPtr hPrinter, string pValueName, uint pType, byte[] pData, uint nSize);

		/// GetPrinter:
		[DllImport("winspool.Drv", EntryPoint = "GetPrinterW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern bool GetPrinter(IntPtr hPrinter, uint dwLevel, byte[] pPrinter, uint dwBuf, out uint dwNeeded);

		/// EnumPrinters:
		[DllImport("winspool.Drv", EntryPoint = "EnumPrintersW", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
		public static extern bool EnumPrinters(uint Flags, string Name, uint Level, IntPtr pPrinterEnum, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

		/// <summary>
		/// Writes the driver directory path into outPath; both table methods call it with a
		/// 260-character buffer and null server and environment.
		/// </summary>
		[DllImport("winspool.drv")]
		private static extern bool GetPrinterDriverDirectory(StringBuilder pName, StringBuilder pEnv, int Level, [Out] StringBuilder outPath, int bufferSize, ref int Bytes);

		/// <summary>
		/// LoadLibrary, GetProcAddress and FreeLibrary bind the table exports at call time instead
		/// of through DllImport.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern IntPtr LoadLibrary(string dllToLoad);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
		public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

		[DllImport("kernel32.dll")]
		public static extern bool FreeLibrary(IntPtr hModule);

		// structure and delegate definitions
		[StructLayout(LayoutKind.Sequential)]
		public class DOC_INFO_1 
		{
			/// <summary>
			/// Passed to StartDocPrinter as a pointer to this sequential layout; every caller here
			/// leaves the datatype and output file null and the name empty.
			/// </summary>
			[ MarshalAs( UnmanagedType.LPWStr)]
			public string pDocName;

			[ MarshalAs(UnmanagedType.LPWStr)]
			public string pOutputFile;

			[MarshalAs(UnmanagedType.LPWStr)]
			public string pDataType;
		}

		/// <summary>
		/// Filled with PRINTER_ALL_ACCESS and zero pointers before each OpenPrinter call that takes
		/// defaults.
		/// </summary>
		public struct PRINTER_DEFAULTS
		{
			public IntPtr pDatatype;
			public IntPtr pDevMode;
			public int DesiredAccess;
		}

		/// <summary>
		/// Field order must match the native level-2 record, because PtrToStructure reads it
		/// straight from the GetPrinter buffer; only pPortName and Attributes are used here.
		/// </summary>
		public struct PRINTER_INFO_2
		{
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pServerName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrinterName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pShareName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPortName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDriverName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pComment;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pLocation;
			public IntPtr pDevMode;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pSepFile;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrintProcessor;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDatatype;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public uint Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		public struct PRINTER_INFO_4
		{
			public string pPrinterName;
			public string pServerName;
			public uint Attributes;
		}

		/// DllExportParseTable
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int DllExportParseTable(IntPtr hWnd, short[] szPath, byte[] b, int dwSize);

		/// DllExportLoadTable
		[UnmanagedFunctionPointer(CallingConvention.StdCall)]
		private delegate int DllExportLoadTable(IntPtr hWnd, short[] szPn, short[] szPath, Int32 table);

		/// <summary>
		/// Runs a full begin/end cycle, so the reply lands in inBuffer and its length in
		/// cbReturned; the return value is always 0, whatever happened.
		/// </summary>
		public static Int32 ReadFromPrinter(string szPrinterName, byte[] outBuffer, byte[] inBuffer, out Int32 cbReturned)
		{
			PrinterSocket ps;

			ps = BeginResponseFromPrinter(szPrinterName, outBuffer, inBuffer, out cbReturned);
			if (ps != null)
				EndResponseFromPrinter(ps);
			return 0;
		}

		// SendBytesToPrinter()
		// When the function is given a printer name and an unmanaged array
		// of bytes, the function sends those bytes to the print queue.
		// Returns 0 on success, otherwise an error code.
		public static Int32 SendBytesToPrinter(string szPrinterName, IntPtr pBytes, Int32 dwCount)
		{
			Int32 err = ERROR_SUCCESS;
			Int32 dwWritten = 0;
			IntPtr hPrinter = new IntPtr(0);
			DOC_INFO_1 di = new DOC_INFO_1();

			di.pDocName = "";
			di.pDataType = null;
			di.pOutputFile = null;
			
			try {
				// Opens with no defaults; a failed open yields the Win32 error from
				// GetLastWin32Error.
				if (OpenPrinter(szPrinterName.Normalize(), out hPrinter, IntPtr.Zero))
				{
					uint dwNeeded;
					// The first call passes no buffer only to learn the size in dwNeeded; the
					// second call fills a buffer of that size.
					GetPrinter(hPrinter, 2, null, 0, out dwNeeded);

					byte[] myPrinter = new byte[dwNeeded];
					GetPrinter(hPrinter, 2, myPrinter, dwNeeded, out dwNeeded);

					PRINTER_INFO_2 who = new PRINTER_INFO_2();
					// PtrToStructure needs an unmanaged pointer, so the bytes are copied into
					// CoTaskMem; Attributes is read out before that memory is freed.
					IntPtr pWho = Marshal.AllocCoTaskMem((int)dwNeeded);
					Marshal.Copy(myPrinter, 0, pWho, (int)dwNeeded);
					who = (PRINTER_INFO_2)Marshal.PtrToStructure(pWho, who.GetType());
					uint attributes = who.Attributes;
					Marshal.FreeCoTaskMem(pWho);

					// An offline queue returns 72 without writing anything.
					if ((attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) == PRINTER_ATTRIBUTE_WORK_OFFLINE)
					{
						ClosePrinter(hPrinter);
						return ERROR_REDIR_PAUSED;
					}

					string szPort = who.pPortName;
					// Ports whose names begin with FILE return 71; a port name shorter than four
					// characters throws here, and the catch turns that into 23.
					if (szPort.Substring(0,4) == "FILE")
					{
						ClosePrinter(hPrinter);
						return 71;
					}

					// Writes the bytes as one document with no page calls; EndDocPrinter still
					// runs after a failed write, so the job is closed while the write error is
					// kept.
					if (StartDocPrinter(hPrinter, 1, di))
					{
						// Write your bytes.
						if (!WritePrinter(hPrinter, pBytes, dwCount, out dwWritten))
						{
							err = Marshal.GetLastWin32Error();
						}
						EndDocPrinter(hPrinter);
					}
					else
					{
						err = Marshal.GetLastWin32Error();
					}
					ClosePrinter(hPrinter);
				}
				else
				{
					err = Marshal.GetLastWin32Error();
				}
			}
			catch { err = 23; }
			// 0 on success, otherwise a Win32 error code or one of the fixed codes 71, 72 or 23.
			return err;
		}

		// SendBytesToPrinter()
		// When the function is given a printer name and a byte[], the
		// function copies the byte[] into an unmanaged array and then
		// sends those bytes to the print queue.
		// Returns 0 on success, otherwise an error code.
		public static Int32 SendBytesToPrinter(string szPrinterName, byte[] bts)
		{
			Int32 ret;
			// Copies the managed array into HGlobal memory for the pointer overload and frees it
			// once the send returns.
			IntPtr pUnmanagedBytes = Marshal.AllocHGlobal(bts.Length);
			Marshal.Copy(bts, 0, pUnmanagedBytes, bts.Length);
			ret = SendBytesToPrinter(szPrinterName, pUnmanagedBytes, bts.Length);
			Marshal.FreeHGlobal(pUnmanagedBytes);
			return ret;
		}

		// SendFileToPrinter()
		// When the function is given a file name and a printer name,
		// the function reads the contents of the file and sends the
		// contents to the printer.
		// Presumes that the file contains printer-ready data.
		// Shows how to use the SendBytesToPrinter function.
		// Returns 0 on success, otherwise an error code.
		public static Int32 SendFileToPrinter(string szPrinterName, string szFileName)
		{
			// Open the file.
			FileStream fs = new FileStream(szFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			// Create a BinaryReader on the file.
			BinaryReader br = new BinaryReader(fs);
			Byte[] bytes;
			IntPtr pUnmanagedBytes = new IntPtr(0);
			// The whole file is read into memory at once, so its length must fit in an int.
			int nLength = (int)fs.Length;

			// Read contents of the file into the array.
			bytes = br.ReadBytes( nLength );
			// Allocate some unmanaged memory for those bytes.
			pUnmanagedBytes = Marshal.AllocCoTaskMem(nLength);
			// Copy the managed byte array into the unmanaged array.
			Marshal.Copy(bytes, 0, pUnmanagedBytes, nLength);
			// Send the unmanaged bytes to the printer.
			Int32 err = SendBytesToPrinter( szPrinterName, pUnmanagedBytes, nLength );
			// Free the unmanaged memory that you allocated earlier.
			Marshal.FreeCoTaskMem(pUnmanagedBytes);
			// The stream is disposed only after the bytes have been sent and the unmanaged copy
			// freed.
			fs.Dispose();
			return err;
		}

		// Takes a string, converts it to ANSI text and sends it to the printer.
		public static Int32 SendStringToPrinter(string szPrinterName, string szString)
		{
			IntPtr pBytes;
			Int32 dwCount;

			// An empty string returns success without opening the printer.
			if (szString.Length <= 0) return 0;

			// How many characters are in the string? 
			dwCount = szString.Length;

			// Assume that the printer is expecting ANSI text, and then convert
			// the string to ANSI text.
			pBytes = Marshal.StringToCoTaskMemAnsi(szString);

			// Send the converted ANSI string to the printer.
			Int32 err = SendBytesToPrinter(szPrinterName, pBytes, dwCount);
			// Frees the ANSI copy made by StringToCoTaskMemAnsi once the send has returned.
			Marshal.FreeCoTaskMem(pBytes);
			return err;
		}

		/// <summary>
		/// True only when the printer opens with full access, is not offline, has bidi enabled and
		/// its port resolves in the Standard TCP/IP port registry; hostname and port are filled
		/// only in that case.
		/// </summary>
		public static Boolean IsNetworkPrinter(string szPrinterName, out string hostname, out int port)
		{
			IntPtr hPrinter = new IntPtr(0);
			PRINTER_DEFAULTS pdef = new PRINTER_DEFAULTS();
			bool b = false;

			port = 0;
			hostname = "";
			pdef.DesiredAccess = PRINTER_ALL_ACCESS;
			pdef.pDatatype = IntPtr.Zero;
			pdef.pDevMode = IntPtr.Zero;

			if (OpenPrinter(szPrinterName, out hPrinter, ref pdef))
			{
				uint dwNeeded;
				GetPrinter(hPrinter, 2, null, 0, out dwNeeded);
				byte[] myPrinter = new byte[dwNeeded];
				GetPrinter(hPrinter, 2, myPrinter, dwNeeded, out dwNeeded);

				PRINTER_INFO_2 who = new PRINTER_INFO_2();
				IntPtr pWho = Marshal.AllocCoTaskMem((int)dwNeeded);
				Marshal.Copy(myPrinter, 0, pWho, (int)dwNeeded);
				who = (PRINTER_INFO_2)Marshal.PtrToStructure(pWho, who.GetType());
				int attributes = (int)who.Attributes;
				Marshal.FreeCoTaskMem(pWho);

				// Returns false before any registry lookup when the printer is offline or lacks
				// bidi.
				if ( ((attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) == PRINTER_ATTRIBUTE_WORK_OFFLINE) ||
					((attributes & PRINTER_ATTRIBUTE_ENABLE_BIDI) != PRINTER_ATTRIBUTE_ENABLE_BIDI))
				{
					ClosePrinter(hPrinter);
					return b;
				}
		
				ClosePrinter(hPrinter);

				// GetPortHostName runs after the handle is closed, since it needs only the port
				// name.
				b = (RawPrinterHelper.GetPortHostName(who.pPortName, out hostname, out port) == RawPrinterHelper.ERROR_SUCCESS);
			}
			return b;
		}

		/// <summary>
		/// Encodes the command as ASCII, collects up to 64 KiB of reply and decodes the first
		/// cbReturned bytes; no reply yields an empty string.
		/// </summary>
		public static string GetResponseFromPrinter(string szPrinterName, string szString)
		{
			Int32 cbReturned = 0;
			PrinterSocket ps;
			byte[] outBuffer = Encoding.ASCII.GetBytes(szString);
			byte[] inBuffer = new byte[65536];

			ps = BeginResponseFromPrinter(szPrinterName, outBuffer, inBuffer, out cbReturned);

			if (ps != null)
				EndResponseFromPrinter(ps);

			return Encoding.ASCII.GetString(inBuffer, 0, cbReturned);
		}

		/// <summary>
		/// Same exchange into a caller-supplied buffer; returns the reply length, 0 when nothing
		/// came back.
		/// </summary>
		public static Int32 GetResponseFromPrinter(string szPrinterName, string szString, byte[] inBuffer)
		{
			Int32 cbReturned = 0;
			PrinterSocket ps;
			byte[] outBuffer = Encoding.ASCII.GetBytes(szString);

			ps = BeginResponseFromPrinter(szPrinterName, outBuffer, inBuffer, out cbReturned);
			if (ps != null)
				EndResponseFromPrinter(ps);

			return cbReturned;
		}

		/// <summary>
		/// Closes whichever of socket and handle is set; the handle is the one
		/// BeginResponseFromPrinter opened.
		/// </summary>
		public static void EndResponseFromPrinter( PrinterSocket ps )
		{
			if (ps.socket != null)
				ps.socket.Close();
			if (ps.hPrinter != IntPtr.Zero)
				ClosePrinter( ps.hPrinter );
		}

		/// <summary>
		/// Returns null when the open fails, the printer is offline, bidi is off, or the port is
		/// neither a network port nor a USB port; otherwise the handle stays open inside the
		/// PrinterSocket and must be released with EndResponseFromPrinter.
		/// </summary>
		public static PrinterSocket BeginResponseFromPrinter(string szPrinterName, byte[] outBuffer, byte[] inBuffer, out Int32 cbReturned)
		{
			IntPtr hPrinter = new IntPtr(0);
			PRINTER_DEFAULTS pdef = new PRINTER_DEFAULTS();

			cbReturned = 0;
			pdef.DesiredAccess = PRINTER_ALL_ACCESS;
			pdef.pDatatype = IntPtr.Zero;
			pdef.pDevMode = IntPtr.Zero;

			if (OpenPrinter(szPrinterName, out hPrinter, ref pdef))
			{
				uint dwNeeded;
				GetPrinter(hPrinter, 2, null, 0, out dwNeeded);
				byte[] myPrinter = new byte[dwNeeded];
				GetPrinter(hPrinter, 2, myPrinter, dwNeeded, out dwNeeded);

				PRINTER_INFO_2 who = new PRINTER_INFO_2();
				IntPtr pWho = Marshal.AllocCoTaskMem((int)dwNeeded);
				Marshal.Copy(myPrinter, 0, pWho, (int)dwNeeded);
				who = (PRINTER_INFO_2)Marshal.PtrToStructure(pWho, who.GetType());
				int attributes = (int)who.Attributes;
				Marshal.FreeCoTaskMem(pWho);

				if ( ((attributes & PRINTER_ATTRIBUTE_WORK_OFFLINE) == PRINTER_ATTRIBUTE_WORK_OFFLINE) ||
					((attributes & PRINTER_ATTRIBUTE_ENABLE_BIDI) != PRINTER_ATTRIBUTE_ENABLE_BIDI))
				{
					ClosePrinter(hPrinter);
					return null;
				}

				PrinterSocket ps = new PrinterSocket();
				string hostname = "";
				// IsNetworkPrinter sets port to 0 before anything else, so this 9100 is
				// overwritten before it is used.
				int port = 9100;

				ps.hPrinter = hPrinter;
				// IsNetworkPrinter opens the printer a second time with its own handle and closes
				// it before returning.
				ps.bNetwork = IsNetworkPrinter(szPrinterName, out hostname, out port);
				if (ps.bNetwork )
				{
					// On the network path the outBuffer send and the single reply both happen
					// inside BeginResponseFromNetwork; the socket is null when resolving or
					// connecting fails, but ps is still returned with the handle open.
					ps.socket = BeginResponseFromNetwork(hostname, port, outBuffer, inBuffer, out cbReturned);
					return ps;
				}

				// Local Printer
				if (who.pPortName.Substring(0,3) != "USB")
				{
					ClosePrinter(hPrinter);
					return null;
				}

				if (outBuffer != null)
				{
					DOC_INFO_1 di = new DOC_INFO_1();

					di.pDocName = "";
					di.pDataType = null;
					di.pOutputFile = null;

					// The command goes out as its own one-document raw job before any reply is
					// polled.
					if (StartDocPrinter(hPrinter, 1, di))
					{
						Int32 dwWritten;
						IntPtr pUnmanagedBytes = Marshal.AllocHGlobal(outBuffer.Length);
						Marshal.Copy(outBuffer, 0, pUnmanagedBytes, outBuffer.Length);
						WritePrinter(hPrinter, pUnmanagedBytes, outBuffer.Length, out dwWritten);
						Marshal.FreeHGlobal(pUnmanagedBytes);
						EndDocPrinter(hPrinter);
					}
				}
				if (inBuffer != null)
				{
					// With count 5 and a pre-decrement test the loop runs 4 times; each pass
					// triggers the query, waits 333 ms and then reads, so it gives up after about
					// 1.3 seconds.
					int count = READTIMEOUT;
					while ((--count) > 0)
					{
						uint type = REG_BINARY;
						uint result = SetPrinterData(hPrinter, BIDI_ACTION_GET, type, inBuffer, 0);
						System.Threading.Thread.Sleep(PJL_DELAY);
						if(result == 0)
						{
							uint nSize = (uint)inBuffer.Length;
							uint pcbReturned = 0;
							result = GetPrinterData(hPrinter, BIDI_ACTION_GET, out type, inBuffer, nSize, out pcbReturned);
							cbReturned = (int)pcbReturned;
							if (pcbReturned > 0)
							{
								// Zero-terminates just past the reply when there is room, so
								// readers that stop at a zero byte see only this reply.
								if (cbReturned < inBuffer.Length)
									inBuffer[cbReturned] = 0;
								break;
							}
						}
					}
				}
				return ps;
			}
			return null;
		}

		public static byte[] ReadFileFromPrinter( string szPrinterName, string filePath )
		{
			byte[] ret;
			Int32 len;

			// A null or empty printer name returns null before any printer is opened.
			if (szPrinterName == null || szPrinterName.Length <= 0) return (null);

			// Sent first in its own session; the three reads after it drain whatever the printer
			// answers, and their results are discarded.
			string off = "\x001B%-12345X@PJL USTATUSOFF\r\n";
			int p;

			byte[] inBuffer = new byte[65536];

			// Removing quotes, CR and LF keeps the path from ending the quoted NAME value or the
			// command line early.
			string safePath = (filePath ?? "").Replace("\"", "").Replace("\r", "").Replace("\n", "");
			string cmd = "@PJL FSUPLOAD NAME=\"" + safePath + "\"\r\n";
			PrinterSocket ps = BeginResponseFromPrinter(szPrinterName, Encoding.ASCII.GetBytes(off), null, out len);
			if (ps == null) return (null);
			len = ReadFromPrinter(ps, inBuffer);
			len = ReadFromPrinter(ps, inBuffer);
			len = ReadFromPrinter(ps, inBuffer);
			EndResponseFromPrinter(ps);

			byte[] command = Encoding.ASCII.GetBytes(cmd);
			ps = BeginResponseFromPrinter(szPrinterName, command, null, out len);
			if (ps == null) return (null);
			len = 0;
			int readtimeout = READTIMEOUT;
			// Polls up to 4 times, 333 ms apart, for a read that contains "PJL FSUPLOAD"; if none
			// arrives, len stays 0 and the method returns null further down.
			while ((--readtimeout) != 0)
			{
				Thread.Sleep(PJL_DELAY);  /*current data might be garbage */
				int t = ReadFromPrinter(ps, inBuffer);
				string str = Encoding.ASCII.GetString(inBuffer, 0, t);
				if (str.Length > 0 && str.IndexOf("PJL FSUPLOAD") >= 0)
				{
					len = t;
					break;
				}
			}

			int filesize = 0;
			int filestart = 0;
			// This loop runs at most once, because every path through its body either breaks or
			// returns.
			while (len > 0)
			{
				// Only the first cmd.Length * 2 bytes are decoded, so the echoed header must begin
				// within that window.
				string str = Encoding.ASCII.GetString(inBuffer, 0, cmd.Length * 2);
				char[] charSeparators = new char[] { '=', '\r' };
				int i = str.IndexOf("@PJL FSUPLOAD");
				if (i >= 0)
				{
					filestart = i;
					string header = str.Substring(i);
					// A FILEERR in the echoed header ends the session and returns null.
					if (header.Contains("FILEERR"))
					{
						EndResponseFromPrinter(ps);
						return null;
					}
					try
					{
						// Moves filestart just past the header's first newline, so it indexes the
						// first file byte in inBuffer; with the header at 0 and its newline at 40,
						// filestart becomes 41.
						filestart += header.IndexOf("\n") + 1;
						header = header.Substring(0, filestart - i);
						int t;
						t = header.IndexOf("SIZE=");
						if (t > 0)
						{
							// The value after SIZE= runs to the next space; for "SIZE=1234 " this
							// gives 1234. A missing SIZE= or an unparsable value ends in null.
							filesize = Convert.ToInt32(header.Substring(t).Split(' ')[0].Split('=')[1]);
							break;
						}
					}
					catch{}
					EndResponseFromPrinter(ps);
					return null;
				}
				EndResponseFromPrinter(ps);
				return null;
			}
			
			if (filesize <= 0)
			{
				EndResponseFromPrinter(ps);
				return null;
			}

			Int32 readlen = filesize;
			Int32 filepos = 0;
			ret = new byte[filesize];
			// File bytes that arrived with the header are copied first, capped at filesize; with
			// len 100, filestart 41 and filesize 500, 59 bytes are copied and readlen becomes 441.
			if (len > filestart)
			{
				p = len - filestart;
				if (p > filesize)
					p = filesize;
				for (int i = 0; i < p; i++)
				{
					ret[filepos++] = inBuffer[filestart++];
				}

				readlen -= p;
			}

			// Allows 9 consecutive empty reads; any read that returns data resets the count, and
			// bytes never received stay zero at the end of ret.
			int retry = READTIMEOUT * 2;

			while (readlen > 0 && ((--retry) > 0))
			{
				len = ReadFromPrinter(ps, inBuffer);
				if (len > 0)
					retry = READTIMEOUT * 2;
				else
					len = 0;

				// Caps the copy at the bytes still owed, so anything after the file in the same
				// read is dropped.
				if (len > readlen )
					p = readlen;
				else
					p = len;

				for (int i = 0; i < p; i++)
				{
					ret[filepos++] = inBuffer[i];
				}
				readlen -= p;
			}

			EndResponseFromPrinter(ps);
			return ret;
		}

		/// <summary>
		/// Any exception, including a path of 260 or more characters overflowing the array, yields
		/// 23; otherwise the result is whatever the export returns.
		/// </summary>
		public static Int32 ParseTable(string szPath, byte[] inBuffer, uint inSize)
		{
			StringBuilder sb = new StringBuilder(260);
			int i = 0;
			Int32 err = RawPrinterHelper.ERROR_SUCCESS;

			try
			{
				GetPrinterDriverDirectory(null,null, 1, sb, 260, ref i);
				// The DLL is loaded from the 3 subfolder of the printer driver directory that
				// GetPrinterDriverDirectory wrote into sb.
				IntPtr ptr = LoadLibrary(sb.ToString () + "\\3\\vppearllmex.dll");
				DllExportParseTable ParseTable = (DllExportParseTable)Marshal.GetDelegateForFunctionPointer(GetProcAddress(ptr, "DllExportParseTable"), typeof(DllExportParseTable));
				
				// The path goes in as UTF-16 code units inside a zero-filled 260-element array, so
				// it stays null-terminated when it is shorter than 260.
				short[] f = new short[260];
				for (int t = 0; t < szPath.Length; t++)
				{
					f[t] = (short)szPath[t];
				}
				err = ParseTable(IntPtr.Zero, f, inBuffer, (int)inSize);
				FreeLibrary(ptr);
			}
			catch { err = 23; }
			return err;
		}

		/// <summary>
		/// Same binding as ParseTable, but passes the printer name and path as zero-filled 260-unit
		/// arrays together with the table number; any exception yields 23.
		/// </summary>
		public static Int32 LoadTable(string szPrinterName, string szPath, int table)
		{
			StringBuilder sb = new StringBuilder(260);
			int i = 0;
			Int32 err = RawPrinterHelper.ERROR_SUCCESS;

			try
			{
				GetPrinterDriverDirectory(null,null, 1, sb, 260, ref i);
				IntPtr ptr = LoadLibrary(sb.ToString () + "\\3\\vppearllmex.dll");
				DllExportLoadTable LoadTable = (DllExportLoadTable)Marshal.GetDelegateForFunctionPointer(GetProcAddress(ptr, "DllExportLoadTable"), typeof(DllExportLoadTable));
				
				short[] f = new short[260];
				short[] p = new short[260];
				for (int t = 0; t < szPath.Length; t++)
				{
					f[t] = (short)szPath[t];
				}
				for (int t = 0; t < szPrinterName.Length; t++)
				{
					p[t] = (short)szPrinterName[t];
				}

				err = LoadTable (IntPtr.Zero, p, f, table);
				FreeLibrary(ptr);
			}
			catch { err = 23; }
			return err;
		}

		/// <summary>
		/// Matches the port name case-insensitively against the Standard TCP/IP port subkeys and
		/// reads portnumber, then hostname, then ipaddress; a match needs a non-empty host and a
		/// positive port.
		/// </summary>
		public static Int32 GetPortHostName(string szPortName, out string hostname, out int port)
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey ("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Standard TCP/IP Port\\Ports");
			port = 0;
			hostname = "";
			foreach (string SubkeyName in key.GetSubKeyNames())
			{
				if (szPortName.ToLower().Equals(SubkeyName.ToLower()))
				{
					RegistryKey SubKey = key.OpenSubKey (SubkeyName);
					port = (int)SubKey.GetValue("portnumber");
					hostname = (string)SubKey.GetValue("hostname");
					if (hostname.Length > 0 && port > 0)
						return RawPrinterHelper.ERROR_SUCCESS;
					// Falls back to ipaddress when hostname is empty or the port is not positive.
					hostname = (string)SubKey.GetValue("ipaddress");
					if (hostname.Length > 0 && port > 0)
						return RawPrinterHelper.ERROR_SUCCESS;
				}
			}

			return RawPrinterHelper.ERROR_INVALID_DATA;
		}

		/// <summary>
		/// Resolves the host, connects, sends outBuffer, and waits up to READTIMEOUT seconds for a
		/// single Receive; result stays 0 when nothing arrives, and null is returned when resolving
		/// or any socket step fails.
		/// </summary>
		private static Socket BeginResponseFromNetwork(string hostname, int port, byte[] outBuffer, byte[] inBuffer, out int result)
		{
			IPAddress addr = new IPAddress(0);

			result = 0;
			try
			{
				string[] d = hostname.Split('.');
				// A four-part dotted address is built byte by byte; other names go through DNS and
				// use the first address returned.
				if (d.Length == 4 && IPAddress.TryParse(hostname, out addr))
				{
					byte[] hostip = new byte[4];
					Byte.TryParse(d[0], out hostip[0]);
					Byte.TryParse(d[1], out hostip[1]);
					Byte.TryParse(d[2], out hostip[2]);
					Byte.TryParse(d[3], out hostip[3]);
					addr = new IPAddress(hostip);
				}
				else
				{
					IPHostEntry R = Dns.GetHostEntry(hostname);
					addr = R.AddressList[0]; /* We are just using the first one */
				}
			}
			catch (Exception)
			{
				return null;
			}

			IPEndPoint ep = new IPEndPoint(addr, port);
			// Only InterNetwork sockets are created, so the resolved address must be IPv4 or
			// Connect throws and the method returns null.
			Socket s = new Socket(AddressFamily.InterNetwork,SocketType.Stream,ProtocolType.Tcp );
			try
			{
				s.Connect(ep);
				if (outBuffer != null)
					s.Send(outBuffer);
				Console.WriteLine("Socket connected to {0}", s.RemoteEndPoint.ToString());
				if (inBuffer != null && s.Poll(READTIMEOUT * 1000000, SelectMode.SelectRead))	/* no reply in READTIMEOUT: none */
					result = s.Receive(inBuffer, inBuffer.Length, SocketFlags.None);
			}
			catch{ s.Close(); s = null; }
			return s;
		}

		/// <summary>
		/// Network reads wait up to 333 ms and return 0 when nothing is pending or on any socket
		/// error; local reads trigger one bidi query and return its byte count without waiting
		/// between the set and the get.
		/// </summary>
		public static Int32 ReadFromPrinter(PrinterSocket ps, byte[] inBuffer)
		{
			uint type;

			if (ps.bNetwork)
			{
				try
				{
					if (!ps.socket.Poll(PJL_DELAY * 1000, SelectMode.SelectRead))
						return 0;	/* nothing pending */
					return ps.socket.Receive(inBuffer, inBuffer.Length, SocketFlags.None);
				}
				catch{}
				return 0;
			}
			else
			{
				type = REG_BINARY;
				if (SetPrinterData(ps.hPrinter, BIDI_ACTION_GET, type, inBuffer, 0) == 0)
				{
					uint nSize = (uint)inBuffer.Length;
					uint pcbReturned = 0;
					GetPrinterData(ps.hPrinter, BIDI_ACTION_GET, out type, inBuffer, nSize, out pcbReturned);
					return (int)pcbReturned;
				}
				return 0;
			}
		}

		/// <summary>
		/// Counts bytes before the first zero, or the whole array when there is none.
		/// </summary>
		static int strlen(byte[] b)
		{
			int len = 0;
			for (int i = 0; i < b.Length; i++)
			{
				if (b[i] == 0)
					return len;
				len++;
			}
			return len;
		}

		/// <summary>
		/// Keeps reading, with a 333 ms pause before each read, until a read returns no bytes, so
		/// leftover reply data is thrown away.
		/// </summary>
		public static void EmptyPrinterQueue(PrinterSocket ps)
		{
			byte[] inBuffer = new byte[65536];

			/*
			 * when getting a file off the SD card it sometimes leaves bytes
			 * in the printer's buffer, which I interpret to cause our grid 
			 * program to jam.  Hence this routine exists to pad the response 
			 * until we get an empty string, which is sort-of the definition 
			 * of how a read should return, anyway.
			 */
			do
			{
				Thread.Sleep(PJL_DELAY);
			}  while (ReadFromPrinter(ps, inBuffer) != 0);
		}
	}

	/// <summary>
	/// Holds a name, a type code (DIR_TYPE, FILE_TYPE or FOO_TYPE) and a size parsed from a listing
	/// line.
	/// </summary>
	internal class SDCardFile
	{
		private string name;
		public const int DIR_TYPE = 1;
		public const int FILE_TYPE = 2;
		public const int FOO_TYPE = 0;
		private int type;
		private int size;

		public SDCardFile()
		{
			name = "foo";
			type = FOO_TYPE;
			size = 0;
		}

		/// <summary>
		/// Splits on CR, LF and form feed and expects the name, then a field with "=DIR" or
		/// "=FILE", then a field with "=size"; an adjacent CR LF pair produces an empty piece
		/// between them, and fewer than three pieces throw.
		/// </summary>
		public SDCardFile(string str)
		{
			int i;
			string[] splits;
			splits = str.Split(new char[] {'\x0d', '\x0a', '\x0c'});
			name = splits[0];
			string x = splits[1];
			i = x.IndexOf('=');
			string t = x.Substring(i+1);
			type = t.StartsWith("DIR") ? DIR_TYPE : (t.StartsWith("FILE") ? FILE_TYPE : FOO_TYPE);
			x = splits[2];
			i = x.IndexOf('=');
			x = x.Substring(i+1);
			size = 0;
			// A size that does not parse leaves 0.
			Int32.TryParse(x, out size);
		}

		public SDCardFile(string name, int type, int size)
		{
			this.name = name;
			this.type = type;
			this.size = size;
		}

		/// <summary>
		/// Resets to "foo" with no type, then needs "TYPE=" after position 0; for "\"log.txt\"
		/// TYPE=FILE SIZE=42", j is 10, the name is the first 9 characters without quotes
		/// (log.txt), and the size is read 10 characters after the type start, giving 42.
		/// </summary>
		public string Set(string str)
		{
			name = "foo";
			type = FOO_TYPE;
			size = 0;

			int i,j;

			if ((j = str.IndexOf("TYPE=")) > 0)
			{
				name = str.Substring(0, j = j-1).Replace("\"", "");
				// Uses the first '=' in the whole string, so an '=' inside the name would shift
				// where the type is read.
				i = str.IndexOf('=') + 1;
				if (String.Compare(str.Substring(i, 3), "DIR") == 0)
				{
					type = DIR_TYPE;
				}
				else if (String.Compare(str.Substring(i, 4), "FILE") == 0)
				{
					type = FILE_TYPE;
					i += 10;
					string t = str.Substring(i);
					size = 0;
					Int32.TryParse(t, out size);
				}
			}
			return name;
		}

		public string Set(string name, int type, int size)
		{
			this.name = name;
			this.type = type;
			this.size = size;
			return name;
		}

		public int GetFileType()
		{
			return type;
		}

		public string GetName()
		{
			return name;
		}

		public int GetSize()
		{
			return size;
		}
	}
}
