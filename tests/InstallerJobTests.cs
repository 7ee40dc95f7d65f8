/*
 * Each test builds a session with NewSession, calls one custom action directly and then checks
 * session properties, files or the text of the dialogs it showed. For an action that shows a
 * dialog, AnswerDialogs is started first, because the action blocks until the dialog is closed;
 * that task presses each button from another thread, and its Result is read after the action
 * returns. The tests change machine-wide state (environment variables, HKLM keys, a folder under
 * common application data), so setup clears that state first and cleanup sits in finally blocks.
 */
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static CalroFen.Tests.Installer;

namespace CalroFen.Tests
{
    /// <summary>
    /// The jobs that need only the installer, the registry, files and dialogs.
    /// </summary>
    public class InstallerJobTests
    {
        /// <summary>
        /// Tests that create folders here delete the whole tree in finally, so the next test starts
        /// without it.
        /// </summary>
        static readonly string ScannerDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RalriLio");

        [Fact]
        public void CheckSystemTellsA64BitSystem()
        {
            // Each row gives PROCESSOR_ARCHITECTURE, PROCESSOR_ARCHITEW6432 and the expected
            // SYSTEM64. The second row is a 32-bit process on 64-bit Windows: it reads x86, but
            // the W6432 variable says AMD64, so the answer is still "yes".
            string[][] cases =
            {
                new[] { "AMD64", null, "yes" },
                new[] { "x86", "AMD64", "yes" },
                new[] { "x86", null, "no" },
            };
            foreach (string[] values in cases)
            {
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", values[0]);
                // Setting null removes the variable, so the rows with null have no W6432 value at
                // all.
                Environment.SetEnvironmentVariable("PROCESSOR_ARCHITEW6432", values[1]);
                Session session = NewSession();
                CustomActions.CheckSystem(session);
                Assert.Equal(values[2], session["SYSTEM64"]);
            }
            // Only PROCESSOR_ARCHITECTURE needs removing, because the last row already set W6432
            // to null.
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", null);
        }

        [Fact]
        public void CheckIPAddressFormatShowsTheMessageOnlyForABadAddress()
        {
            Session good = NewSession("IPADDRESS=192.168.10.20");
            CustomActions.CheckIPAddressFormat(good);
            Assert.Equal("ok", good["IPADDRFORMAT"]);

            // This is started only now, since the good address must show no dialog; if one were
            // shown, the answering task would take it and the bad address's dialog would never be
            // closed.
            var dialogs = AnswerDialogs(1);
            Session bad = NewSession("IPADDRESS=192.168.10.256", "MESSAGE=Enter a valid address", "CAPTION=Address");
            CustomActions.CheckIPAddressFormat(bad);
            Assert.Equal("ng", bad["IPADDRFORMAT"]);
            // Reading Result waits until the answering task has pressed the button, so the box was
            // shown exactly once with this caption and message.
            Assert.Equal(new[] { "Address: Enter a valid address" }, dialogs.Result);
        }

        [Fact]
        public void ShowMessageBoxShowsMessageAndCaption()
        {
            var dialogs = AnswerDialogs(1);
            Assert.Equal(ActionResult.Success, CustomActions.ShowMessageBox(NewSession("MESSAGE=Setup is done", "CAPTION=Printer")));
            Assert.Equal(new[] { "Printer: Setup is done" }, dialogs.Result);
        }

        [Fact]
        public void RegistryDetailsTakesTheFirstFreeNumber()
        {
            // Keys left by other tests are removed first, so numbers 1, 2 and 4 are the only ones
            // taken. The first free number is then 3.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Deli", false);
            foreach (string number in new[] { "1", "2", "4" })
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Deli\Printers\" + number).Close();
            }
            Session session = NewSession(@"UtillRegKey=SOFTWARE\Deli\Printers");
            Assert.Equal(ActionResult.Success, CustomActions.RegistryDetails(session));
            Assert.Equal(@"SOFTWARE\Deli\Printers\3", session["UtillRegKey"]);
            Assert.Equal("3", session["PrinterNo"]);
        }

