/*
 * Drives the network tab against the printer's variables. Entering the tab reads the settings into
 * the info box, gateway and MAC boxes and the DHCP/Static radio buttons. Checking Static and
 * applying is expected to write DHCP OFF with the typed address and the subnet, and checking DHCP
 * and applying again writes ON. A second test clicks a label that puts a fixed MAC prefix in the
 * box, completes it and sets it.
 */
using System.Windows.Forms;
using Xunit;

namespace Print1.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void InfoShowsTheSettingsAndApplyWritesStaticThenDhcp()
        {
            using (Form1 form = Harness.Open())
            {
                // DHCP is set before Enter, so the read-in must check the DHCP radio button.
                Harness.Printer.Variables["DHCP"] = "ON";
                form.Raise("tabNetwork", "Enter");
                // The info box holds name=value text, and only containment of the address line is
                // checked.
                Assert.Contains("IPADDRESS=" + Harness.Printer.Variables["IPADDRESS"], form.Text("textBoxInfoNetwork"));
                Assert.Equal(Harness.Printer.Variables["GATEWAY"], form.Text("textBoxGateway"));
                Assert.Equal(Harness.Printer.Variables["MACPHY"], form.Text("textBoxMacAddress"));
                Assert.True(form.Get<RadioButton>("radioButtonDHCP").Checked);
                // Nothing has been edited yet, so Apply is expected to stay disabled.
                Assert.False(form.Get<Button>("buttonIpAddrApply").Enabled);

                // SUBNET changes after the tab was read. The test expects checking Static to show
                // the printer's current value.
                Harness.Printer.Variables["SUBNET"] = "255.255.0.0";
                form.Get<RadioButton>("radioButtonStatic").Checked = true;
                Assert.Equal("255.255.0.0", form.Text("textBoxSubnetMask"));
                form.Get<TextBox>("textBoxIPAddress").Text = "192.0.2.77";
                // Setting Text does not move focus, so Leave is raised by hand so that the form's
                // leave handling runs before Apply.
                form.Raise("textBoxIPAddress", "Leave");
                form.Raise("buttonIpAddrApply");
                Assert.Equal("OFF", Harness.Printer.Variables["DHCP"]);
                Assert.Equal("192.0.2.77", Harness.Printer.Variables["IPADDRESS"]);
                Assert.Equal("255.255.0.0", Harness.Printer.Variables["SUBNET"]);

                form.Get<RadioButton>("radioButtonDHCP").Checked = true;
                form.Raise("buttonIpAddrApply");
                Assert.Equal("ON", Harness.Printer.Variables["DHCP"]);
            }
        }

        [Fact]
        public void MacTemplateIsFilledAndTheAddressWritten()
        {
            using (Form1 form = Harness.Open())
            {
                // The click is expected to leave only the last octet to type.
                form.Raise("label26");
                TextBox mac = form.Get<TextBox>("textBoxMacAddress");
                Assert.Equal("00:50:C2:7C:B2:", mac.Text);
                mac.Text += "21";
                form.Raise("buttonSetMAC");      /* the tests run as root */
                Assert.Equal("00:50:C2:7C:B2:21", Harness.Printer.Variables["MACPHY"]);
                // The service tab's value box is also expected to show the address just written.
                Assert.Equal("00:50:C2:7C:B2:21", form.Text("textValue"));
            }
        }
    }
}
