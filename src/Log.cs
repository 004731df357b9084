/*
 * Appends caller-built text to a file behind two static switches, one for detailed and one for
 * summary output. Nothing is written while the file name is null, and each entry ends with a
 * newline.
 */
using System;
using System.IO;
using System.Text;

namespace Elvovik.HSC.Gibbs8dll
{
    internal class Log
    {

        public static bool LogDetails;

        public static bool LogSummary;

        public static string fileName;

        public static void AddLogDetails(Action<StringBuilder> f)
        {
            if (!Log.LogDetails)
            {
                return;
            }

            AddLog(f);
        }

        public static void AddLogSummary(Action<StringBuilder> f)
        {
            if (!Log.LogSummary)
            {
                return;
            }

            AddLog(f);
        }

        private static void AddLog(Action<StringBuilder> f)
        {
            if (fileName == null)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            // The delegate runs only after the switch and file name checks pass, so costly text is
            // never built when logging is off.
            f(sb);

            sb.Append("\n");

            File.AppendAllText(fileName, sb.ToString(), Encoding.Default);
        }

        [Obsolete]
        private static void AddLog(string text, int priority = 0)
        { }
    }
}
