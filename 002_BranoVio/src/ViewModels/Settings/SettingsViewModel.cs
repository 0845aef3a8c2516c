/*
 * Backs a settings dialog by loading the stored settings and EWS settings into bindable
 * properties, letting the user edit them, and writing them back. FromSettings builds the instance
 * and fills the simple values at once, then loads phones and the contact folder tree on a
 * background task. Edit setters raise HasChanges, which enables Apply. SaveSettings turns the
 * properties into Settings and EwsSettings and compares them with the ones held by
 * AddinModule.CurrentInstance to decide which caches and whether the Exchange controller must be
 * reinitialized. It then stores both and replaces the current ones; OK saves and then raises
 * RequestClose, while Cancel only raises it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cyteren.Ms.Outlook.Uci;
using BranoVio.Infrastructure;
using BranoVio.Interop;
using BranoVio.Interop.Model;
using BranoVio.Infrastructure.Config;
using BranoVio.Persistence;
using BranoVio.Infrastructure.Extensions;
using System.Collections.ObjectModel;
using Microsoft.Exchange.WebServices.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Linq.Expressions;

namespace BranoVio.ViewModels.Settings
{
    using Settings = BranoVio.Infrastructure.Config.Settings;
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised by OK after saving and by Cancel without saving; closing is left to whatever
        /// handler the view attaches.
        /// </summary>
        public event Action RequestClose;

        private string _countryCode;
        private string _areaCode;
        private int _internalNumberLength;
        private ObservableCollection<PhoneViewModel> _phones;
        private PhoneViewModel _selectedPhone;
        private int _maxCallLogEntries;
        private ObservableCollection<FolderViewModel> _folders;
        private ObservableCollection<string> _availablePhoneNumberFields;
        private ObservableCollection<string> _chosenPhoneNumberFields;
        private string _selectedAvailableField;
        private string _selectedChosenField;
        private RelayCommand _clearLogCommand;
        private RelayCommand _refreshPhoneNumberCacheCommand;
        private RelayCommand _chosePhoneNumberFieldCommand;
        private RelayCommand _removePhoneNumberFieldCommand;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _applyCommand;
        private AsyncDelegateCommand _checkGalCommand;
        /// <summary>
        /// This and the other service fields are assigned only in FromSettings' object initializer,
        /// so an instance made with the bare constructor has them null and commands using them need
        /// a FromSettings instance.
        /// </summary>
        private CallController _callController;
        private bool _hasChanges;
        private ExchangeVersion _ewsExchangeVersion;
        private string _ewsUser;
        private string _ewsUrl;
        private string _ewsPassword;
        private ExchangeController _exchangeController;
        private bool _usePhoneNumberNormalization;
        private PhoneNumberCache _phoneNumberCache;
        private MapiFolderCache _mapiFolderCache;
        private bool _isCallPopupEnabledForInternalIncomingCalls;
        private bool _isCallPopupEnabledForExternalIncomingCalls;
        /// <summary>
        /// Tri-state result of CheckGal: null before a check or while one runs, true when the
        /// directory lookup succeeded, false when it threw.
        /// </summary>
        private bool? _isGalValid;
        private String _versionNumber;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Left empty because FromSettings fills everything through an object initializer, which
        /// can reach the private service fields since it runs inside this class.
        /// </summary>
        public SettingsViewModel()
        {
            
        }

        public bool? IsGalValid
        {
            get { return _isGalValid; }
            // Does not touch HasChanges, because a check result is not a saved setting.
            set 
            {
                _isGalValid = value; 
                NotifyPropertyChanged(() => IsGalValid);
            }
        }

        public bool IsCallPopupEnabledForInternalIncomingCalls
        {
            get { return _isCallPopupEnabledForInternalIncomingCalls; }
            // Like the other edit properties, the setter marks HasChanges even when the value is
            // unchanged, so loading values in FromSettings sets it too and the load task clears it
            // again.
            set 
            { 
                _isCallPopupEnabledForInternalIncomingCalls = value;
                HasChanges = true;
                NotifyPropertyChanged(() => IsCallPopupEnabledForInternalIncomingCalls);
            }
        }

        public bool IsCallPopupEnabledForExternalIncomingCalls
        {
            get { return _isCallPopupEnabledForExternalIncomingCalls; }
            set
            {
                _isCallPopupEnabledForExternalIncomingCalls = value;
                HasChanges = true;
                NotifyPropertyChanged(() => IsCallPopupEnabledForExternalIncomingCalls);
            }
        }


        public bool UsePhoneNumberNormalization
        {
            get { return _usePhoneNumberNormalization; }
            set 
            { 
                _usePhoneNumberNormalization = value;
                HasChanges = true;
                NotifyPropertyChanged(() => UsePhoneNumberNormalization);
            }
        }

        /// <summary>
        /// Five fixed choices for the version picker; each enumeration yields new objects, so
        /// instances from two enumerations are not the same references.
        /// </summary>
        public IEnumerable<ExchangeVersionViewModel> ExchangeVersions
        {
            get 
            {
                yield return new ExchangeVersionViewModel()
                {
                    ExchangeVersion = ExchangeVersion.Exchange2007_SP1,
                    DisplayName = "Exchange 2007 SP1"
                };
                yield return new ExchangeVersionViewModel()
                {
                    ExchangeVersion = ExchangeVersion.Exchange2010,
                    DisplayName = "Exchange 2010"
                };
                yield return new ExchangeVersionViewModel()
                {
                    ExchangeVersion = ExchangeVersion.Exchange2010_SP1,
                    DisplayName = "Exchange 2010 SP1"
                };
                yield return new ExchangeVersionViewModel()
                {
                    ExchangeVersion = ExchangeVersion.Exchange2010_SP2,
                    DisplayName = "Exchange 2010 SP2"
                };
                yield return new ExchangeVersionViewModel()
                {
                    ExchangeVersion = ExchangeVersion.Exchange2013,
                    DisplayName = "Exchange 2013"
                };
            }
        }

        public string EwsPassword
        {
            get { return _ewsPassword; }
            // Holds the plain password in memory; it is encrypted only when ToEwsSettings builds
            // the stored form.
            set 
            { 
                _ewsPassword = value;
                HasChanges = true;
                NotifyPropertyChanged(() => EwsPassword);
            }
        }

        public string EwsUrl
        {
            get { return _ewsUrl; }
            set 
            { 
                _ewsUrl = value;
                HasChanges = true;
                NotifyPropertyChanged(() => EwsUrl);
            }
        }

        public string EwsUser
        {
            get { return _ewsUser; }
            set 
            { 
                _ewsUser = value;
                HasChanges = true;
                NotifyPropertyChanged(() => EwsUser);
            }
        }

        public ExchangeVersion EwsExchangeVersion
        {
            get { return _ewsExchangeVersion; }
            set 
            { 
                _ewsExchangeVersion = value;
                HasChanges = true;
                NotifyPropertyChanged(() => EwsExchangeVersion);
            }
        }

        /// <summary>
        /// Null until the load task in FromSettings assigns the folder tree.
        /// </summary>
        public ObservableCollection<FolderViewModel> Folders
        {
            get { return _folders; }
            set 
            { 
                _folders = value;
                NotifyPropertyChanged(() => Folders);
            }
        }

        public string CountryCode
        {
            get { return _countryCode; }
            set
            {
                _countryCode = value;
                HasChanges = true;
                NotifyPropertyChanged(() => CountryCode);
            }
        }
        
        public string AreaCode
        {
            get { return _areaCode; }
            set
            {
                _areaCode = value;
                HasChanges = true;
                NotifyPropertyChanged(() => AreaCode);
            }
        }

        /// <summary>
        /// Read by IsCacheRefreshNecessary, so changing it refreshes the phone number cache on save
        /// when normalization is on.
        /// </summary>
        public int InternalNumberLength
        {
            get { return _internalNumberLength; }
            set
            {
                _internalNumberLength = value;
                HasChanges = true;
                NotifyPropertyChanged(() => InternalNumberLength);
            }
        }

        public ObservableCollection<PhoneViewModel> Phones
        {
            get { return _phones; }
            set
            {
                _phones = value;
                NotifyPropertyChanged(() => Phones);
            }
        }

        /// <summary>
        /// Null when the stored PhoneId matched no listed phone; ToSettings then writes a null
        /// PhoneId.
        /// </summary>
        public PhoneViewModel SelectedPhone
        {
            get { return _selectedPhone; }
            set
            {
                _selectedPhone = value;
                HasChanges = true;
                NotifyPropertyChanged(() => SelectedPhone);
            }
        }

        public int MaxCallLogEntries
        {
            get { return _maxCallLogEntries; }
            set
            {
                _maxCallLogEntries = value;
                HasChanges = true;
                NotifyPropertyChanged(() => MaxCallLogEntries);
            }
        }

        /// <summary>
        /// Kept disjoint from ChosenPhoneNumberFields by the two move methods, which also mark
        /// HasChanges since these setters do not.
        /// </summary>
        public ObservableCollection<string> AvailablePhoneNumberFields
        {
            get { return _availablePhoneNumberFields; }
            set { _availablePhoneNumberFields = value; NotifyPropertyChanged(() => AvailablePhoneNumberFields); }
        }

        public string SelectedAvailableField
        {
            get { return _selectedAvailableField; }
            set { _selectedAvailableField = value; NotifyPropertyChanged(() => SelectedAvailableField); }
        }

        public string SelectedChosenField
        {
            get { return _selectedChosenField; }
            set { _selectedChosenField = value; NotifyPropertyChanged(() => SelectedChosenField); }
        }

        public ObservableCollection<string> ChosenPhoneNumberFields
        {
            get { return _chosenPhoneNumberFields; }
            set { _chosenPhoneNumberFields = value; NotifyPropertyChanged(() => ChosenPhoneNumberFields); }
        }




        /// <summary>
        /// Each command is created on the first get and cached, so every binding sees the same
        /// instance.
        /// </summary>
        public RelayCommand ClearLogCommand
        {
            get
            {
                return _clearLogCommand ?? (_clearLogCommand = new RelayCommand(_ => ClearLog()));
            }
        }

        /// <summary>
        /// Calls Initialize whatever UsePhoneNumberNormalization holds, unlike SaveSettings, which
        /// checks it first.
        /// </summary>
        public RelayCommand RefreshPhoneNumberCacheCommand
        {
            get
            {
                return _refreshPhoneNumberCacheCommand 
                    ?? (_refreshPhoneNumberCacheCommand = new RelayCommand(_ => _phoneNumberCache.Initialize()));
            }
        }

        public RelayCommand ChosePhoneNumberFieldCommand
        {
            get
            {
                return _chosePhoneNumberFieldCommand ?? (_chosePhoneNumberFieldCommand = new RelayCommand(_ => ChoosePhoneNumberField()));
            }
        }

        public RelayCommand RemovePhoneNumberFieldCommand
        {
            get
            {
                return _removePhoneNumberFieldCommand ?? (_removePhoneNumberFieldCommand = new RelayCommand(_ => RemovePhoneNumberField()));
            }
        }

        public RelayCommand OkCommand
        {
            get
            {
                // Saves before raising RequestClose so closing with OK never drops edits.
                return _okCommand ?? (_okCommand = new RelayCommand(_ => 
                    {
                        SaveSettings();
                        RequestClose();
                    }));
            }
        }

        public RelayCommand CancelCommand
        {
            get
            {
                // Closes without saving; unsaved edits remain only in this view model.
                return _cancelCommand ?? (_cancelCommand = new RelayCommand(_ => RequestClose()));
            }
        }

        public RelayCommand ApplyCommand
        {
            get
            {
                // CanExecute reads HasChanges, so Apply is disabled right after loading and after
                // each save.
                return _applyCommand ?? (_applyCommand = new RelayCommand(_ => SaveSettings(), 
                    _ => HasChanges));
            }
        }

        public AsyncDelegateCommand CheckGalCommand
        {
            get
            {
                return _checkGalCommand ?? (_checkGalCommand = new AsyncDelegateCommand(CheckGal));
            }
        }
        
        /// <summary>
        /// Set true by edit setters and field moves, false by SaveSettings and at the end of the
        /// load task.
        /// </summary>
        public bool HasChanges
        {
            get { return _hasChanges; }
            set { _hasChanges = value; NotifyPropertyChanged(() => HasChanges); }
        }

        /// <summary>
        /// Assigned from outside after construction; ClearLog depends on it.
        /// </summary>
        public RedialController RedialController { get; set; }

        public String VersionNumber
        {
            get { return _versionNumber; }
            set
            {
                _versionNumber = value;
                NotifyPropertyChanged(() => VersionNumber);
            }
        }

        /// <summary>
        /// Builds the new settings from the properties and compares them against
        /// AddinModule.CurrentInstance.Settings before those are replaced further down.
        /// </summary>
        private void SaveSettings()
        {
            var settings = ToSettings();
            // The folder cache is rebuilt only when the selected folders differ as sets;
            // reordering such as [A, B] to [B, A] counts as no change.
            if (!AreListsEqual(settings.SearchFolders, AddinModule.CurrentInstance.Settings.SearchFolders))
            {
                _mapiFolderCache.Initialize(settings.SearchFolders);
            }
            // Turning normalization off cancels any running cache build; with it on, the cache is
            // rebuilt only when one of its inputs changed.
            if (!settings.UsePhoneNumberNormalization)
            {
                _phoneNumberCache.CancelInitialization();
            }
            else if (IsCacheRefreshNecessary(AddinModule.CurrentInstance.Settings, settings))
            {
                _phoneNumberCache.Initialize();
            }
            var store = new SettingsStore();
            store.Store(settings);
            // Has to follow the comparisons above, which read the old settings from here.
            AddinModule.CurrentInstance.Settings = settings;
            // The call controller picks up the selected phone at once, which may be null.
            _callController.PhoneId = settings.PhoneId;

            // The EWS settings are written on every save, even when unchanged.
            var ewsSettings = ToEwsSettings();
            var ewsStore = new EwsSettingsStore();
            ewsStore.Store(ewsSettings);
            // The controller is reinitialized only when the EWS settings differ from the current
            // ones; the password comes from EwsPassword because the stored form carries an empty
            // Password and only the encrypted value.
            if (!ewsSettings.Equals(AddinModule.CurrentInstance.EwsSettings))
            {
                try
                {
                    _exchangeController.Initialize(ewsSettings.User, EwsPassword, ewsSettings.Url, ewsSettings.ExchangeVersion);
                }
                catch
                {
                    
                }
                AddinModule.CurrentInstance.EwsSettings = ewsSettings;

            }
            // Cleared last so Apply becomes disabled until the next edit.
            HasChanges = false;
        }

        /// <summary>
        /// True only when normalization is on and an input the cache depends on changed. With the
        /// same codes and normalization going from off to on, the off-to-on clause gives true. With
        /// both on and only CountryCode changing from 49 to 43, the first comparison gives true.
        /// </summary>
        private bool IsCacheRefreshNecessary(Settings oldSettings, Settings newSettings)
        {
            if (!newSettings.UsePhoneNumberNormalization)
                return false;
            return oldSettings.CountryCode != newSettings.CountryCode ||
                oldSettings.AreaCode != newSettings.AreaCode ||
                oldSettings.InternalNumberLength != newSettings.InternalNumberLength ||
                (!oldSettings.UsePhoneNumberNormalization && newSettings.UsePhoneNumberNormalization) || 
                    !AreListsEqual(oldSettings.SearchFolders, newSettings.SearchFolders) ||
                    !AreListsEqual(oldSettings.SearchFields, newSettings.SearchFields);
        }

        private bool AreListsEqual<T>(List<T> list1, List<T> list2)
        {
            // Equal when the counts match and every item of list1 occurs in list2, ignoring order:
            // [A, B] against [A, C] leaves B from Except, so they are not equal. Items match by
            // the element type's equality.
            return list1.Count == list2.Count && !list1.Except(list2).Any();
        }

        private void ClearLog()
        {
            // Reports how many entries were removed; exactly 1 gets the singular text, and 3 gives
            // the plural text starting with "3".
            int count = RedialController.Clear();
            var message = count == 1 ? "1 Eintrag gelöscht" : count + " Einträge gelöscht";
            MessageBox.Show(message, "Protokoll", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Tests the values as currently typed rather than the saved ones by reinitializing the
        /// shared Exchange controller with them, so that controller keeps these values until the
        /// next save or check.
        /// </summary>
        private void CheckGal()
        {
            IsGalValid = null;
            try
            {
                _exchangeController.Initialize(EwsUser, EwsPassword, EwsUrl, EwsExchangeVersion);
                // A ResolveName call limited to the directory; getting past it means both
                // connection and directory query worked.
                _exchangeController.ExchangeService.ResolveName("smtp:", ResolveNameSearchLocation.DirectoryOnly, true);
                IsGalValid = true;
            }
            catch(Exception e)
            {
                logger.ErrorException("Cannot connect to EWS", e);
                IsGalValid = false;
            }
        }

        /// <summary>
        /// Builds the view model in two stages: simple values and field lists now, phones and
        /// folders on a background task. It returns before that task finishes, so Phones,
        /// SelectedPhone and Folders start null.
        /// </summary>
        public static SettingsViewModel FromSettings(Settings settings, 
            EwsSettings ewsSettings, 
            CallController callController, 
            ExchangeController exchangeController,
            PhoneNumberCache phoneNumberCache,
            MapiFolderCache mapiFolderCache)
        {
            // The plain-text password. The encrypted form wins when present, and the plain
            // Password field is the fallback for settings stored without encryption.
            var ewsPassword = "";
            if (!string.IsNullOrEmpty(ewsSettings.EncryptedPassword))
                ewsPassword = PasswordEncryption.decrypt(ewsSettings.EncryptedPassword);
            else
                ewsPassword = ewsSettings.Password;
            var viewModel = new SettingsViewModel()
            {
                CountryCode = settings.CountryCode,
                UsePhoneNumberNormalization = settings.UsePhoneNumberNormalization,
                AreaCode = settings.AreaCode,
                MaxCallLogEntries = settings.MaxCallLogEntries,
                InternalNumberLength = settings.InternalNumberLength,
                EwsUser = ewsSettings.User,
                EwsUrl = ewsSettings.Url,
                EwsPassword = ewsPassword,
                EwsExchangeVersion = ewsSettings.ExchangeVersion,
                IsCallPopupEnabledForExternalIncomingCalls = settings.IsCallPopupEnabledForExternalIncomingCalls,
                IsCallPopupEnabledForInternalIncomingCalls = settings.IsCallPopupEnabledForInternalIncomingCalls,
                _callController = callController,
                _exchangeController = exchangeController,
                _phoneNumberCache = phoneNumberCache,
                _mapiFolderCache = mapiFolderCache,
                VersionNumber = FileVersionInfo.GetVersionInfo(typeof(MainControl).Assembly.Location).ProductVersion
            };
            // All fields are sorted once and then split by membership in settings.SearchFields, so
            // both lists start sorted. A stored search field that GetAllPhoneNumberFields no
            // longer returns is in neither list and drops out on the next save.
            var chosenAndAvailablePhoneNumberFields =
                ContactController.GetAllPhoneNumberFields()
                                    .OrderBy(x => x).ToArray();
            viewModel.ChosenPhoneNumberFields =
                    new ObservableCollection<string>(
                        chosenAndAvailablePhoneNumberFields.Where(x => settings.SearchFields.Contains(x)));
            viewModel.AvailablePhoneNumberFields =
                new ObservableCollection<string>(
                    chosenAndAvailablePhoneNumberFields.Where(x => !settings.SearchFields.Contains(x)));
            // Failures here are only logged; HasChanges then stays true from the initializer
            // setters, and Folders may stay null.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    viewModel.Phones =
                        new ObservableCollection<PhoneViewModel>(
                            callController.GetAllPhones()
                                .Select(x => new PhoneViewModel() { Id = x, DisplayName = x }));
                    // The selection is restored by Id; FirstOrDefault gives null when the stored
                    // phone is no longer listed.
                    viewModel.SelectedPhone = viewModel.Phones.FirstOrDefault(x => x.Id == settings.PhoneId);
                    var folderManager = new FolderManager(AddinModule.CurrentInstance.OutlookApp);
                    var folders = folderManager.GetPrivateContactsFolders();
                    // Selection is marked from the stored SearchFolders while the tree is mapped.
                    viewModel.Folders = MapFolders(folders, settings.SearchFolders, viewModel);
                    // UpdateRecursive runs only after the whole tree is built, for each folder
                    // that SelectDeep yields with IsSelected set.
                    foreach (var folder in viewModel.Folders.SelectDeep(x => x.SubFolders)
                        .Where(x => x.IsSelected))
                    {
                        folder.UpdateRecursive();
                    }
                    // Cleared because the initializer and the SelectedPhone setter marked changes
                    // although the user edited nothing.
                    viewModel.HasChanges = false;
                }
                catch (Exception e)
                {
                    logger.ErrorException("Cannot set all properties on viewmodel", e);
                }
            });
            return viewModel;
        }

        /// <summary>
        /// Mirrors the PrivateFolder tree recursively; a null SubFolders stays null rather than
        /// empty. IsSelected comes from searchFolders.Contains, so matching relies on PrivateFolder
        /// equality. Every node's ParentViewModel is the settings view model, not its parent
        /// folder.
        /// </summary>
        private static ObservableCollection<FolderViewModel> MapFolders(List<PrivateFolder> allFolders, List<PrivateFolder> searchFolders, 
            SettingsViewModel mainViewModel)
        {
            var viewModels = allFolders.Select(x => new FolderViewModel()
            {
                EntryId = x.EntryId,
                StoreId = x.StoreId,
                Name = x.Name,
                IsSelected = searchFolders.Contains(x),
                IsContactFolder = x.IsContactFolder,
                ParentViewModel = mainViewModel,
                SubFolders = x.SubFolders == null ? null : MapFolders(x.SubFolders.ToList(), searchFolders, mainViewModel)
            });
            return new ObservableCollection<FolderViewModel>(viewModels);
        }

        /// <summary>
        /// A snapshot of the current edits that needs Folders and ChosenPhoneNumberFields to be
        /// set. IsFirstRun is always false here. The selected folders that SelectDeep yields become
        /// new PrivateFolder entries without subfolders.
        /// </summary>
        private Settings ToSettings()
        {
            return new Settings()
            {
                AreaCode = AreaCode,
                CountryCode = CountryCode,
                InternalNumberLength = InternalNumberLength,
                IsFirstRun = false,
                MaxCallLogEntries = MaxCallLogEntries,
                PhoneId = SelectedPhone == null ? null : SelectedPhone.Id,
                SearchFields = ChosenPhoneNumberFields.ToList(),
                UsePhoneNumberNormalization = UsePhoneNumberNormalization,
                IsCallPopupEnabledForInternalIncomingCalls = IsCallPopupEnabledForInternalIncomingCalls,
                IsCallPopupEnabledForExternalIncomingCalls = IsCallPopupEnabledForExternalIncomingCalls,
                SearchFolders = Folders.SelectDeep(x => x.SubFolders).Where(x => x.IsSelected)
                    .Select(x => new PrivateFolder()
                    {
                        EntryId = x.EntryId,
                        StoreId = x.StoreId,
                        Name = x.Name,
                        IsContactFolder = x.IsContactFolder
                    }).ToList()
            };
        }

        /// <summary>
        /// Password is left empty and only the encrypted form is kept, which FromSettings prefers
        /// when loading.
        /// </summary>
        private EwsSettings ToEwsSettings()
        {
            return new EwsSettings()
            {
                ExchangeVersion = EwsExchangeVersion,
                Password = "",
                EncryptedPassword = PasswordEncryption.encrypt(EwsPassword),
                Url = EwsUrl,
                User = EwsUser
            };
        }

        /// <summary>
        /// Moves SelectedChosenField back to the available list. The field is added and the list
        /// rebuilt sorted, then the selection moves, and only then is it removed from the chosen
        /// list and cleared, because Remove still reads it. For example, chosen [Business, Mobile]
        /// with Mobile selected ends as [Business], with Mobile placed in sorted order among the
        /// available fields and selected. A null or stale selection fails the Contains check and
        /// nothing changes.
        /// </summary>
        private void RemovePhoneNumberField()
        {
            if (ChosenPhoneNumberFields.Contains(SelectedChosenField))
            {
                AvailablePhoneNumberFields.Add(SelectedChosenField);
                AvailablePhoneNumberFields = new ObservableCollection<string>(AvailablePhoneNumberFields.OrderBy(x => x));
                SelectedAvailableField = SelectedChosenField;
                ChosenPhoneNumberFields.Remove(SelectedChosenField);
                SelectedChosenField = null;
                HasChanges = true;
            }
        }

        /// <summary>
        /// Mirror of RemovePhoneNumberField in the other direction: the field joins the chosen
        /// list, which is rebuilt sorted. It is removed from the available list before
        /// SelectedAvailableField is cleared.
        /// </summary>
        private void ChoosePhoneNumberField()
        {
            if (AvailablePhoneNumberFields.Contains(SelectedAvailableField))
            {
                ChosenPhoneNumberFields.Add(SelectedAvailableField);
                ChosenPhoneNumberFields = new ObservableCollection<string>(ChosenPhoneNumberFields.OrderBy(x => x));
                SelectedChosenField = SelectedAvailableField;
                AvailablePhoneNumberFields.Remove(SelectedAvailableField);
                SelectedAvailableField = null;
                HasChanges = true;
            }
        }
    }
}
