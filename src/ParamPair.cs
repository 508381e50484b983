using System.Drawing;
using System.Windows.Forms;

namespace CommunicatorCS
{
    /// <summary>
    /// One row of the names tab: the number of a zone, pgm, module, user, partition or timer and a
    /// text box with its name.
    /// </summary>
    public class ParamPair
    {
        public string type;
        public string defaultName;
        public TextBox textBox = new TextBox();
        private Label label = new Label();

        public ParamPair(string name, string type, string nr, Panel parent, int top)
        {
            this.type = type;
            defaultName = name + " " + nr;
            label.Text = nr;
            label.Location = new Point(2, top + 3);
            label.Size = new Size(24, 16);
            textBox.Text = defaultName;
            textBox.Location = new Point(28, top);
            textBox.Size = new Size(140, 20);
            parent.Controls.Add(label);
            parent.Controls.Add(textBox);
        }
    }

    /// <summary>A panel of the TCP user list.</summary>
    public class UserPnl : Panel
    {
    }

    /// <summary>The event log of the module, in the language of the program.</summary>
    public class LogData
    {
        private Localizer Loc;

        public LogData(Localizer Loc)
        {
            this.Loc = Loc;
        }
    }
}
