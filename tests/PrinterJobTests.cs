/*
 * Tests the printer custom actions against printers that AddPrinter registers with a name, a
 * driver name and a port. The constructor clears all printers, so each test sees only its own.
 * Some tests read results back from session properties and the ComboBox table. Others look in the
 * registry for the per-printer keys numbered under SOFTWARE\Deli\Printers, the PrinterDriverData
 * values and the Run values that the deletions must remove or keep. The USB test drives the wait
 * dialog from another task.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static CalroFen.Tests.Installer;

namespace CalroFen.Tests
{
    /// <summary>
    /// The printer jobs, through WMI on the spooler's registry keys.
    /// </summary>
    public class PrinterJobTests
    {
        public PrinterJobTests()
        {
            // A printer left over from another test would add rows and change the expected counts.
            ClearPrinters();
        }

        [Fact]
        public void GetInstalledPrintersOffersTheModelsPrinters()
        {
            AddPrinter("Deli Office", "Deli L1050", "IP_198.51.100.10");
            AddPrinter("Deli Lab", "Deli L1050", "IP_198.51.100.11");
            // Two printers match this model.
            Session two = NewSession("MODELNAME=Deli L1050");
            CustomActions.GetInstalledPrinters(two);
            List<string> rows = Rows(two, "ComboBox");
            // The placeholder row always comes first, and the real printers follow in no fixed
            // order, so they are sorted before the comparison.
            Assert.Equal("EXISTINGPRINTERS|---------|---------", rows[0]);
            Assert.Equal(new[] { "EXISTINGPRINTERS|Deli Lab|Deli Lab", "EXISTINGPRINTERS|Deli Office|Deli Office" }, rows.Skip(1).OrderBy(row => row));
            // With more than one match, the session is set up to remove one printer, and the
            // selection stays on the placeholder.
            Assert.Equal("no", two["LASTPRINTER"]);
            Assert.Equal("removeOne", two["ChoosePrinterToRemove"]);
            Assert.Equal("---------", two["EXISTINGPRINTERS"]);

            // A model name with a quote and a backslash still finds its printer.
            AddPrinter("Deli Pro", @"Deli L'1050\Pro", "IP_198.51.100.12");
            // MODELNAME is only part of this driver name, and the two earlier printers do not
            // match it, so the list holds the placeholder and Deli Pro.
            Session one = NewSession(@"MODELNAME=L'1050\Pro");
            CustomActions.GetInstalledPrinters(one);
            Assert.Equal(2, Rows(one, "ComboBox").Count);
            // A single match is preselected, and the session is set up to remove all.
            Assert.Equal("yes", one["LASTPRINTER"]);
            Assert.Equal("removeAll", one["ChoosePrinterToRemove"]);
            Assert.Equal("Deli Pro", one["EXISTINGPRINTERS"]);
        }

        [Fact]
        public void UpdateDeviceNameTakesThePrinterThatEnumDeviceDidNotList()
        {
            AddPrinter("Deli Office", "Deli L1050", "IP_198.51.100.10");
            AddPrinter("Maker Office", "Maker Deli L1050", "IP_198.51.100.11");
            Session session = NewSession("MODELNAME=Deli L1050", "DEVICENAME=Deli L1050");
            CustomActions.EnumDevice(session);
            // The names are separated by '\r', and the split yields one empty entry. The Maker
            // printer is listed too, since its driver name contains the model name.
            Assert.Equal(new[] { "", "Deli Office", "Maker Office" }, session["INSTALLEDDEVICE"].Split('\r').OrderBy(name => name));

            // Every printer is already in INSTALLEDDEVICE, so DEVICENAME keeps its value.
            CustomActions.UpdateDeviceName(session);
            Assert.Equal("Deli L1050", session["DEVICENAME"]);

            // This printer is added after EnumDevice ran, so it is the one UpdateDeviceName picks
            // up.
            AddPrinter("Deli Office (Copy 1)", "Deli L1050", "USB001");
            CustomActions.UpdateDeviceName(session);
            Assert.Equal("Deli Office (Copy 1)", session["DEVICENAME"]);
        }

        [Fact]
        public void AddRegistryEntryNumbersThePrinter()
        {
            AddPrinter("Deli Office", "Deli L1050", "IP_198.51.100.10");
            AddPrinter("Deli Lab", "Deli L1050", "IP_198.51.100.11");
            // The calls run in this order, so Deli Office gets number 1 and Deli Lab gets number
            // 2.
            Assert.Equal(ActionResult.Success, CustomActions.AddRegistryEntry(NewSession("DEVICENAME=Deli Office")));
            Assert.Equal(ActionResult.Success, CustomActions.AddRegistryEntry(NewSession("DEVICENAME=Deli Lab")));

            Assert.True(KeyExists(@"SOFTWARE\Deli\Printers\1"));
            Assert.True(KeyExists(@"SOFTWARE\Deli\Printers\2"));
            // The number and its key path are also stored on the printer itself, under
            // PrinterDriverData.
            using (RegistryKey data = Registry.LocalMachine.OpenSubKey(PrintersKey + @"\Deli Lab\PrinterDriverData"))
            {
                Assert.Equal(2, data.GetValue("PrinterNo"));
                Assert.Equal(@"SOFTWARE\Deli\Printers\2", data.GetValue("SubKeyPath"));
            }
        }

        [Fact]
        public void DeletePrinterRemovesThePrintersOfTheModelOnly()
        {
            AddNumberedPrinters();
            AddPrinter("Maker Office", "Maker Deli L1050", "IP_198.51.100.12");

            Assert.Equal(ActionResult.Success, CustomActions.DeletePrinter(NewSession("MODELNAME=Deli L1050")));

            Assert.False(KeyExists(PrintersKey + @"\Deli Office") || KeyExists(PrintersKey + @"\Deli Lab"));
            Assert.False(KeyExists(PortsKey + @"\IP_198.51.100.10") || KeyExists(PortsKey + @"\IP_198.51.100.11"));
            // Both numbered keys go with their printers, which leaves the parent key empty.
            Assert.Empty(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Deli\Printers").GetSubKeyNames());
            // The Maker printer's driver name contains the model name, yet it and its port are
            // kept.
            Assert.True(KeyExists(PrintersKey + @"\Maker Office") && KeyExists(PortsKey + @"\IP_198.51.100.12"));
            // The Run value of number 2 is removed, and the unrelated Monitor value stays.
            Assert.Equal(new[] { "Monitor" }, Registry.LocalMachine.OpenSubKey(RunKey).GetValueNames());
        }

        [Fact]
        public void DeleteSelectedPrinterRemovesThatPrinterOnly()
        {
            AddNumberedPrinters();
            AddPrinter("Old Deli Lab", "Deli L1050", "IP_198.51.100.12");

            // Removes Deli Lab along with its port, its numbered key 2 and the Run value for
            // number 2.
            Assert.Equal(ActionResult.Success, CustomActions.DeleteSelectedPrinter(NewSession("EXISTINGPRINTERS=Deli Lab")));
            // The placeholder row names no printer.
            Assert.Equal(ActionResult.Success, CustomActions.DeleteSelectedPrinter(NewSession("EXISTINGPRINTERS=---------")));

            Assert.False(KeyExists(PrintersKey + @"\Deli Lab"));
            Assert.False(KeyExists(PortsKey + @"\IP_198.51.100.11"));
            Assert.False(KeyExists(@"SOFTWARE\Deli\Printers\2"));
            Assert.Equal(new[] { "Monitor" }, Registry.LocalMachine.OpenSubKey(RunKey).GetValueNames());
            Assert.True(KeyExists(PrintersKey + @"\Deli Office"));
            Assert.True(KeyExists(PortsKey + @"\IP_198.51.100.10"));
            Assert.True(KeyExists(@"SOFTWARE\Deli\Printers\1"));
            // The name must match exactly: Old Deli Lab, whose name contains Deli Lab, is kept.
            Assert.True(KeyExists(PrintersKey + @"\Old Deli Lab") && KeyExists(PortsKey + @"\IP_198.51.100.12"));
        }

        // Its cancel flag stays set for the rest of the process, so this one test covers both ends.
        [Fact]
        public void WaitForUSBtoInstallWaitsForThePrinterOrCancel()
        {
            List<Form> seen = new List<Form>();
            Session found = NewSession("DEVICENAME=Deli USB");
            Task<ActionResult> waiting = Task.Run(() => CustomActions.WaitForUSBtoInstall(found));
            Form first = NextDialog(seen);
            // No printer has that name yet, so the action is still waiting after half a second.
            Assert.False(waiting.Wait(500));
            // Once a printer with the session's DEVICENAME appears, the wait ends with Success.
            AddPrinter("Deli USB", "Deli L1050", "USB001");
            Assert.Equal(ActionResult.Success, waiting.Result);
            Assert.Equal("Deli USB", found["DEVICENAME"]);
            Assert.Equal("", found["USERCANCEL"]);
            // The dialog is hidden once the wait ends.
            Assert.True(SpinWait.SpinUntil(() => !first.Visible, 5000), "the dialog is still shown");

            Session cancelled = NewSession("DEVICENAME=Deli Other");
            waiting = Task.Run(() => CustomActions.WaitForUSBtoInstall(cancelled));
            // Answering the second dialog ends the wait, since no printer named Deli Other is ever
            // added.
            Assert.Equal(": Please Connect the printer", Answer(NextDialog(seen)));
            Assert.Equal(ActionResult.Success, waiting.Result);
            // Even when cancelled, the action returns Success, replaces DEVICENAME with a generic
            // name and sets USERCANCEL.
            Assert.Equal("DELI PRINTER", cancelled["DEVICENAME"]);
            Assert.Equal("yes", cancelled["USERCANCEL"]);
        }

        /// <summary>
        /// Two printers of Deli L1050, numbered 1 and 2 by AddRegistryEntry, with the Run value of
        /// number 2 and another Run value.
        /// </summary>
        static void AddNumberedPrinters()
        {
            AddPrinter("Deli Office", "Deli L1050", "IP_198.51.100.10");
            AddPrinter("Deli Lab", "Deli L1050", "IP_198.51.100.11");
            CustomActions.AddRegistryEntry(NewSession("DEVICENAME=Deli Office"));
            CustomActions.AddRegistryEntry(NewSession("DEVICENAME=Deli Lab"));
            using (RegistryKey run = Registry.LocalMachine.CreateSubKey(RunKey))
            {
                // The value name carries printer number 2, so the deletions are expected to remove
                // it. The Monitor value belongs to no printer and must survive.
                run.SetValue("deliPrinterMonitor2", "monitor.exe 2");
                run.SetValue("Monitor", "other.exe");
            }
        }
    }
}
