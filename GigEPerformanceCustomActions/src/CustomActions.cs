/*
 * Windows Installer custom actions that run through the session object. CheckIfUninstalled tests
 * whether a driver file under the system Drivers folder can still be opened exclusively, and asks
 * the installer for a reboot if it cannot. RenameNetworkAdapter runs only on Windows 10 build
 * 10240 or later. It enumerates network adapters through WMI, keeps those whose driver name
 * matches one file, and gives each a numbered FriendlyName by launching an external process with a
 * REG add command. Both methods report their progress through session.Log.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Diagnostics;

namespace GigEPerformanceCustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Lowest OS version at which adapters are renamed, compared with
        /// Environment.OSVersion.Version.
        /// </summary>
        static System.Version win10RtmVersion = new Version(10, 0, 10240, 0);
        /// <summary>
        /// Base FriendlyName given to matched adapters; every match after the first gets a numeric
        /// suffix.
        /// </summary>
        static String adapterName = "Basler GigE Vision Adapter";

        /// <summary>
        /// Treats the file as locked when an exclusive read-write open throws IOException; other
        /// exception types are not caught here and reach the caller. The stream is closed at once,
        /// so the check itself leaves no lock behind.
        /// </summary>
        private static bool IsFileLocked(System.IO.FileInfo file, Session session)
        {
            bool result = false;
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex)
            {
                session.Log("File {0} is locked. Details: {1}", new Object[2]{file.Name, ex.Message});
                result = true;
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }

            return result;
        }

        [CustomAction]
        public static ActionResult CheckIfUninstalled(Session session)
        {
            session.Log("Begin CheckIfUninstalled");

            FileInfo driverFile = new FileInfo(Environment.SystemDirectory + @"\Drivers\pynwagnt.sys");

            // With no driver file there is nothing left to wait for, so setup carries on.
            if (!driverFile.Exists)
                return ActionResult.Success;

            if (IsFileLocked(driverFile, session) )
            {
                // driver still in use. Request a reboot
                session.SetMode(InstallRunMode.RebootNow, true);
                // Skip is returned rather than Failure, so a locked driver is not reported as an
                // error.
                return ActionResult.Skip;
            }
            else
            {
                // driver not in use. nothing to do
                return ActionResult.Success;
            }
        }

        [CustomAction]
        public static ActionResult RenameNetworkAdapter(Session session)
        {

            if (Environment.OSVersion.Version >= win10RtmVersion) //RTM
            {
                session.Log("Windows 10 RTM is present. Searching for installed Basler GigE Adapters.");

                // Query network adapter
                String className = "MSFT_NetAdapter";
                String scopePath = "\\\\.\\ROOT\\StandardCimv2";
                ManagementClass adapterClass = new ManagementClass(scopePath + ":" + className);

                List<ManagementObject> list = new List<ManagementObject>();
                // The null check skips adapters that report no DriverName; matches are collected
                // before any renaming starts.
                foreach (ManagementObject objAdapter in adapterClass.GetInstances()) {
                    String driver = (String) objAdapter["DriverName"];
                    if (driver != null && driver.Contains("baslergevk.sys"))
                        list.Add(objAdapter);
                }

                // Matches are numbered in enumeration order. With three matches the names are the
                // base name, then the base name with #1, then the base name with #2.
                int index = 0;
                foreach ( ManagementObject objAdapter in list)
                {
                    String deviceId = (String)objAdapter["PnPDeviceID"];

                    String name = adapterName;
                    if (index > 0)
                        name = name + " #" + index;

                    // The key path is quoted so that the REG command sees it as a single argument.
                    String regPath = "\"HKLM\\SYSTEM\\CurrentControlSet\\Enum\\" + deviceId + "\"";

                    // /f overwrites an existing FriendlyName without a prompt.
                    String arguments = "REG add " + regPath + " /v FriendlyName /t REG_SZ /d \"" + name + "\" /f";

                    session.Log("Found adapter " + objAdapter["InterfaceDescription"] + ", try rename it to " + name + ".");

                    Process myProcess = new Process();
                    // Expects P_Executable and P_Arguments in CustomActionData; the REG command is
                    // appended after the configured arguments.
                    myProcess.StartInfo.FileName = session.CustomActionData["P_Executable"];
                    myProcess.StartInfo.Arguments = session.CustomActionData["P_Arguments"] + " " + arguments;
                    myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.CreateNoWindow = true;
                    // Standard output is redirected so it can be copied into the installer log
                    // once the process exits.
                    myProcess.StartInfo.RedirectStandardOutput = true;

                    try
                    {
                        session.Log(string.Format("Starting '{0}' with arguments '{1}'",
                            myProcess.StartInfo.FileName,
                            myProcess.StartInfo.Arguments));

                        myProcess.Start();
                        myProcess.WaitForExit();
                        session.Log(myProcess.StandardOutput.ReadToEnd());
                    }
                    catch (Exception ex)
                    {
                        session.Log(string.Format("Could not start process. Error = '{0}'", ex.Message));
                        // Returning here ends the loop. Adapters after the failing one keep their
                        // old names, and those already renamed stay renamed.
                        return ActionResult.Failure;
                    }
                    finally
                    {
                        myProcess.Dispose();
                    }

                    index++;
                }
            }
            else
            {
                // Older systems are left unchanged and the action still returns Success.
                session.Log("Windows 10 RTM is not present. Exiting.");
            }

            return ActionResult.Success;
        }
    }
}
