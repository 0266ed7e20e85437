/*
 * Exercises the service tab and related buttons: listing, showing and setting variables, a model
 * change that makes the printer perform a feed-mode command, reading, updating and resetting the
 * serial number, echo, test page and life test, and copying firmware files to the printer's card
 * before the update command. Commands the printer performed are checked by taking Harness.Output's
 * length as a mark before an action and reading only the text after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void VariablesAreListedShownAndSet()
        {
            using (Form1 form = Harness.Open())
            {
                form.Raise("tabService", "Enter");
                ComboBox variables = form.Get<ComboBox>("comboVariables");
                Assert.Contains("HOMEPOS", variables.Items.Cast<string>());
                // Every listed name must exist among the printer's variables, and the name is
                // passed as the failure message.
                Assert.All(variables.Items.Cast<string>(), name => Assert.True(Harness.Printer.Variables.ContainsKey(name), name));

                variables.SelectedItem = "SERIALNUMBER";
                // With SERIALNUMBER selected, Set is expected to be disabled, while HOMEPOS
                // enables it.
                Assert.False(form.Get<Button>("buttonSet").Enabled);
                variables.SelectedItem = "HOMEPOS";
                Assert.Equal(Harness.Printer.Variables["HOMEPOS"], form.Text("textValue"));
                Assert.True(form.Get<Button>("buttonSet").Enabled);
                form.Get<TextBox>("textValue").Text = "261";
                form.Raise("buttonSet");
                Assert.Equal("261", Harness.Printer.Variables["HOMEPOS"]);
                Assert.Equal("261", form.Text("textValue"));
            }
        }

        [Fact]
        public void ModelSetsItsFeedModeAndAnUnknownModelSendsNothing()
        {
            using (Form1 form = Harness.Open())
            {
                form.Raise("tabService", "Enter");
                form.Get<ComboBox>("comboVariables").SelectedItem = "MODEL";
                // The mark is taken after selecting MODEL, so only what Set causes is compared.
                int mark = Harness.Output.Length;
                form.Get<TextBox>("textValue").Text = "131201";
                form.Raise("buttonSet");
                Assert.Equal("131201", Harness.Printer.Variables["MODEL"]);
                // Model 131201 is expected to cause exactly one performed command, and no other
                // output.
                Assert.Equal("performed SERVICE TRACTORFEED", Harness.Output.Substring(mark).Trim());

                mark = Harness.Output.Length;
                // An unknown model leaves MODEL as it was, puts the stored value back in the box
                // and sends nothing, which the empty text after the mark shows.
                form.Get<TextBox>("textValue").Text = "999999";
                form.Raise("buttonSet");
                Assert.Equal("131201", Harness.Printer.Variables["MODEL"]);
                Assert.Equal("131201", form.Text("textValue"));
                Assert.Equal("", Harness.Output.Substring(mark));
            }
        }

        [Fact]
        public void SerialNumberIsReadUpdatedAndReset()
        {
            using (Form1 form = Harness.Open())
            {
                form.Raise("tabService", "Enter");
                // The caption starts as Get, then turns to Update with Reset enabled once the
                // number has been read.
                Assert.Equal("Get", form.Text("buttonUpdateSerialNumber"));
                form.Raise("buttonUpdateSerialNumber");
                Assert.Equal(Harness.Printer.Variables["SERIALNUMBER"], form.Text("textSerialNumber"));
                Assert.Equal("Update", form.Text("buttonUpdateSerialNumber"));     /* the tests run as root */
                Assert.True(form.Get<Button>("buttonResetSerialNumber").Enabled);

                form.Get<TextBox>("textSerialNumber").Text = "1312029999";
                form.Raise("buttonUpdateSerialNumber");
                Assert.Equal("1312029999", Harness.Printer.Variables["SERIALNUMBER"]);
                form.Get<TextBox>("textSerialNumber").Text = "typed";
                // Reset drops the typed text and shows the last number written.
                form.Raise("buttonResetSerialNumber");
                Assert.Equal("1312029999", form.Text("textSerialNumber"));
            }
        }

        [Fact]
        public void EchoTestPageAndLifeTest()
        {
            using (Form1 form = Harness.Open())
            {
                form.Get<TextBox>("textBox1").Text = "hello";
                form.Raise("buttonEcho");
                Assert.Equal("hello", form.Text("textBox2"));
                int mark = Harness.Output.Length;
                form.Raise("buttonTestPage1");
                form.Raise("buttonLifeTest");
                // Removing "\r" lets the check hold whatever newline the output writer uses. The
                // order is test page, then wear-in.
                Assert.Equal("performed SERVICE TESTPAGE\nperformed SERVICE WEARIN\n", Harness.Output.Substring(mark).Replace("\r", ""));
            }
        }

        [Fact]
        public void FirmwareFilesGoToTheCardThenTheUpdateRuns()
        {
            string folder = Harness.Temp();
            string start = Environment.CurrentDirectory;
            // The firmware files are written by relative name into an empty temp folder that
            // becomes the working directory, and the form is expected to find them there. The
            // finally block restores it.
            Environment.CurrentDirectory = folder;
            try
            {
                using (Form1 form = Harness.Open())
                {
                    File.WriteAllText("STM8L.srec", "S00F000068656C6C6F\nS9030000FC\n");
                    int mark = Harness.Output.Length;
                    // With no paths, Answer only confirms the message expected for the missing
                    // AT32UC3A.srec, and Dispose stops its timer.
                    using (Harness.Answer())
                    {
                        form.Raise("buttonUpdateFirmware");     /* AT32UC3A.srec is missing: a message, no update */
                    }
                    Assert.Equal("", Harness.Output.Substring(mark));

                    // 70000 bytes wrapping by (byte), so i = 37 gives 259, stored as 3. The size
                    // is over 65536, so a copy that stopped after one 64 KiB chunk would fail the
                    // comparison.
                    File.WriteAllBytes("AT32UC3A.srec", Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
                    // This stream holds write access with FileShare.Read, so the form's read of
                    // STM8L.srec only succeeds if it allows a concurrent writer.
                    using (new FileStream("STM8L.srec", FileMode.Open, FileAccess.Write, FileShare.Read))     /* still open in an editor */
                    {
                        form.Raise("buttonUpdateFirmware");
                    }
                    // Harness.Card drops the three-character "a:/" and maps the rest under the
                    // printer's card folder.
                    Assert.Equal(File.ReadAllBytes("STM8L.srec"), File.ReadAllBytes(Harness.Card("a:/RenreVo/firmware/STM8L.srec")));
                    Assert.Equal(File.ReadAllBytes("AT32UC3A.srec"), File.ReadAllBytes(Harness.Card("a:/RenreVo/firmware/AT32UC3A.srec")));
                    // The output since the mark holds only this command, so the first attempt with
                    // a missing file sent nothing.
                    Assert.Equal("performed SERVICE FIRMWARE", Harness.Output.Substring(mark).Trim());
                }
            }
            finally
            {
                // Tests run one at a time, so restoring the directory keeps later tests from
                // starting in the temp folder.
                Environment.CurrentDirectory = start;
            }
        }
    }
}
