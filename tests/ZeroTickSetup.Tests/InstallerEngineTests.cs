/*
 * Runs InstallerEngine for real under Mono, through the stand-ins in stubs/: the WScript.Shell
 * stand-in writes each shortcut as text, and stubs/ goes on PATH for schtasks.exe. Under Mono
 * CommonDesktopDirectory and CommonPrograms are "", so the shortcuts land in the working
 * directory, which each test sets to its own temp folder. The tests share the registry and the
 * data folder, so they stay in one class, which xunit runs one test at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace ZeroTickSetup.Tests
{
    /// <summary>
    /// Implements IDisposable because xunit makes a fresh instance for each test, so each test gets
    /// its own temp root and GUIDs, and Dispose undoes the working directory, the registry key and
    /// the data file after it.
    /// </summary>
    public class InstallerEngineTests : IDisposable
    {
        /// <summary>
        /// Must match InstallerEngine.UninstallKeyPath; if that name changes, the registry asserts
        /// and the cleanup in Dispose miss the key.
        /// </summary>
        private const string UninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ZeroTick Optimizer";
        /// <summary>
        /// The GUID suffix gives each test its own folder, so files left by one test cannot satisfy
        /// another's asserts.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "zerotick-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A field initializer, so it is read before the constructor changes the working directory;
        /// Dispose restores it.
        /// </summary>
        private readonly string _oldWorkingDir = Environment.CurrentDirectory;
        /// <summary>
        /// The folder Uninstall deletes when removeData is set; it is machine-wide, so tests write
        /// only their own GUID-named file into it.
        /// </summary>
        private readonly string _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTick PRO");
        private readonly string _dataFile;
        /// <summary>
        /// Progress fills this; tests check that the last entry is 100.
        /// </summary>
        private readonly List<int> _percents = new List<int>();

        public InstallerEngineTests()
        {
            // A unique name, so Dispose deletes only this test's file and leaves other content in
            // the shared folder alone.
            _dataFile = Path.Combine(_dataDir, "zerotick-tests-" + Guid.NewGuid().ToString("N") + ".json");
            Directory.CreateDirectory(_root);
            // With the common desktop and programs folders "", shortcut paths are resolved against
            // this folder, so they land in _root.
            Environment.CurrentDirectory = _root;
            // Climbs five levels from the test assembly's folder, so it depends on the build
            // output layout; another output path breaks the schtasks.exe lookup.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
            // Prepending puts the stubs folder ahead of system folders, so Process.Start finds its
            // schtasks.exe first; PATH grows once for each test instance in the process.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The schtasks.exe found on PATH reads this; the uninstall test expects a file named
            // after the task under it to be gone afterwards.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(_root, "tasks"));
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _oldWorkingDir;
            // False means no throw when the test never created the key.
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
            if (File.Exists(_dataFile)) File.Delete(_dataFile);
            // The recursive delete removes the install folder, the shortcuts and the tasks folder
            // together.
            Directory.Delete(_root, true);
        }

        private string AppDir
        {
            // Two levels under _root, so it is no root, profile or system folder and
            // IsSafeInstallDir accepts it.
            get { return Path.Combine(_root, "Apps", "ZeroTick"); }
        }

        private void Progress(int percent, string text)
        {
            // The text is dropped, since it varies with the UI language.
            _percents.Add(percent);
        }

        private void WriteDataFile()
        {
            Directory.CreateDirectory(_dataDir);
            // Fixed content lets the update test compare it exactly after two installs.
            File.WriteAllText(_dataFile, "{\"Key\":\"kept\"}");
        }

        private string[] Shortcut(string target, string arguments)
        {
            // Same line order as WshShortcut.Save writes; every shortcut Install makes uses the
            // install folder as its working directory.
            return new[] { "TargetPath=" + target, "Arguments=" + arguments, "WorkingDirectory=" + AppDir };
        }

        [Fact]
        public void T_PicksTheUiLanguage_AndFallsBackToEnglish()
        {
            CultureInfo old = Thread.CurrentThread.CurrentUICulture;
            try
            {
                string[] cultures = { "tr-TR", "en-US", "ru-RU", "zh-CN", "de-DE" };
                // Paired with cultures by index; de-DE shows that any other language gives en.
                string[] expected = { "tr", "en", "ru", "zh", "en" };
                for (int i = 0; i < cultures.Length; i++)
                {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultures[i]);
                    Assert.Equal(expected[i], InstallerEngine.T("tr", "en", "ru", "zh"));
                }
                // Leaving out ru or zh gives en even in those cultures.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ru-RU");
                Assert.Equal("en", InstallerEngine.T("tr", "en"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-CN");
                Assert.Equal("en", InstallerEngine.T("tr", "en", "ru"));
            }
            finally
            {
                // Restored so that later tests on this thread see the original language.
                Thread.CurrentThread.CurrentUICulture = old;
            }
        }

        [Fact]
        public void FolderRules_AcceptAnAppFolder_RejectRootsSystemFoldersAndBadPaths()
        {
            Assert.True(InstallerEngine.IsSafeInstallDir(AppDir));
            // The NUL character makes GetFullPath throw, which the catch turns into false; "/"
            // normalizes to "" and fails the length check; "relative/folder" fails IsPathRooted.
            string[] rejected = { null, "  ", "relative/folder", "/tmp/bad\0name", "/",
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) };
            foreach (string dir in rejected)
                Assert.False(InstallerEngine.IsSafeInstallDir(dir), dir);

            // Uninstall mode deletes the installed folder whole, so an unsafe one is not handed on.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKey))
                key.SetValue("InstallLocation", "/");
            // Dispose removes the key this test wrote.
            Assert.Null(InstallerEngine.GetInstalledDir());
        }

        [Fact]
        public void Install_WithBothBoxes_CopiesRegistersAndMakesShortcuts()
        {
            InstallerEngine.Install(AppDir, true, true, Progress);

            string app = Path.Combine(AppDir, "ZeroTick.exe");
            string uninstaller = Path.Combine(AppDir, "ZeroTickSetup.exe");
            Assert.True(File.Exists(uninstaller));
            Assert.True(InstallerEngine.IsAlreadyInstalled(AppDir));
            // Install stores dir exactly as given, so it reads back equal to AppDir.
            Assert.Equal(AppDir, InstallerEngine.GetInstalledDir());
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + uninstaller + "\" /uninstall", key.GetValue("UninstallString"));
            // The desktop shortcut sits in _root itself, because CommonDesktopDirectory is "".
            Assert.Equal(Shortcut(app, ""), File.ReadAllLines(Path.Combine(_root, "ZeroTick Optimizer.lnk")));
            string launch = Path.Combine(_root, "ZeroTick Optimizer", "ZeroTick Optimizer.lnk");
            Assert.Equal(Shortcut(app, ""), File.ReadAllLines(launch));
            // Single with f != launch finds the uninstall shortcut without knowing its localized
            // name, and fails unless exactly one other file is there.
            string uninstall = Directory.GetFiles(Path.Combine(_root, "ZeroTick Optimizer")).Single(f => f != launch);
            Assert.Equal(Shortcut(uninstaller, "/uninstall"), File.ReadAllLines(uninstall));
            Assert.Equal(100, _percents.Last());
        }

        [Fact]
        public void Install_WithNoBoxes_MakesNoShortcut()
        {
            InstallerEngine.Install(AppDir, false, false, Progress);

            Assert.True(InstallerEngine.IsAlreadyInstalled(AppDir));
            // AllDirectories also searches the Start Menu folder.
            Assert.Empty(Directory.GetFiles(_root, "*.lnk", SearchOption.AllDirectories));
        }

        [Fact]
        public void Install_OverAnExistingInstall_KeepsTheDataFolder()
        {
            WriteDataFile();
            InstallerEngine.Install(AppDir, false, false, Progress);
            // The second run copies over the existing files, as File.Copy is called with overwrite
            // set.
            InstallerEngine.Install(AppDir, false, false, Progress);

            Assert.Equal("{\"Key\":\"kept\"}", File.ReadAllText(_dataFile));
        }

        [Fact]
        public void Install_IntoAFolderThatCannotBeCreated_Throws()
        {
            string file = Path.Combine(_root, "a-file");
            File.WriteAllText(file, "");

            // CreateDirectory fails because part of the path is a file; ThrowsAny also accepts
            // subclasses of IOException.
            Assert.ThrowsAny<IOException>(() => InstallerEngine.Install(Path.Combine(file, "app"), false, false, Progress));
        }

        [Fact]
        public void Uninstall_RemovesTaskShortcutsEntryAndFolder_AndKeepsTheData()
        {
            InstallerEngine.Install(AppDir, true, true, Progress);
            string task = Path.Combine(_root, "tasks", "ZeroTick Optimizer");
            Directory.CreateDirectory(Path.GetDirectoryName(task));
            // Uninstall's schtasks /Delete call must remove this file, as asserted below.
            File.WriteAllText(task, "");
            WriteDataFile();

            InstallerEngine.Uninstall(AppDir, false, Progress);

            Assert.False(Directory.Exists(AppDir));
            Assert.False(File.Exists(task));
            // The wildcard matches both the desktop shortcut and the Start Menu folder.
            Assert.Empty(Directory.GetFileSystemEntries(_root, "ZeroTick Optimizer*"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(UninstallKey));
            Assert.Null(InstallerEngine.GetInstalledDir());
            Assert.True(File.Exists(_dataFile));
        }

        [Fact]
        public void Uninstall_WithRemoveData_DeletesTheDataFolder()
        {
            InstallerEngine.Install(AppDir, false, false, Progress);
            WriteDataFile();

            InstallerEngine.Uninstall(AppDir, true, Progress);

            // The whole folder is gone, not only this test's file.
            Assert.False(Directory.Exists(_dataDir));
            Assert.Equal(100, _percents.Last());
        }
    }
}
