using System;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel;

namespace DrivePoolWss62.Example
{
    /// <summary>
    /// Plays the Dashboard: records the product's install folder as its installer would, then shows
    /// the add-in's tab and runs the tasks it adds to the Folders page.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: DrivePoolWss62.Example.exe <folder holding DrivePool.UI.exe>");
                return 2;
            }
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeldeTo\DrivePool", "InstallLocation", args[0]);

            var tab = new TabPageProvider();
            Icon image = tab.Image;
            Console.WriteLine("Tab {0}: {1} - {2} (icon {3}x{4})", tab.Id, tab.Title, tab.Description, image.Width, image.Height);

            var adorner = new PageAdorner();
            Console.WriteLine("Adorner of page {0}: {1}", adorner.Id, adorner.Title);
            foreach (AsyncUiTask task in adorner.CreateTasks())
            {
                Console.WriteLine("Running task: {0}", task.DisplayName);
                task.Run(null);
            }
            return 0;
        }
    }
}
