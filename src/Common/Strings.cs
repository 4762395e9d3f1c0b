using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    public class Strings
    {
        // HKLM key under which the installer writes InstallDir
        public static String RegBasePath = "Software\\BrilaLix";

        // Where the player keeps each installed app's icon, <package>.<activity>.png
        public static String GadgetDir = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BrilaLix\\UserData"),
            "Gadget"
        );
    }
}
