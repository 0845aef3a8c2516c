// Stand-in for AddinExpress.MSO, the Office add-in framework: the add-in module base class with
// the members the add-in calls, its registration (regasm's ComRegisterFunction calls ADXRegister)
// and the connection calls Office makes on an add-in.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace AddinExpress.MSO
{
    public enum ADXOfficeHostApp
    {
        ohaOutlook
    }

    public class ADXAddinModule : Component
    {
        public const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";

        public ADXAddinModule()
        {
            CurrentInstance = this;
        }

        public static ADXAddinModule CurrentInstance { get; private set; }

        public object HostApplication { get; private set; }
        public string AddinName { get; set; }
        public bool RegisterForAllUsers { get; set; }
        public ADXOfficeHostApp SupportedApps { get; set; }

        public event EventHandler AddinInitialize;

        public virtual IContainer GetContainer()
        {
            return null;
        }

        public virtual void UninstallControls()
        {
        }

        /// <summary>Office loads the add-in: the host application is handed over and AddinInitialize raised.</summary>
        public void OnConnection(object application)
        {
            HostApplication = application;
            if (AddinInitialize != null)
            {
                AddinInitialize(this, EventArgs.Empty);
            }
        }

        public void OnDisconnection()
        {
            UninstallControls();
            HostApplication = null;
        }

        private static RegistryKey Root(Type t, out string progId)
        {
            progId = Marshal.GenerateProgIdForType(t);
            ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t);
            return module.RegisterForAllUsers ? Registry.LocalMachine : Registry.CurrentUser;
        }

        public static void ADXRegister(Type t)
        {
            string progId;
            RegistryKey root = Root(t, out progId);
            using (RegistryKey key = root.CreateSubKey(AddinsKey + progId))
            {
                key.SetValue("FriendlyName", ((ADXAddinModule)CurrentInstance).AddinName ?? progId);
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
                key.SetValue("Manifest", t.Assembly.Location);
            }
        }

        public static void ADXUnregister(Type t)
        {
            string progId;
            Root(t, out progId).DeleteSubKeyTree(AddinsKey + progId, false);
        }
    }
}
