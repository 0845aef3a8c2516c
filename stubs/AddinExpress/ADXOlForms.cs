// Stand-in for AddinExpress.OL, the Outlook forms part of the add-in framework: the forms manager,
// its items with the properties the add-in's designer sets, and the form base class.
using System.Collections.Generic;
using System.ComponentModel;

namespace AddinExpress.OL
{
    public enum ADXOlCachingStrategy { None, OneInstanceForAllFolders, CacheAll }
    public enum ADXOlExplorerAllowedDropRegions { BottomDock }
    public enum ADXOlExplorerItemTypes { Mail }
    public enum ADXOlExplorerLayout { BottomPane }
    public enum ADXOlInspectorAllowedDropRegions { Body }
    public enum ADXOlInspectorItemTypes { MailSend, Contact }
    public enum ADXOlInspectorLayout { TopPane }
    public enum ADXOlInspectorMode { ReadMode }

    public class ADXOlFormsManager : Component
    {
        public ADXOlFormsManager(IContainer container)
        {
            container.Add(this);
            Items = new List<ADXOlFormsCollectionItem>();
        }

        public List<ADXOlFormsCollectionItem> Items { get; private set; }

        /// <summary>The framework shows the items' forms for this module; Mono cannot show them here.</summary>
        public void SetOwner(AddinExpress.MSO.ADXAddinModule owner)
        {
        }
    }

    public class ADXOlFormsCollectionItem : Component
    {
        public ADXOlFormsCollectionItem(IContainer container)
        {
            container.Add(this);
        }

        public bool AlwaysShowHeader { get; set; }
        public ADXOlCachingStrategy Cached { get; set; }
        public ADXOlExplorerAllowedDropRegions ExplorerAllowedDropRegions { get; set; }
        public ADXOlExplorerItemTypes ExplorerItemTypes { get; set; }
        public ADXOlExplorerLayout ExplorerLayout { get; set; }
        public string FormClassName { get; set; }
        public bool UseOfficeThemeForBackground { get; set; }
        public ADXOlInspectorAllowedDropRegions InspectorAllowedDropRegions { get; set; }
        public ADXOlInspectorItemTypes InspectorItemTypes { get; set; }
        public ADXOlInspectorLayout InspectorLayout { get; set; }
        public ADXOlInspectorMode InspectorMode { get; set; }
    }

    /// <summary>A WinForms form that the framework shows in an explorer or inspector region.</summary>
    public class ADXOlForm : System.Windows.Forms.Form
    {
        /// <summary>The Outlook inspector the form is shown in.</summary>
        public object InspectorObj { get; set; }
    }
}
