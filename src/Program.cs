/*
 * Updates an installed plugin from the command line. Given at least three arguments, it ends a
 * running process, downloads a new setup executable over TLS 1.2 into the user's Documents folder,
 * installs it into the plugin folder and starts it. Logging is on only while debug.txt exists in
 * that folder. Messages are buffered in memory and appended to that same file in UTF-8 when Main
 * ends, whether or not it failed. GetAttachment returns the installed file name so Main can launch
 * whichever copy was written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;

namespace Patcher
{
    class Program
    {
        /// <summary>
        /// Shared log buffer: AddLog appends to it, and Main's finally block writes it out to
        /// debug.txt.
        /// </summary>
        static StringBuilder sbLog = new StringBuilder();
        static string BF_PROGRAM_FILES_PATH = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + @"\beanfunHK!\beanfun! Plugin";
        /// <summary>
        /// Checked afresh on each read, so a debug.txt created or removed during a run changes
        /// logging from then on; any error while checking counts as off.
        /// </summary>
        static bool IsLog
        {
            get
            {
                try
                {
                    return File.Exists(BF_PROGRAM_FILES_PATH + @"\debug.txt");
                }
                catch (Exception)
                {

                    return false;
                }
            }

        }
        /// <summary>
        /// Each line starts with "patcher:", then the local time as year/month/day and 24-hour
        /// clock, then " : ".
        /// </summary>
        static void AddLog(string LogText)
        {
            sbLog.AppendLine(string.Concat("patcher:", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), " : ", LogText));
        }
        static void ShowMessage(string MessageText)
        {
            AddLog(MessageText);
        }
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                bool isLog = IsLog;
                // With fewer than three arguments nothing happens and the exit code stays zero;
                // args[0] is the version and args[2] the download URL.
                if (args.Count() > 2)
                {
                    if (isLog)
                    {
                        Program.ShowMessage("開始patch update " + args[0] + " " + args[1] + " " + args[2]);
                    }
                    string versionNumber = args[0];
                    string sessionKey = args[1];
                    string patchFileLink = args[2];
                    Program.killProcess();
                    if (isLog)
                    {
                        Program.ShowMessage("kill process complete");
                    }
                    string fileName = Program.GetAttachment(patchFileLink, versionNumber);
                    if (isLog)
                    {
                        Program.ShowMessage("download attachment complete");
                    }
                    if (isLog)
                    {
                        Program.ShowMessage("Save version complete");
                    }

                    // Runs whichever file GetAttachment reported, either setup.exe or the
                    // versioned fallback.
                    Process.Start(BF_PROGRAM_FILES_PATH + @"\" + fileName);   // windows 執行
                    if (isLog)
                    {
                        Program.ShowMessage("lunch bfwebstart");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowMessage(ex.Message);
                ShowMessage(ex.StackTrace);
                // A nonzero exit code marks the update as failed; the exception text reaches disk
                // only if debug.txt exists.
                Environment.ExitCode = 1;
            }
            finally
            {
                // IsLog is read again here, so the buffered log is written only if debug.txt still
                // exists at the end.
                if (IsLog)
                {
                    // Write the string to a file.
                    string logFileName = BF_PROGRAM_FILES_PATH + @"\debug.txt";
                    StreamWriter file = new StreamWriter(logFileName, true, Encoding.UTF8);
                    file.Write(sbLog.ToString());
                    file.Flush();
                    Console.WriteLine("Log file :" + logFileName);
                    file.Close();
                }
            }
        }


        static void killProcess()
        {
            // Only the first process with this name is ended; if none is running, nothing happens.
            Process[] prcs = Process.GetProcessesByName("BFWebStart");
            if (prcs.Length > 0)
            {
                prcs[0].Kill();
            }
        }

        static String GetAttachment(string patchFileLink, string version)
        {
            using (WebClient Client = new WebClient())
            {
                bool isLog = IsLog;
                // Sets TLS 1.2 for the download; this setting applies to the whole process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                var updateTarget = BF_PROGRAM_FILES_PATH + @"\setup.exe";
                var localNewSource = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\newsetup.exe";

                // A failed download throws here, outside the try, so it goes to Main's handler
                // instead of the fallback copy.
                Client.DownloadFile(new Uri(patchFileLink), localNewSource);
                try
                {
                    if (File.Exists(updateTarget))
                    {
                        // File.Replace puts the new file in place of setup.exe and keeps the old
                        // one as oldsetup.exe in Documents; it needs an existing target, hence the
                        // Copy branch.
                        File.Replace(localNewSource, updateTarget, System.Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\oldsetup.exe");
                    }
                    else
                    {
                        File.Copy(localNewSource, updateTarget, true);
                    }
                    return "setup.exe";
                }
                catch (Exception ex)
                {
                    if (isLog)
                    {
                        Program.ShowMessage(string.Concat("Patcher\\GetAttachment error ", "patchFileLink:", patchFileLink, " ", "version:", version));
                        Program.ShowMessage("  " + ex.Message);
                        Program.ShowMessage("  " + ex.StackTrace);
                        if (ex.InnerException != null)
                        {
                            Program.ShowMessage("  inner error:" + ex.InnerException.Message);
                            Program.ShowMessage("  inner stack:" + ex.InnerException.StackTrace);
                        }
                    }

                    // If installing as setup.exe fails, the download is copied beside it under a
                    // versioned name, so version 1.2 gives setup_1.2.exe; a failure here
                    // propagates to Main.
                    updateTarget = BF_PROGRAM_FILES_PATH + @"\setup_" + version + ".exe";
                    File.Copy(localNewSource, updateTarget, true);
                    return @"setup_" + version + ".exe";
                }
            }
        }
    }
}
