/*
 * Keeps the last 100 accepted announcements as numbered, pipe-joined strings under one lock, logs
 * each one, and returns those past a cursor under a status header.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JarvisDSP {
	/// <summary>
	/// File des annonces du jeu : chaque annonce est numérotée, consignée dans l'historique
	/// et relue par le curseur « depuis ».
	/// </summary>
	static class Annonces {
		static readonly List<string> liste = new List<string>();
		static int dernier = 0; // numéro d'ordre de la dernière annonce

		public static volatile bool Combat = false;
		public static volatile int Volume = 100;
		public static Func<int, bool> Filtre; // code de l'annonce → la garder ?

		public static void Ajouter(int code, string lieu, string nom) {
			// The filter runs outside the lock, and a rejected code gets no number and no log
			// entry.
			if (Filtre != null && !Filtre(code)) return;
			lock (liste) {
				liste.Add((++dernier) + "|" + code + "|" + lieu + "|" + nom);
				// Only the newest 100 are kept, but numbering keeps climbing.
				if (liste.Count > 100) liste.RemoveAt(0);
			}
			Historique.Commande("annonce", code.ToString(), (lieu + " " + nom).Trim());
		}

		// Une phrase d'une extension (JarvisApi.Dire) : la voix la dit avec la voix de Cortex.
		public const int Cortex = 186;
		public static void DireCortex(string texte) {
			Ajouter(Cortex, "", texte.Replace('|', '/').Replace('\n', ' '));
		}

		// entrées dont le numéro est strictement supérieur au curseur « depuis » ;
		// curseur absent ou illisible : on part de la dernière annonce
		public static string Depuis(Dictionary<string, string> a) {
			lock (liste) {
				string depuis;
				int n;
				// The default cursor equals dernier, so the reply holds only the header.
				if (!a.TryGetValue("depuis", out depuis) || !int.TryParse(depuis, out n)) n = dernier;
				// The number is read back from the text before the first '|'; cursor 7 with
				// entries 6, 7, 8 returns only 8.
				string[] l = liste
					.Where(e => int.Parse(e.Substring(0, e.IndexOf('|'))) > n)
					.ToArray();
				return "ANNONCES|" + dernier + "|" + (Combat ? "1" : "0") + "|" + Volume + "|" + Historique.Partie + "\n" + string.Join("\n", l);
			}
		}
	}
}
