/*
 * Static state shared across the sync side. It lazily creates a single ClientAccess and a single
 * AppSettings per process. It also keeps the app id, synchronizer settings and core connection
 * that DataSynchronizer.Setup stores. Settings are read from a JSON file beside the executable the
 * first time they are requested; if that file is missing, a default one is written so it can be
 * filled in. AppPath gives the assembly folder that temp paths are built from.
 */
using PnP;
using PnP.SyncSide;
using System;
using CORE;
using CORE.RequestAndResponses;
using CORE.Support;
using CORE.Synchronizing;

namespace NoLIMS.SyncSide
{
    public class Common
    {

        static AppSettings _settings;
        private const string SettingsFileName = "NoLIMS.Settings.Json";
        private static ClientAccess _clientAccess;

        public static ClientAccess ClientAccess
        {
            get
            {
                // Creating ClientAccess also constructs SFTPDataAccess, which runs a first send
                // pass and may start polling, so the first read of this property does all that
                // work.
                if (_clientAccess == null)
                    _clientAccess = new ClientAccess();
                return _clientAccess;
            }
        }

        public static CoreConnectionV8 Core { get; set; }
        public static SynchronizerSettings SyncSettings { get; set; }

        public static AppSettings Settings
        {
            get
            {
                if (_settings == null)
                    _settings = LoadSettings();

                return _settings;
            }

        }
        public static string AppPath
        {
            get
            {
                var appPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a URI, so GetDirectoryName yields e.g. 'file:\C:\App'; stripping the
                // six characters 'file:\' leaves 'C:\App'.
                if (appPath.StartsWith(@"file:\"))
                    appPath = appPath.Substring(6);
                else if (appPath.StartsWith("file:")) appPath = appPath.Substring(5);
                return appPath;
            }
        }

        public static string ClientId { get; set; }

        private static AppSettings LoadSettings()
        {
            string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            AppSettings result = new AppSettings();
            if (System.IO.File.Exists(filePath))
            {
                result = FileStorage.LoadFromFile<AppSettings>(filePath);
            }
            else
            {
                // Writing the defaults gives a template file to edit; the in-memory settings stay
                // empty until it is filled in and reloaded.
                FileStorage.DumpToFile(filePath, result);
            }

            return result;
        }
        public static void SaveSettings()
        {
            string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
            FileStorage.DumpToFile(filePath, Settings);
        }


    }
}
