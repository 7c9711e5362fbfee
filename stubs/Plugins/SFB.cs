// Stand-in for the Standalone File Browser plug-in (SFB). No person picks a file here: the dialog
// answers with the path the device was given (UnityEngine.Device.NextFilePath, cleared after use),
// or with no path (as when the dialog is cancelled) when none was given.
using System;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public static class StandaloneFileBrowser
    {
        public static void OpenFilePanelAsync(string title, string directory, string extension, bool multiselect, Action<string[]> cb)
        {
            cb(TakePaths());
        }

        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb)
        {
            cb(TakePaths());
        }

        private static string[] TakePaths()
        {
            string path = UnityEngine.Device.NextFilePath;
            UnityEngine.Device.NextFilePath = null;
            return string.IsNullOrEmpty(path) ? new string[0] : new[] { path };
        }
    }
}
