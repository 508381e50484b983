using System.Globalization;
using System.Resources;
using System.Windows.Forms;

namespace CommunicatorCS
{
    /// <summary>
    /// Looks up the texts of the chosen language. Control texts and list items that are resource
    /// keys (str_...) are replaced by their texts.
    /// </summary>
    public class Localizer
    {
        private ResourceManager ResMan;
        private CultureInfo Cult;

        public Localizer(ResourceManager ResMan, CultureInfo Cult, string lng)
        {
            this.ResMan = ResMan;
            this.Cult = Cult;
        }

        /// <summary>The text of the key, or the key itself when there is no such resource.</summary>
        public string Get(string key)
        {
            return ResMan.GetString(key, Cult) ?? key;
        }

        public void AllControls(Control parent)
        {
            string text = Get(parent.Text);
            if (text != parent.Text) parent.Text = text;
            ComboBox cbx = parent as ComboBox;
            ListBox lbx = parent as ListBox;
            if (cbx != null) Translate(cbx.Items);
            if (lbx != null) Translate(lbx.Items);
            foreach (Control child in parent.Controls)
            {
                AllControls(child);
            }
        }

        private void Translate(System.Collections.IList items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                string text = items[i].ToString();
                string translated = Get(text);
                if (translated != text) items[i] = translated;
            }
        }
    }
}
