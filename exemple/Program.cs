/*
 * Runs the public API end to end. It subscribes to insured-card events, reports which cards are
 * present, then opens a session on each card and runs its operations through Essayer, so one
 * failure does not stop the rest. Finally it deletes the insured card's reader folder and waits up
 * to three seconds for the CarteRetiree event.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using APICNAS;

// Ce que ferait l'application d'un professionnel de santé, sur le lecteur nommé par LECTEUR.
static class Programme
{
	/// Exécute une action sur la carte et affiche ce qu'elle a fait, ou le code et le message de l'erreur.
	static bool Essayer(string fait, Action action)
	{
		// Only APICNASException is caught here; any other exception thrown by the action leaves
		// Main.
		try
		{
			action();
			Console.WriteLine(fait);
			return true;
		}
		catch (APICNASException e)
		{
			Console.WriteLine("Échec : {0} ({1})", e.Result, e.Message);
			return false;
		}
	}

	static void Main()
	{
		// Set by the subscriber below on CarteRetiree, and read by the final WaitOne.
		ManualResetEvent retiree = new ManualResetEvent(false);
		GestionnaireCarte.EvenementsAS = evenement =>
		{
			Console.WriteLine("Événement de la carte d'assuré : " + evenement);
			if (evenement == TypeEvenementCarte.CarteRetiree)
				retiree.Set();
		};

		Console.WriteLine("Carte d'assuré dans son lecteur : " + GestionnaireCarte.EstPresentAS());
		Console.WriteLine("Carte du professionnel dans son lecteur : " + GestionnaireCarte.EstPresentPS());

		// Stays null if opening fails, and the block below only runs when the lambda has assigned
		// it.
		Session assure = null;
		if (Essayer("Session ouverte sur la carte d'assuré", () => assure = GestionnaireCarte.OuvrirSession(TypeSession.AS)))
		{
			Essayer("Fichier IDENTITE écrit", () => assure.WriteTransparentFile("IDENTITE", Encoding.ASCII.GetBytes("DUPONT JEAN")));
			Essayer("Enregistrement ajouté à HISTORIQUE", () => assure.AppendRecordFileEntry("HISTORIQUE", Encoding.ASCII.GetBytes("CONSULTATION")));
			Essayer("Carte bloquée, motif 3", () => assure.BloquerCarteAS(3));
			Essayer("Carte débloquée", () => assure.DebloquerCarteAS("Carte retrouvée par son porteur"));
			Essayer("Carte réactivée", () => assure.ActiverCarteAS());
			Essayer("Session fermée", () => assure.Fermer());
		}

		Session professionnel = null;
		if (Essayer("Session ouverte sur la carte du professionnel", () => professionnel = GestionnaireCarte.OuvrirSession(TypeSession.PS)))
		{
			Essayer("Token débloqué avec le PUK, nouveau code secret 1234", () => professionnel.DebloquerPINPS(Encoding.ASCII.GetBytes("12345678"), "1234"));
			Essayer("Session fermée", () => professionnel.Fermer());
		}

		// Retirer la carte d'assuré du lecteur : l'abonné reçoit CarteRetiree.
		Thread.Sleep(500);
		// Uses the LECTEUR folder, or "lecteur" under the working directory when the variable is
		// unset. The earlier 500 ms pause lets the poll, which samples every 200 ms, first see the
		// card as present.
		Directory.Delete(Path.Combine(Environment.GetEnvironmentVariable("LECTEUR") ?? "lecteur", "as"), true);
		Console.WriteLine("Carte d'assuré retirée du lecteur : " + (retiree.WaitOne(3000) ? "événement reçu" : "aucun événement"));
	}
}
