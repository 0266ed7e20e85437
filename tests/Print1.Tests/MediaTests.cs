/*
 * Checks the media tab's round trip with the printer's variables: Get fills thirteen solenoid
 * timing boxes plus the back base force and alignment boxes, and Apply writes back what was
 * edited. The test expects Apply to disable itself afterwards and to leave SOLENOID alone when no
 * timing changed.
 */
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class MediaTests
    {
        [Fact]
        public void GetShowsTheTimingsAndApplyWritesTheEditedValues()
        {
            using (Form1 form = Harness.Open())
            {
                form.Raise("button2");
                // SOLENOID holds space-separated timings, and the first 13 are matched to
                // textSolenoid00 to textSolenoid12; the "00" format pads the index, so 5 becomes
                // "05".
                string[] timings = Harness.Printer.Variables["SOLENOID"].Split(' ');
                for (int i = 0; i < 13; i++)
                {
                    Assert.Equal(timings[i], form.Text("textSolenoid" + i.ToString("00")));
                }
                Assert.Equal(Harness.Printer.Variables["BACKBASEFORCE"], form.Text("textBackBaseForce"));
                Assert.Equal(Harness.Printer.Variables["ALIGNMENT"], form.Text("textAlignment"));

                form.Get<TextBox>("textSolenoid05").Text = "77";
                form.Get<TextBox>("textBackBaseForce").Text = "65";
                form.Raise("buttonApply");
                // The expected value is the fetched list with index 5 replaced and rejoined with
                // single spaces, so the other twelve timings must come back unchanged.
                timings[5] = "77";
                Assert.Equal(string.Join(" ", timings), Harness.Printer.Variables["SOLENOID"]);
                Assert.Equal("65", Harness.Printer.Variables["BACKBASEFORCE"]);
                Assert.False(form.Get<Button>("buttonApply").Enabled);

                /* unchanged timings are not written again */
                Harness.Printer.Variables["SOLENOID"] = "1 2 3 4 5 6 7 8 9 10 11 12 13";
                // SOLENOID was overwritten on the printer side, so any rewrite of the form's
                // timings would replace it. Only alignment is edited here, so the overwritten
                // value must survive Apply.
                form.Get<TextBox>("textAlignment").Text = "2";
                form.Raise("buttonApply");
                Assert.Equal("1 2 3 4 5 6 7 8 9 10 11 12 13", Harness.Printer.Variables["SOLENOID"]);
                Assert.Equal("2", Harness.Printer.Variables["ALIGNMENT"]);
            }
        }
    }
}
