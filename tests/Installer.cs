using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The custom actions keep their session and flags in static fields, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroFen.Tests
{
    /// <summary>
    /// Does the installer's part for the tests: sessions, the spooler's registry keys and dialogs.
    /// </summary>
    static class Installer
    {
        public const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
        public const string PortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports";
        public const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// A session with the given NAME=value properties.
        /// </summary>
        public static Session NewSession(params string[] properties)
        {
            Session session = new Session();
            foreach (string property in properties)
            {
                int equals = property.IndexOf('=');
                session[property.Substring(0, equals)] = property.Substring(equals + 1);
            }
            return session;
        }

        /// <summary>
        /// Each temporary row of the table as "Property|Value|Text", in the order it was inserted.
        /// </summary>
        public static List<string> Rows(Session session, string table)
        {
            return session.Database.TemporaryRows.Where(row => row.Key == table)
                .Select(row => string.Join("|", row.Value[1], row.Value[3], row.Value[4])).ToList();
        }

        /// <summary>
        /// Removes every printer, port, printer number and Run value the tests make.
        /// </summary>
        public static void ClearPrinters()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\Print", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Deli", false);
            Registry.LocalMachine.DeleteSubKeyTree(RunKey, false);
        }

        /// <summary>
        /// A printer as the spooler leaves it, with its TCP/IP port.
        /// </summary>
        public static void AddPrinter(string name, string driver, string port)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(PrintersKey + @"\" + name))
            {
                key.SetValue("Name", name);
                key.SetValue("Printer Driver", driver);
                key.SetValue("Port", port);
                key.CreateSubKey("PrinterDriverData").Close();
            }
            Registry.LocalMachine.CreateSubKey(PortsKey + @"\" + port).Close();
        }

        public static bool KeyExists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null;
            }
        }

        /// <summary>
        /// Waits up to 30 s for a shown dialog that is not in seen, and adds it there.
        /// </summary>
        public static Form NextDialog(ICollection<Form> seen)
        {
            for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end; Thread.Sleep(50))
            {
                try
                {
                    Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && !seen.Contains(f));
                    if (form != null)
                    {
                        seen.Add(form);
                        return form;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The forms changed while they were read; read them again.
                }
            }
            throw new TimeoutException("No dialog was shown");
        }

        /// <summary>
        /// Presses the dialog's first button and gives its caption and message, as "caption: message".
        /// Mono's message box keeps its message in the field msgbox_text.
        /// </summary>
        public static string Answer(Form form)
        {
            FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            string text = form.Text + ": " + (message != null ? message.GetValue(form) : form.Controls.OfType<Label>().Single().Text);
            form.BeginInvoke(new Action(() => form.Controls.OfType<Button>().First().PerformClick()));
            return text;
        }

        /// <summary>
        /// Answers the next count dialogs as they are shown, from another thread.
        /// </summary>
        public static Task<List<string>> AnswerDialogs(int count)
        {
            return Task.Run(() =>
            {
                List<Form> seen = new List<Form>();
                List<string> texts = new List<string>();
                while (texts.Count < count)
                {
                    texts.Add(Answer(NextDialog(seen)));
                }
                return texts;
            });
        }
    }
}
