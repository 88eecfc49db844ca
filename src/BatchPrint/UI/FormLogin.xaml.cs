/*
 * When the window is activated, encodes a fixed link as a QR code, renders it to bitmap bytes and
 * shows it in the image control; any failure is reported in an error dialog.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using QRCoder;

namespace BatchPrint.UI
{
    /// <summary>
    /// FormLogin.xaml 的交互逻辑
    /// </summary>
    public partial class FormLogin : Window
    {
        private string qrcode_url = string.Empty;
        public FormLogin()
        {
            InitializeComponent();
        }
        /// <summary>
        /// This runs on every activation, so the QR code is rebuilt whenever the window regains
        /// focus.
        /// </summary>
        private void Window_Activated(object sender, EventArgs e)
        {
            qrcode_url = "https://www.printvendor.example";
            try
            {
                // 生成二维码并加载
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Error-correction level Q lets the code stay readable with about a quarter of it
                // damaged.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(qrcode_url, QRCodeGenerator.ECCLevel.Q);
                BitmapByteQRCode qrCode = new BitmapByteQRCode(qrCodeData);
                // Each QR module is drawn 20 pixels wide.
                byte[] qrBytes = qrCode.GetGraphic(20);
                using (MemoryStream ms = new MemoryStream(qrBytes))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.StreamSource = ms;
                    // OnLoad decodes all pixels during EndInit, so the image stays valid after the
                    // using block disposes the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze(); // 如果图像在多个线程中使用，建议调用

                    // 设置到 Image 控件
                    img_LoginQRCode.Source = bitmapImage;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("An error occurred while generating the QR code: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
