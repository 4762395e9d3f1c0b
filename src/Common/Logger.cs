/*
 * Writes tag-and-level prefixed lines to the console, to a file in the temp folder, to both or to
 * neither. The last InitLog call sets all three static fields, which the whole process shares.
 */
using System;
using System.IO;

namespace BrilaLix.hyperDroid.Common
{
    public class Logger
    {
        private static String sTag = "";
        private static String sLogFilePath = null;
        private static bool sLogToConsole = false;

        public static void InitLog(String tag, bool logToFile, bool logToConsole)
        {
            sTag = tag;
            // With tag "App", lines go to <temp>/App.log; every write appends, so lines from
            // earlier runs remain.
            sLogFilePath = logToFile ? Path.Combine(Path.GetTempPath(), tag + ".log") : null;
            sLogToConsole = logToConsole;
        }

        public static void Info(String msg)
        {
            Write("INFO", msg);
        }

        public static void Error(String msg)
        {
            Write("ERROR", msg);
        }

        private static void Write(String level, String msg)
        {
            // Before any InitLog call the tag is empty and both outputs are off, so messages are
            // silently dropped.
            String line = sTag + " " + level + ": " + msg;
            if (sLogToConsole) {
                Console.WriteLine(line);
            }
            if (sLogFilePath != null) {
                File.AppendAllText(sLogFilePath, line + Environment.NewLine);
            }
        }
    }
}
