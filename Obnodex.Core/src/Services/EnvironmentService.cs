/*
 * Works out a per-user and a machine-wide data folder under the local and common application data
 * folders, plus the folder of the entry executable, once in a shared instance, and creates both
 * data folders. The getters return these stored paths. CleanUpOldPaths copies log files from an
 * older lowercase per-user folder into the current AppLogs folder, renaming on name clashes, then
 * deletes the older folders unless a current path lies inside them.
 */
using System;
using System.IO;
using System.Reflection;

namespace Obnodex.Core.Services
{
    public class EnvironmentService
    {
        // Singleton
        private static readonly EnvironmentService _instance = new EnvironmentService();

        // COMMON fields
        private string _currentUserAppDataPath;
        private string _currentAppDataPath;
        private string _appExecutionPath;

        private EnvironmentService()
        {
            // The paths are set before the folders are created, since the directory step reads the
            // two fields and would otherwise pass null to Directory.CreateDirectory.
            AppDataSetter();
            CreateObnodexDirectories();
        }

        public static EnvironmentService Instance => _instance ?? new EnvironmentService();

        private void AppDataSetter()
        {
            var LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var CommonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string partialPath = @"\Jaldevan\Obnodex";
            var userDataPath = $"{LocalAppDataPath}{partialPath}";
            var commonDataPath = $"{CommonAppDataPath}{partialPath}";

            _currentUserAppDataPath = userDataPath;
            _currentAppDataPath = commonDataPath;

            // The execution path is the parent folder of the entry assembly file, so it names the
            // folder holding the started executable, not the file itself.
            var location = Assembly.GetEntryAssembly().Location;
            _appExecutionPath = Directory.GetParent(location).FullName;
        }

        private void CreateObnodexDirectories()
        {
            Directory.CreateDirectory(_currentUserAppDataPath);
            Directory.CreateDirectory(_currentAppDataPath);
        }

        public string GetCurrentUserAppDataPath()
        {
            return _currentUserAppDataPath;
        }

        public string GetCurrentAppDataPath()
        {
            return _currentAppDataPath;
        }

        public string GetAppExecutionPath()
        {
            return _appExecutionPath;
        }

        public void CleanUpOldPaths()
        {
            var LocalAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var CommonAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            string originalPath = @"\jaldevan\obnodex\";
            var originalUserPath = $"{LocalAppDataPath}{originalPath}";
            var originalCommonPath = $"{CommonAppDataPath}{originalPath}"; //Turning this off as Jaldevan does not have access to Common folder. Can be turned on if necessary.

            //LOGGING

            var sourceLocation = $"{originalUserPath}applogs";
            // Files are copied, not moved; the source folder goes away later with its parent only
            // if the guard below allows the delete.
            if (Directory.Exists(sourceLocation))
            {
                var files = Directory.GetFiles(sourceLocation);

                foreach (var currentFile in files)
                {
                    var fileName = Path.GetFileName(currentFile);
                    var newLocation = _currentUserAppDataPath + "\\AppLogs\\" + fileName;

                    if (!File.Exists(newLocation))
                    {
                        File.Copy(currentFile, newLocation);
                    }
                    else
                    {
                        // With error.log and error(1).log present, the first candidate
                        // error(1).log exists, the loop retries error(1) as count goes to 2, then
                        // error(2).log is free and used.
                        var count = 1;
                        var fileNameOnly = Path.GetFileNameWithoutExtension(newLocation);
                        var extension = Path.GetExtension(newLocation);
                        var path = Path.GetDirectoryName(newLocation);
                        var newFullPath = $"{path}\\{fileNameOnly}({count}){extension}";
                        while (File.Exists(newFullPath))
                        {
                            string tempFileName = string.Format("{0}({1}){2}", fileNameOnly, count++, extension);
                            newFullPath = Path.Combine(path, tempFileName);
                        }

                        File.Copy(currentFile, newFullPath);
                    }
                }
            }

            //CONFIG
            var userConfigSource = Path.Combine(LocalAppDataPath, "jaldevan");
            // The old folder is deleted recursively only when the current user path does not start
            // with it plus a separator; the case-insensitive check keeps a current folder that
            // differs only in letter case, and the separator stops a similarly prefixed name from
            // counting as inside.
            if (Directory.Exists(userConfigSource)
                && !_currentUserAppDataPath.StartsWith(userConfigSource + "\\", StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(userConfigSource, true);
            }

            var commonConfigSource = Path.Combine(CommonAppDataPath, "jaldevan");
            if (Directory.Exists(commonConfigSource)
                && !_currentAppDataPath.StartsWith(commonConfigSource + "\\", StringComparison.OrdinalIgnoreCase))
            {
                Directory.Delete(commonConfigSource, true);
            }
        }
    }
}
