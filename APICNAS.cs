using System;

namespace APICNAS
{
	/// Exception levée lorsqu'une méthode de l'API retourne un code d'erreur.
	/// Chaque fonction de l'API retourne une valeur non nulle en cas d'échec ;
	/// ce code est alors conservé dans l'exception <c>APICNASException</c>.
	public partial class APICNASException : Exception
	{
		private CodeRetour m_result;
		
		/// Le constructeur initialise l'exception.
		public APICNASException(uint result) : base(GetMessage(result))
		{
			// Only the low 16 bits are kept, so 0x00010005 is stored as 0x0005, while the message
			// is built from the full 32-bit value. Result can therefore differ from the code that
			// produced the message.
			m_result = (APICNAS.CodeRetour) (ushort) result;
		}
		
		/// Code de retour de la fonction à l'origine de l'erreur.
		/// Cette propriété permet de consulter le code de retour de la fonction de l'API
		///  qui a posé problème. On pourra ainsi trouver de l'aide sur l'erreur dans la documentation de l'API.
		public CodeRetour Result
		{
			get
			{
				return m_result;
			}
		}
	}

	public class Facture
	{
		/// Numéro de la facture
		public string Numero;

		/// Numéro de la nomenclature
		public int CodeActe;

		/// Indice de risque
		public int RisqueActe;

		/// Quantité ou type de l'acte
		public int QuantiteActe;

		/// Montant TTC de la facture
		public double Montant;

		/// Date de la facture
		public string Date;

		/// Type de bénéficiaire
		public string Beneficiaire;

		/// Champs sensible pour les protocoles d'anonymisation
		public bool Sensible;

		/// Structure de stockage des données de la facture.
		public byte[] Donnees;

		/// Le constructeur initialise les champs avec les valeurs par défaut.
		public Facture()
		{
			Numero = "0";
			CodeActe = 0;
			RisqueActe = 0;
			QuantiteActe = 0;
			Montant = 0;
			DateTime dd = System.DateTime.Now;
			// Day, month and four-digit year, each zero-padded, giving eight characters with no
			// separators, taken from local time.
			Date = dd.ToString("ddMMyyyy");
			Beneficiaire = "00";
			Sensible = false;
		}
	}

	/// Cette classe représente une session établie entre la machine et une carte.
	/// Une session prend effet dès qu'une carte d'assuré social est insérée dans le lecteur.
	public unsafe class Session : System.IDisposable
	{
		/// <summary>
		/// The pointer is kept as given and handed to every call. Dispose(bool) closes the session
		/// when Fermer has not, so a using block releases it.
		/// </summary>
		unsafe void* m_session;
		TypeSession m_typeSession;


		/// Le constructeur de la classe associe la session native et son type.
		public unsafe Session(void* session, TypeSession typeSession)
		{
			m_session = session;
			m_typeSession = typeSession;
		}
		

		/// Ferme une session sur une carte.
		public unsafe void Fermer()
		{
			uint result = Module1.FermerSession(m_session);
			// ProgDRASALIX is the code treated as success throughout this class. Any other value
			// becomes an APICNASException carrying that code.
			if (result != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(result);
		}

		/// Mise à jour du référentiel des profils des cartes.
		/// <c>profile</c> Contient une variable de sortie correspondant au profil se trouvant sur la carte.
		/// <returns> Retourne un indice de confiance relié au résultat de l'opération.</returns>
		public unsafe int MiseAJourDFD(string profile, ref string resultat)
		{
			if (profile == null || profile == "")
			{
				// Null and empty are rejected before any unmanaged memory is allocated, so nothing
				// needs freeing on this path.
				throw new APICNASException((ushort) CodeRetour.ParamNonDRASALIX);
			}

			int nIndiceConfiance;
			{
				sbyte* pResultat;
				uint nResultat;
				nIndiceConfiance = 0;

				sbyte* profile_ansi = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(profile).ToPointer();
				pResultat = (sbyte*) Module1.@new((uint) 32768);
				nResultat = Module1.MiseAJourDFD(m_session, profile_ansi, pResultat);
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)profile_ansi));

