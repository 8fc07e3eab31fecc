/*
 * Does the work behind SetupWindow: picks each text in the user's language, resolves and checks
 * the target folder, and installs, updates or uninstalls the app. Install copies ZeroTick.exe and
 * the setup itself (the uninstaller) into the folder, registers the app in Apps & Features and
 * makes the shortcuts through the Windows Script Host shell object. Uninstall removes the
 * scheduled autostart task, the shortcuts, the Apps & Features entry and the folder, and the data
 * folder only when asked. Both run on a worker thread and report (percent, text) to the window;
 * any failure is thrown, and the window shows its message.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZeroTickSetup
{
    /// <summary>
    /// Static engine that SetupWindow calls; it holds no state between calls, so each call reads
    /// the file system and the registry afresh.
    /// </summary>
    public static class InstallerEngine
    {
        /// <summary>
        /// The app's name as the window shows it; it also names the program folder, the Start Menu
        /// folder, the shortcuts, the uninstall entry and the scheduled autostart task.
        /// </summary>
        private const string AppName = "ZeroTick Optimizer";
        /// <summary>
        /// The app's executable, which the window launches from the install folder.
        /// </summary>
        private const string AppExe = "ZeroTick.exe";
        private const string UninstallKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\" + AppName;
        private const int MoveFileDelayUntilReboot = 4;

        /// <summary>
        /// Windows only; with a null new name and MoveFileDelayUntilReboot it marks a file or an
        /// empty folder for deletion at the next restart.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        /// <summary>
        /// Returns tr, ru or zh when the current UI language is Turkish, Russian or Chinese, and en
        /// for any other language; a null ru or zh also gives en.
        /// </summary>
        public static string T(string tr, string en, string ru = null, string zh = null)
        {
            switch (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
            {
                case "tr": return tr;
                case "ru": return ru ?? en;
                case "zh": return zh ?? en;
                default: return en;
            }
        }

        /// <summary>
        /// The app's folder under Program Files, used when no safe folder was given or installed.
        /// </summary>
        public static string DefaultInstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), AppName); }
        }

        /// <summary>
        /// The all-users desktop shortcut and Start Menu folder that Install makes and Uninstall
        /// deletes.
        /// </summary>
        private static string DesktopShortcutPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), AppName + ".lnk"); }
        }

        private static string StartMenuDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), AppName); }
        }

        /// <summary>
        /// Trims, makes absolute and strips trailing slashes, as SetupWindow does with /dir=, so
        /// that "C:\" becomes "C:" and "/" becomes "".
        /// </summary>
        private static string NormalizeDir(string dir)
        {
            return Path.GetFullPath(dir.Trim()).TrimEnd('\\', '/');
        }

        /// <summary>
        /// The special folder normalized, or "" when the system has none (Mono gives "" for several),
        /// so that it matches no path.
        /// </summary>
        private static string SystemDir(Environment.SpecialFolder folder)
        {
            string path = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(path) ? "" : NormalizeDir(path);
        }

        private static bool SameDir(string a, string b)
        {
            return b.Length > 0 && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// False for a blank, relative or invalid path, a root, the Windows folder or anything under
        /// it, Program Files, ProgramData, the folder of all user profiles and each profile's root,
        /// since Uninstall deletes the install folder whole.
        /// </summary>
        public static bool IsSafeInstallDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir)) return false;
            try
            {
                if (!Path.IsPathRooted(dir.Trim())) return false;
                string full = NormalizeDir(dir);
                string windows = SystemDir(Environment.SpecialFolder.Windows);
                string profile = SystemDir(Environment.SpecialFolder.UserProfile);
                string profiles = profile.Length > 0 ? NormalizeDir(Path.GetDirectoryName(profile)) : "";
                if (full.Length == 0 || SameDir(full, NormalizeDir(Path.GetPathRoot(full)))) return false;
                if (windows.Length > 0 && (full + Path.DirectorySeparatorChar).StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
                if (SameDir(full, SystemDir(Environment.SpecialFolder.ProgramFiles)) || SameDir(full, SystemDir(Environment.SpecialFolder.ProgramFilesX86))) return false;
                if (SameDir(full, SystemDir(Environment.SpecialFolder.CommonApplicationData))) return false;
                return !SameDir(full, profile) && !SameDir(full, profiles) && !SameDir(Path.GetDirectoryName(full), profiles);
            }
            catch
            {
                // GetFullPath throws on characters or forms that are no valid path.
                return false;
            }
        }

        /// <summary>
        /// The InstallLocation of the app's uninstall entry, or null when there is none or it is no
        /// safe folder, because uninstall mode deletes it.
        /// </summary>
        public static string GetInstalledDir()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
                {
                    string dir = key == null ? null : key.GetValue("InstallLocation") as string;
                    return IsSafeInstallDir(dir) ? dir : null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when dir already holds the app's executable, which makes the window offer an update.
        /// </summary>
        public static bool IsAlreadyInstalled(string dir)
        {
            return File.Exists(Path.Combine(dir, AppExe));
        }

        /// <summary>
        /// Installs or updates into dir: copies the app and the uninstaller, registers the uninstall
        /// entry and makes the chosen shortcuts. The data folder is never touched, so an update keeps
        /// settings, licence and backups.
        /// </summary>
        public static void Install(string dir, bool desktopShortcut, bool startMenuShortcuts, Action<int, string> progress)
        {
            progress(5, T("Kurulum klasörü oluşturuluyor...", "Creating the install folder...", "Создание папки установки...", "正在创建安装文件夹..."));
            Directory.CreateDirectory(dir);

            progress(20, T("Program dosyaları kopyalanıyor...", "Copying program files...", "Копирование файлов программы...", "正在复制程序文件..."));
            string setupExe = Assembly.GetExecutingAssembly().Location;
            string source = Path.Combine(Path.GetDirectoryName(setupExe), AppExe);
            if (!File.Exists(source))
                throw new FileNotFoundException(T("Kurulum paketinde ZeroTick.exe bulunamadı: ", "ZeroTick.exe is missing from the setup package: ", "В установочном пакете нет ZeroTick.exe: ", "安装包中缺少 ZeroTick.exe：") + source, source);
            string appExe = Path.Combine(dir, AppExe);
            string uninstaller = Path.Combine(dir, Path.GetFileName(setupExe));
            CopyUnlessSame(source, appExe);
            CopyUnlessSame(setupExe, uninstaller);

            progress(55, T("Program Ekle/Kaldır kaydı yazılıyor...", "Registering in Apps & Features...", "Регистрация в списке установленных программ...", "正在注册到应用列表..."));
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallKeyPath))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayIcon", appExe);
                key.SetValue("InstallLocation", dir);
                key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
            }

            if (desktopShortcut || startMenuShortcuts)
            {
                progress(75, T("Kısayollar oluşturuluyor...", "Creating shortcuts...", "Создание ярлыков...", "正在创建快捷方式..."));
                // CreateObject rather than Type.GetTypeFromProgID: Mono throws on the latter.
                dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
                if (desktopShortcut)
                    SaveShortcut(shell, DesktopShortcutPath, appExe, "", dir);
                if (startMenuShortcuts)
                {
                    Directory.CreateDirectory(StartMenuDir);
                    SaveShortcut(shell, Path.Combine(StartMenuDir, AppName + ".lnk"), appExe, "", dir);
                    SaveShortcut(shell, Path.Combine(StartMenuDir, T("Kaldır", "Uninstall", "Удалить", "卸载") + " " + AppName + ".lnk"), uninstaller, "/uninstall", dir);
                }
            }

            progress(100, T("Kurulum tamamlandı.", "Installation complete.", "Установка завершена.", "安装完成。"));
        }

        /// <summary>
        /// Skips the copy when the setup runs from the install folder itself, where source and
        /// target are the same file.
        /// </summary>
        private static void CopyUnlessSame(string source, string target)
        {
            if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                File.Copy(source, target, true);
        }

        /// <summary>
        /// Makes one shortcut through the shell object and saves it at path.
        /// </summary>
        private static void SaveShortcut(dynamic shell, string path, string target, string arguments, string workingDir)
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = target;
            link.Arguments = arguments;
            link.WorkingDirectory = workingDir;
            link.Save();
        }

        /// <summary>
        /// Removes the autostart task, the shortcuts, the uninstall entry and dir, then the data
        /// folder when removeData is set; what is already gone is no failure.
        /// </summary>
        public static void Uninstall(string dir, bool removeData, Action<int, string> progress)
        {
            progress(10, T("Zamanlanmış otomatik başlatma görevi siliniyor...", "Removing the scheduled autostart task...", "Удаление задачи автозапуска...", "正在删除开机自启计划任务..."));
            try
            {
                // A missing task makes schtasks fail, which is fine: there is nothing to remove.
                using (Process p = Process.Start(new ProcessStartInfo("schtasks.exe", "/Delete /TN \"" + AppName + "\" /F") { UseShellExecute = false, CreateNoWindow = true }))
                    p.WaitForExit();
            }
            catch (System.ComponentModel.Win32Exception) { }

            progress(30, T("Kısayollar siliniyor...", "Removing shortcuts...", "Удаление ярлыков...", "正在删除快捷方式..."));
            if (File.Exists(DesktopShortcutPath)) File.Delete(DesktopShortcutPath);
            if (Directory.Exists(StartMenuDir)) Directory.Delete(StartMenuDir, true);

            progress(50, T("Program Ekle/Kaldır kaydı siliniyor...", "Removing the Apps & Features entry...", "Удаление записи из списка программ...", "正在删除应用列表注册项..."));
            Registry.LocalMachine.DeleteSubKeyTree(UninstallKeyPath, false);

            progress(70, T("Program dosyaları siliniyor...", "Removing program files...", "Удаление файлов программы...", "正在删除程序文件..."));
            if (Directory.Exists(dir)) DeleteTree(dir);

            if (removeData)
            {
                progress(90, T("Ayar, lisans ve yedekler siliniyor...", "Removing settings, license & backups...", "Удаление настроек, лицензии и резервных копий...", "正在删除设置、许可证和备份..."));
                string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZeroTick PRO");
                if (Directory.Exists(dataDir)) Directory.Delete(dataDir, true);
            }

            progress(100, T("Kaldırma tamamlandı.", "Uninstall complete.", "Удаление завершено.", "卸载完成。"));
        }

        /// <summary>
        /// Deletes dir with all it holds. On Windows the running uninstaller inside it cannot delete
        /// itself: whatever is in use is left for Windows to delete at the next restart.
        /// </summary>
        private static void DeleteTree(string dir)
        {
            foreach (string sub in Directory.GetDirectories(dir)) DeleteTree(sub);
            foreach (string file in Directory.GetFiles(dir))
            {
                try { File.Delete(file); }
                catch { MoveFileEx(file, null, MoveFileDelayUntilReboot); }
            }
            try { Directory.Delete(dir); }
            catch { MoveFileEx(dir, null, MoveFileDelayUntilReboot); }
        }
    }
}
