/*
 * FT.LogWriter appends timestamped lines to one file per module, in a folder resolved and created
 * once when the class is first used. FT.PG.LogWriter forwards to it with the module "PGError".
 */
using System;
using System.Configuration;
using System.IO;

namespace FT
{
    public static class LogWriter
    {
        private static readonly object fileLock = new object();
        /// <summary>
        /// Runs at type initialization. CreateDirectory does nothing if the folder exists. A
        /// relative LogPath is resolved against the application base directory. A missing LogPath
        /// makes Path.Combine throw, so the first WriteLog call fails.
        /// </summary>
        private static readonly string strFolder = Directory.CreateDirectory(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LogPath"])).FullName;

        // Appends "time | file | method | message" to <LogPath>/<module>.log; LogPath is set in Web.config.
        public static void WriteLog(string strFileName, string strMethodName, string strMessage, string strModule)
        {
            // Serializes appends within the process, so two requests writing to the same module
            // file do not collide.
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(strFolder, strModule + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strFileName + " | " + strMethodName + " | " + strMessage + Environment.NewLine);
            }
        }
    }
}

namespace FT.PG
{
    public static class LogWriter
    {
        // The gateway's error log, written to PGError.log.
        public static void WriteLog(string strFileName, string strMethodName, string strMessage)
        {
            FT.LogWriter.WriteLog(strFileName, strMethodName, strMessage, "PGError");
        }
    }
}
