using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.IO;
using WinForms;
using View = Microsoft.Deployment.WindowsInstaller.View;

namespace CalroFen
{
    /// <summary>
    /// Static class of installer entry points; all state lives in static fields, so values stay set
    /// across actions for as long as the custom action host process lives.
    /// </summary>
    public class CustomActions
    {
        /// <summary>
        /// Set by every public action before it calls a helper; helpers that log or touch the
        /// database use it and would fail with a null reference if called before any action set it.
        /// </summary>
        private static Session CurrentSession;
        /// <summary>
        /// Starts false and is set to true only when the user cancels the USB waiting dialog; the
        /// polling loop in WaitForUSBtoInstall reads it from another thread.
        /// </summary>
        static bool IsUserCanced = false;
        static OperatingSystem os = Environment.OSVersion;
        static int ProcCount = Environment.ProcessorCount;
        /// <summary>
        /// One slot per logical processor; PingAll reuses slot p % ProcCount, so no more than
        /// ProcCount pings run at the same time.
        /// </summary>
        static Thread[] PingThread = new Thread[ProcCount];
        /// <summary>
        /// Set to true by the cancel button of the subnet scan dialog, which stops PingAll from
        /// starting pings for further addresses.
        /// </summary>
        static bool IsUserPingCanced = false;
        static int pingCompletedIP = 1;
        /// <summary>
        /// Host names already handed out by GetHostName, used to give each list entry its own text;
        /// ping threads reach it at the same time, so it is only touched under a lock on itself.
        /// </summary>
        public static List<string> hostNameList = new List<string>();
        /// <summary>
        /// Order number for rows added by AddRecordToList, shared across all lists; it is
        /// pre-incremented, so the first added row gets 2.
        /// </summary>
        private static int index = 1;

        /// <summary>
        /// The names of these members are used as table names: ToString() gives "ComboBox" or
        /// "ListBox", which AddRecordToList puts into its SELECT.
        /// </summary>
        enum ControllerType
        {
            ComboBox,
            ListBox
        }

        /// <summary>
        /// enum PortType
        /// </summary>
        [Flags]
        enum PortType
        {
            write = 0x1,
            read = 0x2,
            redirected = 0x4,
            net_attached = 0x8
        }

        /// <summary>
        /// struct PORT_INFO_2
        /// </summary>
        struct PORT_INFO_2
        {
            /// <summary>
            /// Field order and count must match the level 2 port record that EnumPorts returns,
            /// because SearchAvailablePort advances through the buffer by Marshal.SizeOf of this
            /// struct.
            /// </summary>
            public string pPortName;
            public string pMonitorName;
            public string pDescription;
            public PortType fPortType;
            internal int Reserved;
        }

        /// <summary>
        /// class PRINTER_DEFAULTS
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class PRINTER_DEFAULTS
        {
            /// <summary>
            /// Declared as a class, so it is passed to OpenPrinter as a pointer to the structure
            /// rather than by value.
            /// </summary>
            public string pDatatype;
            public IntPtr pDevMode;
            public int DesiredAccess;
        }

        /// <summary>
        /// Win32 API set
        /// </summary>
        /// <param name="pName"></param>
        /// <param name="Level"></param>
        /// <param name="lpbPorts"></param>
        /// <param name="cbBuf"></param>
        /// <param name="pcbNeeded"></param>
        /// <param name="pcReturned"></param>
        /// <returns></returns>
        [DllImport("winspool.drv", EntryPoint = "EnumPortsA", CharSet = CharSet.Ansi, SetLastError = true, ExactSpelling = true)]
        public static extern int EnumPorts(string pName, int Level, IntPtr lpbPorts, int cbBuf, ref int pcbNeeded, ref int pcReturned);

