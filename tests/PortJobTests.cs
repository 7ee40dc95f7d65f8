/*
 * Tests the port custom actions against a port list that each test instance writes to a temporary
 * file and names in WINSPOOL_PORTS. SearchAvailablePort is expected to add one LOCALPORTS row per
 * listed port to the ComboBox table and to preselect the first port. CreateLocalPort must fail
 * without PORTNAME; a port it adds shows up last in a later search.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using Xunit;
using static CalroFen.Tests.Installer;

namespace CalroFen.Tests
{
    /// <summary>
    /// The port jobs, through the spooler's stand-in (libwinspool.drv.so).
    /// </summary>
    public class PortJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own file holding just
        /// these three ports.
        /// </summary>
        readonly string ports = Path.GetTempFileName();

        public PortJobTests()
        {
            // The rows are expected in the order of the lines written here.
            File.WriteAllText(ports, "COM1:\nLPT1:\nFILE:\n");
            // The variable is process-wide, so it points at this instance's file before any action
            // runs.
            Environment.SetEnvironmentVariable("WINSPOOL_PORTS", ports);
        }

        [Fact]
        public void SearchAvailablePortListsTheLocalPorts()
        {
            Session session = NewSession();
            Assert.Equal(ActionResult.Success, CustomActions.SearchAvailablePort(session));
            Assert.Equal(new[]
            {
                "LOCALPORTS|COM1:|COM1: \t\t\t ( Local Port ) ",
                "LOCALPORTS|LPT1:|LPT1: \t\t\t ( Local Port ) ",
                "LOCALPORTS|FILE:|FILE: \t\t\t ( Local Port ) ",
            }, Rows(session, "ComboBox"));
            // With no port chosen yet, the first row's value becomes the property value.
            Assert.Equal("COM1:", session["LOCALPORTS"]);
        }

        [Fact]
        public void CreateLocalPortAddsTheNamedPort()
        {
            // The session has no PORTNAME, so this call must fail.
            Assert.Equal(ActionResult.Failure, CustomActions.CreateLocalPort(NewSession()));
            Assert.Equal(ActionResult.Success, CustomActions.CreateLocalPort(NewSession(@"PORTNAME=C:\out\label.prn")));

            Session session = NewSession();
            CustomActions.SearchAvailablePort(session);
            // Only the value field, the second '|'-separated part of each row, is compared, and
            // the added port comes after the three from the file.
            Assert.Equal(new[] { "COM1:", "LPT1:", "FILE:", @"C:\out\label.prn" }, Rows(session, "ComboBox").ConvertAll(row => row.Split('|')[1]));
        }
    }
}
