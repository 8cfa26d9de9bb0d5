/*
 * Supplies a COM-visible page provider whose single page shows a WPF control built in a separate
 * application domain. That domain uses this assembly's folder as its base and the registry install
 * directory for probing and configuration. Its initializer creates the control and stores it as a
 * native handle contract in a named slot. The calling domain reads the contract back and turns it
 * into a FrameworkElement for MainPage.
 */
using System;
using System.Drawing;
using System.Windows.Controls;
using System.Reflection;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Win32;
using Microsoft.WindowsServerSolutions.Administration.ObjectModel;

namespace DrivePoolWss62
{
    [ComVisible(true)]
    [Guid(GuidValue)]
    public class TabPageProvider : PageProvider
    {
        private const string SlotName = "Slot.{F2589ECA-470A-4BC1-85AE-26A9F996DB03}";

        public const string GuidValue = "E5B44F0D-6595-48B4-92CC-79193C769BDA";

        /// <summary>
        /// Cached only once the registry returns a string; while it stays null, each access queries
        /// the registry again, and callers get an empty string instead of null.
        /// </summary>
        private static string InstallLocationValue;
        public static string InstallLocation
        {
            get
            {
                if (InstallLocationValue == null)
                {
                    InstallLocationValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeldeTo\DrivePool", "InstallLocation", null) as string;
                }
                return InstallLocationValue ?? "";
            }
        }

        public TabPageProvider()
            : base(new Guid(GuidValue), "DRIVEPOOL", ResourceUI.Description)
        {
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name == null) return null;

            // Display names look like "Name, Version=..., Culture=...", so only the simple name
            // before the first comma is matched, and version and key are ignored.
            var values = args.Name.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (values.Length < 1) return null;

            var assemblyName = values[0];

            return ResolveAssembly(assemblyName, InstallLocation);
        }

        private static Assembly ResolveAssembly(string assemblyName, string directoryName)
        {
            var directory = new DirectoryInfo(directoryName);
            // The first .dll or .exe in enumeration order whose extensionless name matches
            // case-insensitively is loaded; other files are skipped, and no match yields null.
            foreach (var file in directory.EnumerateFiles())
            {
                switch (file.Extension.ToLowerInvariant())
                {
                    case ".dll":
                    case ".exe":
                        if (Path.GetFileNameWithoutExtension(file.Name).ToUpperInvariant() == assemblyName.ToUpperInvariant())
                        {
                            return Assembly.LoadFrom(Path.Combine(directory.FullName, file.Name));
                        }
                        break;
                }
            }
            return null;
        }

        protected override Icon CreateImage()
        {
            return Properties.Resources.drive_pool_logo3;
        }

        private static void InitDomain(string[] args)
        {
            // Runs inside the new domain, and is hooked before the control is created so that
            // assemblies the domain's own probing misses are looked up in the install directory.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            UserControl content = (UserControl)AppDomain.CurrentDomain.CreateInstanceAndUnwrap("DrivePool.UI", "DrivePoolUI.UI.Parts.Main");
            // The control itself cannot cross domains, so it is wrapped as a native handle
            // contract that can be passed back through domain data.
            INativeHandleContract handleContract = FrameworkElementAdapters.ViewToContractAdapter(content);
            AppDomain.CurrentDomain.SetData(SlotName, handleContract);
        }

        private FrameworkElement CreateContent()
        {
            var location = typeof(TabPageProvider).Assembly.Location;
            var dir = Path.GetDirectoryName(location);

            var domainSetup = new AppDomainSetup()
            {
                ApplicationBase = dir,
                PrivateBinPath = InstallLocation,
                ConfigurationFile = Path.Combine(InstallLocation, "DrivePool.UI.exe.config"),
                AppDomainInitializer = new AppDomainInitializer(InitDomain)
            };

            
            // The initializer runs as part of CreateDomain, so the slot is already filled when
            // GetData reads it.
            var domain = AppDomain.CreateDomain("DrivePool.UI.Domain", null, domainSetup);
            INativeHandleContract nativeHandleContract = (INativeHandleContract)domain.GetData(SlotName);
            return FrameworkElementAdapters.ContractToViewAdapter(nativeHandleContract);
        }

        protected override object CreatePages()
        {
            var content = CreateContent();

            return new[] { new MainPage(ControlRendererPageContent.Create(content)) };
        }
    }
}
