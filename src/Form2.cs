using System.Windows.Forms;

namespace CommunicatorCS
{
    /// <summary>
    /// The messages window: every module event the main form logs, one line each.
    /// </summary>
    public class Form2 : Form
    {
        public ListBox listBox1 = new ListBox();
        public int frm2PranCnt { get; set; }

        public Form2(Localizer Loc)
        {
            listBox1.Dock = DockStyle.Fill;
            Controls.Add(listBox1);
            ClientSize = new System.Drawing.Size(480, 240);
            Text = "str_messages";
            Loc.AllControls(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The main form keeps writing into the list, so the user's close only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
