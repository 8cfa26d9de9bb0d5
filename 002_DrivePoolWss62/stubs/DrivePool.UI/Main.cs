// Stand-in for DrivePool.UI.exe, the product's UI program, which is another program: started on
// its own it says that it started, and DrivePoolUI.UI.Parts.Main is the control that the Dashboard
// tab hosts.
using System;
using System.Windows.Controls;

namespace DrivePoolUI
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Console.WriteLine("DrivePool.UI stand-in started.");
        }
    }
}

namespace DrivePoolUI.UI.Parts
{
    public class Main : UserControl
    {
        public Main()
        {
            Content = "DrivePool (stand-in of the product's UI)";
        }
    }
}
