namespace BranoVio.ViewModels.Settings
{
    /// <summary>A phone of the UCI.NET server to place calls from.</summary>
    public class PhoneViewModel
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }
}
