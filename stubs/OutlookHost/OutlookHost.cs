// Stand-in for Outlook as the add-in's host: registers add-ins as regasm does, builds Outlook's
// object model (the Outlook stand-in) from a mailbox file and loads every registered add-in
// through its ProgId as Outlook does.
//   OutlookHost.exe register|unregister <assembly>
//   OutlookHost.exe <mailbox.xml>        (then: quit)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace OutlookHostStub
{
    public static class OutlookHost
    {
        /// <summary>
        /// Mailbox file: &lt;mailbox&gt; holds &lt;store name id [type="public"]&gt;, stores and folders hold
        /// &lt;folder name id [type="contact"]&gt;, folders hold &lt;contact id name PhoneField="…"/&gt; and &lt;mail id subject&gt;body&lt;/mail&gt;.
        /// </summary>
        public static _Application LoadMailbox(string path)
        {
            _Application app = new _Application();
            foreach (XElement s in XDocument.Load(path).Root.Elements("store"))
            {
                Store store = new Store
                {
                    DisplayName = (string)s.Attribute("name"),
                    StoreID = (string)s.Attribute("id"),
                    ExchangeStoreType = (string)s.Attribute("type") == "public" ? OlExchangeStoreType.olExchangePublicFolder : OlExchangeStoreType.olPrimaryExchangeMailbox
                };
                AddFolders(store.GetRootFolder(), s, store.StoreID);
                app.Session.Stores.Add(store);
            }
            return app;
        }

        private static void AddFolders(MAPIFolder parent, XElement element, string storeId)
        {
            foreach (XElement f in element.Elements("folder"))
            {
                MAPIFolder folder = new MAPIFolder
                {
                    EntryID = (string)f.Attribute("id"),
                    StoreID = storeId,
                    Name = (string)f.Attribute("name"),
                    DefaultItemType = (string)f.Attribute("type") == "contact" ? OlItemType.olContactItem : OlItemType.olMailItem
                };
                foreach (XElement c in f.Elements("contact"))
                {
                    ContactItem contact = new ContactItem { EntryID = (string)c.Attribute("id"), FullName = (string)c.Attribute("name") };
                    foreach (XAttribute field in c.Attributes().Where(a => a.Name.LocalName.EndsWith("Number")))
                    {
                        typeof(ContactItem).GetProperty(field.Name.LocalName).SetValue(contact, field.Value, null);
                    }
                    folder.Items.Add(contact);
                }
                foreach (XElement m in f.Elements("mail"))
                {
                    folder.Items.Add(new MailItem { EntryID = (string)m.Attribute("id"), Subject = (string)m.Attribute("subject"), Body = m.Value });
                }
                AddFolders(folder, f, storeId);
                parent.Folders.Add(folder);
            }
        }

        // The types that load here: the add-in's WPF views do not load under Mono.
        private static IEnumerable<Type> ExportedTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null && t.IsPublic);
            }
        }

        /// <summary>regasm's part: runs the assembly's ComRegisterFunction or ComUnregisterFunction for each type.</summary>
        public static void Register(string assemblyPath, bool register)
        {
            // Only the ComRegisterFunction or ComUnregisterFunction methods are run here. Regasm
            // also writes the COM class and ProgId registry entries for each COM-visible type,
            // which this method does not.
            Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            foreach (Type type in ExportedTypes(Assembly.LoadFrom(Path.GetFullPath(assemblyPath))))
            {
                MethodInfo[] methods;
                try
                {
                    methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.IsDefined(attribute, false)).ToArray();
                }
                catch (FileNotFoundException)
                {
                    continue; // a type whose members name WPF types
                }
                foreach (MethodInfo method in methods)
                {
                    method.Invoke(null, new object[] { type });
                    Console.WriteLine("{0} {1}", register ? "registered" : "unregistered", Marshal.GenerateProgIdForType(type));
                }
            }
        }

        /// <summary>Creates and connects every add-in registered with LoadBehavior 3.</summary>
        public static List<ADXAddinModule> Connect(_Application app)
        {
            List<ADXAddinModule> addins = new List<ADXAddinModule>();
            foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                using (RegistryKey key = root.OpenSubKey(ADXAddinModule.AddinsKey))
                {
                    if (key == null) continue;
                    foreach (string progId in key.GetSubKeyNames())
                    {
                        using (RegistryKey addinKey = key.OpenSubKey(progId))
                        {
                            string manifest = (string)addinKey.GetValue("Manifest");
                            // Only LoadBehavior 3 is loaded here; Outlook also honours other
                            // values, such as those for add-ins loaded on demand.
                            if (Convert.ToInt32(addinKey.GetValue("LoadBehavior", 0)) != 3 || manifest == null) continue;
                            // The add-in type is found by matching the ProgId against the types of
                            // the assembly named in Manifest, whereas Outlook creates the COM
                            // object the ProgId is registered to.
                            Type type = ExportedTypes(Assembly.LoadFrom(manifest)).First(t => string.Equals(Marshal.GenerateProgIdForType(t), progId, StringComparison.OrdinalIgnoreCase));
                            ADXAddinModule addin = (ADXAddinModule)Activator.CreateInstance(type);
                            // Outlook calls an add-in through IDTExtensibility2, also passing the
                            // connect mode, the add-in instance and custom arguments, and then
                            // calls OnStartupComplete. Here only the application object is handed
                            // over.
                            addin.OnConnection(app);
                            Console.WriteLine("connected {0} ({1})", progId, addinKey.GetValue("FriendlyName"));
                            addins.Add(addin);
                        }
                    }
                }
            }
            return addins;
        }

        public static void Main(string[] args)
        {
            if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister"))
            {
                Register(args[1], args[0] == "register");
                return;
            }
            if (args.Length != 1)
            {
                Console.WriteLine("usage: OutlookHost register|unregister <assembly> | OutlookHost <mailbox.xml>");
                return;
            }
            _Application app = LoadMailbox(args[0]);
            Console.WriteLine("mailbox {0}: {1} store(s)", args[0], app.Session.Stores.Count);
            List<ADXAddinModule> addins = Connect(app);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("commands: quit");
            }
            foreach (ADXAddinModule addin in addins)
            {
                // At shutdown, Outlook calls OnBeginShutdown before OnDisconnection; this loop
                // calls only OnDisconnection.
                addin.OnDisconnection();
                Console.WriteLine("disconnected {0}", Marshal.GenerateProgIdForType(addin.GetType()));
            }
        }
    }
}
