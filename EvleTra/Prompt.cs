/*
 * A fixed-size dialog with one text box, filled in with the given text, and OK and Cancel buttons;
 * the caller reads the edited text back through Url.
 */
using System.Windows.Forms;

namespace EvleTra {
    public class Prompt : Form {

        /// <summary>
        /// Reads the text box live, so it holds whatever was typed no matter which button closed
        /// the dialog.
        /// </summary>
        public string Url => _url.Text;

        private readonly TextBox _url;

        public Prompt(string url, string title) {
            _url = new TextBox { Text = url, Location = new System.Drawing.Point(9, 10), Size = new System.Drawing.Size(399, 20) };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new System.Drawing.Point(215, 40), Size = new System.Drawing.Size(94, 23) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(314, 40), Size = new System.Drawing.Size(94, 23) };

            Text = title;
            ClientSize = new System.Drawing.Size(416, 72);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Enter presses OK and Escape presses Cancel, and each button's DialogResult closes a
            // modal dialog with that result.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.AddRange(new Control[] { _url, ok, cancel });
        }
    }
}
