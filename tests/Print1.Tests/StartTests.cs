/*
 * Checks that opening the window selects the printer named Embosser and fills the model, serial
 * number, date and firmware labels from the printer's variables.
 */
using Xunit;

namespace Print1.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowListsThePrinterAndShowsItsVersion()
        {
            using (Form1 form = Harness.Open())
            {
                Assert.Equal("Embosser", form.Text("comboPrinters"));
                // Each expected value is read from the printer's variables at assertion time, so
                // the form must have loaded all labels by the time Open returns.
                Assert.Equal(Harness.Printer.Variables["MODEL"], form.Text("labelModelName"));
                Assert.Equal(Harness.Printer.Variables["REVDATE"], form.Text("labelAtmel"));
                Assert.Equal(Harness.Printer.Variables["SERIALNUMBER"], form.Text("labelSerialNumber"));
                Assert.Equal(Harness.Printer.Variables["STM8DATE"], form.Text("labelSTM8"));
                Assert.Equal(Harness.Printer.Variables["FWPRIMARY"], form.Text("labelFirmware"));
                Assert.Equal(Harness.Printer.Variables["FWSECONDARY"], form.Text("labelSTM8Ver"));
            }
        }
    }
}
