/*
 * Lets an object expose and set its MAPI entry and store ids as strings.
 */
namespace BranoVio.Model.Interfaces
{
    public interface IHaveMapiIds
    {
        string MapiEntryId { get; set; }
        string MapiStoreId { get; set; }
    }
}
