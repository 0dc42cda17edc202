/*
 * Shows only the exception's message, without its stack, in a blocking error box titled Toad.
 */
using System;
using System.Windows.Forms;

namespace Torritix.Toad.SSMSAddin.Notification
{
    public static class ExceptionNotifier
    {
        public static void ShowMessage(Exception exception)
        {
            MessageBox.Show(exception.Message, "Toad", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
