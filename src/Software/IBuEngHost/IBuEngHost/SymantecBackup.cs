/*
 * Backup copies the source over any existing backup and logs the result. A failure is logged, not
 * thrown, so the caller learns of it only through the logger's exception event.
 */
using System;
using System.IO;

namespace IBuEngHost
{
    public class SymantecBackup : IBuEngWCFInterface
    {
        public void Backup(string sourcePath, string backupPath)
        {
            try
            {
                File.Copy(sourcePath, backupPath, true);
                Logger.WriteToLog("Backed up {0} to {1}", sourcePath, backupPath);
            }
            catch (Exception ex)
            {
                // reports the exception to IDP through Program.OnLogException
                Logger.WriteToLog("Backup failed", ex);
            }
        }
    }
}