        [Fact]
        public void UpdateDeviceName2ReadsTheSavedDeviceName()
        {
            // The saved DeviceName under the temp subkey must win over the DEVICENAME the session
            // starts with.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Deli\Printers\temp"))
            {
                key.SetValue("DeviceName", "Deli L1050 Series (Copy 1)");
            }
            Session session = NewSession("DEVICENAME=Deli L1050 Series");
            CustomActions.UpdateDeviceName2(session);
            Assert.Equal("Deli L1050 Series (Copy 1)", session["DEVICENAME"]);
        }

        [Fact]
        public void SearchForNWDriversTellsWhetherTheConfigIsThere()
        {
            // TempDir ends in "/", so file names are joined by plain concatenation. NWFILES is "0"
            // before the config file exists and "1" after.
            string dir = TempDir();
            Session without = NewSession("ScnNetwork=" + dir);
            CustomActions.SearchForNWDrivers(without);
            Assert.Equal("0", without["NWFILES"]);

            File.WriteAllText(dir + "ALMETRA_ConfigCustom_alps.ini", "[Settings]\n");
            Session with = NewSession("ScnNetwork=" + dir);
            CustomActions.SearchForNWDrivers(with);
            Assert.Equal("1", with["NWFILES"]);
        }

        [Fact]
        public void ReadFromINIFileReadsTheRecordPortFromScnNetworkElseSourceDir()
        {
            string scnNetwork = TempDir();
            string sourceDir = TempDir();
            // The section and key are lower case here, which shows that the lookup ignores case.
            Directory.CreateDirectory(sourceDir + "RalriLio/Scanners/NetworkDrivers");
            File.WriteAllText(sourceDir + "RalriLio/Scanners/NetworkDrivers/ALMETRA_ConfigCustom_alps.ini", "[settings]\r\nscanrecordport=10001\r\n");

            Session fromSource = NewSession("ScnNetwork=" + scnNetwork, "SourceDir=" + sourceDir);
            Assert.Equal(ActionResult.Success, CustomActions.ReadFromINIFile(fromSource));
            Assert.Equal("10001", fromSource["RECORDPORT"]);

            // Once ScnNetwork has the file, it is read instead of SourceDir's. [Other] holds the
            // same key with 1 to show that only [Settings] counts, and the spaces around the
            // section name, key and value are trimmed away, leaving 54921.
            File.WriteAllText(scnNetwork + "ALMETRA_ConfigCustom_alps.ini", "[Other]\nScanRecordPort=1\n[ Settings ]\n ScanRecordPort = 54921 \n");
            Session fromScnNetwork = NewSession("ScnNetwork=" + scnNetwork, "SourceDir=" + sourceDir);
            Assert.Equal(ActionResult.Success, CustomActions.ReadFromINIFile(fromScnNetwork));
            Assert.Equal("54921", fromScnNetwork["RECORDPORT"]);

            // With an empty value, the action returns NotExecuted and RECORDPORT stays unset,
            // which reads as "".
            File.WriteAllText(scnNetwork + "ALMETRA_ConfigCustom_alps.ini", "[Settings]\nScanRecordPort=\n");
            Session empty = NewSession("ScnNetwork=" + scnNetwork, "SourceDir=" + sourceDir);
            Assert.Equal(ActionResult.NotExecuted, CustomActions.ReadFromINIFile(empty));
            Assert.Equal("", empty["RECORDPORT"]);
        }

