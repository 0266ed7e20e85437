/*
 * Stand-in for the network PJL braille embosser that Print1 services. It is not the printer: it
 * listens on loopback, takes one connection at a time like the printer's single PJL channel, and
 * answers the PJL requests that Print1 sends from its own state: its variables (starting values
 * from printer.txt beside it) and an SD card kept in a folder on disk (a:/ is that folder). What it
 * prints or performs it writes, one line each, to its output. A connection idle for IDLE_MS is closed.
 *
 *   StandInPrinter.exe <port> <card folder> [variables file]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn
{
    public class StandInPrinter
    {
        const int IDLE_MS = 250;
        const string UEL = "\x1B%-12345X";

        public readonly Dictionary<string, string> Variables = new Dictionary<string, string>();
        public readonly string Card;
        readonly TextWriter output;
        readonly TcpListener listener;

        /* the channel's state, kept from one connection to the next */
        readonly List<byte> line = new List<byte>();
        string downloadPath;
        int downloadLeft;
        MemoryStream download;
        StringBuilder job;      /* the page text of the print job under way, or null */
        string jobMediaType;

        public StandInPrinter(int port, string card, string variablesFile, TextWriter output)
        {
            foreach (string entry in File.ReadAllLines(variablesFile))
            {
                int i = entry.IndexOf('=');
                if (i > 0)
                {
                    Variables[entry.Substring(0, i)] = entry.Substring(i + 1);
                }
            }
            Card = card;
            Directory.CreateDirectory(Path.Combine(card, "RenreVo", "firmware"));
            Directory.CreateDirectory(Path.Combine(card, "RenreVo", "Audio"));
            this.output = output;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public static void Main(string[] args)
        {
            string variables = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "printer.txt");
            StandInPrinter printer = new StandInPrinter(int.Parse(args[0]), args[1], variables, Console.Out);
            Console.WriteLine("stand-in printer on 127.0.0.1:" + args[0] + ", card in " + Path.GetFullPath(args[1]));
            printer.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Serve()
        {
            while (true)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch (Exception) { return; }
                using (s)
                {
                    s.ReceiveTimeout = IDLE_MS;
                    byte[] buffer = new byte[65536];
                    int n;
                    try
                    {
                        while ((n = s.Receive(buffer)) > 0)
                        {
                            Feed(buffer, n, s);
                        }
                    }
                    catch (SocketException) { }     /* idle, or gone */
                    lock (this)
                    {
                        if (line.Count > 0)         /* a document ends with its connection */
                        {
                            Line(s);
                        }
                    }
                }
            }
        }

        void Feed(byte[] buffer, int n, Socket s)
        {
            lock (this)
            {
                for (int i = 0; i < n; i++)
                {
                    if (downloadLeft > 0)
                    {
                        int take = Math.Min(downloadLeft, n - i);
                        download.Write(buffer, i, take);
                        downloadLeft -= take;
                        i += take - 1;
                        if (downloadLeft == 0)
                        {
                            Store();
                        }
                    }
                    else if (buffer[i] == '\n')
                    {
                        Line(s);
                    }
                    else
                    {
                        line.Add(buffer[i]);
                    }
                }
            }
        }

        void Line(Socket s)
        {
            string text = Encoding.ASCII.GetString(line.ToArray()).Replace(UEL, "").TrimEnd('\r');
            line.Clear();
            string request = text.TrimStart('\f');
            if (job != null)
            {
                job.Append(request.StartsWith("@PJL") ? text.Substring(0, text.Length - request.Length) : text + "\n");
            }
            if (!request.StartsWith("@PJL"))
            {
                return;
            }
            string[] words = request.Substring(4).Trim().Split(new[] { ' ' }, 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            switch (words[0].ToUpperInvariant())
            {
                case "DINQUIRE":
                case "INQUIRE":
                    string value;
                    Reply(s, request + "\r\n" + (Variables.TryGetValue(argument.ToUpperInvariant(), out value) ? value : "?") + "\r\n\f");
                    break;
                case "DEFAULT":
                    int equals = argument.IndexOf('=');
                    if (equals > 0)
                    {
                        Variables[argument.Substring(0, equals).Trim().ToUpperInvariant()] = argument.Substring(equals + 1).Trim().Trim('"');
                    }
                    break;
                case "ECHO":
                    Reply(s, request + "\r\n\f");
                    break;
                case "INFO":
                    string[] names = argument.ToUpperInvariant() == "NETWORK"
                        ? new[] { "DHCP", "LINK", "IPADDRESS", "SUBNET", "GATEWAY", "MACPHY" }
                        : new[] { "MODEL", "REVDATE", "SERIALNUMBER", "STM8DATE", "FWPRIMARY", "FWSECONDARY" };
                    Reply(s, request + "\r\n" + string.Concat(names.Select(name => name + "=" + Variables[name] + "\r\n")) + "\f");
                    break;
                case "FSDIRLIST":
                    string folder = Local(argument);
                    if (!Directory.Exists(folder))
                    {
                        Reply(s, request + "\r\nFILEERR=3\r\n\f");
                        break;
                    }
                    StringBuilder listing = new StringBuilder(request + "\r\n");
                    foreach (string dir in Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.Ordinal))
                    {
                        listing.Append(Path.GetFileName(dir) + " TYPE=DIR\r\n");
                    }
                    foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        listing.Append(Path.GetFileName(file) + " TYPE=FILE SIZE=" + new FileInfo(file).Length + "\r\n");
                    }
                    Reply(s, listing.Append('\f').ToString());
                    break;
                case "FSUPLOAD":
                    string upload = Local(argument);
                    if (!File.Exists(upload))
                    {
                        Reply(s, request + "\r\nFILEERR=3\r\n\f");
                        break;
                    }
                    byte[] bytes = File.ReadAllBytes(upload);
                    byte[] header = Encoding.ASCII.GetBytes("@PJL FSUPLOAD FORMAT:BINARY NAME=\"" + Name(argument) + "\" OFFSET=0 SIZE=" + bytes.Length + "\r\n");
                    s.Send(header.Concat(bytes).ToArray());
                    break;
                case "FSDOWNLOAD":
                    downloadPath = Local(argument);
                    downloadLeft = int.Parse(Regex.Match(argument, @"SIZE\s*=\s*(\d+)").Groups[1].Value);
                    download = new MemoryStream();
                    if (downloadLeft == 0)
                    {
                        Store();
                    }
                    break;
                case "FSDELETE":
                    string gone = Local(argument);
                    if (File.Exists(gone))
                    {
                        File.Delete(gone);
                    }
                    else if (Directory.Exists(gone) && !Directory.EnumerateFileSystemEntries(gone).Any())
                    {
                        Directory.Delete(gone);
                    }
                    break;
                case "SET":
                    Match set = Regex.Match(argument, @"^(\w+)\s*=\s*(.*)$");
                    if (set.Groups[1].Value.ToUpperInvariant() == "MEDIATYPE")
                    {
                        jobMediaType = set.Groups[2].Value.Trim();
                    }
                    else if (set.Groups[1].Value.ToUpperInvariant() == "TEMPFILE")
                    {
                        string print = Local(argument);
                        output.WriteLine(File.Exists(print)
                            ? "printed card file " + Name(argument) + " (" + new FileInfo(print).Length + " bytes)"
                            : "no card file " + Name(argument) + " to print");
                    }
                    break;
                case "SERVICE":
                    output.WriteLine("performed SERVICE " + argument.ToUpperInvariant());
                    break;
                case "JOB":
                    job = new StringBuilder();
                    jobMediaType = "";
                    break;
                case "EOJ":
                    if (job != null)
                    {
                        string[] pages = job.ToString().Split('\f').Where(page => page.Trim().Length > 0).ToArray();
                        output.WriteLine("printed job MEDIATYPE=" + jobMediaType + " PAGES=" + pages.Length + " CELLS=" + string.Join(",", pages.Select(page => page.Count(c => c != ' ' && c != '\n'))));
                        job = null;
                    }
                    break;
            }
        }

        void Store()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(downloadPath));
            File.WriteAllBytes(downloadPath, download.ToArray());
            download = null;
        }

        void Reply(Socket s, string reply)
        {
            s.Send(Encoding.ASCII.GetBytes(reply));
        }

        /* the card path a request names: its first quoted text (NAME="..." or TEMPFILE="...") */
        static string Name(string argument)
        {
            return Regex.Match(argument, "\"([^\"]*)\"").Groups[1].Value;
        }

        /* the card path a:/x/y as a path under the card's folder */
        string Local(string argument)
        {
            string name = Regex.Replace(Name(argument), "^[aA]:", "").Trim('/');
            return Path.Combine(Card, name.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
