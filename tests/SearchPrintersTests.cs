/*
 * Runs the network printer search only when the single default gateway of the up interfaces is the
 * one on the test network. While the search runs on another task, the test checks that the
 * progress dialog shows the session's message. It then waits for Success and for the dialog to
 * close, and checks that the ListBox table holds one SelectedPrinter row per printer found, with
 * exactly one row marked "(1)".
 */
using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static CalroFen.Tests.Installer;

namespace CalroFen.Tests
{
    /// <summary>
    /// The network search, only on the test network of stubs/testnet.sh.
    /// </summary>
    public class SearchPrintersTests
    {
        [Fact]
        public void SearchPrintersListsTheDeliPrinters()
        {
            // The search sweeps the default gateway's /24: never let it run on any other network.
            string[] gateways = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.OperationalStatus == OperationalStatus.Up)
                .SelectMany(nic => nic.GetIPProperties().GatewayAddresses).Select(gateway => gateway.Address.ToString()).ToArray();
            // Any other gateway, or a second one, fails the test here before the sweep starts.
            Assert.True(gateways.SequenceEqual(new[] { "198.51.100.1" }), "not on the test network of stubs/testnet.sh");

            // WinFormsMessageStr becomes the dialog's single label, and WinFormsButtonStr is its
            // button text.
            Session session = NewSession("WinFormsMessageStr=Searching for printers", "WinFormsButtonStr=&Cancel");
            Task<ActionResult> search = Task.Run(() => CustomActions.SearchPrinters(session));
            Form dialog = NextDialog(new List<Form>());
            Assert.Equal("Searching for printers", dialog.Controls.OfType<Label>().Single().Text);
            // Result blocks until the search ends.
            Assert.Equal(ActionResult.Success, search.Result);
            Assert.True(SpinWait.SpinUntil(() => !dialog.Visible, 5000), "the dialog is still shown");

            // Each row carries an address and a host name. The "(1)" mark is stripped and the rows
            // sorted, so the comparison does not depend on which row is marked or on the order
            // they are found in.
            Assert.Equal(new[] { "SelectedPrinter|198.51.100.10|deli-p200", "SelectedPrinter|198.51.100.11|deli-p200" },
                Rows(session, "ListBox").Select(row => row.Replace("(1)", "")).OrderBy(row => row));
            // Exactly one row carries the mark.
            Assert.Single(Rows(session, "ListBox"), row => row.EndsWith("(1)"));
        }
    }
}
