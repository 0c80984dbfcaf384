/*
 * Declares native bindings to the "carte" library, the "p7" library, the C runtime and a few
 * Windows calls, and adds managed helpers on top of them. The "carte" entry points come in three
 * parallel families, SAM, CHIFA and CF_CHIFA, which share operation names and differ mainly in
 * parameters. The French-named methods forward unchanged to English-named methods kept elsewhere
 * in the class. TlvGetTagIndex, RecordCheckSyntaxTlv and FciParseTlv walk raw tag-length-value
 * buffers: 2-byte tags and big-endian 2-byte lengths for TLV, 1-byte tags and lengths for FCI. The
 * shared PTPinVerified flag is set by SetPTPinStatus and cleared by DeactivateSession when a
 * kind-1 session ends.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// Native bindings: every call returns its status as uint except the C runtime and Windows
	/// helpers, which keep their own return types. Windows APIs use StdCall, the card libraries and
	/// the CRT use Cdecl.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_GetCardStatus(uint* status);

	/// <summary>
	/// Same shape as SAM_GetCardStatus: the caller owns the storage for one uint, and the library
	/// writes the status into it through the pointer.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_GetCardStatus(uint* status);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_GetCardStatus(uint* status);

	/// <summary>
	/// Unlike the card calls, every length here is a uint, so buffers are not capped at 255 bytes.
	/// signatureLen is the only length passed by address, so its value can be read back after the
	/// call. detached is marshalled as a single byte.
	/// </summary>
	[DllImport("p7", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint P7_TokenSign(byte* data, uint dataLen, byte* signature, uint* signatureLen, byte* certificate, uint certificateLen, sbyte* label, sbyte* pin, [MarshalAs(UnmanagedType.U1)] bool detached, byte* content, uint contentLen, int options);

	/// <summary>
	/// Takes no session handle, so it acts on whatever session the library holds for this family
	/// after CF_CHIFA_OpenSession.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CF_CHIFA_CloseSession();

	/// <summary>
	/// readerName is a narrow sbyte string, so a managed reader name must be converted to bytes
	/// first, for example with WideCharToMultiByte.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_OpenSession(sbyte* readerName);

	/// <summary>
	/// Both paths are narrow sbyte strings; flags is passed through as a plain int.
	/// </summary>
	[DllImport("p7", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint P7_EngineLoad(sbyte* enginePath, sbyte* configPath, int flags);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint SAM_CloseSession();

	/// <summary>
	/// Opens the SAM family's session; SAM_CloseSession takes no handle and closes it again.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_OpenSession(sbyte* readerName);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CHIFA_CloseSession();

	/// <summary>
	/// Ini-file access and Unicode conversion use the ANSI (A) variants, so strings passed here
	/// must be narrow byte strings.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int WritePrivateProfileStringA(sbyte* appName, sbyte* keyName, sbyte* value, sbyte* fileName);

	/// <summary>
	/// Pairs with CHIFA_CloseSession, which takes no handle.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_OpenSession(sbyte* readerName);

	/// <summary>
	/// Compares at most count bytes and stops early at a terminating zero byte. Only the sign of
	/// the result is meaningful: 0 means equal over the compared range.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int strncmp(sbyte* first, sbyte* second, uint count);

	/// <summary>
	/// Unlike memcpy, the regions may overlap. It returns destination. count is a uint, so a single
	/// move is limited to 32-bit sizes.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern void* memmove(void* destination, void* source, uint count);

	/// <summary>
	/// Takes and returns an int, so callers narrow the result back to a byte. The C rules limit the
	/// input to EOF or values representable as unsigned char.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern int toupper(int character);

	/// <summary>
	/// Standard Win32 behaviour applies. With multiByteLength 0 it returns the number of bytes
	/// needed and writes nothing. With wideLength -1 it converts up to and including the
	/// terminating null. It returns 0 on failure, and SetLastError keeps the error code readable
	/// through Marshal.GetLastWin32Error.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int WideCharToMultiByte(uint codePage, uint flags, char* wideString, int wideLength, sbyte* multiByteString, int multiByteLength, sbyte* defaultChar, int* usedDefaultChar);

	/// <summary>
	/// The PIN travels as raw bytes with a byte-sized length, so a PIN can be at most 255 bytes.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_Verify(byte pinReference, byte* pin, byte pinLen);

	/// <summary>
	/// Takes no PIN buffer at all, unlike CF_CHIFA_Verify, so on this path no PIN bytes pass
	/// through this process's memory.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CF_CHIFA_PinPadVerify();

	/// <summary>
	/// Lock, unlock and activate share one shape: a data buffer plus a byte length, capping the
	/// data at 255 bytes.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_UnlockCard(byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_LockCard(byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_ActivateCard(byte* data, byte dataLen);

	/// <summary>
	/// Both the invoice and the signature buffer are capped at 255 bytes. The signature length is
	/// passed by value, so the caller fixes the signature size up front. Unlike CHIFA_SignInvoice,
	/// no key id is passed.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_SignInvoice(byte* invoice, byte invoiceLen, byte* signature, byte signatureLen);

	/// <summary>
	/// Appends to the record file named by fileId; each record is at most 255 bytes.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_AppendRecord(byte fileId, byte* record, byte recordLen);

	/// <summary>
	/// offset can address up to 65535, but each call writes at most 255 bytes. Writing 600 bytes
	/// therefore takes three calls, at offsets 0, 255 and 510.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_UpdateBinary(byte fileId, ushort offset, byte* data, byte dataLen);

	/// <summary>
	/// Takes only a starting offset, with no file id and no length.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CF_CHIFA_EraseBinary(ushort offset);

	/// <summary>
	/// recordLen is passed by address, so the record's actual length can be read back after the
	/// call, unlike CF_CHIFA_ReadBinary, whose length is passed by value.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_ReadRecord(byte fileId, byte recordNumber, byte* record, byte* recordLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_DES2VerifyMutualAuth(byte* cryptogram, byte cryptogramLen);

	/// <summary>
	/// Takes a key id plus separate input and output buffers, each with its own byte length.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_MutualAuthenticate(byte keyId, byte* input, byte inputLen, byte* output, byte outputLen);

	/// <summary>
	/// Same input/output buffer shape as CF_CHIFA_MutualAuthenticate, without a key id.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_DES2InitMutualAuth(byte* input, byte inputLen, byte* output, byte outputLen);

	/// <summary>
	/// The parameter shapes line up: CF_CHIFA_GetChallenge fills a challenge buffer,
	/// SAM_DES2PrepExtAuth takes a challenge and fills a cryptogram, and this call takes a
	/// cryptogram with a key id.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_ExternalAuthenticate(byte keyId, byte* cryptogram, byte cryptogramLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_DES2PrepExtAuth(byte* challenge, byte challengeLen, byte* cryptogram, byte cryptogramLen);

	/// <summary>
	/// The caller chooses the challenge length and provides a buffer of at least that size.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_GetChallenge(byte* challenge, byte challengeLen);

	/// <summary>
	/// Same shape as CF_CHIFA_Verify; pinReference picks the PIN on the card.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_Verify(byte pinReference, byte* pin, byte pinLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CHIFA_PinPadVerify();

	/// <summary>
	/// Unlike CHIFA_PinPadResetRetryCounter, this variant names the PIN through pinReference.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_ResetRetryCounter(byte pinReference, byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_PinPadResetRetryCounter(byte* data, byte dataLen);

	/// <summary>
	/// This is the wide variant, so text and caption must be null-terminated UTF-16. A null hWnd
	/// gives the box no owner window. The return value is the id of the pressed button, or 0 on
	/// failure.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int MessageBoxW(HWND__* hWnd, char* text, char* caption, uint type);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_UnlockCard(byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_LockCard(byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_ActivateCard(byte* data, byte dataLen);

	/// <summary>
	/// Unlike CF_CHIFA_SignInvoice, this variant takes a key id as its first argument.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_SignInvoice(byte keyId, byte* invoice, byte invoiceLen, byte* signature, byte signatureLen);

	/// <summary>
	/// Exists only in the CHIFA family here. It writes a given record number, with mode passed
	/// through unchanged.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_WriteRecord(byte fileId, byte recordNumber, byte mode, byte* record, byte recordLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_AppendRecord(byte fileId, byte* record, byte recordLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_UpdateBinary(byte fileId, ushort offset, byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern uint CHIFA_EraseBinary(ushort offset);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_ReadRecord(byte fileId, byte recordNumber, byte* record, byte* recordLen);

	/// <summary>
	/// dataLen is passed by address here, whereas CF_CHIFA_ReadBinary and SAM_ReadBinary take it by
	/// value.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_ReadBinary(ushort offset, byte* data, byte* dataLen);

	/// <summary>
	/// Unlike CF_CHIFA_SelectFile, this variant returns a response buffer whose length comes back
	/// through responseLen.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_SelectFile(byte selectionMode, byte options, byte* fileId, byte fileIdLen, byte* response, byte* responseLen);

	/// <summary>
	/// Takes a single data buffer and no output buffer, so any result can only come back through
	/// data itself. The same holds for SAM_AESDiversifyAndEncrypt and SAM_AESDiversify.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_AESDiversifyAndDecrypt(byte* diversifier, byte diversifierLen, byte* data, byte dataLen);

	/// <summary>
	/// The challenge goes in and the response comes out; both are capped at 255 bytes.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_InternalAuthenticate(byte keyId, byte* challenge, byte challengeLen, byte* response, byte responseLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_ExternalAuthenticate(byte keyId, byte* cryptogram, byte cryptogramLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_AESDiversifyAndEncrypt(byte* diversifier, byte diversifierLen, byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_GetChallenge(byte* challenge, byte challengeLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_AESDiversify(byte* diversifier, byte diversifierLen, byte* data, byte dataLen);

	/// <summary>
	/// The SAM family's verify takes no pinReference, unlike both CHIFA variants.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_Verify(byte* pin, byte pinLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_SelectKey(byte keyId, byte* data, byte dataLen);

	/// <summary>
	/// Reads from offset into a caller buffer whose size is given by value.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_ReadBinary(ushort offset, byte* data, byte dataLen);

	/// <summary>
	/// The response length is passed by address, so it can be read back after the call.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_Select(byte* fileId, byte fileIdLen, byte* response, byte* responseLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_ResetRetryCounter(byte* data, byte dataLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_GetChallenge(byte* challenge, byte challengeLen);

	/// <summary>
	/// Copies three connection values out as 32-bit uints into storage the caller provides. The
	/// CHIFA and SAM variants below have the same shape.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_GetConnHandles(uint* context, uint* card, uint* protocol);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_GetConnHandles(uint* context, uint* card, uint* protocol);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_GetConnHandles(uint* context, uint* card, uint* protocol);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_ReadBinary(ushort offset, byte* data, byte dataLen);

	/// <summary>
	/// Returns two values: a 32-bit error code and a 16-bit card status word. The status word
	/// matches the 2-byte SW1 SW2 status word of ISO 7816 responses.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_GetLastError(uint* error, ushort* statusWord);

	/// <summary>
	/// Unlike CHIFA_SelectFile, this variant returns no response data.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CF_CHIFA_SelectFile(byte selectionMode, byte options, byte* fileId, byte fileIdLen);

	/// <summary>
	/// The caller sizes the buffer, up to 255 bytes, and passes that size by value.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_GetChipSerialNumber(byte* serialNumber, byte serialNumberLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_GetLastError(uint* error, ushort* statusWord);

	/// <summary>
	/// The application id goes in with a byte length; the response buffer's size is fixed by the
	/// caller.
	/// </summary>
	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint CHIFA_SelectApplication(byte* aid, byte aidLen, byte* response, byte responseLen);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_GetLastError(uint* error, ushort* statusWord);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_SelectApplication(byte* aid, byte aidLen, byte* response, byte responseLen);

	/// <summary>
	/// Returns the number of bytes written, excluding the terminating null. It returns 0 when the
	/// formatted text does not fit in size, in which case the buffer contents are indeterminate.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint strftime(sbyte* buffer, uint size, sbyte* format, tm* time);

	/// <summary>
	/// Fills result from the 64-bit time pointed to by time. It returns 0 on success or an errno
	/// value on failure, without throwing.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern int _localtime64_s(tm* result, long* time);

	/// <summary>
	/// Returns seconds since 1970-01-01 UTC and also stores that value through time when the
	/// pointer is not null.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern long _time64(long* time);

	[DllImport("carte", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SAM_GetChipSerialNumber(byte* serialNumber, byte serialNumberLen);

	/// <summary>
	/// Copies the value, or defaultValue when the key is missing, into returnedString. It returns
	/// the number of characters copied, excluding the null. A value that does not fit is truncated,
	/// and size - 1 is returned.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint GetPrivateProfileStringA(sbyte* appName, sbyte* keyName, sbyte* defaultValue, sbyte* returnedString, uint size, sbyte* fileName);

	/// <summary>
	/// Blocks the calling thread for the given milliseconds; 0 only yields the rest of the time
	/// slice.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal static extern void Sleep(uint milliseconds);

	/// <summary>
	/// The French-named entry points below forward their arguments unchanged and return the
	/// callee's status as is.
	/// </summary>
	internal static unsafe uint OuvrirSession(DRASALIX_TYPE_SESSION typeSession, void** session)
	{
		// session is passed by address, so OpenSession can store a handle there; FermerSession and
		// the other entry points take that handle as a plain void*.
		return OpenSession(typeSession, session);
	}

	internal static unsafe uint FermerSession(void* session)
	{
		return CloseSession(session);
	}

	internal static unsafe uint UpdateDFD(void* session, sbyte* profile, sbyte* response)
	{
		// Always returns 65535 without touching the session or the buffers.
		return 65535U;
	}

	internal static unsafe uint MiseAJourDFD(void* session, sbyte* profile, sbyte* response)
	{
		// Always returns 65535 without touching the session or the buffers.
		return 65535U;
	}

	internal static unsafe uint LireDonneeAS(void* session, sbyte* label, void* valeur, uint* longueur, DRASALIX_TYPE_DONNEE* type)
	{
		// valeur, longueur and type are passed straight through, so ReadDataAS decides how they
		// are filled.
		return ReadDataAS(session, label, valeur, longueur, type);
	}

	internal static unsafe uint PreparerMajDonneeAS(void* session, sbyte* label, void* valeur, uint longueur)
	{
		// The value goes through as an untyped pointer with an explicit byte count.
		return PrepareDataUpdateAS(session, label, valeur, longueur);
	}

	internal static unsafe uint ExecuteDataUpdateAS(void* session)
	{
		// Always reports 0 and performs no update.
		return 0U;
	}

	internal static unsafe uint ExecuterMajDonneesAS(void* session)
	{
		// Always reports 0 and performs no update.
		return 0U;
	}

	internal static unsafe uint LireDonneePS(void* session, sbyte* label, void* valeur, uint* longueur, DRASALIX_TYPE_DONNEE* type)
	{
		return ReadDataPS(session, label, valeur, longueur, type);
	}

	internal static unsafe uint GetDataType(sbyte* label, DRASALIX_TYPE_DONNEE* type)
	{
		// Empty or null label yields 2; a label whose type cannot be resolved yields 37; success
		// yields 0.
		if (label != null && *label != 0)
		{
			int result;
			// GetLabelType fills type, so callers should rely on type only when the method returns
			// 0.
			if (!GetLabelType(label, type))
			{
				result = (int)APICNAS.CodeRetour.TypeDRASALIX;
			}
			else
			{
				result = 0;
			}
			return (uint)result;
		}
		// Reached when label is null or starts with a zero byte. The null check runs first in the
		// && condition, so a null label is never dereferenced.
		return (uint)APICNAS.CodeRetour.ParamNonDRASALIX;
	}

	/// <summary>
	/// Same results as GetDataType: 2 for a null or empty label, 37 for an unknown label, 0
	/// otherwise.
	/// </summary>
	internal static unsafe uint RecupererTypeDonnee(sbyte* label, DRASALIX_TYPE_DONNEE* type)
	{
		uint result;
		// Checks for null before reading the first byte; a label holding only the terminator
		// counts as empty.
		if (label != null && *label != 0)
		{
			int num;
			if (!GetLabelType(label, type))
			{
				num = (int)APICNAS.CodeRetour.TypeDRASALIX;
			}
			else
			{
				num = 0;
			}
			result = (uint)num;
		}
		else
		{
			result = (uint)APICNAS.CodeRetour.ParamNonDRASALIX;
		}
		return result;
	}

	internal static unsafe uint ConvertirCode(sbyte* label, void* valeur, uint longValeur, char* description, uint* longDesc)
	{
		// valeur and longValeur describe the input. description is a UTF-16 buffer whose length
		// goes through longDesc.
		return ConvertCode(label, valeur, longValeur, description, longDesc);
	}

	internal static unsafe uint SignerEtHistoriserFacture(void* session, byte* facture, uint longueur, sbyte* beneficiaire, DRASALIX_PARAMS_FACTURE* @params, int sensibilite)
	{
		// Every argument, including the sensitivity int, reaches SignAndLogInvoice unchanged.
		return SignAndLogInvoice(session, facture, longueur, beneficiaire, @params, sensibilite);
	}

	internal static unsafe uint SignerDocument(void* session, byte* document, uint longueur, int chiffrement)
	{
		return SignDocument(session, document, longueur, chiffrement);
	}

	internal static unsafe uint ActiverCarteAS(void* session)
	{
		return ActivateCardAS(session);
	}

	internal static unsafe uint BloquerCarteAS(void* session, int motif)
	{
		return LockCardAS(session, motif);
	}

	internal static unsafe uint DebloquerCarteAS(void* session, char* piece)
	{
		return UnlockCardAS(session, piece);
	}

	internal static unsafe uint DebloquerPINAS(void* session)
	{
		return UnblockPINAS(session);
	}

	internal static unsafe uint DepresenterPINPS(void* session)
	{
		return LogoutPINPS(session);
	}

	internal static uint EstPresentAS()
	{
		return IsPresentAS();
	}

	internal static uint EstPresentPS()
	{
		return IsPresentPS();
	}

	/// <summary>
	/// Searches the children of one outer TLV entry for a 2-byte tag and writes the child's offset
	/// into index. Example: with dataLen 16, bytes 30 00 00 0C then 1F 02 00 02 AA BB, the outer
	/// length is 12 and end is 16. The child at offset 4 has tag 1F02 and length 2, so next is 10.
	/// Searching for 0x1F02 therefore returns true with index 4.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool TlvGetTagIndex(byte* data, ushort dataLen, ushort tag, ushort* index)
	{
		// Returns false when data is null or shorter than the 4-byte header of the enclosing entry
		// (2-byte tag, 2-byte big-endian length), so index is only written on success.
		if (data == null || dataLen < 4)
		{
			return false;
		}
		// Outer length is big-endian in bytes 2 and 3; for example 0x01 0x2C gives 300, so the
		// children run from offset 4 to 304.
		ushort length = (ushort)(data[2] << 8 | data[3]);
		// The scan starts at the first child, so the outer entry's own tag in bytes 0 and 1 is
		// never compared and cannot match.
		ushort offset = 4;
		// end is an int, so an outer length of 65535 plus 4 gives 65539 instead of wrapping.
		int end = length + 4;
		// The scan end is clamped to dataLen so a declared length larger than the buffer cannot
		// walk past it.
		if (end > dataLen)
		{
			end = dataLen;
		}
		// With an outer length of 0, or dataLen exactly 4, end is 4 and no child is examined.
		if (4 < end)
		{
			// The high tag byte is computed once outside the loop; the low byte is compared
			// through a byte cast.
			byte tagHigh = (byte)(tag >> 8);
			do
			{
				// Each child needs its own 4-byte header inside the scanned range; a trailing
				// fragment shorter than that ends the search.
				if (offset + 4 > end)
				{
					break;
				}
				// Reading entry[0] to entry[3] stays in bounds, because offset + 4 <= end <=
				// dataLen at this point.
				byte* entry = data + offset;
				// Next child starts after this child's 4-byte header and its big-endian value
				// length; for example a child at offset 4 with length 10 puts the next child at
				// 18.
				int next = offset + (entry[2] << 8 | entry[3]) + 4;
				// Both tag bytes must match, high byte first, so tag 0x1F02 matches entry bytes
				// 0x1F then 0x02.
				if (entry[0] == tagHigh && entry[1] == (byte)tag)
				{
					// A matching child whose value would run past dataLen is reported as not found
					// rather than returning an index to a truncated value.
					if (next > dataLen)
					{
						return false;
					}
					*index = offset;
					// index is the offset of the child's tag byte within data; the child's value
					// begins 4 bytes later.
					return true;
				}
				// Stops when the next child would start at or beyond the end; this also ends the
				// loop if a length wraps the offset.
				if (next >= end)
				{
					break;
				}
				// The narrowing to ushort keeps the value, because next < end <= dataLen, and
				// dataLen is at most 65535.
				offset = (ushort)next;
			}
			while (offset < end);
		}
		// No child in the scanned range carries the tag, and index is left as it was.
		return false;
	}

	internal static void SetPTPinStatus([MarshalAs(UnmanagedType.U1)] bool b)
	{
		// Sets the process-wide flag that DeactivateSession later keeps or clears.
		PTPinVerified = b;
	}

	/// <summary>
	/// Only EF id 33 returns true; every other id, including 0, returns false.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static bool dontCacheEF(ushort efId)
	{
		return efId == 33;
	}

	/// <summary>
	/// Returns 1 for the card kind detected by isJavaSamCard, else 0; the values 1, 2 and 3 across
	/// these three helpers keep the card kinds distinct.
	/// </summary>
	internal unsafe static int GetInsertedSamCardType(byte* sn, byte* snLen)
	{
		int result;
		// sn and snLen go straight to isJavaSamCard; this method neither reads nor changes them.
		if (!isJavaSamCard(sn, snLen))
		{
			result = 0;
		}
		else
		{
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// Returns 2 when isJavaChifaCard matches, else 0.
	/// </summary>
	internal unsafe static int GetInsertedChifaCardType(byte* sn, byte* snLen)
	{
		int result;
		if (!isJavaChifaCard(sn, snLen))
		{
			result = 0;
		}
		else
		{
			result = 2;
		}
		return result;
	}

	/// <summary>
	/// Returns 3 when isCfChifaCard matches, else 0.
	/// </summary>
	internal unsafe static int GetInsertedCfChifaCardType(byte* sn, byte* snLen)
	{
		int result;
		if (!isCfChifaCard(sn, snLen))
		{
			result = 0;
		}
		else
		{
			result = 3;
		}
		return result;
	}

	/// <summary>
	/// Works on raw offsets rather than named members. Bytes 5 to 7 and anything past offset 20 are
	/// left unchanged. cs is dereferenced unconditionally, so it must not be null.
	/// </summary>
	internal unsafe static void DeactivateSession(CardSession* cs)
	{
		// Leaving a session of kind 1 clears the shared PTPinVerified flag, and the flag is kept
		// for every other kind, so the verified state is tied to that session kind.
		if (*(int*)cs == 1)
		{
			// The kind is read before the reset below; read after it, the kind would always be 0
			// and the flag would never clear.
			PTPinVerified = false;
		}
		// Resets the session in place: the int at offset 0, the three ints at 8, 12 and 16, and
		// the byte at 4 are zeroed, so the struct must be at least 20 bytes.
		*(int*)cs = 0;
		*(int*)((byte*)cs + 8) = 0;
		*(int*)((byte*)cs + 12) = 0;
		*(int*)((byte*)cs + 16) = 0;
		*((sbyte*)cs + 4) = 0;
	}

	/// <summary>
	/// Only bytes 2 and 3 are read. The tag bytes and the value contents are not checked, only the
	/// total size.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool RecordCheckSyntaxTlv(byte* pbData, uint dwLen)
	{
		// Accepts a record only when its declared big-endian length plus the 4-byte header equals
		// dwLen exactly; for example length 12 requires dwLen 16. The caller must supply at least
		// 4 bytes, since no length check precedes the reads.
		return (short)(pbData[2] << 8 | pbData[3]) + 4 == (int)dwLen;
	}

	/// <summary>
	/// Finds the first element with a 1-byte tag in an FCI block and reports where its value starts
	/// and how long it is. Example: fci 6F 08 82 01 11 83 02 22 33 00, with fciLen 10, searching
	/// for 83. Length 8 gives end 8. Offset 2 holds tag 82, so the scan skips to 2 + 1 + 2 = 5. Tag
	/// 83 is at offset 5, so valueIndex is 7 and valueLen is 2.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool FciParseTlv(byte* fci, byte fciLen, byte tag, byte* valueIndex, byte* valueLen)
	{
		// FCI uses a 1-byte tag and 1-byte length; the whole block must be exactly length + 2
		// bytes, otherwise parsing is refused.
		byte length = fci[1];
		// fci[1] is read before any check, so the buffer needs at least 2 bytes. length + 2 is an
		// int, and fciLen is at most 255, so declared lengths of 254 or 255 are always refused.
		if (length + 2 != fciLen)
		{
			return false;
		}
		int offset = 2;
		// The loop bound is the declared length, not length + 2, so the last bytes of the block
		// are not examined as a tag start.
		int end = length;
		// A declared length of 2 or less returns false without examining any element.
		if (2 < end)
		{
			do
			{
				// On a match, valueIndex points past the tag and length bytes; for example a tag
				// at offset 2 yields valueIndex 4 and valueLen from byte 3.
				if (fci[offset] == tag)
				{
					*valueIndex = (byte)(offset + 2);
					*valueLen = fci[offset + 1];
					return true;
				}
				// Skips this element's value plus its 2-byte header; offsets are int, but
				// valueIndex is narrowed to byte on return.
				offset = fci[offset + 1] + offset + 2;
			}
			while (offset < end);
		}
		// No element in the scanned range carries the tag; valueIndex and valueLen are left as
		// they were.
		return false;
	}

	internal unsafe static uint CfChifaUnblockPin(byte* serialNumber, byte serialNumberLen)
	{
		// Always returns 65535 and ignores the serial number.
		return 65535U;
	}

	internal unsafe static int MessageBox(HWND__* hWnd, char* lpText, char* lpCaption, uint uType)
	{
		// The caller's UTF-16 text and caption pointers go through unchanged, along with the uType
		// flags.
		return MessageBoxW(hWnd, lpText, lpCaption, uType);
	}
}
