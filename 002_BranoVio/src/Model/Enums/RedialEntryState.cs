/*
 * Four call-log states combining inbound or outbound direction with ok or missed.
 */
namespace BranoVio.Model.Enums
{
    public enum RedialEntryState
    {
        InboundOk,
        InboundMissed,
        OutboundOk,
        OutboundMissed
    }
}
