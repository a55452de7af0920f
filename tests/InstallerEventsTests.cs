/*
 * These tests drive InstallerEvents from outside. They call its protected install and uninstall
 * handlers by reflection and its public SetAcl and SetAce directly, then check the effects in the
 * current user's registry, on a running process and on file permissions read back with getfacl.
 * Tests that need files work in a fresh random folder under the temp directory, and they rely on
 * /bin/sleep and getfacl being present.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using InstallerHelper.InstallHelper;
using Microsoft.Win32;
using Xunit;

namespace InstallerHelper.Tests
{
    public class InstallerEventsTests
    {
        /// <summary>
        /// Opened under Registry.CurrentUser, so the install test touches only the current user's
        /// startup entries.
        /// </summary>
        private const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        // Mono's installutil calls the protected handlers by reflection, as here.
        private static void CallHandler(InstallerEvents installer, string name)
        {
            // The new Hashtable is passed to the handler as its single saved-state argument.
            typeof(InstallerEvents).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(installer, new object[] { new Hashtable() });
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void InstallStoresTimeSheetBesideTheDllInTheRunKey()
        {
            string folder = NewFolder();
            // Creates the Run key if it is missing so that OpenSubKey below returns a key rather
            // than null, then releases the handle at once.
            Registry.CurrentUser.CreateSubKey(RunKey).Close();
            InstallerEvents installer = new InstallerEvents();
            installer.Context = new InstallContext();
            // The expected entry comes from this folder: folder/InstallerHelper.dll should give
            // folder/TimeSheet.exe.
            installer.Context.Parameters["assemblypath"] = Path.Combine(folder, "InstallerHelper.dll");

            CallHandler(installer, "OnAfterInstall");

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                Assert.Equal(Path.Combine(folder, "TimeSheet.exe"), key.GetValue("TimeSheet"));
                // Removes the value so the test leaves no startup entry behind.
                key.DeleteValue("TimeSheet");
            }
        }

        [Fact]
        public void UninstallStopsARunningTimeSheet()
        {
            string program = Path.Combine(NewFolder(), "TimeSheet");
            // The sleep binary is copied under the name TimeSheet, so the running process carries
            // that name.
            File.Copy("/bin/sleep", program);
            Process timeSheet = Process.Start(program, "60");

            CallHandler(new InstallerEvents(), "OnBeforeUninstall");

            // sleep would run for 60 seconds, so this returns true within 5000 ms only if the
            // handler stopped it.
            Assert.True(timeSheet.WaitForExit(5000));
        }

        [Fact]
        public void SetAclRefusesAnEmptyPath()
        {
            // Assert.Throws passes only for exactly System.Exception, not for a subclass.
            Exception refused = Assert.Throws<Exception>(() => new InstallerEvents().SetAcl("", "Users"));
            Assert.Equal("Path cannot be empty.", refused.Message);
        }

        [Fact]
        public void SetAceGrantsFullControlOnTheFolderAndAllBelowIt()
        {
            string folder = NewFolder();
            string file = Path.Combine(folder, "sub", "file.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
            InstallerEvents installer = new InstallerEvents();

            Assert.True(installer.SetAce(folder, "nobody"));

            ProcessStartInfo getfacl = new ProcessStartInfo("getfacl", "\"" + file + "\"") { RedirectStandardOutput = true, UseShellExecute = false };
            // The file sits two levels below the folder, so an rwx entry here shows the grant
            // reached items beneath it.
            Assert.Contains("user:nobody:rwx", Process.Start(getfacl).StandardOutput.ReadToEnd());
            Exception refused = Assert.Throws<Exception>(() => installer.SetAce("", "nobody"));
            Assert.Equal("Path cannot be empty.", refused.Message);
        }
    }
}
