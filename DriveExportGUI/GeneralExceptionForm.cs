using System.Windows.Forms;

namespace DriveExportGUI
{
    /// <summary>
    /// Shows the text of an exception that reached the crash handlers.
    /// </summary>
    public partial class GeneralExceptionForm : Form
    {
        public GeneralExceptionForm()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return messageTextBox.Text; }
            set { messageTextBox.Text = value; }
        }
    }
}
