/*
 * Windows Installer custom actions that copy entries of the package's Binary table into a new
 * folder under the temp path, run an external program, and later delete that folder. ExtractFiles
 * stores the folder path in CA_TempFolder. It also writes it as 'CA_TempFolder=<path>' into four
 * cleanup properties, so actions that read CustomActionData, as Cleanup does, can get it back.
 * ExecDPInst and ExecDPInstRollback both run the program through internalExecuteDPInst. When the
 * exit code asks for a reboot, it flags the session and stores a DWORD in the registry.
 * ScheduleRebootFromRegistry later reads and deletes that DWORD and requests the reboot again.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Deployment.WindowsInstaller;

namespace ManagedCustomActions
{
    public class CustomActions
    {
        /// <summary>
        /// Reads P_ExtractFilesList as 'key=file;key=file' pairs, or P_ExtractFilesList_x64 when
        /// both VersionNT64 and that list are non-empty. Spaces are stripped first, so
        /// 'drv=x64\a.inf; tool=b.exe' yields (drv, x64\a.inf) and (tool, b.exe). Any failure
        /// throws into the catch below and returns Failure. Files already written stay in place.
        /// </summary>
        [CustomAction]
        public static ActionResult ExtractFiles(Session session)
        {
            try
            {
                session.Log("Begin ExtractFiles from binary table to temp dir");
                string tempFolder = createTempFolder(session);
                // null means createTempFolder found no unused name or could not create the folder.
                // Turning it into an exception lets the single catch below log it.
                if (tempFolder == null)
                {
                    throw new Exception("Could not extract files because create temp dir failed.");
                }
                // ExtractFile reads CA_TempFolder back from the session, so this must be set
                // before the extraction loop.
                session["CA_TempFolder"] = tempFolder;
                session["CA_Cleanup_Install"] = "CA_TempFolder=" + tempFolder;
                session["CA_Cleanup_Uninstall"] = "CA_TempFolder=" + tempFolder;
                session["CA_Cleanup_Install_Rollback"] = "CA_TempFolder=" + tempFolder;
                session["CA_Cleanup_Uninstall_Rollback"] = "CA_TempFolder=" + tempFolder;

                bool os64 = false;
                // A null or empty VersionNT64 leaves os64 false and keeps the default list.
                if (session["VersionNT64"] != null)
                {
                    if (session["VersionNT64"].Length > 0)
                    {
                        os64 = true;
                    }
                }
                string ExtractFileList = session["P_ExtractFilesList"];
                if (os64 == true)
                {
                    string ExtractFileList64 = session["P_ExtractFilesList_x64"];
                    if (ExtractFileList64 != null)
                    {
                        if (ExtractFileList64.Length > 0)
                        {
                            ExtractFileList = ExtractFileList64;
                        }
                    }
                }

                session.Log(string.Format("Extracting key/files '{0}'.", ExtractFileList));
                // Extract the listed entries from BINARY table and store files in temp dir
                string[] split_array = ExtractFileList.Replace(" ", "").Split(';');
                foreach (string key_and_file in split_array)
                {
                    // split entries with equalsign into a pair of strings
                    string[] split_string = key_and_file.Split('=');
                    // An entry like 'a=b=c', or the empty entry left by a trailing ';' or an empty
                    // list, fails here and aborts the whole action.
                    if (split_string.Length != 2)
                    {
                        throw new Exception(string.Format("Invalid entry '{0}'.", key_and_file));
                    }
                    session.Log(string.Format("Extracting entry '{0}' to file '{1}'.", split_string[0], split_string [1] ));
                    // first is key to BINARY table, second is file, which should be written
                    bool ok = ExtractFile(session, split_string[1], split_string[0]);
                    if (ok == false)
                    {
                        throw new Exception("Could not extract file from binary table");
                    }
                }
                session.Log("End ExtractFiles from binary table to temp dir with success.");
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log(string.Format("End ExtractFiles from binary table to temp dir with error. Error='{0}'",e.Message));
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// Reads the folder only from CustomActionData and deletes it recursively with all
        /// extracted files. A folder that is already gone also lands in the catch and returns
        /// Failure.
        /// </summary>
        [CustomAction]
        public static ActionResult Cleanup(Session session)
        {
            session.Log("Begin Cleanup temp dir");
            try
            {
                Thread.Sleep(1000);  // we might be still in another thread when calling this, so give them a chance to exit...
                Directory.Delete(session.CustomActionData["CA_TempFolder"], true);
            }
            catch (Exception e) 
            {
                session.Log(string.Format("Did not clean up temp dir '{0}'. Maybe it is already gone. Message = '{1}'",session.CustomActionData["CA_TempFolder"],e.Message));
                return ActionResult.Failure;
            }
            session.Log("End Cleanup temp dir");
            return ActionResult.Success;
        }

        /// <summary>
        /// Both values come from CustomActionData. The rollback variant below differs only by
        /// taking P_ArgumentsRollback, so the same executable runs with other arguments.
        /// </summary>
        [CustomAction]
        public static ActionResult ExecDPInst(Session session)
        {
            session.Log("Begin ExecDPinst");
            string Executable = session.CustomActionData["P_Executable"];
            string Arguments = session.CustomActionData["P_Arguments"];

            ActionResult result = internalExecuteDPInst(session, Executable, Arguments);

            session.Log("End ExecDPinst");
            return result;
        }

        [CustomAction]
        public static ActionResult ExecDPInstRollback(Session session)
        {
            session.Log("Begin ExecDPinstRollback");
            string Executable = session.CustomActionData["P_Executable"];
            string Arguments = session.CustomActionData["P_ArgumentsRollback"];

            ActionResult result = internalExecuteDPInst(session, Executable, Arguments);

            session.Log("End exec DPinstRollback");
            return result;
        }

        /// <summary>
        /// Blocks until the child exits, then tests bits of its exit code. Bit 31 set means
        /// Failure, and bit 30 means a reboot is wanted. Any other code, nonzero ones included,
        /// gives Success. Example: 0x40000001 has bit 30 but not bit 31, so the reboot is recorded
        /// and the result is Success.
        /// </summary>
        private static ActionResult internalExecuteDPInst(Session session, string Executable, string Arguments)
        {
            session.Log("Begin exec dpinst.exe");
            Process p = new Process();
            p.StartInfo.FileName = Executable;
            p.StartInfo.Arguments = Arguments;

            try
            {
                session.Log(string.Format("Starting '{0}' with arguments '{1}'",p.StartInfo.FileName, p.StartInfo.Arguments));
                p.Start();
                p.WaitForExit();
            }
            catch (Exception e)
            {
                session.Log(string.Format("Could not start process. Error = '{0}'",e.Message));
                p.Dispose();
                return ActionResult.Failure;
            }

            session.Log(string.Format("Process exited with exit code {0} 0x{0:x}.",p.ExitCode));

            // ExitCode is widened to long with sign extension, so a negative int such as
            // 0x80000002 still has bit 31 set under this mask.
            if ((p.ExitCode & 0x80000000L) != 0L)
            {
                session.Log(string.Format("Could not install driver package (dpinst error code 0x{0:x}", p.ExitCode));
                p.Dispose();
                return ActionResult.Failure;
            }

            if ((p.ExitCode & 0x40000000) != 0)
            {
                session.Log("dpinst requests a reboot at end of installation. Setting reboot flag in registry.");
                // The request is made on this session and also persisted, so
                // ScheduleRebootFromRegistry can request it again from the stored value.
                session.SetMode(InstallRunMode.RebootAtEnd, true);
                // remember that Orca adds Registry.HKLM\Software\Basler automagically with CreateSubKey
                RegistryKey myKey = Registry.LocalMachine.CreateSubKey("Software\\Basler");
                // Stored as a DWORD with value 1. ScheduleRebootFromRegistry casts it back to int.
                myKey.SetValue("CA_Reboot_Requested", 1, RegistryValueKind.DWord);
                myKey.Close();
            }
            p.Dispose();
            session.Log("End exec dpinst.exe");
            return ActionResult.Success;
        }

        /// <summary>
        /// Consumes the marker written by internalExecuteDPInst: it reads the value, deletes it,
        /// removes the subkey if that left it empty, then requests a reboot for any non-zero value.
        /// If the key or the value is missing, the session is unchanged and the result is Success.
        /// </summary>
        [CustomAction]
        public static ActionResult ScheduleRebootFromRegistry(Session session)
        {
            session.Log("Begin ScheduleRebootFromRegistry");

            try
            {
                // remember that Orca adds Registry.HKLM\Software\Basler automagically with CreateSubKey
                RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\Basler", true);
                if ( key != null )
                {
                    object o = key.GetValue("CA_Reboot_Requested");
                    session.Log("CA_Reboot_Requested is '{0}'",o);
                    if (o != null)
                    {
                        // The cast expects the DWORD written earlier, which comes back boxed as
                        // int.
                        bool RebootNow = ((int)o != 0);
                        key.DeleteValue("CA_Reboot_Requested", false);
                        // Counts subkeys and the values still left. Only when both are zero is the
                        // subkey deleted, so other data stored there survives.
                        int SubKeys = key.GetSubKeyNames().Length;
                        SubKeys += key.ValueCount;
                        key.Close();

                        if (SubKeys == 0)   // my subkey is empty, so delete it
                        {
                            key = Registry.LocalMachine.OpenSubKey("Software", true);
                            if (key != null)
                            {
                                session.Log("Removing Basler key as it is empty.");
                                // false makes this a no-op if the subkey is already gone.
                                key.DeleteSubKey("Basler", false);
                                key.Close();
                            }
                        }

                        if (RebootNow == true)
                        {
                            session.Log("Scheduling a reboot from registry");
                            session.SetMode(InstallRunMode.RebootAtEnd, true);
                        }
                    }
                    else
                    {
                        key.Close();
                    }

                }
            }
            catch (Exception e)
            {
                session.Log("Could check/schedule a reboot from registry. Error = '{0}'", e.Message);
                return ActionResult.Failure;
            }
            session.Log("End ScheduleRebootFromRegistry");
            return ActionResult.Success;
        }

        /// <summary>
        /// Looks up one Binary row by Name and streams its Data column to the temp folder joined
        /// with fileName. Missing directories are created, so fileName may be a relative subpath
        /// like 'x64\a.sys'. Errors are reported as false instead of thrown. A key with no matching
        /// row leaves record null, so GetStream throws into the outer catch.
        /// </summary>
        private static bool ExtractFile(Session session, string fileName, string binaryTableId)
        {
            View bintableview = null;
            try
            {
                // The '?' is bound to binaryTableId by the Record passed to Execute.
                bintableview = session.Database.OpenView("SELECT Data FROM Binary WHERE Name = ?");
                bintableview.Execute(new Record(binaryTableId));
                Record record = bintableview.Fetch();
                Stream dataStream = record.GetStream("Data");
                try
                {
                    string extractPath = Path.Combine(session["CA_TempFolder"], fileName);
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(extractPath));
                    using (Stream target = File.Create(extractPath))
                    {
                        // Uses the helper below, which copies in 81920-byte chunks until the
                        // source is exhausted.
                        StreamExtensions.CopyTo(dataStream, target);
                    }
                }
                catch (Exception e)
                {
                    // Both the stream and the view are closed on this path before returning false,
                    // as on the success path.
                    session.Log(string.Format("Could not create file '{0}' in temp folder. Error = '{1}'", fileName, e.Message));
                    dataStream.Close();
                    bintableview.Close();
                    return false;
                }
                dataStream.Close();
                bintableview.Close();
                return true;
            }
            catch (Exception e)
            {
                session.Log(string.Format("Could not read data from the binary table. Error = '{0}'", e.Message));
                if (bintableview != null)
                    bintableview.Close();
                return false;
            }
        }

        /// <summary>
        /// Builds a GUID-named path under the user's temp directory and retries with a new GUID up
        /// to 10 times while a file or directory of that name exists. It then creates the
        /// directory. Returns null when the retries run out or creation throws, and the caller
        /// treats null as fatal.
        /// </summary>
        private static string createTempFolder(Session session)
        {
            session.Log("Begin create temp dir");
            string tempDir = System.IO.Path.GetTempPath();
            string path = Path.Combine(tempDir, Guid.NewGuid().ToString());
            int loop = 10;
            while ((System.IO.Directory.Exists(path) || System.IO.File.Exists(path)) && loop > 0)
            {
                path = Path.Combine(tempDir, Guid.NewGuid().ToString());
                loop--;
            }
            if (loop == 0)
            {
                session.Log(string.Format("Could not find non existing temp dir"));
                return null;
            }
            System.IO.DirectoryInfo di;
            try
            {
                di = System.IO.Directory.CreateDirectory(path);
            }
            catch (Exception e)
            {
                session.Log(string.Format("Temp dir '{0}' could not be created. Error = '{1}'", path, e.Message));
                return null;
            }
            session.Log("Done create temp dir");

            return path;
        }

    }
    /// <summary>
    /// Provides a stream copy in the manner of Stream.CopyTo, with argument checks followed by a
    /// fixed-size buffered loop.
    /// </summary>
    public static class StreamExtensions
    {
        /// <summary>
        /// 81920 bytes keeps the buffer below the 85000-byte large object heap threshold.
        /// </summary>
        private const int DefaultBufferSize = 81920;
        public static void CopyTo(this Stream source, Stream destination)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            // A stream that can neither read nor write is treated as closed. These checks come
            // before the direction checks, so a closed stream reports ObjectDisposedException
            // rather than NotSupportedException.
            if (!source.CanRead && !source.CanWrite) throw new ObjectDisposedException("source", "Stream is closed.");
            if (!destination.CanRead && !destination.CanWrite) throw new ObjectDisposedException("destination", "Stream is closed.");
            if (!source.CanRead) throw new NotSupportedException("The source stream is not readable.");
            if (!destination.CanWrite) throw new NotSupportedException("The destination stream is not writeable.");
            InternalCopyTo(source, destination, DefaultBufferSize);
        }

        /// <summary>
        /// Reads until Read returns 0 at end of stream. Each write uses the count actually read,
        /// since Read may return fewer bytes than the buffer holds.
        /// </summary>
        private static void InternalCopyTo(Stream source, Stream destination, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }
    }
}
