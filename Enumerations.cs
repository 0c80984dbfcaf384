namespace APICNAS
{
	/// Codes de retour des fonctions de l'API.
	/// Tout code autre que <c>ProgDRASALIX</c> est un échec ; les codes non nommés ici sont ceux
	/// renvoyés par la carte ou le lecteur.
	public enum CodeRetour
	{
		/// Opération réussie.
		ProgDRASALIX = 0,

		/// Paramètre absent ou vide.
		ParamNonDRASALIX = 2,

		/// Type de valeur incorrect : un tableau d'octets est attendu.
		TypeDRASALIX = 37,

		/// Aucune carte d'assuré social dans le lecteur.
		NoATRCNAS = 38,

		/// Aucune carte de professionnel de santé dans le lecteur.
		NoATRCPS = 39
	}

	/// Type de la carte sur laquelle une session est ouverte.
	public enum TypeSession
	{
		/// Carte d'assuré social.
		AS,

		/// Carte du professionnel de santé.
		PS
	}

	/// Événements signalés par les cartes.
	public enum TypeEvenementCarte
	{
		/// La carte d'assuré social a été retirée du lecteur.
		CarteRetiree,

		/// Le code secret de la carte du professionnel de santé est bloqué.
		TokenVerrouille
	}
}