				// A failing code is not thrown here. It only turns the return value into -1, and
				// resultat is still filled from the buffer either way.
				if (nResultat == (uint) CodeRetour.ProgDRASALIX)
				{
					nIndiceConfiance = 0;
				}
				else
				{
					nIndiceConfiance = -1;
				}

				// The length is taken from the first zero byte, so the callee must leave a
				// zero-terminated string within the 32768 bytes reserved above, even when it
				// fails.
				sbyte* pFin = pResultat;
				while (*pFin != 0)
					pFin++;

				// The bytes are decoded as UTF-8, although profile was sent as ANSI text.
				resultat = new string(pResultat, 0, (int) (pFin - pResultat), System.Text.Encoding.UTF8);
				
				// The buffer came from Module1.@new, so it must go back through Module1.delete and
				// never through Marshal.FreeHGlobal.
				Module1.delete((void*) pResultat);
			}

			return nIndiceConfiance;
		}
		
		/// Exécuter les demandes de mise à jour des données assurées sociales
		public unsafe void ExecuterMajDonneesAS()
		{
			// exécuter MAJ
			uint nResultat = Module1.ExecuterMajDonneesAS(m_session);

			// traitement éventuel de l'erreur
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}

		/// <summary>
		///Réactivation d'une carte qui était bloquée
		/// </summary>
		public unsafe void ActiverCarteAS()
		{
			uint nResultat = Module1.ActiverCarteAS(m_session);
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}

		/// <summary>
		/// Bloque définitivement la carte d'assuré social
		/// </summary>
		/// <param name="motif">Code du motif du blocage : motifs prévus dans la norme.</param>
		public unsafe void BloquerCarteAS(int motif)
		{
			uint nResultat = Module1.BloquerCarteAS(m_session, motif);
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}

		/// <summary>
		/// Déblocage d'une carte à l'issue d'un blocage temporaire
		/// </summary>
		/// <param name="justificatif">Texte libre justificatif du déblocage saisi par le porteur</param>
		public unsafe void DebloquerCarteAS(string justificatif)
		{
			if (justificatif == null || justificatif == "")
			{
				throw new APICNASException((ushort) CodeRetour.ParamNonDRASALIX);
			}

			// This parameter goes out as UTF-16, unlike the other string parameters of this class,
			// which are marshalled as ANSI.
			char* justificatif_unicode = (char*) System.Runtime.InteropServices.Marshal.StringToHGlobalUni(justificatif).ToPointer();
			uint nResultat = Module1.DebloquerCarteAS(m_session, justificatif_unicode);
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)justificatif_unicode));

			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Déblocage de la carte assurée sociale
		public unsafe void DebloquerPINAS()
		{
			uint nResultat = Module1.DebloquerPINAS(m_session);
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Dépresenter le code secret professionnel de santé.
		/// Cette méthode permet d'obliger le PS à représenter le code secret à chaque commande nécessitant
		/// un codage. En effet, une fois le PIN vérifié, il est conservé en mémoire par la CPS, pendant une durée qui peut varier selon les PSC
		/// (durée globale de 5 minutes en général).
		public unsafe void DepresenterPINPS()
		{
			uint nResultat = Module1.DepresenterPINPS(m_session);
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}

		
		/// Déblocage de la carte du PS
		///  Il s'agit de l'acte par lequel la porteur d'une CPS qui a bloqué sa carte par excès
		///  de tentative peut la débloquer grâce au code PUK qui lui a été fourni lors de la remise de la carte.
		///  <c>code</c> code PUK de déblocage de la carte
		///  <c>newPin</c> nouveau code secret du PS
		public unsafe void DebloquerPINPS(byte[] code, string newPin)
		{
			// copier le code nécessaire au déblocage
			byte *code_ansi;
			// The PUK bytes are passed with an explicit length instead of a terminator, so zero
			// bytes inside the code are kept.
			uint len = (uint) code.GetLength(0);
			code_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(code, 0, new IntPtr((void*)code_ansi), (int) len);
			
			// copier le code secret
			sbyte *newPin_ansi = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(newPin).ToPointer();

			// débloquer carte
			uint nResultat = Module1.DebloquerPINPS(m_session, code_ansi, len, newPin_ansi);

			// liberer la memoire
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)code_ansi));
			// Both buffers are released right after the call, so the callee must not keep either
			// pointer once it returns.
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*)newPin_ansi));
			
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Ecrire des données dans un fichier transparent.
		/// Cette opération peut soit mettre à jour les données avec la fonction <c>S.253</c>, soit rajouter des
		/// données avec la fonction <c>S.255</c>. Cette méthode tient compte également si la carte est
		/// en mode sécurisé ou non. Si cela est le cas, la demande de mise à jour sera mise en cache pour une
		/// transmission ultérieure au centre de pré-personnalisation.
		///  <c>fileName</c> Nom du fichier à mettre à jour
		///  <c>value</c> valeur au format variant à écrire sur la carte à partir des octets 0 de la carte.
		public unsafe void WriteTransparentFile(string fileName, object value)
		{
			if (fileName == null || fileName == "")
			{
				throw new APICNASException((ushort) CodeRetour.ParamNonDRASALIX);
			}

			// traiter les paramètres
			sbyte *file_ansi = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fileName).ToPointer();
			byte[] source = null;
			// Anything other than a byte array ends with TypeDRASALIX. The file name buffer is
			// already allocated at this point, so the catch must free it before throwing.
			try
			{
				source = (byte[]) value;
			}
			catch (System.InvalidCastException)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void *) file_ansi));
				throw new APICNASException((uint)CodeRetour.TypeDRASALIX);
			}
			
			// For a one-dimensional array this equals Length. It is passed alongside the copy, so
			// the data may hold zero bytes.
			uint len = (uint) source.GetLength(0);
			byte *source_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(source, 0, new IntPtr((void *) source_ansi), (int) len);
			
			// ecrire donnees
			uint nResultat = Module1.WriteTransparentFile(m_session, file_ansi, source_ansi, len);

			// liberer la memoire
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) file_ansi));
			if (source_ansi != null)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) source_ansi));

			// gerer le resultat
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Ajouter une nouvelle entrée en fin de fichier.
		/// Cette fonction rajoute des données au fichier demandé avec la fonction <c>S.255</c>. On ne peut utilisé cette
		/// fonction que lorsque la taille de la première entrée est aussi grande que la taille maximum des entrées du
		/// fichier voulu. Lors de l'appel de cette commande, les données sont cryptées avant transmission à la
		/// carte.
		///  <c>fileName</c> Nom du fichier à mettre à jour.
		///  <c>value</c> valeur de l'entrée à écrire. La taille ne doit pas dépasser la taille maximum d'une entrée
		/// du fichier.
		public unsafe void AppendRecordFileEntry(string fileName, object value)
		{
			if (fileName == null || fileName == "")
			{
				throw new APICNASException((ushort) CodeRetour.ParamNonDRASALIX);
			}

			// traiter les paramètres
			sbyte *file_ansi = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fileName).ToPointer();
			byte[] source = null;
			try
			{
				source = (byte[]) value;
			}
			catch (System.InvalidCastException)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) file_ansi));
				throw new APICNASException((uint)CodeRetour.TypeDRASALIX);
			}
			uint len = (uint) source.GetLength(0);
			byte *source_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(source, 0, new IntPtr((void *) source_ansi), (int) len);
			
			// ecrire donnees
			uint nResultat = Module1.AppendRecordFileEntry(m_session, file_ansi, source_ansi, len);

			// liberer la memoire
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) file_ansi));
			if (source_ansi != null)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) source_ansi));

			// gerer le resultat
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Ecrire une nouvelle entrée dans un fichier à structure linéaire.
		/// Cette fonction met à jour les données du fichier demandé à l'aide de la fonction <c>S.255</c>. Lors de l'appel
		/// de cette commande, les données sont cryptées avant transmission à la
		/// carte. De plus, on ne peut utiliser cette fonction que lorsque la carte n'est pas en mode sécurisé.
		/// <c>fileName</c> Nom du fichier à mettre à jour.
		/// <c>value</c> valeur de l'entrée à écrire. La taille ne doit pas dépasser la taille maximum d'une entrée
		/// du fichier.
		/// <c>recordIndex</c> index de l'entrée du fichier (0..255)
		public unsafe void WriteRecordFileEntry(string fileName, object value, byte recordIndex)
		{
			if (fileName == null || fileName == "")
			{
				throw new APICNASException((ushort) CodeRetour.ParamNonDRASALIX);
			}

			// traiter les paramètres
			sbyte *file_ansi = (sbyte*) System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(fileName).ToPointer();
			byte[] source = null;
			try
			{
				source = (byte[]) value;
			}
			catch (System.InvalidCastException)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) file_ansi));
				throw new APICNASException((uint)CodeRetour.TypeDRASALIX);
			}
			uint len = (uint) source.GetLength(0);
			byte *source_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(source, 0, new IntPtr((void *) source_ansi), (int) len);
			
			// ecrire donnees
			uint nResultat = Module1.WriteRecordFileEntry(m_session, file_ansi, source_ansi, len, recordIndex);

			// liberer la memoire
			System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) file_ansi));
			if (source_ansi != null)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) source_ansi));

			// gerer le resultat
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		/// Mise à jour d'une entrée d'un fichier KeyRef, en mode intègre.
		///  Cette fonction met à jour les données du fichier demandé à l'aide de la fonction <c>S.253</c>. Lors de l'appel
		/// de cette commande, les données sont cryptées avant transmission à la
		/// carte. De plus, on ne peut utiliser cette fonction que lorsque la carte n'est pas en mode sécurisé.
		///  <c>keyRef</c> Numéro de la clé de cryptage associé au fichier
		///  <c>key</c> Clé de recherche associé à l'entrée du fichier à mettre à jour.
		///  <c>value</c> Valeur associée à l'entrée du fichier à mettre à jour
		public unsafe void UpdateExecute(byte keyRef, object key, object value)
		{
			// traiter les paramètres
			byte[] source1 = null, source2 = null;
			// Both casts share one try, so a wrong key type throws before value is examined.
			// Nothing unmanaged is allocated yet, so there is nothing to free on this path.
			try
			{
				source1 = (byte[]) key;
				source2 = (byte[]) value;
			}
			catch (System.InvalidCastException)
			{
				throw new APICNASException((uint)CodeRetour.TypeDRASALIX);
			}
			uint len1 = (uint) source1.GetLength(0);
			byte *source1_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len1).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(source1, 0, new IntPtr((void *) source1_ansi), (int) len1);
			
			uint len2 = (uint) source2.GetLength(0);
			byte *source2_ansi = (byte*) System.Runtime.InteropServices.Marshal.AllocHGlobal((int)len2).ToPointer();
			System.Runtime.InteropServices.Marshal.Copy(source2, 0, new IntPtr((void *) source2_ansi), (int) len2);
			
			// action
			uint nResultat = Module1.UpdateExecute(m_session, keyRef, source1_ansi, len1, source2_ansi, len2);

			// liberer la memoire
			if (source1_ansi != null)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) source1_ansi));
			if (source2_ansi != null)
				System.Runtime.InteropServices.Marshal.FreeHGlobal(new IntPtr((void*) source2_ansi));

			// gerer le resultat
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
		}
		
		
		/// Type de la session.
		/// Cette propriété de type <c>TypeSession</c> permet de connaître le type
		/// de la session ouverte pour accéder à la carte.
		public TypeSession Type
		{
			get
			{
				return m_typeSession;
			}
		}
		
		/// Libère les ressources de la session.
		protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) 
		{
			// l'octet 4 de la session native vaut 1 tant qu'elle est ouverte ; Fermer le remet à 0
			if (*((sbyte*) m_session + 4) != 0)
				Module1.FermerSession(m_session);
		}
		
		/// Destructeur de la classe.
		/// Utilisé par le programmeur pour libérer l'objet avant le ramasse-miette.
		public void Dispose()
		{
			// SuppressFinalize follows the usual dispose pattern, so a caller can use the session
			// in a using block.
			Dispose(true);
			System.GC.SuppressFinalize(this);
		}
	} // Session

	/// La classe GestionnaireCarte est la classe de base qui permet d'établir
  /// une session avec la future carte insérée dans le lecteur.
  /// Afin de toujours connaître l'état du système, un bouchon d'événement est
  /// instancié. Il permet de clarifier la communication des événements entre la
  /// couche de l'API vers les couches d'applications (en utilisant un mécanisme de
  /// callback). En effet, l'API/C# ne gère pas les messages Windows, tel que l'insertion
  /// d'une carte dans le lecteur. 
  /// Dès qu'une session est ouverte, l'appel de méthode à 
  /// `EvenementCarte' est activé par le système.
	public class GestionnaireCarte
	{
#pragma warning disable 0067
		/// Événements liés aux cartes de type DRASALIX.
		public static EvenementCarte EvenementsAS;

		/// Événements liés aux cartes de type CPS.
		public static EvenementCarte EvenementsPS;
#pragma warning restore 0067

		/// La carte assurée sociale est-elle présente dans le lecteur associé au poste ?
		/// Cette méthode recherche la présence d'une carte d'assuré social en utilisant le lecteur par défaut.
		/// <returns><c>true</c> : détection d'une carte assurée sociale, <c>false</c> sinon.</returns>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public static bool EstPresentAS()
		{
			uint nResultat = Module1.EstPresentAS();
			// Three outcomes: success means a card answered, NoATRCNAS means none did and gives
			// false, and every other code throws.
			switch(nResultat)
			{
				case (uint) CodeRetour.ProgDRASALIX:
					return true;
					
				case (uint) CodeRetour.NoATRCNAS:
					return false;
				
				default:
					throw new APICNASException(nResultat);
			}
		}
	
		/// La carte du professionnel de santé est-elle présente dans le lecteur associé au poste ?
		/// Cette méthode recherche la présence d'une carte de professionnel de santé en utilisant le lecteur par défaut.
		/// <returns><c>true</c> : détection d'une CPS, <c>false</c> sinon.</returns>
		[return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
		public static bool EstPresentPS()
		{
			uint nResultat = Module1.EstPresentPS();
			switch(nResultat)
			{
				case (uint) CodeRetour.ProgDRASALIX:
					return true;
					
				// For the CPS, absence is reported as NoATRCPS rather than NoATRCNAS.
				case (uint) CodeRetour.NoATRCPS:
					return false;
				
				default:
					throw new APICNASException(nResultat);
			}
		}
	
		/// Ouvre une session sur la carte du type demandé, présente dans son lecteur.
		/// <returns>La session ouverte ; en cas d'échec, une <c>APICNASException</c> est levée.</returns>
		public static unsafe Session OuvrirSession(TypeSession typeSession)
		{
			void* session = null;
			uint nResultat = Module1.OuvrirSession((DRASALIX_TYPE_SESSION) typeSession, &session);
			if (nResultat != (uint) CodeRetour.ProgDRASALIX)
				throw new APICNASException(nResultat);
			return new Session(session, typeSession);
		}

		/// Le constructeur  de la classe permet d'initialiser les événements statiques
		/// des cartes.
		static GestionnaireCarte()
		{
			// As a static constructor this runs once, before the first use of any member of
			// GestionnaireCarte. The EventForm instance is created before the value passed to both
			// registrations is read.
			EventForm.eventForm = new EventForm();
			int wnd = Module1.eventFormHandle;
			// The PS side is subscribed to TokenVerrouille and the AS side to CarteRetiree. The
			// return codes of both registrations are ignored.
			Module1.EnregistrerAbonneTokenPS(wnd, (byte) TypeEvenementCarte.TokenVerrouille);
			Module1.EnregistrerAbonneCarteAS(wnd, (byte) TypeEvenementCarte.CarteRetiree);
		}

		/// Prototype de callback permettant d'informer une couche de haut niveau (c'est à dire recevant `l'évènement')
		/// qu'une action sur la carte a eu lieu.
		/// `evenement' Un des types de l'énumération <c>TypeEvenementCarte</c>.
		public delegate void EvenementCarte(TypeEvenementCarte @evenement);
		} // GestionnaireCarte
} // APICNAS
