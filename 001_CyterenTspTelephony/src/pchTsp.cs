/*
 * Declares opaque fixed-size value types with no public members: seven 4-byte types wrapping an
 * int, and four 8-byte types plus one in a nested namespace wrapping a long. Each declared size
 * equals the size of its one private field, so the layout adds no padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HDRVCALL__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HDRVLINE__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HPROVIDER__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HTAPICALL__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HTAPILINE__
{
  private int value;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HTAPIPHONE__
{
  private int value;
}

/// <summary>
/// Eight bytes, twice the size of the int-backed types above.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OpaqueHandleFour
{
  private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OpaqueHandleTwo
{
  private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OpaqueHandleOne
{
  private long value;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct OpaqueHandleThree
{
  private long value;
}

namespace CrtImplementationDetails
{
  /// <summary>
  /// Code outside CrtImplementationDetails must qualify this type with that namespace.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 8)]
  internal struct LanguageSupport
  {
    private long value;
  }
}
