/*
 * A Windows Forms service tool that talks to one printer, chosen from the spooler list, by sending
 * PJL command strings through RawPrinterHelper and reading the replies. Values are read mostly
 * through DINQUIRE, or INQUIRE for live network values, which retries a query and returns the
 * second line of the reply. Values are written as "@PJL DEFAULT name=value" strings, and the
 * handler usually reads the stored value back into its box afterwards. Form1_Load fills the
 * printer list, and selecting the first entry sets szPrinterName, which every later send and query
 * uses. Tab-enter handlers and change events set shared flags, such as the solenoid and network
 * fields, that later button handlers read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Security.Principal;
using ColumbiaToolbox;

namespace Print1
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Besides sizing the solenoid box list and limiting how many values are parsed, this count
        /// sets the DINQUIRE and INQUIRE retry loops. The counter starts at 13 and is decremented
        /// before each test, so they make 12 attempts.
        /// </summary>
        const int MAX_SOLENOID = 13;    /* textSolenoid00 to textSolenoid12 */
        /// <summary>
        /// Used only by the skew calibration, which sleeps this long between writing SKEW and
        /// reading it back.
        /// </summary>
        const int PJL_DELAY = RawPrinterHelper.PJL_DELAY;   /* wait as RawPrinterHelper does */

        /// <summary>
        /// Stays empty until a printer is selected. Every command, query and download in the form
        /// is addressed to this name.
        /// </summary>
        string szPrinterName = "";
        /// <summary>
        /// Becomes true only after the first getSolenoidValues call has filled the boxes, so the
        /// text changes made by that first fill do not count as user edits. Later reads happen with
        /// the flag already true, so refilled boxes do mark a change.
        /// </summary>
        bool haveSolenoidValues = false;
        /// <summary>
        /// Set by the solenoid TextChanged handler and cleared by Apply. Apply sends the SOLENOID
        /// timings only while this is true.
        /// </summary>
        bool bSolenoidChanged = false;
        /// <summary>
        /// Set on the first entry to the Service tab, so the variable list is filled once and not
        /// appended again on later visits.
        /// </summary>
        bool haveServiceVariables = false;
        /// <summary>
        /// Computed once from the current Windows user. It gates the serial number Update mode and
        /// the MAC address write.
        /// </summary>
        bool haveAdminRight = false;
        /// <summary>
        /// 1 when the last INFO NETWORK reply had a LINK line other than LINK=OFF. tabNetwork_Enter
        /// resets it to 0 before querying. Switching to DHCP reads live INQUIRE values only while
        /// this is 1.
        /// </summary>
        int iNetworkUp = 0;
        /// <summary>
        /// 1 when the reply says DHCP=ON. Its default of 1, restored on each Network tab entry,
        /// makes a reply without a DHCP line select the DHCP radio button.
        /// </summary>
        int iNetworkDHCP = 1;

        public Form1()
        {
            InitializeComponent();
            // Checks whether the current Windows identity is in the built-in Administrators role.
            // The result is never refreshed while the form is open.
            haveAdminRight = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// fills the printer list with the spooler's printers and chooses the first.
        /// </summary>
        void initPrintersComboBox()
        {
            // Both counts are filled by EnumPrinters: the byte size the buffer must have and the
            // number of entries written into it.
            uint cbNeeded, cReturned;
            // Lists local printers and printer connections together.
            uint flags = RawPrinterHelper.PRINTER_ENUM_LOCAL | RawPrinterHelper.PRINTER_ENUM_CONNECTIONS;
            comboPrinters.Items.Clear();
            // The first call passes no buffer and a size of 0 only to learn cbNeeded. Its failure
            // result is expected and ignored.
            RawPrinterHelper.EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out cbNeeded, out cReturned);
            // Allocated with exactly the size the first call reported. It is freed below whether
            // or not the second call succeeds.
            IntPtr pPrinters = Marshal.AllocHGlobal((int)cbNeeded);
            // The second call fills the buffer with cReturned structures of level 4, matching
            // PRINTER_INFO_4.
            if (RawPrinterHelper.EnumPrinters(flags, null, 4, pPrinters, cbNeeded, out cbNeeded, out cReturned))
            {
                int size = Marshal.SizeOf(typeof(RawPrinterHelper.PRINTER_INFO_4));
                for (int i = 0; i < cReturned; i++)
                {
                    // Entry i is read at byte offset i * size. For example, with a 12-byte
                    // structure the third entry starts at offset 24.
                    RawPrinterHelper.PRINTER_INFO_4 info = (RawPrinterHelper.PRINTER_INFO_4)Marshal.PtrToStructure(pPrinters + i * size, typeof(RawPrinterHelper.PRINTER_INFO_4));
                    comboPrinters.Items.Add(info.pPrinterName);
                }
            }
            // The buffer is released right after the names are read into the list.
            Marshal.FreeHGlobal(pPrinters);
            if (comboPrinters.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which sets szPrinterName and
                // queries the version. With no printers found, the name stays empty.
                comboPrinters.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// the chosen printer is the one the program talks to; shows its version info.
        /// </summary>
        void comboPrinters_SelectedIndexChanged(object sender, EventArgs e)
        {
            // From here on, every command goes to this printer.
            szPrinterName = comboPrinters.Text;
            // Sends INFO VERSION behind the UEL escape and hands the raw reply to
            // parseVersionInfo, which fills the version labels. The count it returns is ignored.
            parseVersionInfo(RawPrinterHelper.GetResponseFromPrinter(szPrinterName, "\x1B%-12345X@PJL INFO VERSION\r\n"));
        }

        /// <summary>
        /// reads the solenoid timings, back base force and alignment into their boxes.
        /// </summary>
        void getSolenoidValues()
        {
            // The solenoid reply fills the 13 boxes. The other two values go straight into their
            // boxes as returned.
            parseSolenoidValues(DINQUIRE("SOLENOID"));
            textBackBaseForce.Text = DINQUIRE("BACKBASEFORCE");
            textAlignment.Text = DINQUIRE("ALIGNMENT");
            // Set after the boxes are filled. This is why the first read does not mark the
            // solenoids as changed.
            haveSolenoidValues = true;
        }

        /// <summary>
        /// writes the changed solenoid timings, the back base force and the alignment.
        /// </summary>
        void buttonApply_Click(object sender, EventArgs e)
        {
            string command = "";
            if (bSolenoidChanged)
            {
                string timings = "";
                // Joins the 13 box texts with single spaces. For example, boxes holding 5, 6 and 7
                // give "5 6 7" for the first three.
                for (int i = 0; i < MAX_SOLENOID; i++)
                {
                    // Looks each box up by name in tabMedia.Controls. For example, i = 3 gives
                    // "textSolenoid03", so the boxes must be direct children of tabMedia for the
                    // lookup to find them.
                    timings += (i == 0 ? "" : " ") + tabMedia.Controls["textSolenoid" + i.ToString("00")].Text;
                }
                // The joined timings are sent as one quoted value.
                command = "\x1B%-12345X@PJL DEFAULT SOLENOID=\"" + timings + "\"\r\n";
            }
            // BACKBASEFORCE and ALIGNMENT are always sent, whether or not they changed. An empty
            // box sends "BACKBASEFORCE=" with no value.
            command += "\x1B%-12345X@PJL DEFAULT BACKBASEFORCE=" + textBackBaseForce.Text + "\r\n";
            command += "\x1B%-12345X@PJL DEFAULT ALIGNMENT=" + textAlignment.Text + "\r\n";
            // All the DEFAULT lines go to the printer in a single send, in the order they were
            // appended.
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            // Nothing is read back here, so the boxes keep what the user typed.
            bSolenoidChanged = false;
            buttonApply.Enabled = false;
        }

        /// <summary>
        /// "Get" reads the serial number; "Update" writes the box and reads it back.
        /// </summary>
        void buttonUpdateSerialNumber_Click(object sender, EventArgs e)
        {
            // The button's own caption selects the mode. "Get" only reads the value, while
            // "Update" first writes the box text as the new serial number.
            if (buttonUpdateSerialNumber.Text == "Update")
            {
                string command = "\x1B%-12345X@PJL DEFAULT SERIALNUMBER=" + textSerialNumber.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
            // Always reads the stored value afterwards, so the box shows what the printer kept.
            // After 12 failed attempts it shows an empty string.
            textSerialNumber.Text = DINQUIRE("SERIALNUMBER");
            // Switches to Update mode only when a serial number came back and the user is an
            // administrator. Nothing in this handler switches back to Get.
            if (textSerialNumber.Text.Length > 0 && haveAdminRight)
            {
                buttonUpdateSerialNumber.Text = "Update";
                buttonResetSerialNumber.Enabled = true;
            }
        }

        /// <summary>
        /// puts the printer's stored serial number back in the box.
        /// </summary>
        void buttonResetSerialNumber_Click(object sender, EventArgs e)
        {
            // Discards any edit in the box by reloading the printer's stored value.
            textSerialNumber.Text = DINQUIRE("SERIALNUMBER");
        }

        /// <summary>
        /// parses version info packet for the various info fields.
        /// </summary>
        int parseVersionInfo(string szVersionInfo)
        {
            // Splits the reply into packets at every '@' and form feed. This separates the echoed
            // command, the data and the closing form feed.
            string[] vectorVersionInfo = szVersionInfo.Split('@', '\x0c');
            int count = 0;
            foreach (string szPacket in vectorVersionInfo)
            {
                // Restores the '@' that the split removed, then breaks the packet into lines on CR
                // and LF. Empty pieces simply fail the '=' test below.
                string[] lines = ("@" + szPacket).Split('\r', '\n');
                foreach (string line in lines)
                {
                    int equalPosition = line.IndexOf('=');
                    // Skips lines with no '=' and lines where '=' sits at position 0 or 1, so
                    // "A=1" is ignored but "MODEL=x" is kept.
                    if (equalPosition >= 2)
                    {
                        string value;
                        // The field is matched by substring in this order. A line containing two
                        // of the names goes only to the first one tested.
                        if (line.Contains("MODEL"))
                        {
                            // The value is everything after the first '='. For example,
                            // "MODEL=abc" gives "abc", including any quotes the printer sent.
                            value = line.Substring(equalPosition + 1);
                            labelModelName.Text = value;
                            count++;
                        }
                        else if (line.Contains("REVDATE"))
                        {
                            value = line.Substring(equalPosition + 1);
                            labelAtmel.Text = value;
                            count++;
                        }
                        else if (line.Contains("SERIALNUMBER"))
                        {
                            value = line.Substring(equalPosition + 1);
                            labelSerialNumber.Text = value;
                            count++;
                        }
                        else if (line.Contains("STM8DATE"))
                        {
                            value = line.Substring(equalPosition + 1);
                            labelSTM8.Text = value;
                            count++;
                        }
                        else if (line.Contains("FWPRIMARY"))
                        {
                            value = line.Substring(equalPosition + 1);
                            labelFirmware.Text = value;
                            count++;
                        }
                        else if (line.Contains("FWSECONDARY"))
                        {
                            value = line.Substring(equalPosition + 1);
                            labelSTM8Ver.Text = value;
                            count++;
                        }
                    }
                }
            }
            // Counts every matched line, so a field that appears twice is counted twice.
            return count;
        }
        
        /// <summary>
        /// Fills the 13 solenoid boxes from a DINQUIRE reply and returns how many boxes were set,
        /// from 0 to 13.
        /// </summary>
        int parseSolenoidValues(string s)
        {
            TextBox[] solenoidBoxes = new TextBox[] {
                textSolenoid00,
                textSolenoid01,
                textSolenoid02,
                textSolenoid03,
                textSolenoid04,
                textSolenoid05,
                textSolenoid06,
                textSolenoid07,
                textSolenoid08,
                textSolenoid09,
                textSolenoid10,
                textSolenoid11,
                textSolenoid12
            };
            // Only the text before the first '@' is used, because the loop below breaks after its
            // first pass.
            string[] vectorInfo = s.Split('@');
            int count = 0;
            for (int ii = 0; ii < vectorInfo.Length; ii++)
            {
                // Values may be separated by spaces or line ends. Repeated separators produce
                // empty pieces, which the test below skips.
                string[] lines = vectorInfo[ii].Split('\r', '\n', ' ');
                // The numbers of the first '@' section fill the boxes in order; the method
                // returns how many it set.
                foreach (string value in lines)
                {
                    // Values after the 13th are ignored, and boxes after the last value keep their
                    // old text.
                    if (value.Length > 0 && count < MAX_SOLENOID)
                    {
                        solenoidBoxes[count++].Text = value;
                    }
                }
                // Ends the loop after the first section.
                break;  /* Only interested in first entry */
            }
            return count;

        }

        /// <summary>
        /// event that is called when individual solenoid timing values are changed and displayed in textboxes.
        /// </summary>
        void textSolenoid00_TextChanged(object sender, EventArgs e)
        {
            // Edits count as changes only after the first read. Before that, neither the flag nor
            // the Apply button is touched.
            if (haveSolenoidValues)
            {
                bSolenoidChanged = true;
                buttonApply.Enabled = true;
            }
        }

        void button2_Click(object sender, EventArgs e)
        {
            // Reads the solenoid, back base force and alignment values.
            getSolenoidValues();
            // Apply is enabled right after reading. After a first read bSolenoidChanged is still
            // false, so Apply would then send only BACKBASEFORCE and ALIGNMENT.
            buttonApply.Enabled = true;

        }

        /// <summary>
        /// sends @PJL DINQUIRE commands and returned the returned value.
        /// </summary>
        string DINQUIRE(string variable)
        {
            // The PJL Universal Exit Language prefix, sent before each query.
            string Escape = "\x1B%-12345X";
            string dinquire = "@PJL DINQUIRE " + variable;
            // Makes 12 attempts: retries goes 12, 11, …, 1 and the loop stops when the
            // pre-decrement reaches 0.
            for (int retries = MAX_SOLENOID; --retries != 0; )
            {
                // The query line ends with a bare LF.
                string reply = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, Escape + dinquire + "\n");
                // An empty reply just moves on to the next attempt.
                if (reply.Length == 0)
                {

                }
                else
                {
                    // A good reply echoes the query on its first line and carries the value on the
                    // second.
                    string[] replyLines = reply.Split('\n');
                    // A reply whose first line does not contain the query text is treated as stale
                    // and the query is retried.
                    if (replyLines.Length == 0 || !replyLines[0].Contains(dinquire))
                    {
                    }
                    else
                    {
                        replyLines[1] = replyLines[1].Replace("\r", "").Replace("\x0c", "");
                        return replyLines[1];
                    }
                }
            }
            // After 12 failed attempts callers get an empty string, and most of them put it
            // straight into a text box.
            return "";
        }

        /// <summary>
        /// sends @PJL INQUIRE commands and returned the returned value.
        /// </summary>

        string INQUIRE(string variable)
        {
            string Escape = "\x1B%-12345X";
            // Same loop as DINQUIRE but with INQUIRE. The network handler uses it for live values,
            // while DINQUIRE reads stored defaults.
            string inquire = "@PJL INQUIRE " + variable;
            // Also 12 attempts, because the counter starts at MAX_SOLENOID.
            for (int retries = MAX_SOLENOID; --retries != 0; )
            {
                string reply = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, Escape + inquire + "\n");
                if (reply.Length == 0)
                {

                }
                else
                {
                    string[] replyLines = reply.Split('\n');
                    if (replyLines.Length == 0 || !replyLines[0].Contains(inquire))
                    {
                    }
                    else
                    {
                        // Returns the second reply line with CR and form feed removed, as DINQUIRE
                        // does.
                        replyLines[1] = replyLines[1].Replace("\r", "").Replace("\x0c", "");
                        return replyLines[1];
                    }
                }
            }
            // An empty string means no matching reply came back in 12 attempts.
            return "";
        }

        /// <summary>
        /// button that sets @PJL DEFAULT HOMEPOS commands and gets the value back.
        /// </summary>
        void buttonHomePosition_Click(object sender, EventArgs e)
        {
            // An empty box skips the write. The click then only fetches the stored HOMEPOS.
            if (textHomePosition.Text != "")
            {
                string command = "\x1B%-12345X@PJL DEFAULT HOMEPOS=" + textHomePosition.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
            // Reads the value back so the box shows what the printer kept.
            textHomePosition.Text = DINQUIRE("HOMEPOS");
        }

        /// <summary>
        /// button that sets @PJL DEFAULT PAPERSENSEPOS commands and gets the value back.
        /// </summary>
        void buttonPaperSenserPosition_Click(object sender, EventArgs e)
        {
            // Same pattern as the home position. An empty box only reads PAPERSENSEPOS.
            if (textPaperPosition.Text != "")
            {
                string command = "\x1B%-12345X@PJL DEFAULT PAPERSENSEPOS=" + textPaperPosition.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
            // Reads the stored value back after the optional write.
            textPaperPosition.Text = DINQUIRE("PAPERSENSEPOS");
        }
        /// <summary>
        /// initialize the various service varilables.
        /// </summary>
        void init_Services()
        {
            // Returns at once once the Service tab has been set up. The flag itself is set by
            // tabService_Enter, not here.
            if (haveServiceVariables)
            {
                return;
            }
            /* initialize comboVariables with the ColumbiaFirmware object */
            for (int q = 0; q < ColumbiaFirmware.GetLength(); q++)
            {
                // Item q in the list is entry q of ColumbiaFirmware. The later handlers rely on
                // this when they pass SelectedIndex back to GetString and GetSettable.
                comboVariables.Items.Add(ColumbiaFirmware.GetString(q));
            }
            /* other service variables */
            if (textSerialNumber.Text.Length == 0)
            {
                // With no serial number shown yet, the button only reads and Reset is disabled.
                buttonUpdateSerialNumber.Text = "Get";
                buttonResetSerialNumber.Enabled = false;
            }
            else
            {
                // Update mode is offered only to administrators. Otherwise the caption is left as
                // it is.
                if (haveAdminRight)
                {
                    buttonUpdateSerialNumber.Text = "Update";
                    buttonResetSerialNumber.Enabled = true;
                }
            }
        }
        /// <summary>
        /// event that runs when the selected variable changes and shows its value. goes along with init_Service.
        /// </summary>
        void comboVariables_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The list index doubles as the ColumbiaFirmware index, as filled in init_Services.
            int sel = comboVariables.SelectedIndex;
            // Set is enabled only for entries that ColumbiaFirmware marks as settable.
            if (ColumbiaFirmware.GetSettable(sel))
            {
                buttonSet.Enabled = true;
            }
            else
            {
                buttonSet.Enabled = false;
            }
            // Reads the stored value by the variable's name from ColumbiaFirmware.
            textValue.Text = DINQUIRE(ColumbiaFirmware.GetString(sel));
        }

        /// <summary>
        /// event that runs the init_Service function when the tab is switched to Service.
        /// </summary>
        void tabService_Enter(object sender, EventArgs e)
        {
            // init_Services runs only on the first visit. The flag set next keeps it from running
            // again.
            if (!haveServiceVariables)
            {
                init_Services();
            }
            // Set after init_Services has returned, which is what makes its early return work on
            // later visits.
            haveServiceVariables = true;
            // Rechecked on every visit: an empty serial box puts the button back in Get mode and
            // enables it.
            if (textSerialNumber.Text.Length == 0)
            {
                buttonUpdateSerialNumber.Text = "Get";
                buttonUpdateSerialNumber.Enabled = true;
            }


        }

        /// <summary>
        /// button that sends a @PJL DEFAULT command and updates the value back.
        /// </summary>

        void buttonSet_Click(object sender, EventArgs e)
        {
            // Nothing is sent for an empty value or when no variable is selected.
            if (textValue.Text == "")
            {
                return;
            }
            int sel = comboVariables.SelectedIndex;
            if (sel < 0)
            {
                return;
            }
            string szVar = ColumbiaFirmware.GetString(sel);
            string command = "";
            // Read-only variables are refused here as well, not only by the disabled button.
            if (!ColumbiaFirmware.GetSettable(sel))
            {
                return;    /* should never get here */
            }
            // MODEL is handled separately. Each of the six accepted values first sends a SERVICE
            // command (TRACTORFEED or SINGLESHEET) and then the quoted DEFAULT MODEL line.
            if (szVar.Equals("MODEL"))
            {/* purposely limited subset of printer support here */
                // Any text other than the six listed values leaves command empty. The send below
                // then carries no command, and the readback restores the stored model.
                if (textValue.Text.Equals("131201"))
                {
                    command = "\x1B%-12345X@PJL SERVICE TRACTORFEED\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131201\"\r\n";
                }
                else if (textValue.Text.Equals("131202"))
                {
                    command = "\x1B%-12345X@PJL SERVICE SINGLESHEET\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131202\"\r\n";
                }
                else if (textValue.Text.Equals("131203"))
                {
                    command = "\x1B%-12345X@PJL SERVICE TRACTORFEED\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131203\"\r\n";
                }
                else if (textValue.Text.Equals("131204"))
                {
                    command = "\x1B%-12345X@PJL SERVICE SINGLESHEET\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131204\"\r\n";
                }
                else if (textValue.Text.Equals("131205"))
                {
                    command = "\x1B%-12345X@PJL SERVICE TRACTORFEED\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131205\"\r\n";
                }
                else if (textValue.Text.Equals("131206"))
                {
                    command = "\x1B%-12345X@PJL SERVICE SINGLESHEET\r\n";
                    command += "\x1B%-12345X@PJL DEFAULT MODEL=\"131206\"\r\n";
                }
            }
            else
            {
                // Every other variable is written unquoted, exactly as typed.
                command = "\x1B%-12345X@PJL DEFAULT " + szVar + "=" + textValue.Text + "\r\n";
            }
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            // The box is replaced with the printer's stored value, so a rejected write shows the
            // old value.
            textValue.Text = DINQUIRE(szVar);
        }

        /// <summary>
        /// event that is called when getting a list of files on the printer.
        /// </summary>
        void buttonFSDirList_Click(object sender, EventArgs e)
        {
            // Normalizes textSD_Dir to start with "a:/" and end with '/', then lists that folder.
            string dir = FilesGetDir();
            // The listing command carries no UEL prefix, because it follows the USTATUSOFF sends.
            string szLong = "@PJL FSDIRLIST NAME=\"" + dir + "\"\r\n";
            string szUSTATUS = "\x1B%-12345X@PJL USTATUSOFF\n";

            // USTATUSOFF is sent twice and both replies are discarded before the listing is
            // requested.
            string result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szUSTATUS);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szUSTATUS);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            if (result.Length == 0)
            {
                // One retry when the listing reply is empty.
                result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            }

            // The reply must contain the FSDIRLIST echo. Otherwise the text box shows "error" and
            // the file list is left untouched.
            if (result.Contains("@PJL FSDIRLIST") && result.Length > 0)
            {
                // Only the text before the first form feed is used.
                string[] SDcarddir = result.Split('\x0c');  /* remove the 0x0c eof flag if present */
                // Drops the echoed command by skipping exactly szLong.Length characters. This
                // assumes the reply starts with that same text, and each remaining line is one
                // entry.
                string[] entries = SDcarddir[0].Substring(szLong.Length).Split('\n');
                string szNames = "";
                // reset selection
                comboFileSelection.Items.Clear();
                // One SDCardFile object is reused to format every entry.
                SDCardFile file = new SDCardFile();
                if (entries.Length > 0)
                {
                    for (int q1 = 0; q1 < entries.Length; q1++)
                    {
                        if (entries[q1].Length > 0)
                        {
                            // The combo shows the string SDCardFile.Set returns for the entry.
                            // Index 0 is selected again after each add, so the first entry stays
                            // chosen.
                            comboFileSelection.Items.Add(file.Set(entries[q1]));
                            comboFileSelection.SelectedIndex = 0;
                            // The plain listing keeps each raw entry with quotes and CR removed,
                            // one per line.
                            szNames = szNames + entries[q1].Replace("\"", "").Replace("\r","") + "\r\n";

                        }
                    }
                }
                textSD_Files.Text = szNames;
            }
            else
            {
                textSD_Files.Text = "error";
            }

        }

        /// <summary>
        /// event that is called when the Echo button is clicked in Service and verifies the @PJL ECHO.
        /// </summary>

        void buttonEcho_Click(object sender, EventArgs e)
        {
            // The echo text the printer must repeat back.
            string szEcho = "@PJL ECHO " + textBox1.Text;
            string sz = "\x1B%-12345X" + szEcho + "\r\n";
            // Makes 4 attempts, because retries is decremented before each test.
            int retries = 5;
            while ((--retries) != 0)
            {
                string result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, sz);
                if (result.Length > 0)
                {
                    // Only the part before the first form feed is checked and parsed.
                    string[] temp = result.Split('\x0c');
                    // A reply without the echoed text counts as a miss and triggers another
                    // attempt.
                    if (temp.Length == 0 || !temp[0].Contains(szEcho))
                    {
                    }
                    else
                    {
                        temp = temp[0].Split(' ', '\r', '\n');
                        // Takes the third space-separated word of the echo reply, without its line
                        // end. This throws if the reply has fewer words.
                        textBox2.Text = temp[2];
                        // Stops at the first good reply.
                        break;
                    }

                }
            }

        }

        /// <summary>
        /// event that is fired when the tab is switch to "Files". This gets the value for LANGUAGE.
        /// </summary>
        void tabFiles_Enter(object sender, EventArgs e)
        {
            // Shows the stored LANGUAGE value each time the Files tab is entered.
            textLanguage.Text = DINQUIRE("LANGUAGE");
        }

        /// <summary>
        /// button that allows the user to send a file to the printer to print via @PJL SET TEMPFILE command.
        /// </summary>
        void buttonPrintFile_Click(object sender, EventArgs e)
        {
            string command;
            string file = Convert.ToString(comboFileSelection.SelectedItem);   /* "" when nothing is chosen */
            if (file != "")
            {
                // Asks the printer to print a file already on its card. The path is the normalized
                // folder plus the whole text of the selected combo item.
                command = "\x1B%-12345X@PJL SET TEMPFILE=\"" + FilesGetDir() + file + "\"\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
        }

        /// <summary>
        /// button that sends the @PJL SERVICE TESTPAGE command.
        /// </summary>

        void buttonTestPage1_Click(object sender, EventArgs e)
        {
            // Sends a single SERVICE command and reads no reply.
            string command = "\x1B%-12345X@PJL SERVICE TESTPAGE\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
        }

        /// <summary>
        /// event that requests the network information when the user switches to the Network tab.
        /// </summary>

        void tabNetwork_Enter(object sender, EventArgs e)
        {
            // Resets both network flags so that values from an earlier visit cannot carry over if
            // the query fails.
            iNetworkUp = 0;
            iNetworkDHCP = 1;
            // Runs the INFO NETWORK query, which updates iNetworkUp, iNetworkDHCP and the address
            // boxes through ParseNetworkInfo.
            buttonInfoNetwork_Click(sender, e);
            // The radio choice follows the DHCP flag from the reply. It defaults to DHCP when no
            // DHCP line was parsed.
            if (iNetworkDHCP == 1)
            {
                radioButtonDHCP.Checked = true;
            }
            else
            {
                radioButtonStatic.Checked = true;
            }
            // Apply starts disabled after a fresh read. radioButtonDHCP_CheckedChanged enables it
            // whenever it runs, so this line comes after the radio is set.
            buttonIpAddrApply.Enabled = false;
        }

        /// <summary>
        /// if the DHCP radio button is switch to Static, this will get the network info, and vice versa.
        /// </summary>

        void radioButtonDHCP_CheckedChanged(object sender, EventArgs e)
        {
            // b is true for a static address. Only then can the three address boxes be edited.
            bool b = radioButtonStatic.Checked;
            // Any radio change counts as a pending change to apply.
            buttonIpAddrApply.Enabled = true;
            textBoxIPAddress.Enabled = b;
            textBoxSubnetMask.Enabled = b;
            textBoxGateway.Enabled = b;
            if (b)
            {
                // A static choice shows the stored defaults.
                textBoxIPAddress.Text = DINQUIRE("IPADDRESS");
                textBoxSubnetMask.Text = DINQUIRE("SUBNET");
                textBoxGateway.Text = DINQUIRE("GATEWAY");
            }
            else
            {
                // A DHCP choice shows the live INQUIRE values, and only while the link is up.
                if (iNetworkUp == 1)
                {
                    textBoxIPAddress.Text = INQUIRE("IPADDRESS");
                    textBoxSubnetMask.Text = INQUIRE("SUBNET");
                    textBoxGateway.Text = INQUIRE("GATEWAY");
                }
            }  /* leave the values in the cells just display does not match */
        }
        
        /// <summary>
        /// parses the information from @PJL INFO NETWORK.
        /// </summary>
        int ParseNetworkInfo(string szVersionInfo)
        {
            // Splits the reply at '@' and uses the first packet that contains the INFO NETWORK
            // echo.
            string[] vectorVersionInfo = szVersionInfo.Split('@');
            foreach (string szPacket in vectorVersionInfo)
            {
                if (szPacket.Contains("PJL INFO NETWORK"))
                {
                    // CRs are dropped so that each line can be compared exactly, as in "DHCP=ON".
                    string[] lines = szPacket.Replace("\r", "").Split('\n');
                    // Starts at the line count minus 2 and loses one per DHCP or LINK line. For
                    // example, 10 lines with both gives 6. Callers treat a result above 0 as a
                    // usable reply.
                    int n = lines.Length - 2;
                    foreach (string line in lines)
                    {
                        if (line.Contains("DHCP="))
                        {
                            // Only the exact line "DHCP=ON" gives 1. Any other DHCP line, such as
                            // "DHCP=OFF", gives 0.
                            iNetworkDHCP = line.Equals("DHCP=ON") ? 1 : 0;
                            n--;
                        }
                        if (line.Contains("LINK="))
                        {
                            // Any LINK value other than OFF counts as up.
                            iNetworkUp = line.Equals("LINK=OFF") ? 0 : 1;
                            n--;
                        }
                        if (line.Contains("IPADDRESS="))
                        {
                            // The value is taken after the last '=' on the line.
                            textBoxIPAddress.Text = line.Substring(line.LastIndexOf('=') + 1);
                        }
                        if (line.Contains("GATEWAY="))
                        {
                            textBoxGateway.Text = line.Substring(line.LastIndexOf('=') + 1);
                        }
                        if (line.Contains("SUBNET="))
                        {
                            textBoxSubnetMask.Text = line.Substring(line.LastIndexOf('=') + 1);
                        }
                        if (line.Contains("MACPHY="))
                        {
                            // Fills the MAC box that the MAC write later sends.
                            textBoxMacAddress.Text = line.Substring(line.LastIndexOf('=') + 1);
                        }

                    }
                    return n;    /* not sure what else to return */
                }
            }
            // -1 means no INFO NETWORK packet was found.
            return -1;

        }

        /// <summary>
        /// send @PJL INFO NETWORK to the printer and parses the results if there are results.
        /// </summary>

        void buttonInfoNetwork_Click(object sender, EventArgs e)
        {
            // Makes 4 attempts, because retries is decremented before each test.
            string Escape = "\x1B%-12345X";
            string info_network = "@PJL INFO NETWORK";
            for (int retries = 5; --retries != 0; )
            {
                string reply = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, Escape + info_network + "\r\n");
                if (reply.Length == 0)
                {

                }
                else
                {
                    // Only a positive parse result ends the loop. Note that ParseNetworkInfo may
                    // already have filled the address boxes even when it returns 0 or less.
                    if (ParseNetworkInfo(reply) > 0)
                    {
                        string[] replyLines = reply.Split('\n');
                        // A reply of fewer than two lines shows "error" and also stops retrying.
                        if (replyLines.Length < 2)
                        {
                            textBoxInfoNetwork.Text = "error";
                            break;
                        }
                        else
                        {
                            // Converts LF to CRLF so that the multi-line text box shows separate
                            // lines, and drops the form feed.
                            textBoxInfoNetwork.Text = reply.Replace("\n", "\r\n").Replace("\x0c", "");
                            break;
                        }
                    }
                }
            }

        }

        /// <summary>
        /// button that allows the user to change the MacAddress field in Network tab. sends @PJL DEFAULT MACPHY=.
        /// </summary>

        void buttonSetMAC_Click(object sender, EventArgs e)
        {
            // Only administrators can write the MAC address. For other users the click does
            // nothing.
            if (haveAdminRight)
            {
                // First writes the all-ones address and reads it back, then writes the box value
                // and reads that back. Both readbacks land in textValue on the Service tab, not in
                // the MAC box.
                string command = "\x1B%-12345X@PJL DEFAULT MACPHY=ff:ff:ff:ff:ff:ff\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
                textValue.Text = DINQUIRE("MACPHY");
                command = "\x1B%-12345X@PJL DEFAULT MACPHY=" + textBoxMacAddress.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
                textValue.Text = DINQUIRE("MACPHY");
            }
        }

        /// <summary>
        /// button that toggles the DHCP radio buttons between expressing network information. send @PJL DEFAULT DHCP= commands.
        /// </summary>

        void buttonIpAddrApply_Click(object sender, EventArgs e)
        {
            string command;
            // b is true for a static address. The address boxes are enabled only then, and Apply
            // is disabled until the next change.
            bool b = radioButtonStatic.Checked;
            textBoxIPAddress.Enabled = b;
            textBoxSubnetMask.Enabled = b;
            textBoxGateway.Enabled = b;
            buttonIpAddrApply.Enabled = false;

            // For a static address, DHCP is turned off first, then IP address, subnet and gateway
            // are sent in that order, each as a separate send.
            if (b)  /* DHCP = OFF */
            {/* send string to turn off DHCP */
                command = "\x1B%-12345X@PJL DEFAULT DHCP=OFF\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
                /* send IPADDRESS */
                command = "\x1B%-12345X@PJL DEFAULT IPADDRESS=" + textBoxIPAddress.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
                /* send SUBNET */
                command = "\x1B%-12345X@PJL DEFAULT SUBNET=" + textBoxSubnetMask.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
                /*send GATEWAY */
                command = "\x1B%-12345X@PJL DEFAULT GATEWAY=" + textBoxGateway.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
            else /* DHCP = ON */
            {/* send string to turn on DHCP */
                // Turning DHCP on sends only DHCP=ON. The stored static addresses are not changed.
                command = "\x1B%-12345X@PJL DEFAULT DHCP=ON\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }

        }
        /// <summary>
        /// Builds a download file from a folder of wav files and saves it to disk. It does not send
        /// anything to the printer itself.
        /// </summary>
        void buttonAudio_Click(object sender, EventArgs e)
        {/* assume it's multisound */
            string dir;
            int i;

            FolderBrowserDialog folderDlg = new FolderBrowserDialog();

            if (DialogResult.OK == folderDlg.ShowDialog()) 
            {
               dir = folderDlg.SelectedPath;
               // The language is the last folder name in the chosen path.
               string[] words = dir.Split('\\', '/');
               string language = words[words.Length - 1];
               // Only a five-character name with '_' as its third character is accepted, such as
               // "xx_YY". Any other folder ends the handler silently.
               if (language.Length != 5 || language[2] != '_')
               {
                   return;
               }
               // Adds up the source sizes of every wav file to size the buffer.
               long iSubTotal = 0;
               string[] sounds = Directory.GetFiles(dir, "*.wav");
               foreach (string fname in sounds)
               {
                   FileInfo f = new FileInfo(fname);
                   iSubTotal += f.Length;
               }
               // The buffer holds twice the raw total of all wav bytes plus 256 bytes per file for
               // the download headers and 256 more for the opening and closing command text. It
               // holds only as long as each converted sound is at most twice its source size and
               // each header fits in its share.
               byte[] sendBuffer = new byte[2 * iSubTotal + ((sounds.Length + 1) * 256)];
               char[] chars;
               int iBufferPosition = 0;
               // Opens with SERVICE BEEP and sets the language, using bare LF line ends.
               string command = "\x1B%-12345X@PJL SERVICE BEEP\n@PJL DEFAULT LANGUAGE=" + language + "\n";
               chars = command.ToCharArray();
               for (i = 0; i < chars.Length; i++ )
               {
                   // Each character is stored as its low byte.
                   sendBuffer[iBufferPosition++] = (byte)chars[i];
               }
               foreach (string fname in sounds)
               {
                   FileInfo f = new FileInfo(fname);
                   int length, j;
                   // The reader is closed in the finally block even if WaveFormat throws. That
                   // exception still leaves the handler.
                   BinaryReader file = new BinaryReader(new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                   WaveFormat w;
                   try
                   {
                       w = new WaveFormat(file);
                   }
                   finally
                   {
                       file.Close();
                   }
                   // w.Length, not bytes.Length, sets both the SIZE field and how many converted
                   // bytes are copied.
                   byte[] bytes = w.Convert();
                   length = w.Length;
                   // Each sound is downloaded into an audio folder named after the language,
                   // keeping its file name.
                   command = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/RenreVo/Audio/" + language + "/" + f.Name + "\"\n";
                   chars = command.ToCharArray();
                   for (i = 0; i < chars.Length; i++)
                   {
                       sendBuffer[iBufferPosition++] = (byte)chars[i];
                   }
                   for (j = 0; j < length; j++)
                   {
                       // The converted bytes follow their FSDOWNLOAD header directly, with no
                       // separator.
                       sendBuffer[iBufferPosition++] = bytes[j];
                   }
                   try
                   {
                       // Also writes the converted sound to a "25000" subfolder beside the source
                       // file. Any failure, such as a missing subfolder, is ignored.
                       BinaryWriter b = new BinaryWriter(new FileStream(f.DirectoryName + @"\25000\" + f.Name, FileMode.Create));
                       b.Write(bytes, 0, length);
                       b.Close();
                   }
                   catch (Exception)
                   {

                   }
               }
               // Closes the stream with another SERVICE BEEP.
               command = "\x1B%-12345X@PJL SERVICE BEEP\n";
               chars = command.ToCharArray();
               for (i = 0; i < chars.Length; i++)
               {
                   sendBuffer[iBufferPosition++] = (byte)chars[i];
               }
               SaveFileDialog f1 = new SaveFileDialog();
               if (f1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
               {
                   BinaryWriter file = new BinaryWriter(new FileStream(f1.FileName, FileMode.Create));
                   // Only the iBufferPosition bytes actually filled are written, not the whole
                   // allocated buffer.
                   file.Write(sendBuffer, 0, iBufferPosition);
                   file.Close();
               }
            }
        }
        /// <summary>
        /// button that allows the user to choose files on the computer to send to the printer via @PJL FSDOWNLOAD commands.
        /// </summary>
        void buttonCopy_Click(object sender, EventArgs e)
        {
            // Sends each chosen local file to the printer's current folder, one FSDOWNLOAD per
            // file.
            OpenFileDialog f = new OpenFileDialog();
            f.Multiselect = true;
            if (DialogResult.OK == f.ShowDialog(this))
            {
                string command = "";
                foreach (string fname in f.FileNames)
                {
                    FileInfo fInfo = new FileInfo(fname);
                    long length = fInfo.Length;
                    // SIZE is the file's length in bytes, and the name is the normalized folder
                    // plus the local file name.
                    command = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"" + FilesGetDir() + fInfo.Name + "\"\r\n";
                    // The buffer is sized exactly as header plus file. Unlike buttonCopyTo_Click,
                    // no form feed is added.
                    byte[] sendBuffer = new byte[length + command.Length];

                    // The header is ASCII-encoded, so the character count equals the byte count
                    // used as the offset below.
                    System.Text.Encoding.ASCII.GetBytes(command).CopyTo(sendBuffer, 0);

                    FileStream fileStream = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    BinaryReader file = new BinaryReader(fileStream);
                    // Reads the file body right after the header with one Read call.
                    file.Read(sendBuffer, command.Length, (int)length);
                    file.Close();
                    fileStream.Close();
                    // Each file is sent as its own job before the next one is read.
                    RawPrinterHelper.SendBytesToPrinter(szPrinterName, sendBuffer);
                }
            }
        }
        void tabMedia_Leave(object sender, EventArgs e)
        {
        }

        void buttonUpload_Click(object sender, EventArgs e)
        {
            // The name on the printer is the first word of the combo text, cut at a space or tab.
            string[] file = comboFileSelection.Text.Split(' ', '\t');
            string[] temp;
            temp = comboFileSelection.Text.Split(' ');
            // The printer-side path is built from the first space-separated word only. A null
            // result ends the handler without a save dialog.
            byte[] result = RawPrinterHelper.ReadFileFromPrinter(szPrinterName, FilesGetDir() + temp[0] );
            if (result == null)
            { 
                return;
            }
            SaveFileDialog saveDlg = new SaveFileDialog();
            // Suggests the same first word as the local file name.
            saveDlg.FileName = file[0];
            if (DialogResult.OK != saveDlg.ShowDialog(this))
            {
                return;
            }
            FileStream fileStream = new FileStream(saveDlg.FileName, FileMode.Create);
            fileStream.Write(result, 0, result.Length);
            fileStream.Close();
        }
        void buttonLifeTest_Click(object sender, EventArgs e)
        {
            // Sends a single SERVICE command and reads no reply.
            string command = "\x1B%-12345X@PJL SERVICE WEARIN\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);

        }

        void buttonSkew_Click(object sender, EventArgs e)
        {
            string command;
            // Sending SKEW enables the calibration button, so a best value can then be stored.
            command = "\x1B%-12345X@PJL SERVICE SKEW\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            buttonSkewCalibration.Enabled = true;
        }

        void buttonSkewCalibration_Click(object sender, EventArgs e)
        {
            string command;
            double skew;
            // The best line must parse as a number.
            if (!Double.TryParse(textBestSkew.Text, out skew))
            {
                return;     /* no best line entered: nothing is stored */
            }
            int PJLskew = 250;
            // Maps the best line to a stored value: 7 gives 250, 9 gives 250 + 36 = 286, and 6.5
            // gives 250 − 9 = 241. The cast truncates toward zero, so 7.1 gives 250 + 1 = 251.
            PJLskew += (int)(18 * (skew - 7));
            command = "\x1B%-12345X@PJL DEFAULT SKEW=" + PJLskew.ToString() + "\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            // Waits before reading back so the stored SKEW is shown.
            Thread.Sleep(PJL_DELAY);
            textSkew.Text = DINQUIRE("SKEW");
            buttonSkewCalibration.Enabled = true;
        }

        void buttonUpdateFirmware_Click(object sender, EventArgs e)
        {
            long length;
            string command;

            // Looks for the file in the current working directory.
            FileInfo f = new FileInfo("STM8L.srec");
            // If the first image is missing, nothing is sent at all.
            if (!f.Exists)
            {
                MessageBox.Show(string.Format("{0} is not present", f.Name));
                return;
            }

            length = f.Length;
            // The header announces the file size, then the file itself is sent, then a bare "@PJL"
            // line follows.
            command = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/RenreVo/firmware/STM8L.srec\"\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            RawPrinterHelper.SendFileToPrinter(szPrinterName, f.Name);
            command = "\x1B%-12345X@PJL\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);

            FileInfo f0 = new FileInfo("AT32UC3A.srec");
            // If the second image is missing, the first has already been downloaded and SERVICE
            // FIRMWARE is never sent.
            if (!f0.Exists)
            {
                MessageBox.Show(string.Format("{0} is not present", f0.Name));
                return;
            }

            length = f0.Length;

            command = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"a:/RenreVo/firmware/AT32UC3A.srec\"\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            RawPrinterHelper.SendFileToPrinter(szPrinterName, f0.Name);
            command = "\x1B%-12345X@PJL\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);

            // send firmware command tell the 8 bit processor to update the 32 bit firmware
            command = "\x1B%-12345X@PJL SERVICE FIRMWARE\r\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
        }

        void textBackBaseForce_TextChanged(object sender, EventArgs e)
        {
            // Any edit enables Apply, without marking the solenoids as changed.
            buttonApply.Enabled = true;
        }

        void button3_Click(object sender, EventArgs e)
        {
            string command;
            command = "\x1B%-12345X@PJL SERVICE SKEWVERIFY\r\n";
            // Sends a single SERVICE command and reads no reply.
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
        }

        void tabSDCARD_Enter(object sender, EventArgs e)
        {
            // Called only to normalize textSD_Dir. The returned path is discarded.
            FilesGetDir();
            // The listing always starts at a:/RenreVo/, whatever folder is set. Entries of type 1
            // become top-level tree nodes and type 2 go into the list view. Both are cleared first.
            string szLong = "@PJL FSDIRLIST NAME=\"a:/RenreVo/\"\r\n";
            string szUSTATUS = "\x1B%-12345X@PJL USTATUSOFF\n";

            // USTATUSOFF is sent once, then the listing is requested twice and only the second
            // reply is kept.
            string result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szUSTATUS);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            TreeNode treenode;
            SDCardFile file = new SDCardFile();

            treeView1.Nodes.Clear();
            listView1.Items.Clear();

            // Without the FSDIRLIST echo, the tree and list simply stay empty.
            if (result.Contains("@PJL FSDIRLIST") && result.Length > 0)
            {
                // Resets the shared SDCardFile before parsing the entries.
                file.Set("", 0, 0);
                string[] SDcarddir = result.Split('\x0c');  /* remove the 0x0c eof flag if present */
                string sznode;
                // As in the file list, the echoed command is skipped by its exact length.
                string[] entries = SDcarddir[0].Substring(szLong.Length).Split('\n');
                if (entries.Length > 0)
                {
                    for (int q1 = 0; q1 < entries.Length; q1++)
                    {
                        if (entries[q1].Length > 0)
                        {
                            // The type comes from the entry just parsed by Set.
                            sznode = file.Set(entries[q1]);
                            if (file.GetFileType() == SDCardFile.DIR_TYPE)
                            {
                                treenode = new TreeNode(sznode);
                                treeView1.Nodes.Add(treenode);
                            }
                            else if (file.GetFileType() == SDCardFile.FILE_TYPE)
                            {
                                listView1.Items.Add(sznode);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Makes textSD_Dir a folder path starting with "a:/" and ending with '/', then returns it.
        /// </summary>
        string FilesGetDir()
        {
            // Any text not starting with "a:/", including an empty box, is replaced with "a:/".
            // For example, "b:/x" becomes "a:/".
            if (!textSD_Dir.Text.StartsWith("a:/"))
            {
                textSD_Dir.Text = "a:/";
            }
            else
            {
                // Appends a missing trailing slash. For example, "a:/docs" becomes "a:/docs/". The
                // box is never empty here, because it starts with "a:/".
                if (textSD_Dir.Text[textSD_Dir.Text.Length - 1] != '/')
                {
                    textSD_Dir.Text += "/";
                }
            }
            return textSD_Dir.Text;
        }

        void textAlignment_Leave(object sender, EventArgs e)
        {
            // Leaving the alignment box enables Apply even if the text was not changed.
            buttonApply.Enabled = true;
        }

        void Form1_Load(object sender, EventArgs e)
        {
            // Fills the printer list when the form loads. Selecting the first printer then sets
            // szPrinterName and reads its version.
            initPrintersComboBox();
        }

        void buttonDelete_Click(object sender, EventArgs e)
        {
            // Deletes the first word of the combo text from the current folder. The command line
            // ends with a bare LF.
            string[] file = comboFileSelection.Text.Split(' ', '\t');
            string command = "\x1B%-12345X@PJL FSDELETE NAME=\"" + FilesGetDir() + file[0] + "\"\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
        }

        void buttonDeleteFile_Click(object sender, EventArgs e)
        {
            // Deletes the item chosen in the list view, or the selected folder itself when no list
            // item is selected.
            string command = "\x1B%-12345X@PJL FSDELETE NAME=\"" + SDCardGetFile() + "\"\n";
            RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
        }

        string SDCardGetPath()
        {
            // Requires a selected tree node. Its Level is how many parents are walked up.
            int level = treeView1.SelectedNode.Level;
            TreeNode parentNode = treeView1.SelectedNode;
            // Builds the path from the selected node up to its root, joined by '/'. For example,
            // node "B" under "A" gives "A/B/".
            string path = parentNode.Text + "/";
            for (int q = level; q > 0; q--)
            {
                parentNode = parentNode.Parent;
                path = parentNode.Text + "/" + path;
            }
            string[] words = textSD_Dir.Text.Split('/');
            // Prefixes the first two '/'-separated parts of textSD_Dir. For example, "a:/top/"
            // with "A/B/" gives "a:/top/A/B/".
            path = words[0] + "/" + words[1] + "/" + path;
            return path;
        }

        string SDCardGetFile()
        {
            string path1 = SDCardGetPath();

            if (listView1.SelectedItems.Count > 0)
            {
                // With a list item selected, its first column text is appended to the folder path.
                path1 += listView1.SelectedItems[0].SubItems[0].Text;
            }
            else
            {
                // With no item selected, the trailing '/' is removed so the folder itself is
                // named. For example, "a:/top/A/" becomes "a:/top/A".
                if (path1[path1.Length-1] == '/')
                {
                    return path1.Substring(0, path1.Length-1);

                }
            }
            return path1;
        }
        void treeView1_DoubleClick(object sender, EventArgs e)
        {
            listView1.Items.Clear();
            TreeNode node = treeView1.SelectedNode;
            // Lists the folder of the double-clicked node.
            string path1 = SDCardGetPath();
            // Only normalizes textSD_Dir. The returned path is not used.
            FilesGetDir();
            string szLong = "@PJL FSDIRLIST NAME=\"" + path1 + "\"\r\n";
            string szUSTATUS = "\x1B%-12345X@PJL USTATUSOFF\n";

            // USTATUSOFF is sent twice before the listing. An empty listing reply gets one retry.
            string result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szUSTATUS);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szUSTATUS);
            result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            TreeNode treenode;
            SDCardFile file = new SDCardFile();
            if (result.Length == 0)
            {
                result = RawPrinterHelper.GetResponseFromPrinter(szPrinterName, szLong);
            }
            if (result.Contains("@PJL FSDIRLIST") && result.Length > 0)
            {
                file.Set("", 0, 0);
                string[] SDcarddir = result.Split('\x0c');  /* remove the 0x0c eof flag if present */
                string sznode;
                string[] entries = SDcarddir[0].Substring(szLong.Length).Split('\n');
                // The Files tab combo is cleared and not refilled here.
                comboFileSelection.Items.Clear();
                // The node's old children are removed before the new entries are added.
                node.Nodes.Clear();
                for (int q1 = 0; q1 < entries.Length; q1++)
                {
                    if (entries[q1].Length > 0)
                    {
                        sznode = file.Set(entries[q1]);
                        if (file.GetFileType() == SDCardFile.DIR_TYPE)
                        {
                            treenode = new TreeNode(sznode);
                            // Subfolders replace the double-clicked node's children, and files
                            // replace the list view contents.
                            node.Nodes.Add(treenode);
                        }
                        else if (file.GetFileType() == SDCardFile.FILE_TYPE)
                        {
                            // Files in the folder are added to the list view, which was cleared at
                            // the start of the handler.
                            listView1.Items.Add(sznode);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// label event that inserts a MAC address template into the mac address box.
        /// </summary>
        
        private void label26_Click(object sender, EventArgs e)
        {/* fill in MAC address template */
            // Puts a fixed five-byte prefix in the box, so the user only types the last byte.
            textBoxMacAddress.Text = "00:50:C2:7C:B2:";
        }

        void buttonCopyTo_Click(object sender, EventArgs e)
        {
            OpenFileDialog f = new OpenFileDialog();

            if (DialogResult.OK == f.ShowDialog(this))
            {
                string command = "";
                FileInfo fInfo = new FileInfo(f.FileName);
                long length = fInfo.Length;
                // The target folder is the selected tree node's path, which ends in '/'.
                string path = SDCardGetPath();
                if (path.Length > 0)
                {
                    // SIZE is the file length only. The form feed added below is not counted.
                    command = "\x1B%-12345X@PJL FSDOWNLOAD SIZE=" + string.Format("{0}", length) + " NAME=\"" + path + fInfo.Name + "\"\r\n";

                    FileStream fileStream = new FileStream(f.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    BinaryReader file = new BinaryReader(fileStream);

                    byte[] sendBuffer = new byte[length + command.Length + 1]; /* extra byte for the form feed terminator for PJL parser */
                    System.Text.Encoding.ASCII.GetBytes(command).CopyTo(sendBuffer, 0);
                    // The file body is read right after the ASCII header.
                    file.Read(sendBuffer, command.Length, (int)length);
                    file.Close();
                    fileStream.Close();
                    // The form feed goes in the last byte. For example, a 100-byte file with a
                    // 60-character header gives a 161-byte buffer with the form feed at index 160.
                    sendBuffer[length + command.Length] = 12;
                    RawPrinterHelper.SendBytesToPrinter(szPrinterName, sendBuffer);
                }
            }
        }

        #region media_positions

        void tabAlignEnter(object sender, EventArgs e)
        {/* Initialize number clickers */
            // Reads every position value each time the tab is entered, so the boxes show what the
            // printer has stored.
            textHomePosition.Text = DINQUIRE("HOMEPOS");
            textPaperPosition.Text = DINQUIRE("PAPERSENSEPOS");
            textSkew.Text = DINQUIRE("SKEW");
            textTearoff.Text = DINQUIRE("TEAROFFPOS");

            textInterpointOffset.Text = DINQUIRE("INTERPOFFSET");

            // The skew box is read-only. Skew is stored only through the calibration button.
            textSkew.Enabled = false;

        }

        void buttonTearOff_Click(object sender, EventArgs e)
        {
            // An empty box skips the write but still reads back TEAROFFPOS.
            if (textTearoff.Text != "")
            {
                string command = "\x1B%-12345X@PJL DEFAULT TEAROFFPOS=" + textTearoff.Text + "\r\n";
                RawPrinterHelper.SendStringToPrinter(szPrinterName, command);
            }
            textTearoff.Text = DINQUIRE("TEAROFFPOS");
        }


        #endregion /* media_positions */
        #region new_ip
        /// <summary>
        /// textBox was left, enable IpAddrApply button.
        /// </summary>

        void textBoxIPAddress_Leave(object sender, EventArgs e)
        {
            // Leaving the IP box enables Apply even if the text was not changed.
            buttonIpAddrApply.Enabled = true;
        }
        #endregion /* new_ip */

        #region interpoint

        void buttonInterpoint_Click(object sender, EventArgs e)
        {
            // Builds a print job from a MediaPage and passes its bytes, with the printer name, to
            // MediaPageCalibrator.SendBufferToViewer. This handler and the verify handler differ
            // only in the GetPrintJob argument.
            MediaPage mp = new MediaPage(0, 0);
            mp.mediaType = 12;
            byte[] bytes = mp.GetPrintJob(3);
            MediaPageCalibrator.SendBufferToViewer(szPrinterName, bytes);
        }
        void buttonInterpointVerify_Click(object sender, EventArgs e)
        {
            MediaPage mp = new MediaPage(0, 0);
            mp.mediaType = 12;
            // Same job as buttonInterpoint_Click except for the argument to GetPrintJob.
            byte[] bytes = mp.GetPrintJob(4);
            MediaPageCalibrator.SendBufferToViewer(szPrinterName, bytes);
        }
        #endregion /* interpoint */

    }
}
