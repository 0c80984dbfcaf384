namespace APICNAS
{
	/// Fenêtre jamais affichée qui reçoit les événements des cartes.
	/// Son handle est transmis au module lors des abonnements ; le module la retrouve par ce handle
	/// pour informer les abonnés de <c>GestionnaireCarte</c>.
	public class EventForm : System.Windows.Forms.Form
	{
		/// Instance créée par le constructeur statique de <c>GestionnaireCarte</c>.
		internal static EventForm eventForm;

		/// Le constructeur crée la fenêtre et communique son handle au module.
		public EventForm()
		{
			Module1.eventFormHandle = Handle.ToInt32();
		}

		/// Transmet l'événement à l'abonné de la carte concernée, s'il existe.
		internal void Signaler(bool carteAS, TypeEvenementCarte evenement)
		{
			GestionnaireCarte.EvenementCarte abonne = carteAS ? GestionnaireCarte.EvenementsAS : GestionnaireCarte.EvenementsPS;
			if (abonne != null)
				abonne(evenement);
		}
	}
}
