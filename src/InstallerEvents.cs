/*
 * An installer that runs after install and before uninstall. After install it works out the
 * application's executable path from this helper's own path and registers it to start at the
 * current user's logon. It then opens the setup help page and grants the Users group full control
 * of the install folder through SetAcl. Before uninstall it kills every running process with the
 * application's name. SetAce makes a similar grant through cacls.exe, and WriteContext appends the
 * saved state and context parameters to a text file.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using Microsoft.Win32;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using System.Windows.Forms;
using System.Diagnostics;

namespace InstallerHelper.InstallHelper
{
    /// <summary>
    /// RunInstaller(true) lets the install tooling create this class and call its overrides as
    /// custom actions.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerEvents : Installer
    {
        public InstallerEvents()
            : base()
        {
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall (savedState);
            string execPath = string.Empty;
            try
            {
                // assemblypath is the full path of this helper DLL, so swapping the file name
                // gives the executable beside it: C:\Apps\TS\InstallerHelper.dll becomes
                // C:\Apps\TS\TimeSheet.exe. If the parameter is absent, the call throws and
                // execPath stays empty.
                execPath = this.Context.Parameters["assemblypath"].Replace("InstallerHelper.dll", "TimeSheet.exe");
            }
            catch (Exception exception)
            {}

            try
            {
                // Values under this key are launched at the user's logon. The key is opened
                // writable, and if it does not exist OpenSubKey returns null and nothing is
                // written.
                RegistryKey oKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                if (oKey != null)
                {
                    oKey.SetValue("TimeSheet", execPath);
                }
            }
            catch (Exception exception)
            {
                // A failed registry write does not abort the install; the user is only told about
                // it.
                MessageBox.Show("TimeSheet was installed OK, but you have not enough rights on this computer to set the registry key to run the application on machine startup");
            }
            try
            {
                // Starting a URL relies on shell execution to open the default browser, and any
                // failure is ignored.
                Process.Start("http://www.CaldeTra.example/TimeSheet/Help/?ref=setup");
            }
            catch (Exception exception)
            {
            }
            try
            {
                // Replacing the file name with an empty string leaves the install folder with a
                // trailing backslash, which SetAcl trims.
                SetAcl(this.Context.Parameters["assemblypath"].Replace("InstallerHelper.dll", ""), "Users");
            }
            catch (Exception exception)
            {}
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            System.Diagnostics.Process[] processToKill = System.Diagnostics.Process.GetProcessesByName("TimeSheet");
            foreach (System.Diagnostics.Process process in processToKill)
            {
                process.Kill();
            }
            base.OnBeforeUninstall (savedState);
        }

        /// <summary>
        /// Writes two rules and persists them only if both modifications succeed, returning false
        /// otherwise. The Set rule replaces the user's allow rules with full control on the folder
        /// itself. The Add rule is inherit-only, so it gives full control to child folders and
        /// files but not to the folder.
        /// </summary>
        public bool SetAcl(string path, string userName)
        {
            if (path == null || path == "")
            {
                throw new Exception("Path cannot be empty.");
            }
            // Trailing backslashes are trimmed, so "C:\Apps\TS\" becomes "C:\Apps\TS".
            path = path.TrimEnd(new char[] { '\\' });
            FileSystemAccessRule accessRule = new FileSystemAccessRule(userName, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.NoPropagateInherit, AccessControlType.Allow);
            DirectoryInfo directory = new DirectoryInfo(path);
            DirectorySecurity acl = directory.GetAccessControl(AccessControlSections.Access);
            bool result = false;
            acl.ModifyAccessRule(AccessControlModification.Set, accessRule, out result);
            if (!result)
            {
                return false;
            }
            InheritanceFlags inheritanceFlags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            accessRule = new FileSystemAccessRule(userName, FileSystemRights.FullControl, inheritanceFlags, PropagationFlags.InheritOnly, AccessControlType.Allow);
            acl.ModifyAccessRule(AccessControlModification.Add, accessRule, out result);
            if (!result)
            {
                return false;
            }
            directory.SetAccessControl(acl);
            return true;
        }

        public bool SetAce(string path, string userName)
        {
            if (path == null || path == "")
            {
                throw new Exception("Path cannot be empty.");
            }
            // For C:\Apps and Users this gives "C:\Apps" /C /T /E /P "Users:F". /T recurses into
            // subfolders, /C continues past errors, and /E edits the existing ACL rather than
            // replacing it.
            string arguments = '"' + Path.GetFullPath(path) + '"' + " /C ";
            arguments += " /T ";
            arguments += " /E "; //Edit ACL instead of replacing it.
            // Quotes are stripped from the user name so it cannot close the quoted argument early.
            arguments += " /P \"" + (userName ?? "").Replace("\"", "") + ":F\""; //Replaces specified user's access rights.
            System.Diagnostics.Process cacls = new System.Diagnostics.Process();
            cacls.StartInfo.FileName = "cacls.exe";
            cacls.StartInfo.Arguments = arguments;
            cacls.StartInfo.RedirectStandardOutput = true;
            cacls.StartInfo.UseShellExecute = false;
            cacls.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;
            cacls.StartInfo.CreateNoWindow = true;
            cacls.Start();
            // Output is read to the end before waiting, so the child cannot stall on a full output
            // pipe. Only empty output counts as failure.
            string cmdOutput = cacls.StandardOutput.ReadToEnd();
            cacls.WaitForExit();
            cacls.Dispose();
            if (cmdOutput == null || cmdOutput == "")
            {
                throw new Exception("Unable to set permissions on " + path + " for " + userName);
            }
            return true;
        }

        private void WriteContext(IDictionary stateSaver, string fileName)
        {
            // Appends under C:\Temp, which must already exist.
            StreamWriter sw = new StreamWriter("C:\\Temp\\" + fileName, true);
            sw.WriteLine("stateSaver count : " + stateSaver.Count);
            sw.WriteLine("stateSaver keys : " + stateSaver.Keys.Count);
            sw.WriteLine("stateSaver values : " + stateSaver.Values.Count);
            foreach (string key in stateSaver.Keys)
            {
                // A null value makes ToString throw here.
                sw.WriteLine("stateSaver key[" + key + "]= " + stateSaver[key].ToString());
            }
            sw.WriteLine("Context Parameters");
            sw.WriteLine("Count : " + Context.Parameters.Count);
            sw.WriteLine("Keys : " + Context.Parameters.Keys.Count);
            sw.WriteLine("Values : " + Context.Parameters.Values.Count);
            foreach (string contextKey in Context.Parameters.Keys)
            {
                sw.WriteLine("ContextKey [" + contextKey + "]=" + Context.Parameters[contextKey].ToString());
            }
            sw.Flush();
            sw.Close();
        }
    }
}
