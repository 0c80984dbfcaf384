using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Native types of the module. The session kinds match APICNAS.TypeSession member for member.
/// </summary>
internal enum DRASALIX_TYPE_SESSION
{
	AS,
	PS
}

internal enum DRASALIX_TYPE_DONNEE
{
}

[StructLayout(LayoutKind.Sequential)]
[NativeCppClass]
internal struct DRASALIX_PARAMS_FACTURE
{
}

/// <summary>
/// Card family (int at 0, the values of GetInserted*CardType), active flag (byte at 4) and three
/// ints at 8, 12 and 16, all cleared by DeactivateSession.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
internal struct CardSession
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
internal struct tm
{
}