        /// <summary>
        /// Returns zero on failure; the real error is then available from Marshal.GetLastWin32Error
        /// because SetLastError is on.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterA", SetLastError = true)]
        static extern int OpenPrinter(string pPrinterName, ref IntPtr phPrinter, PRINTER_DEFAULTS pDefault);
        /// <summary>
        /// Sends a named command with a raw input buffer to a port monitor handle; pwdStatus
        /// receives the monitor's own status code, which is separate from the return value.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "XcvDataW", SetLastError = true)]
        private static extern bool XcvData(IntPtr hXcv, [MarshalAs(UnmanagedType.LPWStr)]string pszDataName, IntPtr pInputData, UInt32 cbInputData, IntPtr pOutputData, UInt32 cbOutputData, out UInt32 pcbOutputNeeded, out UInt32 pwdStatus);
        [DllImport("winspool.drv", EntryPoint = "ClosePrinter")]
        static extern int ClosePrinter(IntPtr hPrinter);
        #region CustomActions
        ///<summary>
        ///Remove printer to Registry
        /// <remarks>
        /// value : Printer number for uninstall app
        /// </remarks>
        /// </summary>
        private static bool RemoveRegstryEntry(string printerName)
        {

            // Looks up the number saved in the printer's PrinterDriverData key by
            // AddRegistryPathToPrinter and removes the utility subkey with that number. For
            // example, PrinterNo 3 removes the subkey named "3" under the utility key.
            string RegLocation = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
            string PrinterProperty = @"\PrinterDriverData";
            string UtilityReg = @"SOFTWARE\Deli\Printers";
            //get printer number from registory printer location.
            RegistryKey rkTest = Registry.LocalMachine;
            rkTest = rkTest.OpenSubKey(RegLocation + printerName + PrinterProperty);
            object value = rkTest?.GetValue("PrinterNo");
            // A printer that never got a number, or has no key there, has no utility subkey, so
            // there is nothing to remove and the call still counts as success.
            if (value == null)
            {
                return true;
            }
            // Returns false only when RemoveRegSubKey caught an exception; a missing utility key
            // still counts as success.
            bool rslt = RemoveRegSubKey(UtilityReg, value.ToString());
            if (!rslt)
            {
                return false;
            }
            return true;
        }
        #region old remove _Run
        /// <summary>
        /// Removes the Run entry that starts the monitor for this printer; its value name is the
        /// fixed prefix with the printer number appended, so number 3 gives the prefix followed by
        /// "3".
        /// </summary>
        private static bool RemoveRegstryRun(string printerName)
        {
            try
            {
                string RegLocation = @"SYSTEM\CurrentControlSet\Control\Print\Printers\";
                string PrinterProperty = @"\PrinterDriverData";
                string RunReg = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
                string Runfile = @"deliPrinterMonitor";
                //get printer number from registory printer location.
                RegistryKey rkTest = Registry.LocalMachine;
                rkTest = rkTest.OpenSubKey(RegLocation + printerName + PrinterProperty);
                object value = rkTest?.GetValue("PrinterNo");
                string printerNo = value?.ToString();
                // Number 1 is skipped, so the Run entry of the first printer is kept; a missing
                // key or value also ends here with success.
                if (value == null||printerNo=="1")
                {
                    return true;
                }
                RegistryKey key = Registry.LocalMachine;
                key = key.OpenSubKey(RunReg, true);
                string strKeyToDelete = Runfile+printerNo;
                // DeleteValue throws when the value does not exist; the catch below logs that and
                // the method returns false.
                key.DeleteValue(strKeyToDelete);
                return true;

            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message);
                Record record = new Record(0);
                record[0] = "Error -" + exp.StackTrace.ToString();

            }
            return false;
        }
        #endregion
        /// <summary>
        /// Remove sub key from existing registory.
        /// </summary>
        /// <param name="subKeypath"></param>
        /// <param name="PrinterNo"></param>
        /// <returns></returns>
        private static bool RemoveRegSubKey(string subKeypath, string PrinterNo)
        {
            // Errors such as a missing subkey or one that still has children make DeleteSubKey
            // throw; they are logged and turn into a false result instead of escaping.
            try
            {
                RegistryKey rkTest = Registry.LocalMachine;
                rkTest = rkTest.OpenSubKey(subKeypath, true);
                // A missing parent key means there is nothing to delete, which counts as success.
                if (rkTest != null)
                {
                    rkTest.DeleteSubKey(PrinterNo);
                }
                return true;

            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message);
                Record record = new Record(0);
                record[0] = "Error -" + exp.StackTrace.ToString();
            }
            return false;
        }

        /// <summary>
        /// Delete local port of printer.
        /// </summary>
        /// <param name="portName"></param>
        private static void DeletePrinterport(string portName)
        {
            // No port name means no query, since an empty pattern would match every TCP/IP port.
            if (string.IsNullOrEmpty(portName))
            {
                return;
            }
            // The pattern '%name' matches every TCP/IP port whose name ends with the given text,
            // so more than one port can be removed.
            string selectQuery = string.Format("SELECT * from Win32_TCPIPPrinterPort WHERE Name LIKE '%{0}'", EscapeWql(portName));
            try
            {
                ManagementObjectSearcher ManObjReturn = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
                // Only ManagementException is caught; other exception types go back to the caller.
                foreach (ManagementObject textNode in ManObjReturn.Get())
                {
                    //Delete printer port
                    textNode.Delete();
                }


            }
            catch (ManagementException exp)
            {
                CurrentSession.Log(exp.Message);
                Record record = new Record(0);
                record[0] = "Error -" + exp.StackTrace.ToString();
            }
        }

        /// <summary>
        /// Delete Printer
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult DeletePrinter(Session session)
        {
            // Removes every printer whose driver name equals MODELNAME, with its registry data and
            // its port, and always reports success even when WMI fails.
            CurrentSession = session;
            string ModelName = CurrentSession["MODELNAME"];
            try
            {
                //Searching printer based on model name
                string selectQuery = string.Format("SELECT * FROM Win32_Printer Where DriverName LIKE '%{0}'", EscapeWql(ModelName));
                // The LIKE query also returns drivers that only end with the model name, so the
                // exact comparison below keeps just the real matches.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
                //deleting each printers founded
                foreach (ManagementObject printer in searcher.Get())
                {
                    string driverName = printer.Properties["DriverName"].Value.ToString();
                    string deviceName = printer.Properties["DeviceID"].Value.ToString();
                    string portName = printer.Properties["PortName"].Value.ToString();
                    if (driverName == ModelName)
                    {
                        // The registry cleanup reads the printer's own spooler key, so it runs
                        // before printer.Delete() removes the printer.
                        RemoveRegstryEntry(deviceName);
                        RemoveRegstryRun(deviceName);
                        //Remove connected port
                        printer.Delete();
                        // The port is removed after the printer that used it has been deleted.
                        DeletePrinterport(portName);
                    }
                }
            }
            catch (ManagementException exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// Delete Selected Printer
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult DeleteSelectedPrinter(Session session)
        {
            // Removes the one printer the user picked in EXISTINGPRINTERS; unlike DeletePrinter it
            // reports failure when WMI throws.
            CurrentSession = session;
            try
            {
                //Searching printer based on product code
                string selectedPrinter = CurrentSession["EXISTINGPRINTERS"];
                //deleting each printers founded
                RemoveRegstryEntry(selectedPrinter);
                RemoveRegstryRun(selectedPrinter);
                // Exact match on DeviceID, so at most the named printer is found; the registry
                // entries above are removed even when no such printer exists.
                string selectQuery = string.Format("SELECT * FROM Win32_Printer Where DeviceID = '{0}'", EscapeWql(selectedPrinter));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
                //deleting each printers founded
                foreach (ManagementObject printer in searcher.Get())
                {
                    string portName = printer.Properties["PortName"].Value.ToString();
                    // The port name is read before the delete, while the WMI object still holds
                    // it.
                    printer.Delete();
                    //Remove connected port
                    DeletePrinterport(portName);
                }
            }
            catch (ManagementException exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }

        /// <summary>
        /// WaitForUSBtoInstall
        /// 
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult WaitForUSBtoInstall(Session session)
        {
            // Blocks until a printer whose DeviceID ends with DEVICENAME appears or the user
            // cancels; the result goes back in DEVICENAME and USERCANCEL.
            CurrentSession = session;
            string ModelName = CurrentSession["DEVICENAME"];

            // The dialog runs on its own thread so this thread can keep polling WMI while the
            // dialog is modal; that thread is ended when the wait is over.
            ThreadStart ThrdStart = delegate
            {
                var form = new WinForms.WaitingDialog("Please Connect the printer", "&Cancel") { TopMost = true };
                DialogResult result= form.ShowDialog() ;
                if(result == DialogResult.Cancel)
                {
                    IsUserCanced = true;
                }
            };
            Thread waitingThread = new Thread(ThrdStart);
            waitingThread.Start();

            try
            {
                // Each pass runs a new WMI query with no pause, until one printer is found or the
                // dialog thread sets the cancel flag.
                while (!IsUserCanced)
                {
                    int FindStatus = 0;
                    string selectQuery = string.Format("SELECT * FROM Win32_Printer Where DeviceID LIKE '%{0}'", EscapeWql(ModelName));
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
                    foreach (var printer in searcher.Get())
                    {
                        FindStatus++;
                    }
                    if (FindStatus>0)
                    {
                        break;
                    }
                }
                // On cancel DEVICENAME gets a fixed default and USERCANCEL is set to "yes" for the
                // installer to check; when a printer was found both are left as they were.
                if (IsUserCanced)
                {
                    CurrentSession["DEVICENAME"] = "DELI PRINTER";
                    CurrentSession["USERCANCEL"] = "yes";
                }
            }
            catch (ManagementException exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            // Aborting the dialog thread is what closes the dialog when a printer was found; after
            // a cancel the thread has already ended.
            waitingThread.Abort();
            return ActionResult.Success;
        }

        ///<summary>
        ///Function for retrieve installed printers data and combo items data
        /// </summary>
        [CustomAction]
        public static ActionResult GetInstalledPrinters(Session session)
        {
            // Fills the EXISTINGPRINTERS combo box with the installed printers of this model and
            // sets LASTPRINTER and ChoosePrinterToRemove from how many were found.
            CurrentSession = session;
            string ModelName = CurrentSession["MODELNAME"];
            try
            {
                //searching printer with model name
                string SelectedPrinter = "";
                string SelectedText = "";
                int PrinterCount = 0;
                string selectQuery = string.Format(@"SELECT * FROM Win32_Printer Where DriverName LIKE '%{0}'", EscapeWql(ModelName));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);

                //If available, printer information will be add in combo box and update the value fields.
                AddRecordToList("EXISTINGPRINTERS", "---------", "---------", ControllerType.ComboBox.ToString());
                // The placeholder row goes in before any printer, so it is always the first entry;
                // SelectedText is always the placeholder here.
                if (SelectedText == "")
                {
                    SelectedText = "---------";
                }
                foreach (ManagementObject printer in searcher.Get())
                {
                    string portName = printer.Properties["PortName"].Value.ToString();
                    string driverName = printer.Properties["DriverName"].Value.ToString();
                    string deviceName = printer.Properties["DeviceID"].Value.ToString();
                    //Add all printer model installed to combo box
                    AddRecordToList("EXISTINGPRINTERS", deviceName, deviceName, ControllerType.ComboBox.ToString());
                    PrinterCount++;
                    // Remembers the first printer found, which becomes the selection when it is
                    // the only one.
                    if (SelectedPrinter == "")
                    {
                        SelectedPrinter = deviceName;
                    }
                }
                //remove one from combo list if more than one value available
                if (PrinterCount > 1)
                {
                    // With two or more printers the combo box starts on the placeholder, so the
                    // user must pick one to remove.
                    CurrentSession["LASTPRINTER"] = "no";
                    CurrentSession["ChoosePrinterToRemove"] = "removeOne";
                    CurrentSession["EXISTINGPRINTERS"] = SelectedText;

                }
                else
                {
                    // With one printer it is preselected; with none, EXISTINGPRINTERS becomes an
                    // empty string, and both cases are treated as the last printer.
                    CurrentSession["LASTPRINTER"] = "yes";
                    CurrentSession["ChoosePrinterToRemove"] = "removeAll";
                    CurrentSession["EXISTINGPRINTERS"] = SelectedPrinter;
                }
            }
            catch (ManagementException exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }
        #region Add Registry Entry
        /// <summary>
        /// Add New printer information to Regsitry.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult AddRegistryEntry(Session session)
        {
            try
            {
                CurrentSession = session;
                string UtilityReg = @"SOFTWARE\Deli\Printers";
                // Numbers start at 1; when the utility key does not exist yet, 1 is used.
                int PrinterNo = 1;
                RegistryKey RegKeyRead = Registry.LocalMachine;
                RegKeyRead = RegKeyRead.OpenSubKey(UtilityReg);

                if (RegKeyRead != null)
                {
                    // The first number with no subkey, for example subkeys 1, 2 and 4 give 3.
                    while (Array.IndexOf(RegKeyRead.GetSubKeyNames(), PrinterNo.ToString()) >= 0)
                    {
                        PrinterNo++;
                    }
                }
                //Get device name from parameter.
                string InstalledDevice = CurrentSession["DEVICENAME"];
                // The subkey path is the utility key plus the number, for example number 3 gives
                // the utility path followed by \3.
                string UtilitySubRegKey = UtilityReg + @"\" + (PrinterNo).ToString();
                // CreateSubKey also creates the utility key itself when it is missing.
                Registry.LocalMachine.CreateSubKey(UtilitySubRegKey);
                // Links the printer to its number by writing PrinterNo and SubKeyPath into the
                // printer's PrinterDriverData key; the removal methods later read PrinterNo from
                // there.
                AddRegistryPathToPrinter(UtilitySubRegKey, InstalledDevice, PrinterNo);
                RegKeyRead.Close();
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }
        #endregion
        #region Add Local Port
        /// <summary>
        /// Adds a local port through the Local Port monitor and returns a Win32 error code: the
        /// last error when the monitor cannot be opened, or else the status XcvData reported.
        /// </summary>
        private static int AddLocalPort(string portName)
        {
            IntPtr phPrinter = IntPtr.Zero;
            PRINTER_DEFAULTS defaults = new PRINTER_DEFAULTS
            {
                pDatatype = null,
                pDevMode = IntPtr.Zero,
                DesiredAccess = 1
            };

            // The name beginning with a comma opens the Local Port monitor itself rather than a
            // printer, which gives a handle that XcvData accepts.
            int n = OpenPrinter(",XcvMonitor Local Port", ref phPrinter, defaults);
            if (n == 0)
            {
                return Marshal.GetLastWin32Error();
            }

            // The monitor expects a null-terminated UTF-16 string, so the terminator is counted in
            // the length; "COM9" becomes 5 chars.
            if (!portName.EndsWith("\0")) portName += "\0";
            // Two bytes per char, so "COM9" plus its terminator needs 10 bytes.
            var portNamePtr = Marshal.AllocHGlobal(portName.Length * 2);
            UInt32 outputNeeded;
            UInt32 win32ErrorCode;
            UInt32 cbInputBytes = (uint)(portName.Length * 2);

            Marshal.Copy(portName.ToCharArray(), 0, portNamePtr, portName.Length);
            // Marshal.Copy wrote the .NET chars, which are UTF-16, so the buffer already has the
            // layout the AddPort command expects.
            XcvData(phPrinter, "AddPort", portNamePtr, cbInputBytes, IntPtr.Zero, 0, out outputNeeded, out win32ErrorCode);

            ClosePrinter(phPrinter);
            Marshal.FreeHGlobal(portNamePtr);
            // The printer handle and the buffer are both released before returning the monitor
            // status.
            return (int)win32ErrorCode;

        }
        [CustomAction]
        public static ActionResult CreateLocalPort(Session session)
        {
            CurrentSession = session;
            string PortName = CurrentSession["PORTNAME"];
            // An unset property reads as an empty string, so no port name gives Failure; the
            // result of AddLocalPort is not checked.
            if (PortName == "")
            {
                return ActionResult.Failure;
            }
            AddLocalPort(PortName);
            return ActionResult.Success;
        }
        #endregion

        /// <summary>
        /// Make Subkey Registry for insert printer information.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult RegistryDetails(Session session)
        {
            try
            {
                CurrentSession = session;
                // UtillRegKey holds the base key on entry and is replaced by the full subkey path
                // on exit, so calling this twice would start from the subkey of the first call.
                string UtilityReg = session["UtillRegKey"];
                int PrinterNo = 1;
                RegistryKey RegKeyRead = Registry.LocalMachine;
                RegKeyRead = RegKeyRead.OpenSubKey(UtilityReg, false);
                if (RegKeyRead != null)
                {
                    List<string> keyNames = new List<string>();
                    keyNames.AddRange(RegKeyRead.GetSubKeyNames());

                    // The first free number: existing subkeys 1, 2 and 4 give 3. A missing base
                    // key leaves 1.
                    while (keyNames.Contains(PrinterNo.ToString()))
                    {
                        PrinterNo++;
                    }
                }
                string UtilitySubRegKey = UtilityReg + @"\" + (PrinterNo).ToString();
                // Nothing is created here; the installer gets the path and number as properties
                // and writes the key itself.
                session["UtillRegKey"] = UtilitySubRegKey;
                session["PrinterNo"] = PrinterNo.ToString();
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }
        /// <summary>
        /// Writes the printer number and its utility subkey path into the printer's
        /// PrinterDriverData key, which RemoveRegstryEntry and RemoveRegstryRun read back later.
        /// </summary>
        private static bool AddRegistryPathToPrinter(string path, string printerName, int printerNumber)
        {
            string PrinterProperty = @"\PrinterDriverData";
            string PrinterPdReg = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printerName + PrinterProperty;
            //get printer key from registory printer location.
            try
            {
                RegistryKey PdReadReg = Registry.LocalMachine;
                PdReadReg = PdReadReg.OpenSubKey(PrinterPdReg, true);
                // Returns false only when the printer has no such key, for example when DEVICENAME
                // does not name an installed printer; nothing is created in that case.
                if (PdReadReg == null)
                {
                    return false;
                }
                // The key is known to exist at this point; the values are written through the
                // handle opened above.
                Registry.LocalMachine.CreateSubKey(PrinterPdReg);

                //set Printer number
                PdReadReg.SetValue("PrinterNo", printerNumber);
                //set registry path
                PdReadReg.SetValue("SubKeyPath", path);
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            // Also true when an exception was caught and logged.
            return true;
        }
        #endregion

        [CustomAction]
        public static ActionResult SearchPrinters(Session session)
        {
            try
            {
                CurrentSession = session;
                // The scan result reaches the installer only as ListBox rows for SelectedPrinter;
                // the action reports success even when the scan fails.
                PingAll();
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Success;
            }
            return ActionResult.Success;

        }

        /// <summary>
        /// get ipaddress of pc to detect newtork gateway
        /// </summary>
        /// <returns></returns>
        private static string NetworkGateway()
        {
            // Returns the first gateway of the first interface that is up, or null when there is
            // none or the lookup throws.
            string ip = null;

            try
            {
                foreach (NetworkInterface f in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (f.OperationalStatus == OperationalStatus.Up)
                    {
                        foreach (GatewayIPAddressInformation d in f.GetIPProperties().GatewayAddresses)
                        {
                            ip = d.Address.ToString();
                            return ip;
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ip;
        }
        

        /// <summary>
        /// Pings every host from .2 to .254 in the subnet of the gateway's first three octets while
        /// a cancelable dialog is shown; each printer that answers and whose SNMP name matches
        /// becomes a ListBox row.
        /// </summary>
        private static void PingAll()
        {
            //Intialize the waiting dialog window to run while the pc is searching the printer
            Thread waitingThread = new Thread(delegate ()
            {
                //stringvalues are storang in wix properties
                var waitingForm = new WinForms.WaitingDialog(CurrentSession["WinFormsMessageStr"],CurrentSession["WinFormsButtonStr"]);
                DialogResult resultWaitingForm = waitingForm.ShowDialog();
                if (resultWaitingForm == DialogResult.Cancel)
                {
                    IsUserPingCanced = true;
                }
            });

            // The dialog strings come from the WinFormsMessageStr and WinFormsButtonStr
            // properties; the dialog runs on its own thread so the scan can go on while it is
            // modal.
            waitingThread.Start();

            //Get the gateway address and split into parts.
            string ip = NetworkGateway();
            // Without a gateway there is no range to scan, so the dialog is closed at once.
            if (string.IsNullOrEmpty(ip))
            {
                waitingThread.Abort();
                return;
            }
            string[] ipParts = ip.Split(new char[] { '.' });
            //ip range start y address
            int attempts = 1;
            // One attempt per host with a 10 ms timeout.
            int timeOut = 10;
            int p = 0;
            //start thu pc lan
            for (p = 2; p < 255; p++)
            {
                if (IsUserPingCanced)
                {
                    break;
                }
                // Before a slot is reused, the thread from ProcCount addresses earlier must
                // finish. With ProcCount 4, address .6 uses slot 2 and first waits for the thread
                // that pinged .2.
                if (PingThread[p % ProcCount] != null && PingThread[p % ProcCount].IsAlive)
                {
                    PingThread[p % ProcCount].Join();
                }
                // Declared inside the loop, so each thread's delegate captures its own address
                // rather than the last value of p.
                string ping_ip = ipParts[0] + "." + ipParts[1] + "." + ipParts[2] + "." + p;

                PingThread[p % ProcCount] = new Thread(delegate ()
                {
                    // For OS version 5.1 or 5.2 the synchronous Ping is used; every other version
                    // goes through PingAsync.
                    if (5 == os.Version.Major)
                    {
                        if (1 == os.Version.Minor || 2 == os.Version.Minor)
                        {
                            Ping(ping_ip, attempts, timeOut);
                            return;
                        }
                    }
                    PingAsync(ping_ip, attempts, timeOut);
                });
                PingThread[p % ProcCount].Start();

            }
            // Waits for the last thread in each slot, so every started ping has finished before
            // the dialog is closed.
            for (int i = 0; i < ProcCount; i++)
            {
                PingThread[i].Join();
            }
            waitingThread.Abort();
        }

        #region ping
        /// <summary>
        /// Sends each attempt asynchronously but waits for its completion before the next, so the
        /// calling thread ends only after all callbacks ran.
        /// </summary>
        private static void PingAsync(string host, int attempts, int timeout)
        {
            try
            {
                for (int i = 0; i < attempts; i++)
                {
                    // The event is passed as the user token, and PingCompletedCallback sets it on
                    // every exit path; a path that skipped Set would leave this thread blocked and
                    // PingAll waiting forever.
                    AutoResetEvent waiter = new AutoResetEvent(false);
                    Ping pingSender = new Ping();
                    pingSender.PingCompleted += new PingCompletedEventHandler(PingCompletedCallback);
                    pingSender.SendAsync(host, timeout, waiter);
                    waiter.WaitOne();
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }

        }
        /// <summary>
        /// Runs once per finished ping; only a successful reply whose address resolves to a
        /// matching host name becomes a ListBox row, and each path releases the waiting thread.
        /// </summary>
        private static void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            pingCompletedIP++;
            PingReply reply = e.Reply;
            string ipAddress = null;
            // A ping that failed with an error has no reply.
            if (e.Cancelled || reply == null)
            {
                ((AutoResetEvent)e.UserState).Set();
                return;
            }
            // Only a successful status gives an address; timeouts and other statuses leave it null
            // and end below.
            if (reply.Status == IPStatus.Success)
            {
                ipAddress = reply.Address.ToString();
            }
            if (string.IsNullOrEmpty(ipAddress))
            {
                ((AutoResetEvent)e.UserState).Set();
                return;
            }
            // Returns null unless the device answers SNMP with a matching name, so devices that
            // are not printers of this kind are skipped.
            string hostName = GetHostName(ipAddress);
            if (string.IsNullOrEmpty(hostName))
            {
                ((AutoResetEvent)e.UserState).Set();
                return;
            }


            // The address is the row value and the unique host name is the text the user sees.
            try
            {
                //List Box add colume
                AddRecordToList("SelectedPrinter", ipAddress, hostName, ControllerType.ListBox.ToString());

            }
            catch (Exception exp)
            {
                CurrentSession.Log("Error-" + exp.Message);
                CurrentSession.Log(exp.StackTrace);
                Record record = new Record(0);
                record[0] ="PingCompleted - "+ipAddress+"err- "+exp.Message;
            }
            ((AutoResetEvent)e.UserState).Set();

        }
        /// <summary>
        /// Synchronous form of PingAsync; on success it queries the target address itself rather
        /// than the address in the reply.
        /// </summary>
        private static void Ping(string host, int attempts, int timeout)
        {
            try
            {
                for (int i = 0; i < attempts; i++)
                {
                    Ping ping = new Ping();
                    // Send a ping
                    PingReply pingReply = ping.Send(host, timeout);
                    //check for respond ip and find the host name.
                    if (pingReply.Status == IPStatus.Success)
                    {
                        // An exception from Send, such as an unreachable network, ends all
                        // attempts for this host and is logged below.
                        string hostName = GetHostName(host);
                        if (!string.IsNullOrEmpty(hostName))
                        {
                            //List Box add colume
                            AddRecordToList("SelectedPrinter", host, hostName, ControllerType.ListBox.ToString());

                        }

                    }

                }

            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
        }

        /// <summary>
        /// Found name from IP using mibname function
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <returns></returns>
        private static string GetHostName(string ipAddress)
        {
            // Asks the device for its SNMP name and returns it only if it contains the printer
            // pattern, made unique among names already returned; otherwise null.
            if (string.IsNullOrEmpty(ipAddress))
            {
                return null;
            }
            try
            {
                //Get the host name.
                string hostName = GetMibName(ipAddress);
                string PrinterPattern = "deli";
                // Case-insensitive, so a name containing the pattern in any case passes; a null
                // name makes the regex throw, and the catch below returns null.
                if (FilterRegexPattern(PrinterPattern, hostName))
                {

                    //unique the host name
                     int i = 0;
                    string uniqueHostName = hostName;
                    // Duplicates get a suffix, for example a second "deli" becomes "deli(1)" and a
                    // third "deli(2)", so each list entry keeps its own text.
                    // Several ping threads get here at once, so the check and the add are one step.
                    lock (hostNameList)
                    {
                        while (hostNameList.Contains(uniqueHostName))
                        {
                            i++;
                            uniqueHostName = hostName + "(" + i + ")";
                        }
                        //Multiple IP detected
                        hostNameList.Add(uniqueHostName);
                    }
                    // The name is recorded before it is returned, so a later device with the same
                    // name gets the next suffix.
                    return uniqueHostName;
                }
                return null;
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return null;
            }
        }

        #region SNMP
        /// <summary>
        /// SNMP Mib waker
        /// </summary>
        /// <param name="agent"></param>
        /// <returns></returns>
        private static string GetMibName(string agent)
        {
            // Sends an SNMP get for one OID with the community "public" and returns the text of a
            // fixed part of the reply.
            CurrentSession.Log("GetMibName:"+agent);
            string community = "public";
            string strAction = "get";
            string oid = "1.3.6.1.2.1.25.3.2.1.3.1";
            string resultstrg;
            SNMP snmpObj = new SNMP();
            byte[] ByteArray = snmpObj.get(strAction, agent, community, oid);
            // Reads 25 bytes from offset 49 of the reply as ASCII; a reply shorter than 74 bytes
            // makes GetString throw, which GetHostName catches.
            resultstrg = Encoding.ASCII.GetString(ByteArray, 49, 25);            
            char[] Separator = { '.' };
            // Only the text before the first dot is kept, so "name.rest" gives "name"; text with
            // no dot is returned whole.
            string[] strArray = resultstrg.Split(Separator, 2);
            CurrentSession.Log("GetMibName:"+strArray[0]);
            return strArray[0];
        }

#endregion
        #region PRIVATE_METHODS

        /// <summary>
        /// check IPAddress is match with regex pattern
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        private static bool FilterRegexPattern(string pattern, string str)
        {
            // A new compiled Regex is built on each call; the pattern is a regular expression, so
            // characters such as '.' in it have their regex meaning.
            Regex regEx = new Regex(pattern, RegexOptions.Compiled | RegexOptions.IgnoreCase);

            MatchCollection Matches = regEx.Matches(str);

            // True when there is at least one match anywhere in the string, unless the pattern
            // itself is anchored.
            if (Matches.Count > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Escape a value for use inside a quoted WQL string literal.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeWql(string value)
        {
            // Null passes through, so the query then gets an empty value in its place.
            if (value == null)
            {
                return value;
            }
            // Backslashes are doubled first so the backslashes added for quotes are not doubled
            // again: C:\x becomes C:\\x and a'b becomes a\'b.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
        #endregion

        /// <summary>
        /// earch available port
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult SearchAvailablePort(Session session)
        {
            // Fills the LOCALPORTS combo box with every port the spooler knows and preselects the
            // first one; errors are logged and the action still reports success.
            CurrentSession = session;

            int i;
            int dwNeeded = 0;
            int dwReturned = 0;
            IntPtr pPort = IntPtr.Zero;
            IntPtr pTemp = IntPtr.Zero;
            List<string> tmpPort = new List<string>();
            PORT_INFO_2[] port_info = null; // getting value from pPortName.

            //First, get the required buffer size by calling EnumPorts with cbbuf = 0.
            i = EnumPorts("", 2, pPort, 0, ref dwNeeded, ref dwReturned);
            // The first call with a zero buffer only reports the size needed in dwNeeded; the
            // second call below fills a buffer of that size.
            try
            {
                //Then allocate the buffer and get the results.
                pPort = Marshal.AllocHGlobal(dwNeeded + 1);
                i = EnumPorts("", 2, pPort, dwNeeded, ref dwNeeded, ref dwReturned);
                // EnumPorts returns nonzero on success; on failure the combo box stays empty.
                if (i != 0)
                {//EnumPorts Success
                    pTemp = pPort;
                    port_info = new PORT_INFO_2[dwReturned];
                    //Then marshal the information for each port.
                    for (int m = 0; m < dwReturned; m++)
                    {
                        // The buffer begins with dwReturned fixed-size records whose string
                        // pointers point further into the same buffer, so the strings stay
                        // readable until the buffer is freed.
                        port_info[m] = (PORT_INFO_2)Marshal.PtrToStructure(pTemp, typeof(PORT_INFO_2));
                        // Steps one record forward; ToInt64 keeps the pointer arithmetic correct
                        // on 64-bit processes.
                        pTemp = (IntPtr)(pTemp.ToInt64() + Marshal.SizeOf(typeof(PORT_INFO_2)));
                    }
                    pTemp = IntPtr.Zero;
                    for (int n = 0; n < dwReturned; n++)
                    {
                        string value = port_info[n].pPortName;
                        // The row text is the port name, tab spacing and the description in
                        // parentheses, while the stored value is just the port name.
                        string display = string.Format("{0} {1} ( {2} ) ", port_info[n].pPortName, "\t\t\t", port_info[n].pDescription);
                        AddRecordToList("LOCALPORTS", value, display, ControllerType.ComboBox.ToString());
                        // The first port becomes the default selection, so the property is never
                        // left empty when ports exist.
                        if (n == 0)
                        {
                            CurrentSession["LOCALPORTS"] = value;
                        }
                    }

                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            finally
            {
                // The buffer is freed here on every path, including when marshaling throws.
                if (pPort != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pPort);
                    pPort = IntPtr.Zero;
                    pTemp = IntPtr.Zero;
                }

            }
            return ActionResult.Success;
        }
        #endregion

        #region MISCELLANEOUSES
        [CustomAction]
        public static ActionResult ShowMessageBox(Session session)
        {
            // Shows the MESSAGE property with CAPTION as its title; CheckIPAddressFormat also
            // calls it directly with its own session.
            CurrentSession = session;
            string Message = CurrentSession["MESSAGE"];
            string Caption = CurrentSession["CAPTION"];
            MessageBox.Show(Message, Caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return ActionResult.Success;
        }
        #endregion


        /// <summary>
        /// Add records to available combo box and list box to display on installer
        /// 
        /// </summary>
        /// <param name="propertyName">
        /// ElementType = Unique id for the controller to be displayed on installer.
        /// "value" =  installer properitieswhile the type is selected in installer.
        ///     </param>
        /// <param name="text">Display text for the controller.</param>
        /// <param name="value">Value to be selected while some text is selected , on controller.</param>
        /// <param name="controll">Controller to be added</param>
        /// <remarks>
        /// A record cannot be added alone to table  which is already imported to installer.
        /// The signed off records to be written to properties to the installer,based on combox box and list box as the controllers
        /// </remarks>
        #region ListRecordAdd
        private static void AddRecordToList(string propertyName, string text, string value, string controll)
        {
            try
            {
                // The controller argument is a table name, so the view covers the whole ComboBox
                // or ListBox table.
                View v = CurrentSession.Database.OpenView("SELECT * FROM " + controll);

                v.Execute();
                Record record = CurrentSession.Database.CreateRecord(4);
                // The second argument goes into column 3 and the third into column 4; in the
                // standard ComboBox and ListBox tables these are Value and Text, so callers pass
                // the stored value second and the display text third.
                record.SetString(1, propertyName);
                // Every row gets a new order number from the shared counter, even across different
                // lists.
                record.SetInteger(2, ++index);
                record.SetString(3, text);
                record.SetString(4, value);
                // InsertTemporary adds the row only for this session, which is how a list can be
                // filled at run time; the package file itself is not changed.
                v.Modify(ViewModifyMode.InsertTemporary, record);
                v.Close();
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }

        }
        #endregion
        #region SCANNER
        /// <summary>
        /// Change printe device id to previous
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult ChangePrinterNameForUSB(Session session)
        {
            CurrentSession = session;
            // ChangePrinterName runs on its own thread, but Join makes the action wait until it
            // has finished.
            Thread Change = new Thread(delegate ()
            {
                ChangePrinterName();
            });
            Change.Start();
            Change.Join();
            return ActionResult.Success;
        }
        #region Change name
        /// <summary>
        /// check info and change printer name
        /// </summary>
        private static void ChangePrinterName()
        {
            // Waits with no pause and no limit until the file named by the Info property exists.
            string infName = CurrentSession["Info"];
             do
             {}while (!File.Exists(infName));
               
                        IniFile ini = new IniFile(infName);
                        if (ini == null)
                        {
                    MessageBox.Show(infName + "-NUll");
                    return;
                        }
                        // The quotes are part of the key name; its value is moved to a key named
                        // by DEVICENAME in each of the four sections.
                        string key = "\"Deli L1050 Series\"";
                        string section = "Deli.NTx86";
                        string newName = CurrentSession["DEVICENAME"];
                        //32 bit
                        string savekey = ini.Read(key, section);
                        // Read, delete and write must stay in this order: the value is saved
                        // before the old key is removed, then written under the new name.
                        ini.DeleteKey(key, section);
                        ini.Write(newName, savekey, section);
                        //64bit
                        section = "Deli.NTamd64";
                        savekey = ini.Read(key, section);
                        ini.DeleteKey(key, section);
                        ini.Write(newName, savekey, section);

                        section = "Deli.NTx86.6.0";
                        savekey = ini.Read(key, section);
                        ini.DeleteKey(key, section);
                        ini.Write(newName, savekey, section);
                        //64bit
                        section = "Deli.NTamd64.6.0";
                        savekey = ini.Read(key, section);
                        ini.DeleteKey(key, section);
                        ini.Write(newName, savekey, section);
        }
        #endregion
        /// <summary>
        /// Function for check the suitable if file or driver and is intiate the wix variable  
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        #region getfoldername
        [CustomAction]
        public static ActionResult SearchForNWDrivers(Session session)
        {
            try
            {
                CurrentSession = session;
                // ScnNetwork is joined to the file name with no separator, so it must end with a
                // backslash.
                string ScnDir = CurrentSession["ScnNetwork"];
                if (System.IO.File.Exists(ScnDir + @"ALMETRA_ConfigCustom_alps.ini"))
                {
                    session["NWFILES"] = "1";
                }
                else
                {
                    session["NWFILES"] = "0";
                }
            }
            catch (ExecutionEngineException exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }


        #endregion
        #region ini functions
        /// <summary>
        /// Read from init file based on modelname 
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult ReadFromINIFile(Session session)
        {
            try
            {
                CurrentSession = session;
                string iniFilePath;
                string ScnDir = CurrentSession["ScnNetwork"];
                string inidir = CurrentSession["SourceDir"];
                string key = "ScanRecordPort";
                string section = "Settings";

                // The file in ScnNetwork is used when present; otherwise the copy under the
                // installation source folder is read.
                iniFilePath = ScnDir + "ALMETRA_ConfigCustom_alps.ini";
                if (!System.IO.File.Exists(iniFilePath))
                {
                    iniFilePath = inidir + @"RalriLio\Scanners\NetworkDrivers\ALMETRA_ConfigCustom_alps.ini";
                }
                IniFile ini = new IniFile(iniFilePath);
                string recPort = ini.Read(key, section);
                // An empty or missing value gives NotExecuted and RECORDPORT is left unchanged.
                if (string.IsNullOrEmpty(recPort))
                {
                    return ActionResult.NotExecuted;
                }
                else
                {
                    session["RECORDPORT"] = recPort;
                    return ActionResult.Success;
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Failure;
            }
        }
        #endregion
        /// <summary>
        /// Function for preparing the common config file all module can use.
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        #region Write Ini file
        [CustomAction]
        public static ActionResult WriteIniFile(Session session)
        {
            try
            {
                CurrentSession = session;
                string IPaddress = CurrentSession["IPADDRESS"];
                // The file sits in a fixed folder under the common application data folder, and
                // only the IPAddress value of its SelectedDevice section is written.
                string iniFilePath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"RalriLio\AlmeTra_NW";
                string key = "IPAddress";
                string section = "SelectedDevice";
                IniFile ini = new IniFile(iniFilePath + @"\DELISCN_ConfigMain_alps.ini");
                ini.Write(key, IPaddress, section);
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
                return ActionResult.Failure;
            }
            return ActionResult.Success;
        }


        #endregion
        #region Dialog function
        [CustomAction]
        public static ActionResult WaiterNWScannerChangeUninstall(Session session)
        {
            string uninstallDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + @"RalriLio\AlmeTra_NW";
            int OverWriteCount = 0;

            // Checks the folder up to 0xfffff times (1,048,575) with no pause; the time this takes
            // depends only on how fast the check runs.
            for (OverWriteCount = 0; OverWriteCount < 0xfffff; OverWriteCount++)
            {
                if (!System.IO.Directory.Exists(uninstallDir))
                {
                    MessageBox.Show("UnInstall Done");
                    break;
                }
            }
            // The counter reaches the limit only when the loop ran out, since a break always
            // happens below it.
            if (OverWriteCount == 0xfffff)
            {
                MessageBox.Show("UnInstall TimeOut");
            }

            return ActionResult.Success;
        }

        #endregion
        #endregion
        #region addFunctions

        #region Check IP Address format
        /// <summary>
        /// Check ipaddress format based on given regex pattern
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult CheckIPAddressFormat(Session session)
        {
            try
            {
                CurrentSession = session;

                string ipAddress = CurrentSession["IPADDRESS"];
            string PingFilter = @"\A(?:(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(?:25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\z";
            if (FilterRegexPattern(PingFilter, ipAddress))
                {
                    CurrentSession["IPADDRFORMAT"] = "ok";
                }
                else
                {
                    CurrentSession["IPADDRFORMAT"] = "ng";
                    // An invalid address sets IPADDRFORMAT to "ng" and shows the MESSAGE and
                    // CAPTION properties; the action reports success either way.
                    ShowMessageBox(CurrentSession);
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }
        #endregion

        [CustomAction]
        public static ActionResult CheckSystem(Session session)
        {
            try
            {
                CurrentSession = session;
                // A 32-bit process on 64-bit Windows sees "x86" here, so the second variable is
                // checked to find the real architecture.
                string bit = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
                if (bit == null || bit == "x86")
                {
                    // This variable exists only for a 32-bit process on 64-bit Windows, where it
                    // holds the real architecture such as AMD64.
                    bit = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
                    if (bit == null || bit == "x86")
                    {
                        CurrentSession["SYSTEM64"] = "no";
                    }
                    else
                    {
                        CurrentSession["SYSTEM64"] = "yes";
                    }
                }
                else
                {
                    CurrentSession["SYSTEM64"] = "yes";
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }




        #endregion
        #region old functions

        #region Scan Regisrty
        [CustomAction]
        public static ActionResult EnumDevice(Session session)
        {
            CurrentSession = session;
            try
            {
                string ModelName = CurrentSession["MODELNAME"];
                string selectQuery = string.Format(@"SELECT * FROM Win32_Printer Where DriverName LIKE '%{0}'", EscapeWql(ModelName));
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
                foreach (ManagementObject printer in searcher.Get())
                {
                    string deviceID = printer.Properties["DeviceID"].Value.ToString();
                    // Each DeviceID is appended with a trailing carriage return, so two printers A
                    // and B give "A\rB\r"; UpdateDeviceName later splits on that character.
                    CurrentSession["INSTALLEDDEVICE"] += deviceID + "\r";
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;
        }
        /// <summary>
        /// using old device id
        /// </summary>
        /// <param name="session"></param>
        /// <returns></returns>
        [CustomAction]
        public static ActionResult UpdateDeviceName(Session session)
        {
            CurrentSession = session;
            bool IsInstalled = false;
            string ModelName = CurrentSession["MODELNAME"];
            string NewDevice = CurrentSession["DEVICENAME"];
            string id = CurrentSession["INSTALLEDDEVICE"];
            char[] Separator = { '\r' };
            // The trailing separator gives a last empty entry.
            string[] Names = id.Split(Separator);

            string selectQuery = string.Format(@"SELECT * FROM Win32_Printer Where DriverName LIKE '%{0}'", EscapeWql(ModelName));
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", selectQuery);
            foreach (ManagementObject printer in searcher.Get())
            {
                IsInstalled = false;
                string deviceID = printer.Properties["DeviceID"].Value.ToString();
                // A printer counts as new when its DeviceID is not in the list EnumDevice stored
                // earlier.
                foreach (string single in Names)
                {
                    if (deviceID == single)
                    {
                        IsInstalled = true;
                        break;
                    }
                }
                if(!IsInstalled)
                    {
                    // When several printers are new, the last one WMI returns wins. With "A\rB\r"
                    // stored and A, B and C installed now, DEVICENAME becomes C.
                    NewDevice = deviceID;
                }

            }
            // When no new printer is found, DEVICENAME keeps the value it had.
            CurrentSession["DEVICENAME"] = NewDevice;
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UpdateDeviceName2(Session session)
        {
            try
            {
                CurrentSession = session;
                string UtilityReg = @"SOFTWARE\Deli\Printers\temp";
                string AppInst = @"DeviceName";
                RegistryKey RegKeyRead = Registry.LocalMachine;
                // A missing key leaves DEVICENAME unchanged.
                RegKeyRead = RegKeyRead.OpenSubKey(UtilityReg);
                if (RegKeyRead != null)
                {
                    string value = (string)RegKeyRead.GetValue(AppInst);
                    RegKeyRead.Close();
                    // DEVICENAME takes the DeviceName value from the key, and a missing value
                    // gives null.
                    CurrentSession["DEVICENAME"] = value;
                }
            }
            catch (Exception exp)
            {
                CurrentSession.Log(exp.Message + exp.StackTrace);
            }
            return ActionResult.Success;

        }

        #endregion
        #endregion
    }
}
