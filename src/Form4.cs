/*
 * Shows a status window that waits for a module and lets the user open the main window. The button
 * sets the main form's _canShow, shows it with its messages window and marks opening before
 * closing this window. OnFormClosed then closes the main form only when opening is clear, so
 * dismissing the status window ends the program.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CommunicatorCS
{
    /// <summary>
    /// The status window: shows whether a module is connected and opens the main window.
    /// </summary>
    public class Form4 : Form
    {
        public Label label3 = new Label();
        private Button button1 = new Button();
        private Form1 frm1;
        private bool opening;

        public Form4(Form1 frm1, Localizer Loc)
        {
            this.frm1 = frm1;
            ClientSize = new Size(420, 110);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = frm1.Text;
            label3.AutoSize = true;
            label3.Text = "str_connect_lan_to_usb_port";
            label3.Location = new Point(20, 20);
            button1.Text = "str_open";
            button1.Size = new Size(120, 28);
            button1.Location = new Point(150, 65);
            button1.Click += new EventHandler(button1_Click);
            Controls.Add(label3);
            Controls.Add(button1);
            Loc.AllControls(this);
            // Centered only after localization, because the translated text sets the label's
            // width.
            label3.Location = new Point(Width / 2 - label3.Width / 2, label3.Location.Y);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            frm1._canShow = true;
            frm1.Show();
            frm1.secondForm.Show();
            frm1.WindowState = FormWindowState.Normal;
            frm1.ShowInTaskbar = true;
            // Set before Close so OnFormClosed leaves the main form open.
            opening = true;
            Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Without a module window to go to, closing the status window ends the program.
            if (!opening) frm1.Close();
        }
    }
}
