/*
 * Base form of the settings dialogs. A dialog sets AnyChanges when it changed the configuration,
 * and MainConfigForm.BackFromChildForm reads it when the dialog closes.
 */
using System.Windows.Forms;

namespace NPointConfigurationManager
{
    public class SettingsForm : Form
    {
        /// <summary>
        /// True when the dialog changed the settings it was given.
        /// </summary>
        public bool AnyChanges
        {
            get; set;
        }
    }
}
