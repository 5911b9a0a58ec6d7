/*
 * Wraps operating-system features for a WPF application behind one shared object: file open and
 * save dialogs, clipboard reads and writes, waiting for the UI dispatcher to go idle, and the
 * application-wide mouse cursor. Each public method except SetMouseCursor forwards to the
 * OperatingSystemServices held in _OS. The private constructor picks _OS once by checking the
 * running platform, and only Windows gets an implementation, the nested WindowsServices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Jaldevan.Core.Wpf.Services
{

    public class OSService
    {
        #region privateMembers
        OperatingSystemServices _OS;
        #endregion
        #region constructor
        private static readonly OSService _instance = new OSService();

        /// <summary>
        /// The static initializer sets _instance before Instance can be read, so callers share the
        /// one object made when the type is initialized.
        /// </summary>
        public static OSService Instance => _instance ?? new OSService();


        private OSService()
        {
            // Only Windows gets a services object; on macOS and any other platform _OS is left
            // null.
            if (OperatingSystem.IsWindows())
            {
                _OS = new WindowsServices();
            }
            else if (OperatingSystem.IsMacOS())
            {
                _OS = null;
            }
            else
            {
                _OS = null;
            }
        }
        #endregion

        public void WaitForAppIdle()
        {
            _OS.WaitForAppIdle();
        }

        public string[] OpenFileDialog(string filter, bool multiSelect = false, string startDirectory = null)
        {
            return _OS.OpenFileDialog(filter, multiSelect, startDirectory);
        }

        public string SaveFileDialog(string filter = null, string defaultExt = null, string title = null, string fileName = null, string startDirectory = null)
        {
            return _OS.SaveFileDialog(filter, defaultExt, title, fileName, startDirectory);
        }

        public string GetPCHardwareSpecs()
        {
            return _OS.GetPCHardwareSpecs();
        }

        public IDataObject GetClipBoardContents()
        {
            return _OS.GetClipBoardContents();
        }

        public void SetClipBoardContents(object s, string format = null)
        {
            _OS.SetClipBoardContents(s, format);
        }

        public bool SetClipBoardContentsMultipleFormats(List<Tuple<object, string>> objectsAndFormats)
        {
            return _OS.SetClipBoardContentsMultipleFormats(objectsAndFormats);
        }

        /// <summary>
        /// Shows cursor over the whole application, such as the wait cursor around long work;
        /// null gives the normal cursor back.
        /// </summary>
        public void SetMouseCursor(Cursor cursor)
        {
            Mouse.OverrideCursor = cursor;
        }

        private class WindowsServices : OperatingSystemServices
        {

            public void WaitForAppIdle()
            {
                // Queues an empty action at ApplicationIdle priority and blocks until it has run.
                // The dispatcher runs it only after queued items of higher priority, such as
                // input, layout and rendering, so returning means that earlier work has been
                // processed.
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => { })).Wait();
            }

            public string[] OpenFileDialog(string dialogFilter = null, bool multiSelect = false, string startDirectory = null)
            {
                var openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = dialogFilter;
                openFileDialog.Multiselect = multiSelect;
                if (startDirectory != null)
                    openFileDialog.InitialDirectory = startDirectory;
                // ShowDialog returns a nullable bool; only true means the user confirmed, while
                // cancelling or closing gives false.
                var result = openFileDialog.ShowDialog();

                if (result == true)
                {
                    // With multiSelect false, FileNames holds the one chosen path; on cancel
                    // callers get an empty array rather than null.
                    return openFileDialog.FileNames;
                }

                return Array.Empty<string>();
            }
            public string SaveFileDialog(string dialogFilter, string defaultExt, string title, string fileName = null, string startDirectory = null)
            {
                var saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = dialogFilter;
                // With AddExtension on, a name typed without an extension gets DefaultExt
                // appended, e.g. "report" with DefaultExt "csv" saves as "report.csv".
                saveFileDialog.AddExtension = true;
                saveFileDialog.DefaultExt = defaultExt;
                saveFileDialog.Title = title;
                if (fileName != null)
                    saveFileDialog.FileName = fileName;
                if (startDirectory != null)
                    saveFileDialog.InitialDirectory = startDirectory;
                if (title != null)
                    saveFileDialog.Title = title;
                var result = saveFileDialog.ShowDialog();
                if (result == true)
                {
                    return saveFileDialog.FileName;
                }
                // A cancelled save returns null, unlike OpenFileDialog's empty array, so callers
                // must check for null.
                return null;
            }

            public string GetPCHardwareSpecs()
            {
                return "";
            }
            public IDataObject GetClipBoardContents()
            {
                return Clipboard.GetDataObject();
            }
            public void SetClipBoardContents(object s, string format = null)
            {
                var _dataObject = new DataObject();
                // Without a format, the data is stored under the runtime type's full name, e.g. a
                // string goes under "System.String"; autoConvert false keeps it from being offered
                // in other formats.
                _dataObject.SetData(format ?? s.GetType().FullName, s, false);
                // Passing true asks the clipboard to keep the data after the application exits.
                Clipboard.SetDataObject(_dataObject, true);
            }
            public bool SetClipBoardContentsMultipleFormats(List<Tuple<object, string>> objectsAndFormats)
            {
                var _names = from oaf in objectsAndFormats select oaf.Item2;
                var _distinctNames = _names.Distinct();
                // Formats must be unique: if two entries share a name, e.g. two with "Text", the
                // counts differ, nothing is written and false is returned.
                if (_names.Count() == _distinctNames.Count())
                {
                    IDataObject _dataObject = new DataObject();
                    foreach (var item in objectsAndFormats)
                    {
                        _dataObject.SetData(item.Item2.ToString(), item.Item1, false);
                    }
                    Clipboard.SetDataObject(_dataObject, true);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
