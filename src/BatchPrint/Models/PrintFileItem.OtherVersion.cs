/*
 * Represents one file in the print list as a bindable row. The path and a generated ID are fixed
 * at construction, and each settable property raises PropertyChanged through SetField.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BatchPrint.Models;

public partial class PrintFileItem : INotifyPropertyChanged
{
    /// <summary>
    /// This is a plain field, so changing it raises no PropertyChanged and bindings will not see
    /// the change.
    /// </summary>
    public int Index;

    public PrintFileItem(string full_path)
    {
        FullPath = full_path;
        // The "N" format gives 32 hex digits with no hyphens, and a new value is made for each
        // item.
        ID = Guid.NewGuid().ToString("N");
    }

    public string ID { get; }
    public string FullPath { get; }

    bool _selected;
    public bool Selected { get => _selected; set => SetField(ref _selected, value); }

    string _fileName = string.Empty;
    public string FileName { get => _fileName; set => SetField(ref _fileName, value); }

    int _totalPage;
    public int TotalPage { get => _totalPage; set => SetField(ref _totalPage, value); }

    string _printRange = string.Empty;
    public string PrintRange { get => _printRange; set => SetField(ref _printRange, value); }

    int _printCopies;
    public int PrintCopies { get => _printCopies; set => SetField(ref _printCopies, value); }

    PRINTJOB_STATUS _printJobStatus;
    public PRINTJOB_STATUS PrintJobStatus { get => _printJobStatus; set => SetField(ref _printJobStatus, value); }

    CHECKINVOICERESULT _checkInvoiceResult;
    public CHECKINVOICERESULT CheckInvoiceResult { get => _checkInvoiceResult; set => SetField(ref _checkInvoiceResult, value); }

    float _checkInvoiceValue;
    public float CheckInvoiceValue { get => _checkInvoiceValue; set => SetField(ref _checkInvoiceValue, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        PropertyChanged?.Invoke(this, e);
    }

    void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        // Raises the event even when the new value equals the old one, so every assignment
        // notifies listeners.
        field = value;
        OnPropertyChanged(new PropertyChangedEventArgs(propertyName));
    }
}
