/*
 * Trace listener that writes to one log file and rolls it over before each write. When MaxSize is
 * positive it rolls by size; otherwise it rolls by age, checked at most once per calendar day.
 * Write and WriteLine take a lock, run CheckRollover, then pass the text to the base listener.
 * Rolling closes the current writer, renames the file with a date or size-index suffix and
 * recreates an empty file. When deleteDays is positive it also removes old rolled files.
 */
using System;
using System.IO;

namespace Sftp {
    internal class RollingFileTraceListener : System.Diagnostics.TextWriterTraceListener {

        /// <summary>
        /// Used both to format the date suffix of archived names and, through its length of ten
        /// characters, to cut that suffix back out of a name when deleting.
        /// </summary>
        private static string DateFormat = "yyyy-MM-dd";

        private int archiveDays;
        private int deleteDays;
        private int sizeIndex;
        /// <summary>
        /// Midnight of the day of the last daily check; null until the first write, so the first
        /// write always runs the daily checks.
        /// </summary>
        private DateTime? lastCheckDate;
        /// <summary>
        /// Zero or negative selects date-based rolling; a positive value is a byte limit for
        /// size-based rolling.
        /// </summary>
        private int maxSize = -1;

        private object syncRoot = new object();
        private string filePath = "";
        private string directory = "";
        private string baseFileName = "";
        private string extension = "";

        /// <summary>
        /// The path is split once so rolled names can be built from it: for "logs/app.log" the
        /// directory is "logs", the base name "app" and the extension "log"; a bare "app" gets
        /// directory "." and extension "txt".
        /// </summary>
        public RollingFileTraceListener(string fileName, int archiveFileMaxDays, int deleteFileMaxDays) : base(fileName) {
            archiveDays = archiveFileMaxDays;
            deleteDays = deleteFileMaxDays;
            filePath = fileName;
            directory = Path.GetDirectoryName(filePath);
            if (string.IsNullOrEmpty(directory)) {
                directory = ".";
            }
            baseFileName = Path.GetFileNameWithoutExtension(filePath);
            extension = Path.GetExtension(filePath);
            extension = string.IsNullOrEmpty(extension)
                ? "txt"
                : extension.Substring(1);
        }

        /// <summary>
        /// Setting a new limit restarts the size index used in rolled file names.
        /// </summary>
        public int MaxSize
        {
            set
            {
                maxSize = value;
                sizeIndex = 0;
            }
            get { return maxSize; }
        }

        private void CheckRollover()
        {
            if (maxSize > 0) {
                RollBySize(maxSize);
                return;
            }
            // Because lastCheckDate is stored as midnight, a check made at any hour of one day
            // runs again on the first write after the next midnight.
            if ((lastCheckDate == null) || ((DateTime.Now - lastCheckDate.Value).TotalDays >= 1.0)) {
                string newFileName;
                if ((archiveDays > 0) && File.Exists(filePath)) {
                    // Age is measured from the creation date; if the last write is earlier than
                    // that, the last write time is used instead and stamped back as the creation
                    // time.
                    DateTime fileDateTime = File.GetCreationTime(filePath).Date;
                    DateTime fileDateTime2 = File.GetLastWriteTime(filePath);
                    if (fileDateTime2 < fileDateTime) {
                        try {
                            File.SetCreationTime(filePath, fileDateTime2);
                        } catch (Exception) {
                        }
                        fileDateTime = fileDateTime2.Date;
                    }
                    // With archiveDays 1, a file created yesterday is rolled at the first write
                    // today, since its midnight creation date is then at least one day old.
                    if ((DateTime.Now - fileDateTime).TotalDays >= archiveDays) {
                        try {
                            // The suffix names the day of the previous check, or the last write
                            // day on the very first check.
                            DateTime rollDate = (lastCheckDate ?? File.GetLastWriteTime(filePath));
                            if (Writer != null) {
                                // Closing the writer releases the open file so File.Move can
                                // rename it.
                                Writer.Close();
                                Writer = null;
                            }
                            newFileName = baseFileName + "-" + rollDate.ToString(DateFormat) + "." + extension;
                            File.Move(filePath, Path.Combine(directory, newFileName));
                            // A fresh empty file is created and given the current creation time,
                            // so the next age check counts from now.
                            File.Create(filePath).Close();
                            File.SetCreationTime(filePath, DateTime.Now);
                        } catch {
                        }
                    }
                }
                if (deleteDays > 0) {
                    // Only names shaped like base-yyyy-MM-dd.ext match. A file is deleted when its
                    // date is strictly more than deleteDays days old: with deleteDays 30, a file
                    // dated 31 days ago goes and one dated 30 days ago stays. Names whose date
                    // fails to parse are skipped by the catch.
                    string[] files = Directory.GetFiles(directory, baseFileName + "-????-??-??." + extension, SearchOption.TopDirectoryOnly);
                    foreach (string file in files) {
                        try {
                            string fileName = Path.GetFileNameWithoutExtension(file);
                            string fileDate = fileName.Substring(fileName.Length - DateFormat.Length);
                            DateTime fileDateTime3 = DateTime.Parse(fileDate);
                            if ((DateTime.Now.Date - fileDateTime3).TotalDays > deleteDays) {
                                File.Delete(file);
                            }
                        } catch {
                        }
                    }
                }
                
                lastCheckDate = DateTime.Now.Date;
            }
        }

