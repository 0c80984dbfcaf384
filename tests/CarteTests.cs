/*
 * xUnit tests drive the public API against a reader kept as a folder tree under the temp
 * directory. Each card is a subfolder holding its serial number, and the tests read back card
 * state, PIN, files and records as plain files. The constructor rebuilds both cards before every
 * test, so tests share no card state, but the folder path and LECTEUR are fixed once per run. Code
 * runs an action that must throw and returns the exception's Result. Chiffre reproduces the
 * expected encryption: the data XORed with the insured card's serial number.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using APICNAS;
using Xunit;

// Each test runs the public API against the stand-in reader (stubs/carte.c) in a folder of its own.
public class CarteTests
{
	/// <summary>
	/// A new GUID per run keeps each run in its own reader folder.
	/// </summary>
	static readonly string Lecteur = Path.Combine(Path.GetTempPath(), "lecteur-" + Guid.NewGuid().ToString("N"));
	/// <summary>
	/// Must match the serial the constructor writes for the "as" card, because Chiffre derives the
	/// expected bytes from it.
	/// </summary>
	static readonly byte[] SerieAS = { 0x02, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 };

	static CarteTests()
	{
		// Set once per run: the card-event poll reads it too.
		Environment.SetEnvironmentVariable("LECTEUR", Lecteur);
	}

	public CarteTests()
	{
		if (Directory.Exists(Lecteur))
			Directory.Delete(Lecteur, true);
		// Each serial starts with the family byte OpenSession checks: 02 for the insured card and
		// 01 for the professional's card.
		Carte("as", "0211223344556677");
		Carte("ps", "0188776655443322");
	}

	static string Carte(string carte, string serie)
	{
		string dossier = Path.Combine(Lecteur, carte);
		Directory.CreateDirectory(dossier);
		File.WriteAllText(Path.Combine(dossier, "serie"), serie);
		return dossier;
	}

	static string Fichier(string chemin)
	{
		return Path.Combine(Lecteur, chemin);
	}

	static CodeRetour Code(Action action)
	{
		return Assert.Throws<APICNASException>(() => action()).Result;
	}

	static byte[] Chiffre(byte[] donnees)
	{
		// Byte i is XORed with serial byte i mod 8; for example, 9 at index 0 becomes 9 ^ 0x02 =
		// 0x0B.
		return donnees.Select((b, i) => (byte) (b ^ SerieAS[i % 8])).ToArray();
	}

	[Fact]
	public void EstPresent_SuitLesDossiersDesCartes()
	{
		Assert.True(GestionnaireCarte.EstPresentAS());
		Assert.True(GestionnaireCarte.EstPresentPS());
		Directory.Delete(Fichier("as"), true);
		Directory.Delete(Fichier("ps"), true);
		Assert.False(GestionnaireCarte.EstPresentAS());
		Assert.False(GestionnaireCarte.EstPresentPS());
	}

	[Fact]
	public void OuvrirSession_RefuseUneCarteAbsenteOuDUneAutreFamille()
	{
		// Family byte 01 on the insured side does not give family 2, so OpenSession closes the
		// reader and returns NoATRCNAS. The same holds with 02 on the professional's side.
		Carte("as", "0111223344556677");
		Assert.Equal(CodeRetour.NoATRCNAS, Code(() => GestionnaireCarte.OuvrirSession(TypeSession.AS)));
		Carte("ps", "0288776655443322");
		Assert.Equal(CodeRetour.NoATRCPS, Code(() => GestionnaireCarte.OuvrirSession(TypeSession.PS)));
		Directory.Delete(Fichier("as"), true);
		Directory.Delete(Fichier("ps"), true);
		Assert.Equal(CodeRetour.NoATRCNAS, Code(() => GestionnaireCarte.OuvrirSession(TypeSession.AS)));
		Assert.Equal(CodeRetour.NoATRCPS, Code(() => GestionnaireCarte.OuvrirSession(TypeSession.PS)));
	}

	[Fact]
	public void FermerEtDispose_FermentLaSessionEtRendentLeCodeDuLecteur()
	{
		// Dispose closes the reader session just as Fermer does; the reader marks an open session
		// with the ps/session file.
		using (GestionnaireCarte.OuvrirSession(TypeSession.PS))
			Assert.True(File.Exists(Fichier("ps/session")));
		Assert.False(File.Exists(Fichier("ps/session")));
		GestionnaireCarte.OuvrirSession(TypeSession.PS).Fermer();
		Assert.False(File.Exists(Fichier("ps/session")));
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		Directory.Delete(Fichier("as"), true);
		// With the card folder gone the close call fails, and Fermer throws the reader's 0x6F00
		// code.
		Assert.Equal((CodeRetour) 0x6F00, Code(() => session.Fermer()));
	}

	[Fact]
	public void CarteAS_BloqueeDebloqueeActiveeEtPINDebloque()
	{
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		session.BloquerCarteAS(5);
		Assert.Equal("bloquee 5", File.ReadAllText(Fichier("as/etat")));
		session.DebloquerCarteAS("carte retrouvée");
		// Compared as bytes in Encoding.Default because UnlockCardAS converts the text with that
		// encoding before sending it.
		Assert.Equal(Encoding.Default.GetBytes("debloquee carte retrouvée"), File.ReadAllBytes(Fichier("as/etat")));
		session.ActiverCarteAS();
		Assert.Equal("active", File.ReadAllText(Fichier("as/etat")));
		session.DebloquerPINAS();
		Assert.Equal("3", File.ReadAllText(Fichier("as/essais")));
		session.Fermer();
	}

	[Fact]
	public void CartePS_DebloqueeParLePUKEtPINDepresente()
	{
		File.WriteAllText(Fichier("ps/puk"), "12345678");
		File.WriteAllText(Fichier("ps/verrouille"), "");
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.PS);
		// A wrong PUK gives 0x63C0 and leaves the token locked. DebloquerPINPS sends the PUK and
		// the new PIN in a single reset.
		Assert.Equal((CodeRetour) 0x63C0, Code(() => session.DebloquerPINPS(Encoding.ASCII.GetBytes("12345670"), "4321")));
		Assert.True(File.Exists(Fichier("ps/verrouille")));
		session.DebloquerPINPS(Encoding.ASCII.GetBytes("12345678"), "4321");
		Assert.Equal("4321", File.ReadAllText(Fichier("ps/pin")));
		Assert.False(File.Exists(Fichier("ps/verrouille")));
		session.DepresenterPINPS();
		session.Fermer();
	}

	[Fact]
	public void WriteTransparentFile_EcritParMorceauxDepuisLeDebut()
	{
		File.WriteAllText(Fichier("as/IDENT"), "ancien");
		// The 600 bytes go out in three UpdateBinary calls at offsets 0, 255 and 510, carrying
		// 255, 255 and 90 bytes. The file must end up holding exactly these bytes.
		byte[] donnees = Enumerable.Range(0, 600).Select(i => (byte) i).ToArray();
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		session.WriteTransparentFile("IDENT", donnees);
		Assert.Equal(donnees, File.ReadAllBytes(Fichier("as/IDENT")));
		// Selecting a file that does not exist fails with 0x6A82 before any write.
		Assert.Equal((CodeRetour) 0x6A82, Code(() => session.WriteTransparentFile("ABSENT", donnees)));
	}

	[Fact]
	public void Enregistrements_AjoutesEtEcritsChiffres()
	{
		Directory.CreateDirectory(Fichier("as/HISTO"));
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		session.AppendRecordFileEntry("HISTO", new byte[] { 1, 2, 3 });
		session.AppendRecordFileEntry("HISTO", new byte[] { 4, 5, 6, 7, 8, 9, 10, 11, 12 });
		// Writing record 0 replaces the first appended record with the encrypted single byte.
		// Record 1 keeps the second append, encrypted.
		session.WriteRecordFileEntry("HISTO", new byte[] { 9 }, 0);
		Assert.Equal(Chiffre(new byte[] { 9 }), File.ReadAllBytes(Fichier("as/HISTO/0")));
		Assert.Equal(Chiffre(new byte[] { 4, 5, 6, 7, 8, 9, 10, 11, 12 }), File.ReadAllBytes(Fichier("as/HISTO/1")));
		Assert.Equal((CodeRetour) 0x6A82, Code(() => session.AppendRecordFileEntry("ABSENT", new byte[] { 1 })));
	}

	[Fact]
	public void UpdateExecute_RecritLEnregistrementDeLaCle()
	{
		Directory.CreateDirectory(Fichier("as/1F"));
		File.WriteAllBytes(Fichier("as/1F/0"), new byte[] { 0xAA, 0x01, 0x00 });
		File.WriteAllBytes(Fichier("as/1F/1"), new byte[] { 0xBB, 0x02, 0x00 });
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		session.UpdateExecute(0x1F, new byte[] { 0xBB, 0x02 }, new byte[] { 7, 8, 9 });
		// Record 1 starts with the key BB 02, so it is rewritten as the key followed by 7, 8, 9
		// XORed with serial bytes 02, 11, 22. Record 0 is left untouched.
		Assert.Equal(new byte[] { 0xBB, 0x02, 7 ^ 0x02, 8 ^ 0x11, 9 ^ 0x22 }, File.ReadAllBytes(Fichier("as/1F/1")));
		Assert.Equal(new byte[] { 0xAA, 0x01, 0x00 }, File.ReadAllBytes(Fichier("as/1F/0")));
		// No record starts with CC, so the search runs past the last record and returns 0x6A83.
		// File 2E does not exist, so its select fails with 0x6A82.
		Assert.Equal((CodeRetour) 0x6A83, Code(() => session.UpdateExecute(0x1F, new byte[] { 0xCC }, new byte[] { 1 })));
		Assert.Equal((CodeRetour) 0x6A82, Code(() => session.UpdateExecute(0x2E, new byte[] { 0xAA }, new byte[] { 1 })));
	}

	[Fact]
	public void MiseAJourDFD_EtMajDonneesAS_RepondentCommePrevu()
	{
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		string resultat = null;
		// Pins the current replies: -1 with an empty result, and ExecuterMajDonneesAS returning
		// without an exception.
		Assert.Equal(-1, session.MiseAJourDFD("profil", ref resultat));
		Assert.Equal("", resultat);
		session.ExecuterMajDonneesAS();
	}

	[Fact]
	public void ParametresVidesOuMalTypes_SontRefuses()
	{
		Session session = GestionnaireCarte.OuvrirSession(TypeSession.AS);
		string resultat = null;
		// Empty or null names and texts are refused with ParamNonDRASALIX. Values that are not
		// byte arrays, such as a string or an int, are refused with TypeDRASALIX.
		Assert.Equal(CodeRetour.ParamNonDRASALIX, Code(() => session.WriteTransparentFile("", new byte[1])));
		Assert.Equal(CodeRetour.ParamNonDRASALIX, Code(() => session.AppendRecordFileEntry(null, new byte[1])));
		Assert.Equal(CodeRetour.ParamNonDRASALIX, Code(() => session.WriteRecordFileEntry("", new byte[1], 0)));
		Assert.Equal(CodeRetour.ParamNonDRASALIX, Code(() => session.DebloquerCarteAS("")));
		Assert.Equal(CodeRetour.ParamNonDRASALIX, Code(() => session.MiseAJourDFD("", ref resultat)));
		Assert.Equal(CodeRetour.TypeDRASALIX, Code(() => session.WriteTransparentFile("IDENT", "texte")));
		Assert.Equal(CodeRetour.TypeDRASALIX, Code(() => session.AppendRecordFileEntry("HISTO", 12)));
		Assert.Equal(CodeRetour.TypeDRASALIX, Code(() => session.WriteRecordFileEntry("HISTO", "texte", 0)));
		Assert.Equal(CodeRetour.TypeDRASALIX, Code(() => session.UpdateExecute(0x1F, new byte[1], "texte")));
	}

	[Fact]
	public void Exception_GardeLes16BitsBasEtDecritLeCodeComplet()
	{
		// The low 16 bits of 0x00010026 are 0x0026 = 38, so Result is NoATRCNAS. The message still
		// shows the full code and, because all 32 bits are compared, uses the generic text.
		APICNASException e = new APICNASException(0x00010026);
		Assert.Equal(CodeRetour.NoATRCNAS, e.Result);
		Assert.Contains("0x00010026", e.Message);
		Assert.Contains("aucune carte d'assuré social", new APICNASException(38).Message);
		Assert.DoesNotContain("aucune carte d'assuré social", e.Message);
	}

	[Fact]
	public void Evenements_CarteRetireeEtTokenVerrouille()
	{
		GestionnaireCarte.EstPresentAS();
		// The 600 ms wait lets the poll, which samples every 200 ms, record both cards in their
		// initial state before they change.
		Thread.Sleep(600);
		TypeEvenementCarte? recuAS = null, recuPS = null;
		ManualResetEvent signalAS = new ManualResetEvent(false), signalPS = new ManualResetEvent(false);
		GestionnaireCarte.EvenementsAS = e => { recuAS = e; signalAS.Set(); };
		GestionnaireCarte.EvenementsPS = e => { recuPS = e; signalPS.Set(); };
		try
		{
			// Deleting the folder takes the insured card from present to absent, and the
			// verrouille file makes the professional's card report the locked status.
			Directory.Delete(Fichier("as"), true);
			File.WriteAllText(Fichier("ps/verrouille"), "");
			Assert.True(signalAS.WaitOne(5000));
			Assert.True(signalPS.WaitOne(5000));
			Assert.Equal(TypeEvenementCarte.CarteRetiree, recuAS);
			Assert.Equal(TypeEvenementCarte.TokenVerrouille, recuPS);
		}
		finally
		{
			// The subscribers are static, so they are cleared to keep card changes in later tests
			// from reaching these handlers.
			GestionnaireCarte.EvenementsAS = null;
			GestionnaireCarte.EvenementsPS = null;
		}
	}
}
