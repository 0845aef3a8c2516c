using System.Collections.ObjectModel;
using BranoVio.Infrastructure;

namespace BranoVio.ViewModels.Settings
{
    /// <summary>A folder in the settings dialog's folder tree, with its check box.</summary>
    public class FolderViewModel : ViewModelBase
    {
        private bool _isSelected;

        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Name { get; set; }
        public bool IsContactFolder { get; set; }
        public SettingsViewModel ParentViewModel { get; set; }
        public ObservableCollection<FolderViewModel> SubFolders { get; set; }

        /// <summary>
        /// A change marks the dialog changed and is pushed through the subtree; while the tree is
        /// still being built, parent and subfolders are not set yet and nothing more happens.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                if (ParentViewModel != null)
                {
                    ParentViewModel.HasChanges = true;
                }
                UpdateRecursive();
                NotifyPropertyChanged(() => IsSelected);
            }
        }

        /// <summary>Gives every folder of the subtree this folder's IsSelected.</summary>
        public void UpdateRecursive()
        {
            if (SubFolders != null)
            {
                foreach (var subFolder in SubFolders)
                {
                    subFolder.IsSelected = IsSelected;
                }
            }
        }
    }
}
