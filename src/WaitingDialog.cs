using System.Drawing;
using System.Windows.Forms;

namespace WinForms
{
    /// <summary>
    /// Dialog that shows a message while the installer waits, with one button that closes it with
    /// DialogResult.Cancel.
    /// </summary>
    public class WaitingDialog : Form
    {
        public WaitingDialog(string message, string buttonText)
        {
            Label label = new Label { Text = message, Location = new Point(12, 12), Size = new Size(296, 40) };
            Button button = new Button { Text = buttonText, DialogResult = DialogResult.Cancel, Location = new Point(116, 60) };
            Controls.Add(label);
            Controls.Add(button);
            CancelButton = button;
            ClientSize = new Size(320, 96);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ControlBox = false;
        }

        /// <summary>
        /// Shows the dialog until its button is pressed. When the thread that shows it ends first,
        /// even by Thread.Abort, the dialog closes with it, as Windows destroys a thread's windows.
        /// </summary>
        public new DialogResult ShowDialog()
        {
            try
            {
                return base.ShowDialog();
            }
            finally
            {
                Dispose();
            }
        }
    }
}