        /// <summary>
        /// Rolls when the file has reached sizeLimit bytes, then runs a daily deletion pass that
        /// shares lastCheckDate with the date mode.
        /// </summary>
        private void RollBySize(int sizeLimit)
        {
            FileInfo fileInfo = new FileInfo(filePath);
            if (fileInfo.Exists && (fileInfo.Length >= sizeLimit)) {
                try {
                    int newFileIndex = 1;
                    // The name uses sizeIndex as its suffix; if that name is taken, base(1)-index,
                    // base(2)-index and so on are tried until a free one is found.
                    string newFileName = baseFileName + "-" + sizeIndex + "." + extension;
                    while (File.Exists(Path.Combine(directory, newFileName))) {
                        newFileName = baseFileName + "(" + newFileIndex + ")-" + sizeIndex + "." + extension;
                        newFileIndex++;
                    }
                    // The index grows by the limit in whole megabytes: with a 5 MB limit (5242880
                    // bytes), successive files get suffixes 0, 5, 10. A limit under 1 MB adds 0,
                    // leaving the collision loop to keep names apart.
                    sizeIndex += sizeLimit / 1024 / 1024;
                    if (Writer != null) {
                        Writer.Close();
                        Writer = null;
                    }
                    File.Move(filePath, Path.Combine(directory, newFileName));
                    File.Create(filePath).Close();
                    File.SetCreationTime(filePath, DateTime.Now);
                } catch {
                }
            }
            if ((lastCheckDate == null) || ((DateTime.Now - lastCheckDate.Value).TotalDays >= 1.0)) {
                if (deleteDays > 0) {
                    // This pattern also matches date-named archives and the numbered variants. Age
                    // here comes from each file's last write time, not from its name.
                    string[] files2 = Directory.GetFiles(directory, baseFileName + "*-*." + extension, SearchOption.TopDirectoryOnly);
                    foreach (string file2 in files2) {
                        try {
                            if ((DateTime.Now.Date - File.GetLastWriteTime(file2)).TotalDays > deleteDays) {
                                File.Delete(file2);
                            }
                        } catch {
                        }
                    }
                }
                lastCheckDate = DateTime.Now.Date;
            }
        }

        public string GetFilePath() {
            return filePath;
        }

        public override void Write(string message)
        {
            // The lock keeps rollover and write together, so two threads using this listener
            // cannot rename the file while the other is writing to it.
            lock (syncRoot) {
                CheckRollover();
                base.Write(message);
            }
        }

        public override void WriteLine(string message)
        {
            lock (syncRoot) {
                CheckRollover();
                base.WriteLine(message);
            }
        }
    }
}
