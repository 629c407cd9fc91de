/*
 * Adds a Panel extension that swaps its children for one control.
 */
using System.Linq;
using System.Windows.Forms;

namespace DriveExportGUI
{
    static class Utility
    {
        public static void SwitchContent(this Panel panel, Control newControl)
        {
            // Loops over a copied list, so disposing children cannot change the collection being
            // enumerated.
            foreach (Control c in panel.Controls.Cast<Control>().ToList())
            {
                 c.Dispose();
            }
            panel.Controls.Clear();
            panel.Controls.Add(newControl);
        }
    }
}
