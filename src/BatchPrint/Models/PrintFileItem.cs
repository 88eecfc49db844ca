/*
 * Represents one queued document as a bindable item. The constructor derives a stable ID and a
 * shortened display name from the full path, and marks the item as selected. The setters of
 * Selected, FileName, PrintRange, PrintJobStatus and CheckInvoiceResult raise PropertyChanged so
 * bound views can update. TotalPage, PrintCopies, CheckInvoiceValue and PrintItemInfo raise no
 * notifications, so views see their changes only after some other refresh.
 */
using Helper.Common;
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;

namespace BatchPrint.Models
{
    public class PrintFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Display names longer than this many characters are passed to TruncateMiddle with "...",
        /// both in the constructor and in the FileName setter.
        /// </summary>
        private const int MAX_FILENAME_LENGTH = 25;

        private string _FullPath;
        private string _FileName;
        private string _PrintRange;
        private bool _IsSelected;
        private PRINTJOB_STATUS _PrintJobStatus = PRINTJOB_STATUS.Waiting;
        private CHECKINVOICERESULT _CheckInvoiceResult;
        public int Index;
        public int TotalPage { get; set; } = 1;
        public int PrintCopies { get; set; } = 1;

        public PrintFileItem(string full_path)
        {
            _FullPath = full_path;
            _FileName = Path.GetFileName(full_path);

            using (MD5 md5 = MD5.Create())
            {
                byte[] utf8Bytes = Encoding.UTF8.GetBytes(full_path);
                byte[] hashBytes = md5.ComputeHash(utf8Bytes);

                // The ID is the MD5 of the path's UTF-8 bytes written as 32 uppercase hex
                // characters, so the same path string always gives the same ID.
                ID = Convert.ToHexString(hashBytes);
                // Set through the field rather than the property, so new items start selected
                // without raising an event.
                _IsSelected = true;
                CheckInvoiceResult = CHECKINVOICERESULT.None;

                // Only the display name is shortened; FullPath keeps the whole path.
                if (_FileName.Length > MAX_FILENAME_LENGTH)
                {
                    _FileName = StringUtils.TruncateMiddle(_FileName, MAX_FILENAME_LENGTH, "...");
                }
            }

        }

        public string ID { get; }

        public string FullPath
        {
            get { return _FullPath; }
        }

        public bool Selected
        {
            get { return _IsSelected; }

            set
            {
                _IsSelected = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Selected)));
            }
        }

        public string FileName
        {
            get { return _FileName; }

            set
            {
                _FileName = value;

                if (_FileName.Length > MAX_FILENAME_LENGTH)
                {
                    _FileName = StringUtils.TruncateMiddle(_FileName, MAX_FILENAME_LENGTH, "...");
                }

                OnPropertyChanged(new PropertyChangedEventArgs(nameof(FileName)));
            }
        }

        public string PrintRange
        {
            get { return _PrintRange; }

            set
            {
                // A value without a hyphen is ignored: the old range stays and no event is raised,
                // so a single page such as "3" has to be given as "3-3".
                if (value.Contains("-"))
                {
                    _PrintRange = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(PrintRange)));
                }

            }
        }

        public PRINTJOB_STATUS PrintJobStatus
        {
            get
            {
                return _PrintJobStatus;
            }
            set
            {
                _PrintJobStatus = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(PrintJobStatus)));
            }
        }

        public CHECKINVOICERESULT CheckInvoiceResult
        {
            get
            {
                return _CheckInvoiceResult;
            }
            set
            {
                _CheckInvoiceResult = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(CheckInvoiceResult)));

            }
        }

        public float CheckInvoiceValue { get; set; }

        public string PrintItemInfo
        {
            get
            {
                // Built on every read, for example "report.pdf | 1-3 | 2"; a PrintRange that was
                // never set shows as an empty segment.
                return $"{FileName} | {PrintRange} | {PrintCopies}";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public, so code outside the class can raise notifications for any property name.
        /// </summary>
        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    }
}
