using System.Collections.Generic;

namespace BranoVio.Interop.Model
{
    /// <summary>
    /// A folder of the user's own stores, as chosen for the phone number cache. Equal by its
    /// entry and store id.
    /// </summary>
    public class PrivateFolder
    {
        public string EntryId { get; set; }
        public string StoreId { get; set; }
        public string Name { get; set; }
        public bool IsContactFolder { get; set; }
        public List<PrivateFolder> SubFolders { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as PrivateFolder;
            return other != null && EntryId == other.EntryId && StoreId == other.StoreId;
        }

        public override int GetHashCode()
        {
            return (EntryId ?? "").GetHashCode() ^ (StoreId ?? "").GetHashCode();
        }
    }
}
