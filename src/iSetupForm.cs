using System;
using System.Windows.Forms;

namespace DRAVALIN.CommonUtility
{
    /// <summary>
    /// A device's settings form, as a host shows it without knowing the form's class.
    /// </summary>
    public interface iSetupForm
    {
        /// <summary>
        /// Show the form modally.
        /// </summary>
        DialogResult ShowDialog();
    }
}
