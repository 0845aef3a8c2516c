using BranoVio.Model.Interfaces;

namespace BranoVio.Model
{
    /// <summary>A contact found in the phone number cache.</summary>
    public class ContactEntry : IHaveMapiIds
    {
        public string Name { get; set; }
        public string MapiEntryId { get; set; }
        public string MapiStoreId { get; set; }
    }
}
