/*
 * Turns a full 32-bit return code into the exception's message. Each of the five named codes gets
 * its own French description, and any other value gets the generic card-or-reader text.
 */
using System;

namespace APICNAS
{
	public partial class APICNASException
	{
		/// Construit le message de l'exception à partir du code complet (32 bits).
		static string GetMessage(uint result)
		{
			string description;
			// The switch compares all 32 bits, so 0x00010026 falls to default even though its low
			// 16 bits equal NoATRCNAS (38).
			switch (result)
			{
				case (uint) CodeRetour.ProgDRASALIX:
					description = "opération réussie";
					break;
				case (uint) CodeRetour.ParamNonDRASALIX:
					description = "paramètre absent ou vide";
					break;
				case (uint) CodeRetour.TypeDRASALIX:
					description = "type de valeur incorrect, un tableau d'octets est attendu";
					break;
				case (uint) CodeRetour.NoATRCNAS:
					description = "aucune carte d'assuré social dans le lecteur";
					break;
				case (uint) CodeRetour.NoATRCPS:
					description = "aucune carte de professionnel de santé dans le lecteur";
					break;
				default:
					description = "erreur renvoyée par la carte ou le lecteur";
					break;
			}
			// X8 pads to eight uppercase hex digits, so 38 prints as 0x00000026.
			return String.Format("Erreur 0x{0:X8} : {1}.", result, description);
		}
	}
}
