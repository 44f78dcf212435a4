using System;
using System.IO;

namespace EvraRia
{
    internal static class Shortcuts
    {
        /// <summary>
        /// Creates a .lnk shortcut to the till. Uses the WScript.Shell COM object
        /// late-bound, so the installer has no build-time dependency on COM interop
        /// assemblies.
        /// </summary>
        public static void Create(string folder, string name, string installDir)
        {
            // Returns with no shortcut and no error if WScript.Shell is not registered on this PC;
            // a look-up that fails counts as not registered. Nothing is created in that case.
            Type shellType;
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); }
            catch { shellType = null; }
            if (shellType == null) return;

            Directory.CreateDirectory(folder);

            object shell = Activator.CreateInstance(shellType);
            // CreateShortcut only builds the object in memory; nothing is on disk until Save.
            object link = shellType.InvokeMember("CreateShortcut",
                System.Reflection.BindingFlags.InvokeMethod, null, shell,
                new object[] { Path.Combine(folder, name + ".lnk") });

            Type linkType = link.GetType();
            // The target and icon paths are fixed; the install folder must contain EvdatroPos.exe
            // and evdatro.ico.
            Set(linkType, link, "TargetPath", Path.Combine(installDir, "EvdatroPos.exe"));
            Set(linkType, link, "WorkingDirectory", installDir);
            Set(linkType, link, "IconLocation", Path.Combine(installDir, "evdatro.ico"));
            Set(linkType, link, "Description", "Evdatro POS - till window and receipt printing");

            // Save overwrites a shortcut of the same name, so re-running setup does not create
            // duplicates.
            linkType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod,
                null, link, null);
        }

        private static void Set(Type type, object instance, string property, string value)
        {
            type.InvokeMember(property, System.Reflection.BindingFlags.SetProperty,
                null, instance, new object[] { value });
        }
    }
}