        [Fact]
        public void WriteIniFileCreatesThenReplacesTheSelectedAddress()
        {
            string dir = Path.Combine(ScannerDir, "AlmeTra_NW");
            string file = Path.Combine(dir, "DELISCN_ConfigMain_alps.ini");
            Directory.CreateDirectory(dir);
            // The file sits at a fixed path, so any earlier copy is deleted before the first write
            // creates it.
            File.Delete(file);
            try
            {
                Assert.Equal(ActionResult.Success, CustomActions.WriteIniFile(NewSession("IPADDRESS=192.0.2.7")));
                File.AppendAllText(file, "[Scan]\r\nPort=54921\r\n");
                // The second write replaces IPAddress in place. [SelectedDevice] stays first, the
                // appended [Scan] section survives, and lines end in CRLF.
                Assert.Equal(ActionResult.Success, CustomActions.WriteIniFile(NewSession("IPADDRESS=192.0.2.8")));
                Assert.Equal("[SelectedDevice]\r\nIPAddress=192.0.2.8\r\n[Scan]\r\nPort=54921\r\n", File.ReadAllText(file));
            }
            finally
            {
                Directory.Delete(ScannerDir, true);
            }
        }

        [Fact]
        public void WaiterNWScannerChangeUninstallTellsWhetherTheFolderIsGone()
        {
            var dialogs = AnswerDialogs(1);
            CustomActions.WaiterNWScannerChangeUninstall(NewSession());
            // The caption is empty, hence the leading ": ". Here the folder is absent, so the
            // action reports Done; once the folder exists it reports TimeOut.
            Assert.Equal(new[] { ": UnInstall Done" }, dialogs.Result);

            Directory.CreateDirectory(Path.Combine(ScannerDir, "AlmeTra_NW"));
            try
            {
                dialogs = AnswerDialogs(1);
                CustomActions.WaiterNWScannerChangeUninstall(NewSession());
                Assert.Equal(new[] { ": UnInstall TimeOut" }, dialogs.Result);
            }
            finally
            {
                Directory.Delete(ScannerDir, true);
            }
        }

        [Fact]
        public void ChangePrinterNameForUSBRenamesTheModelInEachSection()
        {
            // The model line appears in four sections that differ in case and in the spacing
            // around "=", plus a section without it and blank lines that must survive.
            string inf = TempDir() + "deli.inf";
            File.WriteAllText(inf,
                "[Version]\r\nSignature=\"$Windows NT$\"\r\n\r\n" +
                "[Deli.NTx86]\r\n\"Deli L1050 Series\" = DeliL1050, USBPRINT\\DeliL1050\r\n\r\n" +
                "[deli.ntamd64]\r\n\"deli l1050 series\"=DeliL1050, USBPRINT\\DeliL1050\r\n" +
                "[Deli.NTx86.6.0]\r\n\"Deli L1050 Series\"=DeliL1050.6\r\n" +
                "[Deli.NTamd64.6.0]\r\n\"Deli L1050 Series\"=DeliL1050.6\r\nOther=1\r\n");
            Session session = NewSession("Info=" + inf, "DEVICENAME=Deli L1050 (Office)");
            // Running the action on a task with a 10 s wait makes a blocked action fail the test
            // instead of hanging it.
            Task<ActionResult> change = Task.Run(() => CustomActions.ChangePrinterNameForUSB(session));
            Assert.True(change.Wait(10000), "the action waits for an answer");
            Assert.Equal(ActionResult.Success, change.Result);
            // Each quoted model name becomes DEVICENAME without quotes, whatever its case. In the
            // last section the renamed line moves to the end, after Other=1.
            Assert.Equal(
                "[Version]\r\nSignature=\"$Windows NT$\"\r\n\r\n" +
                "[Deli.NTx86]\r\nDeli L1050 (Office)=DeliL1050, USBPRINT\\DeliL1050\r\n\r\n" +
                "[deli.ntamd64]\r\nDeli L1050 (Office)=DeliL1050, USBPRINT\\DeliL1050\r\n" +
                "[Deli.NTx86.6.0]\r\nDeli L1050 (Office)=DeliL1050.6\r\n" +
                "[Deli.NTamd64.6.0]\r\nOther=1\r\nDeli L1050 (Office)=DeliL1050.6\r\n",
                File.ReadAllText(inf));
        }

        static string TempDir()
        {
            // A random name under the temp path gives each call its own empty folder; the trailing
            // "/" lets callers append file names.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
