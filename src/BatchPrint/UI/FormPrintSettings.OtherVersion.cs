using System.Printing;
using System.Windows;
using System.Windows.Controls;
using BatchPrint.Base;
using BatchPrint.Langs;
using BatchPrint.Models;
using HandyControl.Controls;
using Window = HandyControl.Controls.Window;

namespace BatchPrint.UI;

public partial class FormPrintSettings : Window
{
}
