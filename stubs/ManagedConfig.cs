/*
 * Stand-in for the program's settings library (ManagedConfig), which is not part of this back end:
 * only the app data folder that MoDb and OldDataImporter read, settable, by default a MediaManager
 * folder under the user's local application data.
 */
using System;
using System.IO;

namespace ManagedConfig
{
    public class MoSettings
    {
        public static MoSettings Instance { get; } = new MoSettings();

        public string AppDataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MediaManager");
    }
}
