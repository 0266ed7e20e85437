/*
 * xUnit tests that drive Form1's alignment controls by name and check the results against the
 * variables and output of the printer the harness runs. Each test opens its own form with
 * Harness.Open and disposes of it at the end. Values are compared as the strings the printer
 * holds.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class AlignTests
    {
        [Fact]
        public void EnteringTheTabShowsThePositions()
        {
            using (Form1 form = Harness.Open())
            {
                // Enter is raised by hand, because the page's Enter handler is what reads the
                // printer's values into these boxes.
                form.Raise("tabAlign", "Enter");
                Assert.Equal(Harness.Printer.Variables["HOMEPOS"], form.Text("textHomePosition"));
                Assert.Equal(Harness.Printer.Variables["PAPERSENSEPOS"], form.Text("textPaperPosition"));
                Assert.Equal(Harness.Printer.Variables["SKEW"], form.Text("textSkew"));
                Assert.Equal(Harness.Printer.Variables["TEAROFFPOS"], form.Text("textTearoff"));
                Assert.Equal(Harness.Printer.Variables["INTERPOFFSET"], form.Text("textInterpointOffset"));
            }
        }

        [Fact]
        public void SetButtonsWriteAndReadBackAndAnEmptyBoxOnlyReads()
        {
            using (Form1 form = Harness.Open())
            {
                form.Get<TextBox>("textHomePosition").Text = "255";
                form.Raise("buttonHomePosition");
                form.Get<TextBox>("textPaperPosition").Text = "125";
                form.Raise("buttonPaperSenserPosition");
                form.Get<TextBox>("textTearoff").Text = "305";
                form.Raise("buttonTearOff");
                Assert.Equal(new[] { "255", "125", "305" }, new[] { "HOMEPOS", "PAPERSENSEPOS", "TEAROFFPOS" }.Select(v => Harness.Printer.Variables[v]));
                // The box shows the printer's value after the write, so each set button writes and
                // then reads back.
                Assert.Equal("305", form.Text("textTearoff"));

                // The printer's value is changed behind the form so the read-back can be told
                // apart from the box's old text.
                Harness.Printer.Variables["HOMEPOS"] = "254";
                form.Get<TextBox>("textHomePosition").Text = "";
                form.Raise("buttonHomePosition");
                Assert.Equal("254", form.Text("textHomePosition"));
                // An empty box is not written: the printer keeps 254 rather than taking an empty
                // value.
                Assert.Equal("254", Harness.Printer.Variables["HOMEPOS"]);
            }
        }

        [Fact]
        public void SkewPagesPrintAndTheBestLineIsStored()
        {
            using (Form1 form = Harness.Open())
            {
                // Only output written after this mark belongs to this test.
                int mark = Harness.Output.Length;
                form.Raise("buttonSkew");
                // Printing the skew pages is what enables the calibration button.
                Assert.True(form.Get<Button>("buttonSkewCalibration").Enabled);
                form.Get<TextBox>("textBestSkew").Text = "8";
                form.Raise("buttonSkewCalibration");
                Assert.Equal("268", Harness.Printer.Variables["SKEW"]);
                Assert.Equal("268", form.Text("textSkew"));
                form.Get<TextBox>("textBestSkew").Text = "6";
                form.Raise("buttonSkewCalibration");
                Assert.Equal("232", Harness.Printer.Variables["SKEW"]);
                form.Get<TextBox>("textBestSkew").Text = "";
                form.Raise("buttonSkewCalibration");    /* no best line entered: nothing stored */
                Assert.Equal("232", Harness.Printer.Variables["SKEW"]);
                form.Raise("button3");
                // The \r is removed so that SKEW followed by \n matches only a line ending in
                // SKEW, and not the SKEWVERIFY line.
                Assert.Contains("performed SERVICE SKEW\n", Harness.Output.Substring(mark).Replace("\r", ""));
                Assert.Contains("performed SERVICE SKEWVERIFY", Harness.Output.Substring(mark));
            }
        }

        [Fact]
        public void InterpointPagesPrintAsMediaTypeTwelve()
        {
            using (Form1 form = Harness.Open())
            {
                int mark = Harness.Output.Length;
                form.Raise("buttonInterpoint");
                form.Raise("buttonInterpointVerify");
                // Each printed job is one line of the printer's output. The two jobs share
                // MEDIATYPE and PAGES, so they can differ only in their per-page cell counts.
                string[] jobs = Harness.Output.Substring(mark).Trim().Split('\n').Select(l => l.Trim()).ToArray();
                Assert.Equal(2, jobs.Length);
                Assert.All(jobs, job => Assert.StartsWith("printed job MEDIATYPE=12 PAGES=2 ", job));
                Assert.NotEqual(jobs[0], jobs[1]);
            }
        }
    }
}
