/*
 * Tests the add-in's tab and the one task its page adorner creates, which reads the
 * InstallLocation registry value. xUnit builds a new instance for each test, so each test runs
 * with its own temporary folder and saved registry value. Dispose puts the value back, or deletes
 * it if there was none, and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel;
using Xunit;

namespace DrivePoolWss62.Tests
{
    /// <summary>
    /// Reaches the add-in as the Dashboard does. The task tests write HKLM (root under mono, which
    /// keeps its registry in files), need MONO_IOMAP=all for the backslash path, and put the
    /// InstallLocation value back afterwards.
    /// </summary>
    public class DashboardTests : IDisposable
    {
        private const string DrivePoolKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\TeldeTo\DrivePool";

        private readonly object _savedInstallLocation = Registry.GetValue(DrivePoolKey, "InstallLocation", null);
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Single throws unless the adorner creates exactly one task, so every test also checks
        /// that count.
        /// </summary>
        private readonly AsyncUiTask _task = new PageAdorner().CreateTasks().Single();

        public DashboardTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            if (_savedInstallLocation == null)
            {
                // CreateSubKey opens the key or makes it, and false keeps DeleteValue from
                // throwing when the value is already gone.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TeldeTo\DrivePool").DeleteValue("InstallLocation", false);
            }
            else
            {
                Registry.SetValue(DrivePoolKey, "InstallLocation", _savedInstallLocation);
            }
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void TabIsTitledDrivePoolWithItsDescriptionAndIcon()
        {
            var tab = new TabPageProvider();

            Assert.Equal(new Guid(TabPageProvider.GuidValue), tab.Id);
            Assert.Equal("DRIVEPOOL", tab.Title);
            Assert.False(string.IsNullOrEmpty(tab.Description));
            Assert.Equal(32, tab.Image.Width);
        }

        [Fact]
        public void FoldersTaskStartsTheUiFoundAtInstallLocation()
        {
            string marker = Path.Combine(_folder, "started");
            string ui = Path.Combine(_folder, "DrivePool.UI.exe");
            // The fake UI program is a shell script that appends to a marker file, so the test can
            // see that it was started.
            File.WriteAllText(ui, "#!/bin/sh\necho started >> '" + marker + "'\n");
            Process.Start("chmod", "+x '" + ui + "'").WaitForExit();
            // The stored folder ends in a backslash, and the task is expected to find
            // DrivePool.UI.exe inside it.
            Registry.SetValue(DrivePoolKey, "InstallLocation", _folder + @"\");

            Assert.Equal("Advanced: Manage DrivePool", _task.DisplayName);
            _task.Run(null);

            // The started program runs on its own, so the test polls for the marker up to 100
            // times, 100 ms apart, about 10 seconds in all.
            for (int i = 0; i < 100 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void FoldersTaskDoesNothingWithoutTheValueOrTheFile()
        {
            // An empty value, and below a folder that lacks DrivePool.UI.exe, must both make the
            // task return null.
            Registry.SetValue(DrivePoolKey, "InstallLocation", "");
            Assert.Null(_task.Run(null));

            Registry.SetValue(DrivePoolKey, "InstallLocation", _folder);
            Assert.Null(_task.Run(null));
        }
    }
}
