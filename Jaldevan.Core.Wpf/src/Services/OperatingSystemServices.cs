/*
 * Contract only, with no behaviour of its own: an implementation supplies idle waiting, open and
 * save file dialogs, a hardware description and clipboard access, and the optional arguments
 * default to null, or to single selection when opening files.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace Jaldevan.Core.Wpf.Services
{
    /// <summary>What OSService needs from the operating system it runs on.</summary>
    public interface OperatingSystemServices
    {
        void WaitForAppIdle();

        string[] OpenFileDialog(string dialogFilter = null, bool multiSelect = false, string startDirectory = null);

        string SaveFileDialog(string dialogFilter, string defaultExt, string title, string fileName = null, string startDirectory = null);

        string GetPCHardwareSpecs();

        IDataObject GetClipBoardContents();

        void SetClipBoardContents(object s, string format = null);

        bool SetClipBoardContentsMultipleFormats(List<Tuple<object, string>> objectsAndFormats);
    }
}
