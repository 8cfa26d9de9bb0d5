/*
 * Gives the page whose list identifier is the folders GUID exactly one task, with no columns, no
 * details and a list refresher that does nothing. That task reads an install directory from the
 * machine registry and starts the UI executable found there. It silently does nothing if the value
 * is missing or empty, or if the file is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel.Adorners;

namespace DrivePoolWss62
{
    public class PageAdorner : PageContentAdorner
    {
        private const string _drivesGuid = "fa92039a-57a8-46d3-96e2-d4ed3ef0931f";
        private const string _foldersGuid = "cdecfa61-45ab-4cb5-8d1f-f2dd920c4699";

        public PageAdorner() : base(new Guid(_foldersGuid), "TeldeTo DrivePool", "TeldeTo DrivePool") { }

        public override ListColumnCollection<ListObject> CreateColumns()
        {
            return new ListColumnCollection<ListObject>();
        }

        public override ListProviderAdorner CreateRefreshContext()
        {
            return new ListAdorner();
        }

        public override TaskCollection CreateTasks()
        {
            var tasks = new TaskCollection();
            // The callback ignores its argument and returns null, so the task's only effect is
            // launching the external process.
            tasks.Add(new AsyncUiTask(new Guid("{67FD14C3-AFE6-46FE-887A-A595A2A2A90A}"), "Advanced: Manage DrivePool", (o) => { OpenUi(); return null; }));
            return tasks;
        }

        public override DetailGroup GetDetails(ListObject listObject)
        {
            return null;
        }

        private void OpenUi()
        {
            // A missing key makes Registry.GetValue return null, which Convert.ToString turns into
            // an empty string, so both the missing and the empty cases fall to the next check.
            var installLocation = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeldeTo\DrivePool", "InstallLocation", ""));

            if (string.IsNullOrEmpty(installLocation)) return;
            
            // Trimming first means both "C:\Dir" and "C:\Dir\" yield "C:\Dir\DrivePool.UI.exe".
            installLocation = installLocation.TrimEnd('\\') + @"\DrivePool.UI.exe";

            if (!File.Exists(installLocation))
            {
                return;
            }

            Process.Start(installLocation);
        }

        private class ListAdorner : ListProviderAdorner
        {
            public override void RefreshAndListenForUpdates(IList<ListObject> list)
            {
            }

            public override void StopListeningForUpdates()
            {
            }
        }
    }
}
