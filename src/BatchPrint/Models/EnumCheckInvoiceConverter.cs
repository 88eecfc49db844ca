/*
 * Turns CHECKINVOICERESULT values into Chinese labels for WPF; EXIST and Fail get their own text,
 * and other values get the unknown label.
 */
using System;
using System.Windows.Data;

namespace BatchPrint.Models;

public class EnumCheckInvoiceConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // This is an unboxing cast, so a null or differently typed value throws.
        CHECKINVOICERESULT status = (CHECKINVOICERESULT)value;
        return status switch
        {
            CHECKINVOICERESULT.EXIST => "已存在",
            CHECKINVOICERESULT.Fail => "查验失败",
            _ => "未知",
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return 1;
    }
}
