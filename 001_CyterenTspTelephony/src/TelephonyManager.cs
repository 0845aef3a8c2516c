/*
 * Declares an opaque 48-byte value type with no members.
 */
using System.Runtime.InteropServices;

namespace Cyteren.Tsp.Telephony
{
 /// <summary>
 /// Size pads the layout past the single 8-byte field.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, Size = 48)]
 internal struct TelephonyManager
 {
  private long value;
 }
}
