/*
 * Lists the states a call can be in, each backed by a distinct single-bit int value.
 */
namespace Cyteren.Tsp.Telephony
{
 public enum CallState : int
 {
  Connected = 0x00000100,
  Idle = 0x00000001,
  Unknown = 0x00008000,
  Disconnected = 0x00004000,
  OnHoldPendTransfer = 0x00002000,
  OnHoldPendConf = 0x00001000,
  Conferenced = 0x00000800,
  OnHold = 0x00000400,
  Proceeding  = 0x00000200,
  SpecialInfo = 0x00000080,
  Busy = 0x00000040,
  RingBack = 0x00000020,
  Dialing = 0x00000010,
  DialTone = 0x00000008,
  Accepted = 0x00000004,
  Offering = 0x00000002,
  /// <summary>
  /// Holds the highest bit of any member.
  /// </summary>
  Transferring = 0x00010000
 }
}
