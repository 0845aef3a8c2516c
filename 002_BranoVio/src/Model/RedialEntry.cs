using System;
using BranoVio.Model.Enums;

namespace BranoVio.Model
{
    /// <summary>One ended call in the call log.</summary>
    public class RedialEntry
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public DateTime Time { get; set; }
        public RedialEntryState State { get; set; }
    }
}
