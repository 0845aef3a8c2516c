namespace BranoVio {
    
    
    #region Add-in Express automatic code
    
    // Required by Add-in Express - do not modify
    // the methods within this region
    
    [System.Runtime.InteropServices.GuidAttribute("126F57CF-2B9E-4C5A-A7D6-CABF2D7CBF22")]
    [System.Runtime.InteropServices.ProgId("BranoVio.AddinModule")]
    public partial class AddinModule : AddinExpress.MSO.ADXAddinModule {
        private AddinExpress.OL.ADXOlFormsManager adxOlFormsManager1;
        
        private AddinExpress.OL.ADXOlFormsCollectionItem mainControl;
        
        private AddinExpress.OL.ADXOlFormsCollectionItem mailInspector;
        
        private AddinExpress.OL.ADXOlFormsCollectionItem contactInspector;
        
        private System.ComponentModel.IContainer components;
        
        public AddinModule() : 
                base() {
            System.Windows.Forms.Application.EnableVisualStyles();
            InitializeComponent();
            this.RegisterForAllUsers = true;
        }
        
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.adxOlFormsManager1 = new AddinExpress.OL.ADXOlFormsManager(this.components);
            this.mainControl = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.mailInspector = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            this.contactInspector = new AddinExpress.OL.ADXOlFormsCollectionItem(this.components);
            // 
            // adxOlFormsManager1
            // 
            this.adxOlFormsManager1.Items.Add(this.mainControl);
            this.adxOlFormsManager1.Items.Add(this.mailInspector);
            this.adxOlFormsManager1.Items.Add(this.contactInspector);
            this.adxOlFormsManager1.SetOwner(this);
            // 
            // mainControl
            // 
            this.mainControl.AlwaysShowHeader = true;
            this.mainControl.Cached = AddinExpress.OL.ADXOlCachingStrategy.CacheAll;
            this.mainControl.ExplorerAllowedDropRegions = AddinExpress.OL.ADXOlExplorerAllowedDropRegions.BottomDock;
            this.mainControl.ExplorerItemTypes = AddinExpress.OL.ADXOlExplorerItemTypes.Mail;
            this.mainControl.ExplorerLayout = AddinExpress.OL.ADXOlExplorerLayout.BottomPane;
            this.mainControl.FormClassName = "BranoVio.CyterenForm";
            this.mainControl.UseOfficeThemeForBackground = true;
            // 
            // mailInspector
            // 
            this.mailInspector.AlwaysShowHeader = true;
            this.mailInspector.FormClassName = "BranoVio.InspectorForm";
            this.mailInspector.InspectorAllowedDropRegions = AddinExpress.OL.ADXOlInspectorAllowedDropRegions.Body;
            this.mailInspector.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.MailSend;
            this.mailInspector.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.TopPane;
            this.mailInspector.InspectorMode = AddinExpress.OL.ADXOlInspectorMode.ReadMode;
            this.mailInspector.UseOfficeThemeForBackground = true;
            // 
            // contactInspector
            // 
            this.contactInspector.AlwaysShowHeader = true;
            this.contactInspector.FormClassName = "BranoVio.InspectorForm";
            this.contactInspector.InspectorAllowedDropRegions = AddinExpress.OL.ADXOlInspectorAllowedDropRegions.Body;
            this.contactInspector.InspectorItemTypes = AddinExpress.OL.ADXOlInspectorItemTypes.Contact;
            this.contactInspector.InspectorLayout = AddinExpress.OL.ADXOlInspectorLayout.TopPane;
            this.contactInspector.UseOfficeThemeForBackground = true;
            // 
            // AddinModule
            // 
            this.AddinName = "BranoVio";
            this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
            this.AddinInitialize += AddinModule_AddinInitialize;
        }
        
        public override System.ComponentModel.IContainer GetContainer() {
            if ((components == null)) {
                components = new System.ComponentModel.Container();
            }
            return components;
        }
        
        [System.Runtime.InteropServices.ComRegisterFunction()]
        public static void AddinRegister(System.Type t) {
            AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
        }
        
        [System.Runtime.InteropServices.ComUnregisterFunction()]
        public static void AddinUnregister(System.Type t) {
            AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
        }
        
        public override void UninstallControls() {
            base.UninstallControls();
        }
    }
    #endregion
}
