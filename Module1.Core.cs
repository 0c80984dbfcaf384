using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class Module1
{
	/// <summary>
	/// Window handle of the event form, set by its constructor.
	/// </summary>
	internal static int eventFormHandle;

	/// <summary>
	/// Process-wide flag: the professional's PIN has been presented.
	/// </summary>
	internal static bool PTPinVerified;

	// One CardSession per side, allocated on first use and kept for the process.
	private unsafe static CardSession* sessionAS;

	private unsafe static CardSession* sessionPS;

	// Subscribers: the window and the event of each side, and the poll started once.
	private static int wndAS;

	private static byte evenementAS;

	private static int wndPS;

	private static byte evenementPS;

	private static Thread poll;

	/// <summary>
	/// Zero-filled unmanaged block, released by delete.
	/// </summary>
	internal unsafe static void* @new(uint size)
	{
		byte* block = (byte*)Marshal.AllocHGlobal((int)size).ToPointer();
		for (uint i = 0; i < size; i++)
		{
			block[i] = 0;
		}
		return block;
	}

	internal unsafe static void delete(void* block)
	{
		Marshal.FreeHGlobal(new IntPtr(block));
	}

	/// <summary>
	/// The first byte of the chip serial number names the card family: 1, 2 or 3.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool isJavaSamCard(byte* sn, byte* snLen)
	{
		return *snLen != 0 && *sn == 1;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool isJavaChifaCard(byte* sn, byte* snLen)
	{
		return *snLen != 0 && *sn == 2;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static bool isCfChifaCard(byte* sn, byte* snLen)
	{
		return *snLen != 0 && *sn == 3;
	}

	/// <summary>
	/// Status 0 (no card) gives NoATRCNAS; a failing device call's code is returned as is.
	/// </summary>
	internal unsafe static uint IsPresentAS()
	{
		uint status;
		uint result = CHIFA_GetCardStatus(&status);
		if (result != 0)
		{
			return result;
		}
		return (status == 0) ? (uint)APICNAS.CodeRetour.NoATRCNAS : 0U;
	}

	internal unsafe static uint IsPresentPS()
	{
		uint status;
		uint result = SAM_GetCardStatus(&status);
		if (result != 0)
		{
			return result;
		}
		return (status == 0) ? (uint)APICNAS.CodeRetour.NoATRCPS : 0U;
	}

	/// <summary>
	/// Opens the reader of the asked side, checks the card family from its serial number and hands
	/// out that side's CardSession (family at offset 0, active flag 1 at offset 4).
	/// </summary>
	internal unsafe static uint OpenSession(DRASALIX_TYPE_SESSION typeSession, void** session)
	{
		byte* sn = stackalloc byte[8];
		byte snLen = 8;
		uint result;
		CardSession* cs;
		if (typeSession == DRASALIX_TYPE_SESSION.AS)
		{
			result = IsPresentAS();
			if (result == 0)
			{
				result = CHIFA_OpenSession(null);
			}
			if (result != 0)
			{
				return result;
			}
			result = CHIFA_GetChipSerialNumber(sn, snLen);
			if (result != 0 || GetInsertedChifaCardType(sn, &snLen) != 2)
			{
				CHIFA_CloseSession();
				return (result != 0) ? result : (uint)APICNAS.CodeRetour.NoATRCNAS;
			}
			if (sessionAS == null)
			{
				sessionAS = (CardSession*)@new((uint)sizeof(CardSession));
			}
			cs = sessionAS;
			*(int*)cs = 2;
		}
		else
		{
			result = IsPresentPS();
			if (result == 0)
			{
				result = SAM_OpenSession(null);
			}
			if (result != 0)
			{
				return result;
			}
			result = SAM_GetChipSerialNumber(sn, snLen);
			if (result != 0 || GetInsertedSamCardType(sn, &snLen) != 1)
			{
				SAM_CloseSession();
				return (result != 0) ? result : (uint)APICNAS.CodeRetour.NoATRCPS;
			}
			if (sessionPS == null)
			{
				sessionPS = (CardSession*)@new((uint)sizeof(CardSession));
			}
			cs = sessionPS;
			*(int*)cs = 1;
		}
		*((sbyte*)cs + 4) = 1;
		*session = cs;
		return 0U;
	}

	internal unsafe static uint CloseSession(void* session)
	{
		uint result = (*(int*)session == 1) ? SAM_CloseSession() : CHIFA_CloseSession();
		DeactivateSession((CardSession*)session);
		return result;
	}

	internal unsafe static uint ActivateCardAS(void* session)
	{
		return CHIFA_ActivateCard(null, 0);
	}

	internal unsafe static uint LockCardAS(void* session, int motif)
	{
		byte data = (byte)motif;
		return CHIFA_LockCard(&data, 1);
	}

	/// <summary>
	/// The UTF-16 text goes to the card as ANSI bytes.
	/// </summary>
	internal unsafe static uint UnlockCardAS(void* session, char* piece)
	{
		byte[] data = Encoding.Default.GetBytes(new string(piece));
		fixed (byte* p = data)
		{
			return CHIFA_UnlockCard(p, (byte)data.Length);
		}
	}

	internal unsafe static uint UnblockPINAS(void* session)
	{
		return CHIFA_PinPadResetRetryCounter(null, 0);
	}

	internal unsafe static uint LogoutPINPS(void* session)
	{
		SetPTPinStatus(false);
		return 0U;
	}

	/// <summary>
	/// The PUK bytes followed by the new PIN, in one reset of the retry counter.
	/// </summary>
	internal unsafe static uint DebloquerPINPS(void* session, byte* puk, uint len, sbyte* newPin)
	{
		uint pinLen = AnsiLength(newPin);
		byte* data = stackalloc byte[(int)(len + pinLen)];
		Buffer.MemoryCopy(puk, data, len + pinLen, len);
		Buffer.MemoryCopy(newPin, data + len, pinLen, pinLen);
		return SAM_ResetRetryCounter(data, (byte)(len + pinLen));
	}

	/// <summary>
	/// Selects the file by name, then writes it from offset 0 in pieces of at most 255 bytes.
	/// </summary>
	internal unsafe static uint WriteTransparentFile(void* session, sbyte* fileName, byte* data, uint len)
	{
		uint result = SelectFileAS(4, (byte*)fileName, (byte)AnsiLength(fileName));
		for (uint offset = 0; result == 0 && offset < len; offset += 255)
		{
			result = CHIFA_UpdateBinary(0, (ushort)offset, data + offset, (byte)Math.Min(255U, len - offset));
		}
		return result;
	}

	internal unsafe static uint AppendRecordFileEntry(void* session, sbyte* fileName, byte* data, uint len)
	{
		uint result = SelectAndEncryptAS(fileName, data, len);
		if (result != 0)
		{
			return result;
		}
		return CHIFA_AppendRecord(0, data, (byte)len);
	}

	internal unsafe static uint WriteRecordFileEntry(void* session, sbyte* fileName, byte* data, uint len, byte recordIndex)
	{
		uint result = SelectAndEncryptAS(fileName, data, len);
		if (result != 0)
		{
			return result;
		}
		return CHIFA_WriteRecord(0, recordIndex, 4, data, (byte)len);
	}

	/// <summary>
	/// Finds, in the KeyRef file, the first record that starts with the key and writes it again as
	/// the key followed by the encrypted value. A read failure (past the last record) is returned.
	/// </summary>
	internal unsafe static uint UpdateExecute(void* session, byte keyRef, byte* key, uint keyLen, byte* value, uint valueLen)
	{
		uint result = SelectFileAS(0, &keyRef, 1);
		if (result != 0)
		{
			return result;
		}
		byte* record = stackalloc byte[256];
		for (uint n = 0; n < 256; n++)
		{
			byte recordLen = 255;
			result = CHIFA_ReadRecord(0, (byte)n, record, &recordLen);
			if (result != 0)
			{
				return result;
			}
			if (recordLen >= keyLen && StartsWith(record, key, keyLen))
			{
				Buffer.MemoryCopy(value, record + keyLen, 256 - keyLen, valueLen);
				result = EncryptForCardAS(record + keyLen, valueLen);
				if (result != 0)
				{
					return result;
				}
				return CHIFA_WriteRecord(0, (byte)n, 4, record, (byte)(keyLen + valueLen));
			}
		}
		// 0x6A83, record not found: every record number has been read.
		return 0x6A83U;
	}

	internal static uint EnregistrerAbonneCarteAS(int wnd, byte evenement)
	{
		wndAS = wnd;
		evenementAS = evenement;
		StartPoll();
		return 0U;
	}

	internal static uint EnregistrerAbonneTokenPS(int wnd, byte evenement)
	{
		wndPS = wnd;
		evenementPS = evenement;
		StartPoll();
		return 0U;
	}

	private static void StartPoll()
	{
		if (poll == null)
		{
			poll = new Thread(Poll);
			poll.IsBackground = true;
			poll.Start();
		}
	}

	/// <summary>
	/// Five times a second: the insured's card going from present to absent sends the AS side's
	/// event; the professional's card status becoming 2 (locked) sends the PS side's event.
	/// </summary>
	private unsafe static void Poll()
	{
		uint statusAS = 0;
		uint statusPS = 0;
		CHIFA_GetCardStatus(&statusAS);
		SAM_GetCardStatus(&statusPS);
		while (true)
		{
			Thread.Sleep(200);
			uint previousAS = statusAS;
			uint previousPS = statusPS;
			CHIFA_GetCardStatus(&statusAS);
			SAM_GetCardStatus(&statusPS);
			if (previousAS != 0 && statusAS == 0)
			{
				Send(wndAS, true, evenementAS);
			}
			if (previousPS != 2 && statusPS == 2)
			{
				Send(wndPS, false, evenementPS);
			}
		}
	}

	private static void Send(int wnd, bool carteAS, byte evenement)
	{
		APICNAS.EventForm form = Control.FromHandle(new IntPtr(wnd)) as APICNAS.EventForm;
		if (form != null)
		{
			form.Signaler(carteAS, (APICNAS.TypeEvenementCarte)evenement);
		}
	}

	private unsafe static uint AnsiLength(sbyte* text)
	{
		uint len = 0;
		while (text[len] != 0)
		{
			len++;
		}
		return len;
	}

	[return: MarshalAs(UnmanagedType.U1)]
	private unsafe static bool StartsWith(byte* data, byte* prefix, uint len)
	{
		for (uint i = 0; i < len; i++)
		{
			if (data[i] != prefix[i])
			{
				return false;
			}
		}
		return true;
	}

	private unsafe static uint SelectFileAS(byte mode, byte* id, byte idLen)
	{
		byte* response = stackalloc byte[256];
		byte responseLen = 255;
		return CHIFA_SelectFile(mode, 0, id, idLen, response, &responseLen);
	}

	/// <summary>
	/// Data for the insured's card is encrypted in place, its serial number as diversifier.
	/// </summary>
	private unsafe static uint EncryptForCardAS(byte* data, uint len)
	{
		byte* serial = stackalloc byte[8];
		uint result = CHIFA_GetChipSerialNumber(serial, 8);
		if (result != 0)
		{
			return result;
		}
		return SAM_AESDiversifyAndEncrypt(serial, 8, data, (byte)len);
	}

	private unsafe static uint SelectAndEncryptAS(sbyte* fileName, byte* data, uint len)
	{
		uint result = SelectFileAS(4, (byte*)fileName, (byte)AnsiLength(fileName));
		if (result != 0)
		{
			return result;
		}
		return EncryptForCardAS(data, len);
	}

	/// <summary>
	/// The module's native part (not shipped): no public method reaches the callers of these.
	/// </summary>
	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint ReadDataAS(void* session, sbyte* label, void* valeur, uint* longueur, DRASALIX_TYPE_DONNEE* type);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint PrepareDataUpdateAS(void* session, sbyte* label, void* valeur, uint longueur);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint ReadDataPS(void* session, sbyte* label, void* valeur, uint* longueur, DRASALIX_TYPE_DONNEE* type);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	[return: MarshalAs(UnmanagedType.U1)]
	internal unsafe static extern bool GetLabelType(sbyte* label, DRASALIX_TYPE_DONNEE* type);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint ConvertCode(sbyte* label, void* valeur, uint longValeur, char* description, uint* longDesc);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SignAndLogInvoice(void* session, byte* facture, uint longueur, sbyte* beneficiaire, DRASALIX_PARAMS_FACTURE* @params, int sensibilite);

	[DllImport("natif", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	internal unsafe static extern uint SignDocument(void* session, byte* document, uint longueur, int chiffrement);
}
