/*
 * Drives AcroMon under Mono in two ways: it opens the real window through the program's entry
 * point and presses its button, or it calls the workflow's helpers directly, then checks the log
 * box, the progress bar, dump files, registry values and processes read from /proc. Every window
 * opens on one shared STA thread that is fed through startWords. The constructor resets the static
 * workflow state, PATH, the working folder and the registry before each test, and Dispose closes
 * any window the test opened. Results arrive from background workers and child processes, so
 * checks poll through WaitFor instead of asserting at once.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SpikeUI_Main;
using utils;
using Xunit;
using static DiagnosticToolExec.DiagnosticToolExec;

// The workflow keeps its state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcroMon.Tests
{
    /// <summary>
    /// Runs the program's jobs under Mono, with the stand-ins from stubs/ beside AcroMon.exe.
    /// </summary>
    public class AcroMonTests : IDisposable
    {
        /// <summary>
        /// Any trailing slash is trimmed so the folder can be joined into PATH with ":" and used as
        /// the working folder.
        /// </summary>
        static readonly string binDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        /// <summary>
        /// PATH is read once, before any test changes it, so each test can start from the system
        /// value.
        /// </summary>
        static readonly string systemPath = Environment.GetEnvironmentVariable("PATH");
        const string AppPaths = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\App Paths\";
        const string Privileged = @"Software\Adobe\Acrobat Reader\DC\Privileged";
        /// <summary>
        /// Each added array opens one window on the UI thread, which blocks here between windows.
        /// </summary>
        static readonly BlockingCollection<string[]> startWords = new BlockingCollection<string[]>();

        /// <summary>
        /// All windows open on one thread: Mono's WinForms posts a BackgroundWorker's completion to
        /// the first thread that opened one.
        /// </summary>
        static AcroMonTests()
        {
            // Main blocks in Application.Run until its window closes, so the next words are taken
            // only after Dispose has closed the previous window.
            Thread uiThread = new Thread(() =>
            {
                foreach (string[] words in startWords.GetConsumingEnumerable())
                {
                    // Runs the entry point of MainCaller's assembly with the words as its args,
                    // the same start AcroMon.exe gets.
                    typeof(MainCaller).Assembly.EntryPoint.Invoke(null, new object[] { words });
                }
            });
            // WinForms needs a single-threaded apartment, matching the STAThread attribute on
            // Main.
            uiThread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test host alive while it waits for more words.
            uiThread.IsBackground = true;
            uiThread.Start();
        }

        public AcroMonTests()
        {
            // procmon.exe, Amon.pmc and conf.conf are looked up in the working folder.
            Directory.SetCurrentDirectory(binDir);
            // Some tests put binDir in front of PATH so that programs in the output folder are
            // found first; each test starts again from the system PATH.
            Environment.SetEnvironmentVariable("PATH", systemPath);
            // parameterizeArgs only ever sets the option flags, so each test starts from the defaults.
            utilityfunctions.procmon = utilityfunctions.regInfo = utilityfunctions.sysinfo = utilityfunctions.browser = false;
            // "acrord32" is the product the workflow uses when no product word is given.
            utilityfunctions.acroprod = "acrord32";
            utilityfunctions.debug_mode = 0;
            utilityfunctions.userBrokerLogFilePath = "";
            // Registers both viewers under a DC folder, so versionInfo detects "DC" unless a test
            // says otherwise.
            InstallViewer("DC");
            // CreateSubKey makes sure the key exists, and the false argument keeps DeleteValue
            // from throwing when no broker log path is set.
            Registry.CurrentUser.CreateSubKey(Privileged).DeleteValue("tBrokerLogfilePath", false);
            // The registry export test expects this Acrobat DC key to appear in regInfo.reg, so
            // the key has to exist.
            Registry.CurrentUser.CreateSubKey(@"Software\Adobe\Adobe Acrobat\DC\Privileged");
            // Removes tool files left in the temp folder by earlier tests, so dump counts and file
            // checks start empty.
            utilityfunctions.cleanUp();
            // Cleared so StartWindow waits for this test's window and Dispose does not close a
            // window twice.
            MainCaller.mainCaller = null;
        }

        public void Dispose()
        {
            if (MainCaller.mainCaller != null)
            {
                // Close has to run on the window's own thread; closing it ends Application.Run and
                // frees the UI thread.
                MainCaller.mainCaller.Invoke(new MethodInvoker(MainCaller.mainCaller.Close));
            }
        }

        static void InstallViewer(string folder)
        {
            // The folder is placed in the install path; the version theory expects, for example,
            // "Reader 11.0" to give version "11.0" and a plain "Reader" to give "-1".
            Registry.SetValue(AppPaths + "AcroRd32.exe", "", @"C:\Program Files (x86)\Adobe\Acrobat Reader " + folder + @"\Reader\AcroRd32.exe");
            Registry.SetValue(AppPaths + "Acrobat.exe", "", @"C:\Program Files (x86)\Adobe\Acrobat " + folder + @"\Acrobat\Acrobat.exe");
        }

        static void WaitFor(Func<bool> done, int seconds = 60)
        {
            // Polls every 100 ms for up to seconds × 10 rounds; the default of 60 allows 600
            // polls, about a minute.
            for (int waited = 0; !done() && waited < seconds * 10; waited++)
            {
                Thread.Sleep(100);
            }
            // The condition is checked once more, so a timeout shows up as a failed assertion
            // rather than as a silent return.
            Assert.True(done());
        }

        /// <summary>
        /// True once the process has ended: it is gone, or a zombie that nobody reaps.
        /// </summary>
        static bool Gone(int pid)
        {
            try
            {
                // The stat line reads "pid (name) state …", so ") Z " matches a process in the
                // zombie state.
                return File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ");
            }
            catch (IOException)
            {
                // A missing /proc entry throws a FileNotFoundException or
                // DirectoryNotFoundException, both of which are IOExceptions, meaning the process
                // is gone.
                return true;
            }
        }

        static int[] Dumped()
        {
            // Dumps are named after the pid, so "1234.dmp" gives 1234; a .dmp file with any other
            // name makes int.Parse throw.
            return Directory.GetFiles(utilityfunctions.tempDirPath, "*.dmp").Select(f => int.Parse(Path.GetFileNameWithoutExtension(f))).ToArray();
        }

        static bool ProcmonRunning()
        {
            // Checks every /proc entry, including entries that are not processes.
            return Directory.GetDirectories("/proc").Any(d =>
            {
                // Entries without a readable cmdline, such as non-process folders or processes
                // that have just ended, count as not Process Monitor.
                try { return File.ReadAllText(d + "/cmdline").Contains("procmon.exe"); }
                catch (IOException) { return false; }
            });
        }

        static string BrokerLogPath()
        {
            // Returns null when the value is absent; the constructor makes sure the key itself
            // exists.
            return (string)Registry.CurrentUser.OpenSubKey(Privileged).GetValue("tBrokerLogfilePath");
        }

        /// <summary>
        /// Open the window through the program's start, as AcroMon.exe does with these words.
        /// </summary>
        static MainCaller StartWindow(params string[] words)
        {
            // Hands the words to the UI thread, which opens the window through Main.
            startWords.Add(words);
            // Mono records the window's thread only after it has created the handle, and until then
            // Invoke runs the call on the caller's thread.
            WaitFor(() => MainCaller.mainCaller != null && MainCaller.mainCaller.InvokeRequired);
            return MainCaller.mainCaller;
        }

        static T OnUi<T>(Func<T> read)
        {
            // Invoke runs the delegate on the UI thread and returns its result as an object, which
            // is cast back here.
            return (T)MainCaller.mainCaller.Invoke(read);
        }

        static void Press(MainCaller window)
        {
            // Clicking on the UI thread runs the same handler a user click does, and that handler
            // disables the button first.
            window.Invoke(new MethodInvoker(window.bt_start_stop.PerformClick));
        }

        static void WaitForButton(MainCaller window, string text)
        {
            // Both the text and the enabled state are required, because the button keeps its old
            // text while it is disabled.
            WaitFor(() => OnUi(() => window.bt_start_stop.Enabled && window.bt_start_stop.Text == text));
        }

        #region window and whole runs
        [Fact]
        public void StartMonitor_WithoutViewer_ReportsNotInstalled()
        {
            // The launch also looks in the working folder, which holds the stand-ins.
            Directory.SetCurrentDirectory(utilityfunctions.tempDirPath);
            // No words are given, so the default product is the one launched.
            MainCaller window = StartWindow();
            Assert.Equal("Start Monitor", OnUi(() => window.bt_start_stop.Text));
            Press(window);
            // The working folder is the temp folder, so the launch finds no viewer and the run
            // reports the product as missing.
            WaitFor(() => OnUi(() => window.txt_log.Text).Contains("Product not installed, please install and then re-run application..."));
            WaitForButton(window, "Start Monitor");
            // A run that ends early still leaves the bar at its maximum.
            Assert.Equal(OnUi(() => window.progress_bar.Maximum), OnUi(() => window.progress_bar.Value));
            // Messages sent back to back each reach the log box once.
            Assert.Contains("Get list of Installed Applications...\r\nProcess Monitor launched, enabling broker logs...", OnUi(() => window.txt_log.Text).Replace(Environment.NewLine, "\r\n"));
        }

        [Fact]
        public void WholeRun_DumpsExportsAndUndoesOnStop()
        {
            // binDir comes first, so the programs in the output folder are the ones run.
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + systemPath);
            // A value the user already had, which stopping has to restore.
            Registry.CurrentUser.OpenSubKey(Privileged, true).SetValue("tBrokerLogfilePath", @"C:\user.log");
            MainCaller window = StartWindow("procmon", "reginfo", "sysinfo");
            Press(window);
            WaitForButton(window, "Stop Monitor");
            // Two dumps are expected: the viewer and its child process.
            WaitFor(() => Dumped().Length == 2);
            // Captured before Stop, so the check after Stop covers exactly the dumped processes.
            int[] viewer = Dumped();
            foreach (string file in new[] { "regInfo.reg", "ProcMonLog.pml", "installLog.csv", "computerInfoLog.csv" })
            {
                Assert.True(File.Exists(utilityfunctions.tempDirPath + file), file);
            }
            // While monitoring, the broker log points into the temp folder.
            Assert.Equal(utilityfunctions.tempDirPath + "AdbeReaderBroker.log", BrokerLogPath());
            Assert.True(ProcmonRunning());

            Press(window);
            WaitForButton(window, "Start Monitor");
            Assert.Contains("Disabled broker log", OnUi(() => window.txt_log.Text));
            // Stop has to end every dumped process.
            Assert.All(viewer, pid => Assert.True(Gone(pid)));
            // Process Monitor can take a few seconds to exit after Stop, so the check allows 10
            // seconds.
            WaitFor(() => !ProcmonRunning(), 10);
            // After Stop, the user's own broker log path is back in place.
            Assert.Equal(@"C:\user.log", BrokerLogPath());
        }

        [Fact]
        public void BrowserRun_LaunchesAndDumpsInternetExplorer()
        {
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + systemPath);
            MainCaller window = StartWindow("browser");
            Press(window);
            WaitForButton(window, "Stop Monitor");
            WaitFor(() => Dumped().Length == 2);
            int[] viewer = Dumped();
            // cmdline holds the process's arguments separated by NUL characters, so a substring
            // check finds the program name.
            Assert.All(viewer, pid => Assert.Contains("iexplore.exe", File.ReadAllText("/proc/" + pid + "/cmdline")));
            Press(window);
            WaitForButton(window, "Start Monitor");
            Assert.All(viewer, pid => Assert.True(Gone(pid)));
        }
        #endregion

        #region options, conf.conf and the registry
        [Fact]
        public void ParameterizeArgs_SetsFlags_AcrobatWins_FullSetsDebugMode()
        {
            // The mixed-case "ProcMon" still sets its flag; when both product words are given,
            // acrobat is chosen, and "full" turns on debug mode 1.
            utilityfunctions.parameterizeArgs("ProcMon reginfo sysinfo acrord32 acrobat full");
            Assert.True(utilityfunctions.procmon && utilityfunctions.regInfo && utilityfunctions.sysinfo);
            Assert.False(utilityfunctions.browser);
            Assert.Equal("acrobat", utilityfunctions.acroprod);
            Assert.Equal(1, utilityfunctions.debug_mode);
        }

        [Fact]
        public void Overrides_ReadConfConf_AndReplaceDetectedVersions()
        {
            // The spaces around 11.0 are expected to be trimmed away.
            File.WriteAllText("conf.conf", "<conf><reader> 11.0 </reader><acrobat>Beta</acrobat></conf>");
            try
            {
                utilityfunctions.versionInfo();
                // Reading the overrides also copies conf.conf into the temp folder.
                Assert.True(File.Exists(utilityfunctions.tempDirPath + "conf.conf"));
                Assert.Equal("11.0", utilityfunctions.rdrversion);
                Assert.Equal("Beta", utilityfunctions.acroversion);

                // A later run's file that names one version leaves the other as detected.
                utilityfunctions.cleanUp();
                File.WriteAllText("conf.conf", "<conf><acrobat>10.0</acrobat></conf>");
                utilityfunctions.versionInfo();
                Assert.Equal("DC", utilityfunctions.rdrversion);
                Assert.Equal("10.0", utilityfunctions.acroversion);

                // A malformed file replaces nothing.
                utilityfunctions.cleanUp();
                File.WriteAllText("conf.conf", "<conf><reader>11.0</reader>");
                utilityfunctions.versionInfo();
                Assert.Equal("DC", utilityfunctions.rdrversion);
                Assert.Equal("DC", utilityfunctions.acroversion);
            }
            finally
            {
                File.Delete("conf.conf");
            }
            // With no conf.conf in the working folder, overrides reports false and the detected
            // versions stand.
            Assert.False(utilityfunctions.overrides());
            utilityfunctions.versionInfo();
            Assert.Equal("DC", utilityfunctions.rdrversion);
        }

        [Theory]
        [InlineData("Reader 11.0", "11.0")]
        [InlineData("Reader 10.0", "10.0")]
        [InlineData("Reader DC", "DC")]
        [InlineData("Beta", "Beta")]
        [InlineData("Reader", "-1")]
        public void VersionInfo_ReadsVersionFromAppPaths(string folder, string version)
        {
            // Writes the same folder into both App Paths entries, so both detected versions have
            // to match.
            InstallViewer(folder);
            utilityfunctions.versionInfo();
            Assert.Equal(version, utilityfunctions.rdrversion);
            Assert.Equal(version, utilityfunctions.acroversion);
        }

        [Fact]
        public void AcrobatPath_MissingKey_MeansNotInstalled()
        {
            // Only Reader's App Paths entry is removed; Acrobat's stays.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\App Paths\AcroRd32.exe");
            utilityfunctions.acrobatPath();
            Assert.False(utilityfunctions.readerStatus);
            Assert.True(utilityfunctions.acrobatStatus);
        }

        [Fact]
        public void BrokerLog_EnableSetsTempPath_DisableRestoresOrRemoves()
        {
            string brokerLog = utilityfunctions.tempDirPath + "AdbeReaderBroker.log";
            utilityfunctions.brokerLogEnable();
            Assert.Equal(brokerLog, BrokerLogPath());
            utilityfunctions.brokerLogDisable();
            // With no earlier value, disabling removes the broker log path entirely.
            Assert.Null(BrokerLogPath());

            Registry.CurrentUser.OpenSubKey(Privileged, true).SetValue("tBrokerLogfilePath", @"C:\user.log");
            utilityfunctions.brokerLogEnable();
            Assert.Equal(brokerLog, BrokerLogPath());
            utilityfunctions.brokerLogDisable();
            // With an earlier value, disabling puts the user's path back.
            Assert.Equal(@"C:\user.log", BrokerLogPath());
        }

        [Fact]
        public void CleanUp_RemovesToolFilesOnly()
        {
            // One file for each kind cleanUp removes, including names with no extension; keep.txt
            // has to survive.
            string[] toolFiles = { "1.dmp", "a.csv", "regInfo.reg", "b.log", "c.pml", "procmon.exe", "Amon.pmc", "conf.conf", "x.dllinfo", "xreginfo" };
            foreach (string file in toolFiles.Concat(new[] { "keep.txt" }))
            {
                File.WriteAllText(utilityfunctions.tempDirPath + file, "");
            }
            utilityfunctions.cleanUp();
            Assert.All(toolFiles, file => Assert.False(File.Exists(utilityfunctions.tempDirPath + file), file));
            Assert.True(File.Exists(utilityfunctions.tempDirPath + "keep.txt"));
            File.Delete(utilityfunctions.tempDirPath + "keep.txt");
        }
        #endregion

        #region system inventory, Process Monitor, the viewer and its dumps
        [Fact]
        public void SystemInfo_WritesInstalledPackagesAndComputerInfo()
        {
            // SystemInfo runs with a window open, as it does during a run.
            StartWindow();
            utilityfunctions.parameterizeArgs("sysinfo");
            new SystemInfo.SystemInfo();
            // On Linux, the package list is expected to include a dpkg row with padded columns.
            Assert.Contains(File.ReadAllLines(utilityfunctions.tempDirPath + "installLog.csv"), row => row.StartsWith("dpkg    ,      "));
            string computerInfo = File.ReadAllText(utilityfunctions.tempDirPath + "computerInfoLog.csv");
            Assert.Contains("Caption  ,", computerInfo);
            // The serial number is expected to be left out of the computer info.
            Assert.DoesNotContain("SerialNumber", computerInfo);
        }

        [Fact]
        public void ProcMon_CopiesRunsAndKillsProcessMonitor()
        {
            utilityfunctions.parameterizeArgs("procmon");
            ProcMon procmon = new ProcMon();
            Assert.True(procmon.ProcmonDownload());
            Assert.True(File.Exists(utilityfunctions.tempDirPath + "procmon.exe"));
            Assert.True(procmon.ProcmonRun());
            string capture = utilityfunctions.tempDirPath + "ProcMonLog.pml";
            // A short process started while the capture runs; its pid should show up in the
            // capture, with spaces on both sides.
            Process during = Process.Start("sleep", "1");
            WaitFor(() => File.ReadAllText(capture).Contains(" " + during.Id + " "), 10);
            procmon.ProcmonKill();
            WaitFor(() => !ProcmonRunning(), 10);
            // A process started after the kill must not show up; the one-second sleep gives a
            // still-running capture time to record it.
            Process after = Process.Start("sleep", "1");
            Thread.Sleep(1000);
            Assert.DoesNotContain(" " + after.Id + " ", File.ReadAllText(capture));
        }

        [Fact]
        public void DumpMonitor_DumpsViewerAndChild_AndExportsRegistryKey()
        {
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + systemPath);
            // reginfo asks for the registry export, and full sets debug mode.
            utilityfunctions.parameterizeArgs("reginfo full");
            utilityfunctions.versionInfo();
            Acrobat viewer = new Acrobat();
            // acroRun returns the viewer's pid, or -1 when it could not start one.
            int pid = viewer.acroRun("acrord32");
            try
            {
                int child = 0;
                // The first entry stays 0 until the viewer has a child, and the lambda stores that
                // entry in child.
                WaitFor(() => (child = utilityfunctions.iterateChildren(pid)[0]) != 0, 10);
                new ProcInfo().dumpMonitor(pid);
                foreach (int dumped in new[] { pid, child })
                {
                    string dump = utilityfunctions.tempDirPath + dumped + ".dmp";
                    // A dump can exist before it is complete, so the wait is for a "Region" line
                    // in it, not just for the file.
                    WaitFor(() => File.Exists(dump) && File.ReadAllText(dump).Contains("\nRegion "), 10);
                    Assert.Contains("acrord32", File.ReadAllText(dump));
                }
                string export = utilityfunctions.tempDirPath + "regInfo.reg";
                WaitFor(() => File.Exists(export) && File.ReadAllText(export).Contains(@"[HKEY_CURRENT_USER\Software\Adobe\Adobe Acrobat\DC]"), 10);
            }
            finally
            {
                // The viewer is killed even when an assertion fails.
                viewer.acroKill();
            }
        }

        /// <summary>
        /// Start a shell command and watch its tree on a thread, as the workflow watches the viewer.
        /// </summary>
        static Process Watch(string command)
        {
            // The command is wrapped in double quotes, so a command may not contain any of its
            // own.
            Process shell = Process.Start("sh", "-c \"" + command + "\"");
            // dumpWhile receives the pid as an object through ParameterizedThreadStart, on its own
            // thread as in a real run.
            Thread monitorThread = new Thread(new ParameterizedThreadStart(new ProcInfo().dumpWhile));
            monitorThread.IsBackground = true;
            monitorThread.Start(shell.Id);
            return shell;
        }

        [Fact]
        public void DumpWhile_GoesOnWhenAChildEndsBeforeItIsLookedUp()
        {
            // The second child ends while the first is dumped; the last starts after that.
            Process shell = Watch("sleep 30 & sleep 1 & sleep 2.5; sleep 30 & wait");
            try
            {
                // Passes once every current child of the shell has a dump, so a child ending early
                // must not stop the watch.
                WaitFor(() => utilityfunctions.iterateChildren(shell.Id).All(pid => Dumped().Contains(pid)), 15);
            }
            finally
            {
                // Ends the shell together with its children, so no sleeps are left behind.
                utilityfunctions.proccessicide(shell.Id);
            }
        }

        [Fact]
        public void DumpWhile_BrowserMode_WatchesTheTreeOfAnotherBrowser()
        {
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + systemPath);
            utilityfunctions.parameterizeArgs("browser");
            // Another browser that starts Internet Explorer a second later: only that is dumped.
            Process shell = Watch("sleep 1; iexplore.exe & wait");
            try
            {
                // Expects the started browser process and its child to be dumped.
                WaitFor(() => Dumped().Length == 2, 15);
                // The watched shell itself must not be dumped in browser mode.
                Assert.DoesNotContain(shell.Id, Dumped());
            }
            finally
            {
                utilityfunctions.proccessicide(shell.Id);
            }
        }

        [Fact]
        public void AcroKill_EndsTheViewersWholeTree()
        {
            Environment.SetEnvironmentVariable("PATH", binDir + ":" + systemPath);
            Acrobat viewer = new Acrobat();
            int pid = viewer.acroRun("acrord32");
            // -1 would mean the viewer did not start.
            Assert.NotEqual(-1, pid);
            int child = 0;
            WaitFor(() => (child = utilityfunctions.iterateChildren(pid)[0]) != 0, 10);
            viewer.acroKill();
            // Both the viewer and its child have to end, which shows acroKill ends the whole tree.
            WaitFor(() => Gone(pid) && Gone(child), 10);
        }
        #endregion
    }
}
