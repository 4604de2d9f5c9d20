using System;
using System.IO;

namespace DALSATRA.Ralritor.DisplayKey.Cradle {
    /// <summary>
    /// Appends one line a message to esync.log in InstallDir: time, severity, system code, key id
    /// and text, tab separated. Calls from several workers are serialized by locking on the type.
    /// </summary>
    public class Logger {
        public enum Severity {
            Info, Warning, Error, Critical, Debug
        }

        private static readonly string LOG_PATH = System.Configuration.ConfigurationManager.AppSettings["InstallDir"] + "/esync.log";

        public static void log(string mls, int keyId, Severity severity, string text) {
            lock (typeof(Logger)) {
                File.AppendAllText(LOG_PATH, string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}\t{4}{5}",
                    DateTime.Now, severity, mls, keyId, text, Environment.NewLine));
            }
        }
    }
}
