/*
 * Declares the login window, whose constructor here does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace BatchPrint.UI
{
    public partial class FormLogin : System.Windows.Window
    {
        public FormLogin()
        {
        }
    }
}
