/*
 * Runs the installer custom actions directly against a Session built from a dictionary, then
 * checks their results, log lines, run modes and effects on files, child processes and the
 * registry. The constructor gives each test instance a fresh temp working directory and the driver
 * folder. Dispose removes both and restores the previous directory, so files that scripts or
 * actions write land inside that test's directory. Each test builds its sessions with NewSession,
 * and the registry test deletes the key it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using Xunit;

// The parts' tests change the working directory, the registry and open windows: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Custom actions of GigEPerformanceCustomActions and ManagedCustomActions, called as the installer host calls them. Mono reads TMPDIR and
    /// MONO_REGISTRY_PATH once a process: test.sh gives the whole run its own; each case here gets its own
    /// working directory and leaves the registry as it found it.
    /// </summary>
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's folder apart from other runs and from
        /// leftovers.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ca-" + Guid.NewGuid());
        /// <summary>
        /// Captured at construction, before the constructor moves into dir, so Dispose can put it
        /// back.
        /// </summary>
        readonly string oldDir = Environment.CurrentDirectory;

        public CustomActionsTests()
        {
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            // The driver tests need this folder to exist before they write or lock the driver file
            // in it.
            Directory.CreateDirectory(DriverFolder);
        }

        public void Dispose()
        {
            // File.Delete does nothing when no test wrote the driver file, and the folder must be
            // empty before the non-recursive Directory.Delete that follows.
            File.Delete(DriverFile);
            Directory.Delete(DriverFolder);
            Environment.CurrentDirectory = oldDir;
            // Recursive, since tests leave files such as dpinst.sh and args.txt here.
            Directory.Delete(dir, true);
        }

        static Session NewSession(params string[] properties)
        {
            // Each argument is split at its first '=' only, so "P_ExtractFilesList=A=x86.exe"
            // gives key P_ExtractFilesList and value "A=x86.exe". An argument without '=' makes
            // Substring throw, and a repeated key makes ToDictionary throw.
            return new Session(properties.ToDictionary(p => p.Substring(0, p.IndexOf('=')), p => p.Substring(p.IndexOf('=') + 1)));
        }

        // Environment.SystemDirectory is empty under Mono: the driver is "\Drivers\pynwagnt.sys", a name in the working
        // directory, or with MONO_IOMAP=all (as test.sh runs) the file pynwagnt.sys in the folder /Drivers.
        const string DriverFolder = @"\Drivers";
        const string DriverFile = @"\Drivers\pynwagnt.sys";

        [Fact]
        public void CheckIfUninstalled_NoDriverOrFreeDriver_Success()
        {
            Session session = NewSession();
            // With no driver file the check succeeds, and it succeeds again once an unlocked file
            // exists.
            Assert.Equal(ActionResult.Success, GigEPerformanceCustomActions.CustomActions.CheckIfUninstalled(session));
            File.WriteAllText(DriverFile, "driver");
            Assert.Equal(ActionResult.Success, GigEPerformanceCustomActions.CustomActions.CheckIfUninstalled(session));
            // Neither pass asks for a reboot, so no run mode was set.
            Assert.Empty(session.Modes);
        }

        [Fact]
        public void CheckIfUninstalled_LockedDriver_RequestsRebootAndSkips()
        {
            Session session = NewSession();
            // FileShare.None holds the file exclusively until the using block ends, so the action
            // finds it locked.
            using (new FileStream(DriverFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                // The result is compared by its number, 259, rather than as Success or Failure.
                Assert.Equal(259, (int)GigEPerformanceCustomActions.CustomActions.CheckIfUninstalled(session));
            }
            Assert.Contains(session.LogLines, l => l.StartsWith("File ") && l.Contains("pynwagnt.sys is locked. Details: "));
            // Besides logging the lock, the action sets RebootNow on the session.
            Assert.True(session.Modes[InstallRunMode.RebootNow]);
        }

        [Fact]
        public void RenameNetworkAdapter_NotWindows10_LogsAndSucceeds()
        {
            Session session = NewSession();
            Assert.Equal(ActionResult.Success, GigEPerformanceCustomActions.CustomActions.RenameNetworkAdapter(session));
            // When Windows 10 RTM is not detected, exactly this one line is logged and the action
            // still succeeds.
            Assert.Equal(new[] { "Windows 10 RTM is not present. Exiting." }, session.LogLines);
        }

        [Fact]
        public void ExtractFiles_WritesEachEntryFromBinaryTable_AndCleanupRemovesIt()
        {
            // 100000 bytes with the counter cast to byte, so the pattern wraps every 256 values
            // and a truncated or misordered write would not match.
            byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
            // VersionNT64 makes the action use the _x64 list, so x86.exe from the plain list must
            // not appear. "A = a.bin" has blanks around '=' that must be trimmed for a.bin to be
            // written, and "x64\\dpinst.exe" keeps its folder part.
            Session session = NewSession("VersionNT64=600", "P_ExtractFilesList=A=x86.exe", "P_ExtractFilesList_x64=A = a.bin; B=x64\\dpinst.exe");
            session.Database.Binary["A"] = data;
            session.Database.Binary["B"] = new byte[] { 1, 2, 3 };

            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ExtractFiles(session));

            // The action reports the folder it created through CA_TempFolder, under the system
            // temp path.
            string temp = session["CA_TempFolder"];
            Assert.StartsWith(Path.GetTempPath(), temp);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(temp, "a.bin")));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(temp, "x64\\dpinst.exe")));
            Assert.False(File.Exists(Path.Combine(temp, "x86.exe")));
            foreach (string p in new[] { "Install", "Uninstall", "Install_Rollback", "Uninstall_Rollback" })
            {
                // All four cleanup properties carry the same CustomActionData naming the folder,
                // so install, uninstall and both rollbacks remove the same folder.
                Assert.Equal("CA_TempFolder=" + temp, session["CA_Cleanup_" + p]);
            }

            // The cleanup action takes its folder only from CustomActionData.
            Session cleanup = NewSession("CustomActionData=" + session["CA_Cleanup_Install"]);
            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.Cleanup(cleanup));
            Assert.False(Directory.Exists(temp));
            // A second run fails once the folder is gone, and the log says so.
            Assert.Equal(ActionResult.Failure, ManagedCustomActions.CustomActions.Cleanup(cleanup));
            Assert.Contains(cleanup.LogLines, l => l.Contains("Maybe it is already gone"));
        }

        [Theory]
        [InlineData("A=a.bin;", "Invalid entry ''.")]
        [InlineData("A=a.bin;Missing=m.bin", "Could not read data from the binary table.")]
        public void ExtractFiles_BadEntryOrMissingRow_Fails(string list, string logged)
        {
            Session session = NewSession("P_ExtractFilesList=" + list);
            session.Database.Binary["A"] = new byte[] { 7 };
            // A trailing ';' yields an empty entry that is rejected; a name with no Binary row
            // fails at reading even though row A exists.
            Assert.Equal(ActionResult.Failure, ManagedCustomActions.CustomActions.ExtractFiles(session));
            Assert.Contains(session.LogLines, l => l.Contains(logged));
            // The temp folder exists even after a failure, so the test removes it itself.
            Directory.Delete(session["CA_TempFolder"], true);
        }

        [Fact]
        public void ExecDPInst_RunsExecutableWithArguments_AndLogsExitCode()
        {
            // The script records its arguments in args.txt in the working directory and exits with
            // 3, to show that a non-zero exit code still counts as success.
            File.WriteAllText("dpinst.sh", "#!/bin/sh\necho \"$@\" > args.txt\nexit 3\n");
            System.Diagnostics.Process.Start("chmod", "+x dpinst.sh").WaitForExit();
            // One CustomActionData holds the executable, the install arguments and the rollback
            // arguments, separated by ';'.
            Session session = NewSession("CustomActionData=P_Executable=./dpinst.sh;P_Arguments=/q /se;P_ArgumentsRollback=/u");

            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ExecDPInst(session));
            Assert.Equal("/q /se", File.ReadAllText("args.txt").Trim());
            // The exit code is logged both in decimal and in hexadecimal.
            Assert.Contains("Process exited with exit code 3 0x3.", session.LogLines);

            // The rollback action reuses the same session but passes P_ArgumentsRollback.
            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ExecDPInstRollback(session));
            Assert.Equal("/u", File.ReadAllText("args.txt").Trim());

            Session missing = NewSession("CustomActionData=P_Executable=./none.exe;P_Arguments=;P_ArgumentsRollback=");
            // An executable that cannot start fails both actions and logs the start error.
            Assert.Equal(ActionResult.Failure, ManagedCustomActions.CustomActions.ExecDPInst(missing));
            Assert.Equal(ActionResult.Failure, ManagedCustomActions.CustomActions.ExecDPInstRollback(missing));
            Assert.Contains(missing.LogLines, l => l.StartsWith("Could not start process."));
        }

        [Fact]
        public void ScheduleRebootFromRegistry_RequestedValue_DeletedAndRebootScheduled()
        {
            Session none = NewSession();
            // With no key at all, nothing is scheduled and the action still succeeds.
            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ScheduleRebootFromRegistry(none));
            Assert.Empty(none.Modes);

            // Writes the DWORD flag the action looks for under the vendor key in LocalMachine.
            RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Basler");
            key.SetValue("CA_Reboot_Requested", 1, RegistryValueKind.DWord);
            key.Close();
            Session session = NewSession();
            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ScheduleRebootFromRegistry(session));
            Assert.True(session.Modes[InstallRunMode.RebootAtEnd]);
            // Finding the flag schedules RebootAtEnd and deletes the whole key, not just the
            // value.
            Assert.Null(Registry.LocalMachine.OpenSubKey("Software\\Basler"));

            // An empty key gives no reboot and is left in place, so the test deletes it to leave
            // the registry as it found it.
            Registry.LocalMachine.CreateSubKey("Software\\Basler").Close();
            Session noValue = NewSession();
            Assert.Equal(ActionResult.Success, ManagedCustomActions.CustomActions.ScheduleRebootFromRegistry(noValue));
            Assert.Empty(noValue.Modes);
            Assert.NotNull(Registry.LocalMachine.OpenSubKey("Software\\Basler"));
            Registry.LocalMachine.DeleteSubKey("Software\\Basler");
        }
    }
}
