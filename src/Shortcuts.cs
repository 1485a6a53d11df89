/*
 * Creates a "Galleon's Wake" shortcut to the given executable on the user's desktop and in the
 * Start-menu programs folder, using the Windows Script Host shell object through late binding.
 * Each shortcut starts in the executable's own folder.
 */
using System;
using System.IO;

namespace GalleonsWake.Launcher
{
    /// <summary>Desktop and Start-menu shortcuts, made through the Windows Script Host so
    /// the launcher needs no shortcut library.</summary>
    internal static class Shortcuts
    {
        public static void Create(string target)
        {
            var shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            foreach (var folder in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs })
            {
                dynamic link = shell.GetType().InvokeMember("CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod, null, shell,
                    new object[] { Path.Combine(Environment.GetFolderPath(folder), "Galleon's Wake.lnk") });
                link.TargetPath = target;
                link.WorkingDirectory = Path.GetDirectoryName(target);
                // The ",0" index takes the first icon stored in the target executable itself.
                link.IconLocation = target + ",0";
                link.Description = "Galleon's Wake";
                link.Save();
            }
        }
    }
}
