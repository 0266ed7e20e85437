/*
 * xUnit tests of Form1's file, upload, copy and audio-package buttons against the printer the
 * harness runs, plus a direct call to RawPrinterHelper.ReadFromPrinter. Harness.Answer supplies
 * what the form's dialogs are given while its using block is open. Harness.Card maps an a:/ card
 * path to the folder on disk that the printer uses. Wave builds the 16-bit mono sounds that the
 * audio tests pack.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class FilesTests
    {
        [Fact]
        public void CardFilesAreListedPrintedUploadedAndDeleted()
        {
            // 100000 bytes cycling through 251 values, so a lost or doubled byte shifts the rest
            // and fails the comparisons.
            byte[] bytes = Enumerable.Range(0, 100000).Select(i => (byte)(i % 251)).ToArray();
            File.WriteAllBytes(Harness.Card("a:/RenreVo/page.brf"), bytes);
            using (Form1 form = Harness.Open())
            {
                form.Raise("tabFiles", "Enter");
                Assert.Equal(Harness.Printer.Variables["LANGUAGE"], form.Text("textLanguage"));
                int mark = Harness.Output.Length;
                form.Raise("buttonPrintFile");      /* nothing chosen yet: nothing printed */

                form.Raise("buttonFSDirList");
                Assert.Contains("page.brf TYPE=FILE SIZE=100000\r\n", form.Text("textSD_Files"));
                Assert.Contains("firmware TYPE=DIR\r\n", form.Text("textSD_Files"));
                ComboBox files = form.Get<ComboBox>("comboFileSelection");
                files.SelectedItem = "page.brf";

                form.Raise("buttonPrintFile");
                // Exactly one line since the mark shows that the first press printed nothing.
                Assert.Equal("printed card file a:/RenreVo/page.brf (100000 bytes)", Harness.Output.Substring(mark).Trim());

                string saved = Path.Combine(Harness.Temp(), "saved.brf");
                using (Harness.Answer(saved))
                {
                    form.Raise("buttonUpload");
                }
                Assert.Equal(bytes, File.ReadAllBytes(saved));
                Assert.Equal(bytes, RawPrinterHelper.ReadFileFromPrinter(form.Text("comboPrinters"), "a:/RenreVo/page.brf"));
                int port = int.Parse(Environment.GetEnvironmentVariable("PRINT1_PRINTER_PORT"));    /* and no connection is left open */
                // Established or CloseWait would mean the form left its socket open. CloseWait is
                // the state once the printer has closed its end but the form has not.
                Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                    c => c.RemoteEndPoint.Port == port && (c.State == TcpState.Established || c.State == TcpState.CloseWait));

                form.Raise("buttonDelete");
                Assert.False(File.Exists(Harness.Card("a:/RenreVo/page.brf")));
            }
        }

        [Fact]
        public void WithoutAReplyListingShowsErrorAndUploadSavesNothing()
        {
            using (Form1 form = Harness.Open())
            {
                form.Get<ComboBox>("comboPrinters").Items.Add("Gone");
                form.Get<ComboBox>("comboPrinters").SelectedItem = "Gone";   /* not a printer of the spooler's */
                form.Raise("buttonFSDirList");
                // A printer that gives no reply makes the form show the text error in place of a
                // listing.
                Assert.Equal("error", form.Text("textSD_Files"));
                form.Get<ComboBox>("comboFileSelection").Text = "page.brf";
                form.Raise("buttonUpload");     /* no file read: no save dialog */
            }
        }

        [Fact]
        public async Task ReadingANetworkPrinterWithNothingToSendReturnsNothing()
        {
            TcpListener printer = new TcpListener(IPAddress.Loopback, 0);
            printer.Start();
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                socket.Connect(printer.LocalEndpoint);
                // The listener never accepts, yet the connection completes and nothing is ever
                // sent on it. The read has 5 seconds to come back with 0.
                Task<int> read = Task.Run(() => RawPrinterHelper.ReadFromPrinter(new PrinterSocket { bNetwork = true, socket = socket }, new byte[16]));
                Assert.Same(read, await Task.WhenAny(read, Task.Delay(5000)));
                Assert.Equal(0, await read);
            }
            printer.Stop();
        }

        [Fact]
        public void PickedFilesAreCopiedToTheCardFolder()
        {
            string folder = Harness.Temp();
            File.WriteAllText(Path.Combine(folder, "one.brf"), "first\r\n");
            // These bytes include \n, \f, \r and ESC, which the printer's line reader treats
            // specially, so they must arrive unchanged inside the counted download.
            File.WriteAllBytes(Path.Combine(folder, "two.bin"), new byte[] { 0, 10, 12, 13, 27, 255 });
            using (Form1 form = Harness.Open())
            {
                form.Get<TextBox>("textSD_Dir").Text = "a:/RenreVo/firmware";
                using (new FileStream(Path.Combine(folder, "one.brf"), FileMode.Open, FileAccess.Write, FileShare.Read))     /* still open in an editor */
                using (Harness.Answer("\"" + Path.Combine(folder, "one.brf") + "\" \"" + Path.Combine(folder, "two.bin") + "\""))
                {
                    // Both files are given as one answer of quoted paths.
                    form.Raise("buttonCopy");
                }
                // After the copy, the target folder is shown with a trailing slash.
                Assert.Equal("a:/RenreVo/firmware/", form.Text("textSD_Dir"));
            }
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "one.brf")), File.ReadAllBytes(Harness.Card("a:/RenreVo/firmware/one.brf")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "two.bin")), File.ReadAllBytes(Harness.Card("a:/RenreVo/firmware/two.bin")));
        }

        static byte[] Wave(int rate, int frames)
        {
            MemoryStream wav = new MemoryStream();
            BinaryWriter w = new BinaryWriter(wav);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 header bytes that follow it plus the data.
            w.Write(36 + frames * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(rate);
            w.Write(rate * 2);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(frames * 2);
            for (int i = 0; i < frames; i++)
            {
                w.Write((short)(i * 100));
            }
            return wav.ToArray();
        }

        [Fact]
        public void AudioFolderBecomesOnePackage()
        {
            string folder = Path.Combine(Harness.Temp(), "en_US");
            // The 25000 subfolder exists beforehand; the converted copies written into it are
            // compared below.
            Directory.CreateDirectory(Path.Combine(folder, "25000"));
            // a.wav (1000 frames at 50000 Hz) converts to 500 frames, and b.wav (441 frames at
            // 44100 Hz) converts to 250.
            File.WriteAllBytes(Path.Combine(folder, "a.wav"), Wave(50000, 1000));
            File.WriteAllBytes(Path.Combine(folder, "b.wav"), Wave(44100, 441));
            string package = Path.Combine(Harness.Temp(), "en_US.pjl");
            using (Form1 form = Harness.Open())
            using (new FileStream(Path.Combine(folder, "a.wav"), FileMode.Open, FileAccess.Write, FileShare.Read))     /* still open in an editor */
            using (Harness.Answer(folder, package))
            {
                form.Raise("buttonAudio");
            }
            byte[] bytes = File.ReadAllBytes(package);
            // ISO-8859-1 maps each byte to one char, so an index into text is also a byte offset
            // into bytes.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(bytes);
            string beep = "\x1B%-12345X@PJL SERVICE BEEP\n";
            Assert.StartsWith(beep + "@PJL DEFAULT LANGUAGE=en_US\n", text);
            Assert.EndsWith(beep, text);
            // Starts just after the LANGUAGE line.
            int at = text.IndexOf('\n', beep.Length) + 1;
            string[] names = Directory.GetFiles(folder, "*.wav").Select(Path.GetFileName).ToArray();     /* the order they are packed in */
            foreach (string name in names)
            {
                int frames = name == "a.wav" ? 500 : 250;
                int size = 44 + frames * 2;
                string header = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + size + " NAME=\"a:/RenreVo/Audio/en_US/" + name + "\"\n";
                Assert.Equal(header, text.Substring(at, header.Length));
                at += header.Length;
                // Inside each WAV, byte 24 holds the sample rate and byte 40 the data size.
                Assert.Equal(25000, BitConverter.ToInt32(bytes, at + 24));
                Assert.Equal(frames * 2, BitConverter.ToInt32(bytes, at + 40));
                Assert.Equal(bytes.Skip(at).Take(size), File.ReadAllBytes(Path.Combine(folder, "25000", name)));
                at += size;
            }
            // After the last sound, only the closing beep is left.
            Assert.Equal(text.Length - beep.Length, at);
        }

        [Fact]
        public void AudioFolderNotNamedLikeALanguageBuildsNothing()
        {
            string folder = Path.Combine(Harness.Temp(), "sounds");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "a.wav"), Wave(50000, 100));
            string package = Path.Combine(Harness.Temp(), "sounds.pjl");
            using (Form1 form = Harness.Open())
            using (Harness.Answer(folder, package))
            {
                form.Raise("buttonAudio");
            }
            // The folder name sounds is not a language, so no package is written.
            Assert.False(File.Exists(package));
        }
    }
}
