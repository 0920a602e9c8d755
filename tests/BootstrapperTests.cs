/*
 * Runs the bundle's bootstrapper application end to end through BurnEngine's BurnStandIn and
 * checks its exit codes, the engine log and which packages the engine's state.xml records. Each
 * test has its own temporary folder holding bundle.xml, state.xml and an optional UI script. When
 * a test passes a script, Run starts a thread that calls WizardDriver.StartInBaDomain. That method
 * probes AppDomain ids until StartHere succeeds in the domain named BootstrapperApplication.
 * There, Drive polls the open forms, writes each window as a line to the script's ".out" file and
 * answers it on the form's own thread, and tests read that record through Seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BurnEngine;
using Microsoft.Win32;
using Pylon.Setup.Redistributable.BA;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Bootstrapper Pylon.Setup.Redistributable.BA run by the Burn stand-in, as setup.exe would run it. Windows are driven by
    /// <see cref="WizardDriver"/> inside the AppDomain the stand-in creates for the BA.
    /// </summary>
    public class BootstrapperTests : IDisposable
    {
        /// <summary>
        /// Exit code that the help, cancel and "No" answer cases expect.
        /// </summary>
        private const int UserExit = 1602;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder, and state
        /// from one test never reaches another.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ba-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Filled by Run from the engine's log lines, one per line, so assertions can search it
        /// after the run.
        /// </summary>
        private string log = string.Empty;

        public BootstrapperTests()
        {
            Directory.CreateDirectory(this.dir);
        }

        private string StateFile => Path.Combine(this.dir, "state.xml");

        /// <summary>
        /// Empty when the engine never wrote a state file, which Wizard_Cancel_ShowsGoodbye uses to
        /// prove that nothing was installed.
        /// </summary>
        private string State => File.Exists(this.StateFile) ? File.ReadAllText(this.StateFile) : string.Empty;

        public void Dispose()
        {
            // The variable is process-wide and StartHere reads it, so leaving it set would let a
            // later test without a script be driven by a stale file.
            Environment.SetEnvironmentVariable(WizardDriver.ScriptVariable, null);
            Directory.Delete(this.dir, true);
        }

        /// <summary>Runs the BA under the stand-in; with a script the driver handles the windows and returns what it saw.</summary>
        private int Run(string commandLine, string packages = "<Package Id=\"Runtime\" Duration=\"50\" />", string script = null)
        {
            // The bundle is rewritten on each call, so a second Run in the same test can use other
            // packages. InstallFolder points inside the test folder, and the packages fragment is
            // placed inside the Bundle element as given.
            File.WriteAllText(Path.Combine(this.dir, "bundle.xml"),
                "<Bundle Id=\"{6A3C1E52-0A6B-4C37-9E35-8B3AA0D1C001}\" Name=\"pylon Runtime\" Version=\"6.2.0.1\" UpgradeCode=\"{6A3C1E52-0A6B-4C37-9E35-8B3AA0D1C0FF}\" Manufacturer=\"Basler\">" +
                "<Variable Name=\"ProductVariant\" Value=\"Runtime\" /><Variable Name=\"InstallFolder\" Value=\"" + Path.Combine(this.dir, "pylon") + "\" />" + packages + "</Bundle>");
            var engine = new BurnStandIn(Path.Combine(this.dir, "bundle.xml"), this.StateFile, commandLine);
            Thread driver = null;
            if (script != null)
            {
                File.WriteAllText(Path.Combine(this.dir, "ui.txt"), script);
                // The BA runs in another AppDomain of this process, which sees the environment
                // variable, so this is how StartHere finds the script.
                Environment.SetEnvironmentVariable(WizardDriver.ScriptVariable, Path.Combine(this.dir, "ui.txt"));
                // The lambda reads the captured local driver on each loop pass, so setting it to
                // null in the finally block stops the search if the BA domain was never found.
                driver = new Thread(() => WizardDriver.StartInBaDomain(() => driver != null)) { IsBackground = true };
                driver.Start();
            }

            // Kept apart because driver is set to null before the join.
            var started = driver;
            try
            {
                return engine.Run(Path.GetDirectoryName(typeof(PylonBootstrapperApplication).Assembly.Location), 60000);
            }
            finally
            {
                driver = null;
                // Waits for the search thread, not for Drive itself, which runs as a background
                // thread inside the BA domain.
                started?.Join();
                this.log = string.Join("\n", engine.LogLines);
            }
        }

        /// <summary>
        /// Throws when no script was given, because Drive is then never started and never creates
        /// the file.
        /// </summary>
        private string Seen => File.ReadAllText(Path.Combine(this.dir, "ui.txt.out"));

        [Fact]
        public void Help_ShowsTheProductUnits_AndQuitsWithUserExit()
        {
            // An empty script still starts the driver; it closes the help form after recording its
            // text.
            Assert.Equal(UserExit, this.Run("/help", script: string.Empty));
            Assert.Contains("help:", this.Seen);
            Assert.Contains("GigE_Runtime", this.Seen);
            Assert.Contains("-updatestrategy", this.Seen);
        }

        [Theory]
        [InlineData("/quiet -bogus", "Unknown command line switch '-bogus'")]
        [InlineData("/quiet -installdir", "needs a value")]
        [InlineData("/quiet -updatestrategy Sideways", "The update strategy 'Sideways' is not valid")]
        [InlineData("/quiet -installdir relative/pylon", "is not a valid absolute path")]
        public void CommandLine_Invalid_QuitsWithInvalidParameter(string commandLine, string error)
        {
            // Without a script no driver runs, so these runs must end with no window shown. The
            // State check shows that no package was installed.
            Assert.Equal(87, this.Run(commandLine));
            Assert.Contains(error, this.log);
            Assert.DoesNotContain("Runtime", this.State);
        }

        [Theory]
        [InlineData("/quiet", false)]
        [InlineData("/passive", true)]
        public void ParallelSetup_QuitsWithAlreadyRunning_MessageUnlessSilent(string commandLine, bool messageBox)
        {
            // Holding this named mutex in the test process makes the BA see another setup running.
            using (new Mutex(false, @"Global\Basler.Pylon.Setup"))
            {
                Assert.Equal(1618, this.Run(commandLine, script: "answer=OK"));
            }

            // The logged text still holds its {0} placeholder, so the match is against the
            // unformatted form.
            Assert.Contains("Another {0} setup is already running", this.log);
            // Only /passive shows the box, answered with OK; /quiet records none.
            Assert.Equal(messageBox, this.Seen.Contains("box:Basler Runtime 6.2.0.1 Setup|Another Runtime setup is already running"));
        }

        [Fact]
        public void BlockingProcess_QuitsWithInstallFailure()
        {
            string viewer = Path.Combine(this.dir, "PylonViewerApp");
            // A copy of sleep named PylonViewerApp stays running for 60 seconds as the process
            // that the BA must see blocking the setup.
            File.Copy("/bin/sleep", viewer);
            Process.Start("chmod", "+x " + viewer).WaitForExit();
            using (var process = Process.Start(viewer, "60"))
            {
                try
                {
                    Assert.Equal(1603, this.Run("/quiet"));
                }
                finally
                {
                    // Killed in finally so the process never outlives a failed assertion.
                    process.Kill();
                }
            }

            Assert.Contains("Please close the following applications and run setup again: pylon Viewer", this.log);
        }

        [Theory]
        [InlineData("/quiet", "<BurnState Resume=\"RebootPending\" />", 3010, "")]
        [InlineData("/quiet /burn.runonce", "<BurnState />", 0, "The setup is started after reboot caused by the prerequisite.")]
        [InlineData("", "<BurnState Resume=\"Reboot\" RestartPackage=\"Driver\"><Bundle Id=\"{6A3C1E52-0A6B-4C37-9E35-8B3AA0D1C001}\"><Package Id=\"Driver\" /></Bundle></BurnState>", 0,
            "The setup is resumed after reboot caused by the package 'Driver'. The installation process will continue now.")]
        public void Resume_RebootPendingQuits_RebootGoesOn(string commandLine, string state, int exitCode, string logged)
        {
            File.WriteAllText(this.StateFile, state);
            // An empty command line is the wizard case. It gets a longer Runtime package, so the
            // driver, polling every 100 ms, can record the progress page, plus Driver and Usb
            // packages to resume after.
            bool wizard = commandLine.Length == 0;
            string packages = wizard ? "<Package Id=\"Runtime\" Duration=\"1500\" /><Package Id=\"Driver\" RestartRequired=\"yes\" /><Package Id=\"Usb\" />" : "<Package Id=\"Runtime\" Duration=\"50\" />";
            // Only the wizard case passes a script (empty); the silent cases run with no driver.
            Assert.Equal(exitCode, this.Run(commandLine, packages, wizard ? string.Empty : null));
            Assert.Contains(logged, this.log);
            // A run ends with Runtime installed exactly when it exits with 0; the RebootPending
            // case quits before installing.
            Assert.Equal(exitCode == 0, this.State.Contains("Package Id=\"Runtime\""));
            if (wizard)
            {
                // the wizard goes on with the installation at the progress page, not at the license
                Assert.StartsWith("page:ProgressPage|Installing Pylon", this.Seen);
                Assert.Contains("page:FinishPage|Setup Complete|All done!|The pylon 6 Runtime 6.2.0.1 installation was successful!", this.Seen);
                // Usb comes after the Driver package that asked for the reboot, so its presence
                // shows the installation went on past the restart point.
                Assert.Contains("Package Id=\"Usb\"", this.State);
            }
        }

        [Fact]
        public void SilentInstall_InstallsThenUninstalls()
        {
            Assert.Equal(0, this.Run("/quiet"));
            Assert.Contains("Package Id=\"Runtime\"", this.State);
            // The same folder and state file carry the installed bundle into the second run, which
            // removes it.
            Assert.Equal(0, this.Run("/quiet /uninstall"));
            Assert.DoesNotContain("Package Id=\"Runtime\"", this.State);
        }

        [Theory]
        [InlineData("/quiet /norestart", 3010)]
        [InlineData("/quiet", 1641)]
        public void SilentInstall_RestartAsked(string commandLine, int exitCode)
        {
            // A package with RestartRequired makes the run end with 3010 under /norestart and with
            // 1641 without it.
            Assert.Equal(exitCode, this.Run(commandLine, "<Package Id=\"Driver\" Duration=\"0\" RestartRequired=\"yes\" />"));
        }

        [Fact]
        public void SilentInstall_EngineError_ExitsWithEngineResult()
        {
            // 0x80070643 is 0x643, i.e. 1603, in HRESULT form, so the package's ErrorCode surfaces
            // as the engine's result.
            Assert.Equal(unchecked((int)0x80070643), this.Run("/quiet", "<Package Id=\"Broken\" Duration=\"0\" ErrorCode=\"1603\" />"));
            Assert.DoesNotContain("Broken", this.State);
        }

        [Theory]
        [InlineData("/quiet -updatestrategy UpOnce", 0)]
        [InlineData("/quiet -updatestrategy crossgen", 0)]
        [InlineData("/quiet", 1638)]
        public void SilentInstall_LegacyPylon_UninstalledOnlyWithUpdateStrategy(string commandLine, int exitCode)
        {
            string marker = Path.Combine(this.dir, "legacy-pylon");
            File.WriteAllText(marker, string.Empty);
            // The uninstall entry names a pylon 5.2.0 whose UninstallString deletes the marker
            // file, so a missing marker proves the BA ran that command.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A5A2C9A0-0000-4000-8000-000000000005}"))
            {
                key.SetValue("DisplayName", "Basler pylon 5.2.0");
                key.SetValue("UninstallString", "/bin/rm -f " + marker);
            }

            try
            {
                Assert.Equal(exitCode, this.Run(commandLine));
            }
            finally
            {
                // Deleted in finally so the entry never reaches other tests, even when the run
                // fails.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A5A2C9A0-0000-4000-8000-000000000005}");
            }

            // All three outcomes follow from the exit code: with an update strategy the legacy
            // entry is removed and Runtime installed, and without one the run stops with the
            // upgrade message.
            Assert.Equal(exitCode == 0, !File.Exists(marker));
            Assert.Equal(exitCode == 0, this.State.Contains("Package Id=\"Runtime\""));
            Assert.Equal(exitCode != 0, this.log.Contains("The legacy Pylon runtime requires upgrading"));
        }

        [Fact]
        public void Wizard_License_Folder_Progress_Finish()
        {
            // A plain file makes file/sub impossible to create, giving the Folder Invalid box
            // before the second folder is accepted.
            string file = Path.Combine(this.dir, "file");
            File.WriteAllText(file, string.Empty);
            string folder = Path.Combine(this.dir, "custom", "pylon");

            // Drive takes folders in order: the first entry is rejected with a box answered OK,
            // and the page stays; the second, custom/pylon, leads on to the progress page.
            Assert.Equal(0, this.Run(string.Empty, "<Package Id=\"Runtime\" Duration=\"1500\" />", "answer=OK\nfolders=" + Path.Combine(file, "sub") + ";" + folder));

            string[] expected =
            {
                "page:LicensePage|License Agreement|Please read and accept the following agreement|next=False",
                "accepted|next=True",
                "page:InstallationFolderPage|Choose Destination Folder|Choose the folder in which to install pylon 6 Runtime 6.2.0.1|next=True",
                "box:Folder Invalid|Unable to create folder for installation: " + Path.Combine(file, "sub"),
                "page:ProgressPage|Installing Pylon|Installing pylon 6 Runtime 6.2.0.1; Please wait...|next=False",
                "page:FinishPage|Setup Complete|All done!|The pylon 6 Runtime 6.2.0.1 installation was successful!",
            };
            // Drive ends every line with a newline, so the split leaves an empty last entry, which
            // is dropped.
            Assert.Equal(expected, this.Seen.Split('\n').Where(l => l.Length > 0).ToArray());
            Assert.True(Directory.Exists(folder));
            Assert.Contains("Package Id=\"Runtime\"", this.State);
        }

        [Fact]
        public void Wizard_Cancel_ShowsGoodbye()
        {
            // The cancel entry makes Drive click Cancel on the license page. The finish page is
            // then recorded with the cancellation text, and since no package ran, no state file is
            // written.
            Assert.Equal(UserExit, this.Run(string.Empty, script: "cancel=LicensePage"));
            Assert.Contains("page:FinishPage|Setup Complete|All done!|The Basler pylon installation was not completed because setup was cancelled at your request", this.Seen);
            Assert.Equal(string.Empty, this.State);
        }

        [Fact]
        public void Wizard_EngineError_ShowsErrorPage()
        {
            Assert.Equal(unchecked((int)0x80070643), this.Run(string.Empty, "<Package Id=\"Broken\" Duration=\"0\" ErrorCode=\"1603\" ErrorMessage=\"Fatal error during installation.\" />", string.Empty));
            Assert.Contains("page:ErrorPage|Installation Failed|Whoops!|0x80070643: Fatal error during installation.", this.Seen);
        }

        [Theory]
        [InlineData("/modify", "page:FinishNoChangesPage|Setup Complete|All done!|No changes have been applied.")]
        [InlineData("/repair", "page:FinishPage|Setup Complete|All done!|The pylon 6 Runtime 6.2.0.1 repair was successful!")]
        [InlineData("/uninstall", "page:FinishPage|Setup Complete|All done!|The pylon 6 Runtime 6.2.0.1 uninstallation was successful!")]
        public void Wizard_Maintenance_OnInstalledBundle(string commandLine, string finish)
        {
            // A silent install first, so the wizard run meets an installed bundle and opens in
            // maintenance mode.
            Assert.Equal(0, this.Run("/quiet"));
            Assert.Equal(0, this.Run(commandLine, "<Package Id=\"Runtime\" Duration=\"1500\" />", string.Empty));
            if (commandLine != "/modify") // nothing to do: its progress page may pass too fast to be seen
            {
                Assert.StartsWith("page:ProgressPage|" + (commandLine == "/repair" ? "Repairing Pylon installation" : "Uninstalling Pylon"), this.Seen);
            }
            Assert.Contains(finish, this.Seen);
        }

        [Theory]
        [InlineData("5.0.4", "Upgrade", "box:Upgrade|An older version of pylon is installed and will be removed completely", UserExit)]
        [InlineData("5.0.4", "Detect", "box:Side-by-Side Installation|Another generation of pylon is installed.", UserExit)]
        [InlineData("7.0.0", "Upgrade", "box:Newer Version Installed|A newer version of pylon is already installed.", 1638)]
        public void Wizard_RelatedBundle_AsksOrForbids(string version, string relation, string box, int exitCode)
        {
            string related = "<RelatedBundle Id=\"{6A3C1E52-0A6B-4C37-9E35-8B3AA0D1C005}\" Version=\"" + version + "\" Relation=\"" + relation + "\" />";
            // The Runtime package takes no time. Each case must stop at the related-bundle box,
            // answered No, before any wizard page opens; a newer installed version ends with 1638
            // whatever the answer.
            Assert.Equal(exitCode, this.Run(string.Empty, "<Package Id=\"Runtime\" Duration=\"0\" />" + related, "answer=No"));
            Assert.StartsWith(box, this.Seen);
            Assert.DoesNotContain("page:", this.Seen);
        }
    }

    /// <summary>
    /// Runs in the BA's AppDomain (entered through Mono's AppDomain.InvokeInDomainByID; ids of unloaded domains are reused): a thread that records the open windows
    /// into "script.out" and answers them as the script file named by <see cref="ScriptVariable"/> says
    /// (answer=Yes|No|OK for message boxes, folders=a;b for the folder page, cancel=PageType).
    /// </summary>
    public static class WizardDriver
    {
        public const string ScriptVariable = "BA_TEST_UI_SCRIPT";

        public static void StartInBaDomain(Func<bool> running)
        {
            // InvokeInDomainByID is a non-public static member found by reflection; it runs a
            // method inside the domain with the given id.
            var invoke = typeof(AppDomain).GetMethod("InvokeInDomainByID", BindingFlags.NonPublic | BindingFlags.Static);
            for (; running(); Thread.Sleep(20))
            {
                // Ids are probed from 1 up to 99 past this domain's own. A missing or failing
                // domain throws TargetInvocationException and is skipped, and the whole sweep
                // repeats every 20 ms until a domain accepts.
                for (int id = 1; id < AppDomain.CurrentDomain.Id + 100; id++)
                {
                    try
                    {
                        if ((bool)invoke.Invoke(null, new object[] { id, typeof(WizardDriver).GetMethod("StartHere"), null, null }))
                        {
                            return;
                        }
                    }
                    catch (TargetInvocationException)
                    {
                    }
                }
            }
        }

        public static bool StartHere()
        {
            string scriptFile = Environment.GetEnvironmentVariable(ScriptVariable);
            // Accepts only the domain named BootstrapperApplication, and only once: SetData marks
            // it, so later sweeps and reused domain ids start no second driver.
            if (AppDomain.CurrentDomain.FriendlyName != "BootstrapperApplication" || AppDomain.CurrentDomain.GetData(ScriptVariable) != null || scriptFile == null)
            {
                return false;
            }

            AppDomain.CurrentDomain.SetData(ScriptVariable, true);
            // Any exception ends the driving thread silently, including a script with a key given
            // twice, which makes ToDictionary throw.
            new Thread(() =>
            {
                try
                {
                    Drive(scriptFile);
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        private static T Field<T>(object o, string name)
        {
            // GetField with NonPublic does not return private fields declared on base types, so
            // each base type is searched in turn; default(T) comes back when no type declares the
            // name.
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    return (T)f.GetValue(o);
                }
            }

            return default(T);
        }

        private static void Drive(string scriptFile)
        {
            // Only lines with '=' count. The key is the text before the first '=' and the value is
            // all after it, so "folders=a=b" gives the value "a=b".
            var script = File.ReadAllLines(scriptFile).Where(l => l.Contains("=")).ToDictionary(l => l.Split('=')[0], l => l.Substring(l.IndexOf('=') + 1));
            var folders = new Queue<string>(script.ContainsKey("folders") ? script["folders"].Split(';') : new string[0]);
            object lastPage = null;
            var pending = new Dictionary<Form, IAsyncResult>();
            Action<string> record = line => File.AppendAllText(scriptFile + ".out", line + "\n");
            File.WriteAllText(scriptFile + ".out", string.Empty);
            while (true)
            {
                Thread.Sleep(100);
                Form[] forms;
                try
                {
                    // Enumerating OpenForms from this thread can throw while the UI thread changes
                    // the collection; that pass is then skipped.
                    forms = Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }

                // A form whose previous BeginInvoke has not finished is left out, so one window
                // never has two answers queued.
                foreach (var form in forms.Where(f => f.IsHandleCreated && f.Visible && (!pending.ContainsKey(f) || pending[f].IsCompleted)))
                {
                    // The answer runs on the form's own UI thread through BeginInvoke, so this
                    // loop can go on while a modal box blocks that thread.
                    pending[form] = form.BeginInvoke((Action)(() =>
                    {
                        if (form is HelpForm)
                        {
                            record("help:" + form.Controls.OfType<TextBox>().First().Text);
                            form.Close();
                        }
                        else if (form.GetType().Name == "MessageBoxForm")
                        {
                            // Message boxes are matched by type name and their text read from the
                            // private field msgbox_text. Setting DialogResult closes the box. The
                            // answer must be a DialogResult member name such as Yes, No or OK, and
                            // it defaults to OK.
                            record("box:" + form.Text + "|" + Field<string>(form, "msgbox_text"));
                            form.DialogResult = (DialogResult)Enum.Parse(typeof(DialogResult), script.ContainsKey("answer") ? script["answer"] : "OK");
                        }
                        else if (form is PageHost && forms.Length == 1)
                        {
                            var tab = Field<WizardControl>(form, "wizardControl").SelectedTab;
                            var page = tab?.Controls.OfType<IPage>().FirstOrDefault();
                            var next = Field<Button>(form, "nextButton");
                            // The page host is driven only while it is the sole open form. A page
                            // already handled is skipped, except the folder page, which stays open
                            // after a rejected folder.
                            if (page == null || (page == lastPage && !(page is InstallationFolderPage)))
                            {
                                return;
                            }

                            bool entered = page != lastPage;
                            if (entered)
                            {
                                string content = Field<Label>(page, "contentLabel").Text;
                                // The line ends with the page's content label text, or, when that
                                // is empty, with whether Next is enabled and visible.
                                record("page:" + page.GetType().Name + "|" + page.Title + "|" + page.Subtitle + "|" + (content.Length > 0 ? content : "next=" + (next.Enabled && next.Visible)));
                                lastPage = page;
                            }

                            if (script.ContainsKey("cancel") && script["cancel"] == page.GetType().Name)
                            {
                                Field<Button>(form, "cancelButton").PerformClick();
                            }
                            else if (page is LicensePage)
                            {
                                ((Control)page).Controls.OfType<CheckBox>().First().Checked = true;
                                record("accepted|next=" + next.Enabled);
                                next.PerformClick();
                            }
                            else if (page is InstallationFolderPage)
                            {
                                // On entering the folder page with no folders left, Next is still
                                // clicked once with the default folder; on a later pass with none
                                // left, nothing is done.
                                if (folders.Count > 0 || entered)
                                {
                                    if (folders.Count > 0)
                                    {
                                        ((Control)page).Controls.OfType<TextBox>().First().Text = folders.Dequeue();
                                    }

                                    next.PerformClick();
                                }
                            }
                            else if (!(page is ProgressPage))
                            {
                                // Pages with nothing to fill, such as the finish and error pages,
                                // are left through their cancel button; the progress page is left
                                // alone until it moves on by itself.
                                Field<Button>(form, "cancelButton").PerformClick();
                            }
                        }
                    }));
                }
            }
        }
    }
}
