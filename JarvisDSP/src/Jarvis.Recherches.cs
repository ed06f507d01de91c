/*
 * Builds a plain-text research report from `GameMain.history`. `Matrice` finds the furthest
 * unlocked matrix and `Stade` turns that into a game stage. `Decrire` splits the visible,
 * published techs into the main tree and upgrades. It then appends per-matrix progress, the
 * research queue with progress on its head, possible next techs, upgrade levels and logistics
 * figures. Every method reads the history when it is called, so each one falls back to a neutral
 * answer when no game is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JarvisDSP
{
    // Où en est-on dans les recherches, et où vont les matrices ?
    /// <summary>
    /// Où en est-on dans les recherches, et où vont les matrices ?
    /// </summary>
    internal static class Recherches
    {
        internal const int CubeBlanc = 6006;
        /// <summary>
        /// `Matrices` and `Couleurs` are parallel arrays: index i names the same matrix in both,
        /// and this order defines the stage number that `Matrice` returns.
        /// </summary>
        private static readonly int[] Matrices = { 6001, 6002, 6003, 6004, 6005, 6006 };
        private static readonly string[] Couleurs = { "bleue", "rouge", "jaune", "violette", "verte", "blanche" };

        private static string N(double v) { return JarvisApi.Nombre(v); }

        internal static int Matrice()
        {
            GameHistoryData h = GameMain.history;
            if (h == null) return 0;
            int atteint = 0;
            // The result is the 1-based position of the last unlocked matrix in array order, not a
            // count. If only the first and third are unlocked, the result is 3. It is 0 when none
            // are unlocked or there is no history.
            for (int i = 0; i < Matrices.Length; i++) if (h.ItemUnlocked(Matrices[i])) atteint = i + 1;
            return atteint;
        }

        /// <summary>La porte « fin de partie » s'ouvre-t-elle ?</summary>
        internal static bool ApresCubesBlancs()
        {
            return GameMain.history != null && GameMain.history.ItemUnlocked(CubeBlanc);
        }

        internal static string Stade()
        {
            // Stage thresholds: 6 is past the last matrix, 4 or 5 is mid-game, and 1 to 3 is early
            // game. `Couleurs[m - 1]` names the matrix, so m = 4 gives "violette".
            int m = Matrice();
            if (m == 6) return "APRÈS les cubes blancs (fin de partie : tout est possible)";
            if (m >= 4) return "milieu de partie, AVANT les cubes blancs (matrice " + Couleurs[m - 1] + ")";
            if (m >= 1) return "début de partie (matrice " + Couleurs[m - 1] + ")";
            return "tout début de partie (aucune matrice)";
        }

        // Niveau atteint : le niveau max si la recherche est débloquée, sinon celui d'avant le niveau en cours.
        private static int Atteint(TechProto t, TechState s) { return s.unlocked ? s.maxLevel : s.curLevel - 1; }

        internal static string Decrire()
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            GameHistoryData h = GameMain.history;
            // Every later lookup goes through `techStates`, so an unreadable history stops the
            // report here.
            if (h == null || h.techStates == null) return "Recherches illisibles.";
            StringBuilder s = new StringBuilder("RECHERCHES : stade = " + Stade() + "\n");

            s.Append("MATRICES : ");
            for (int i = 0; i < Matrices.Length; i++)
                s.Append(i > 0 ? ", " : "").Append(Couleurs[i]).Append(h.ItemUnlocked(Matrices[i]) ? " oui" : " non");
            s.Append('\n');

            // Une recherche ID >= 2000 est une amélioration, jamais une percée : on les donne à part.
            List<TechProto> arbre = new List<TechProto>(), ameliore = new List<TechProto>();
            // Only techs that have an entry in `techStates` are kept. This is what lets the later
            // `h.techStates[t.ID]` indexers run without a missing-key failure.
            foreach (TechProto t in LDB.techs.dataArray)
                if (t != null && t.Published && !t.IsHiddenTech && !t.IsObsolete && h.techStates.ContainsKey(t.ID))
                    (t.ID < 2000 ? arbre : ameliore).Add(t);

            int faites = arbre.Count(t => h.techStates[t.ID].unlocked);
            s.Append("ARBRE PRINCIPAL : ").Append(faites).Append(" recherches faites sur ").Append(arbre.Count).Append('\n');
            for (int m = 0; m < Matrices.Length; m++)
            {
                int id = Matrices[m];
                // A tech is counted under the matrix whose ID equals the highest item ID it
                // consumes. Items {6001, 6003} land on the third line. Techs whose highest item is
                // not a matrix appear on no line, and matrices with no tech print nothing.
                var pour = arbre.Where(t => t.Items != null && t.Items.Length > 0 && t.Items.Max() == id).ToList();
                if (pour.Count > 0)
                    s.Append("- avec matrice ").Append(Couleurs[m]).Append(" : ")
                     .Append(pour.Count(t => h.techStates[t.ID].unlocked)).Append('/').Append(pour.Count).Append('\n');
            }

            // Le « en cours » est le tampon, jamais le curseur.
            if (h.techQueue != null && h.techQueue.Any(x => x > 0))
            {
                s.Append("EN COURS : ");
                bool premier = true;
                // Queue slots of 0 or less are empty. The percentage is shown only for the first
                // real entry and is truncated: 250 of 1000 hashes gives 25 %.
                foreach (int id in h.techQueue.Where(x => x > 0))
                {
                    TechProto t = LDB.techs.Select(id); TechState st;
                    if (t == null || !h.techStates.TryGetValue(id, out st)) continue;
                    s.Append(premier ? "" : ", ").Append(t.name)
                     .Append(t.MaxLevel > t.Level ? " niveau " + st.curLevel : "");
                    if (premier && st.hashNeeded > 0)
                        s.Append(" (").Append((int)(100.0 * st.hashUploaded / st.hashNeeded)).Append(" %)");
                    premier = false;
                }
                s.Append('\n');
            }

            // A tech is a candidate if it is still locked and all its prerequisites are unlocked.
            // A null `PreTechs` counts as no prerequisites. Only the first 15 names are printed,
            // and the ellipsis signals that there are more.
            var suivantes = arbre.Where(t => !h.techStates[t.ID].unlocked && (t.PreTechs == null || t.PreTechs.All(p => h.TechUnlocked(p)))).ToList();
            if (suivantes.Count > 0)
                s.Append("SUIVANTES POSSIBLES (").Append(suivantes.Count).Append(") : ")
                 .Append(string.Join(", ", suivantes.Take(15).Select(t => t.name).ToArray()))
                 .Append(suivantes.Count > 15 ? "…" : "").Append('\n');

            s.Append("AMÉLIORATIONS (niveau atteint) :\n");
            // Upgrade protos sharing a name are merged into one line, and the lines are ordered by
            // each group's smallest ID.
            foreach (var g in ameliore.GroupBy(t => t.name).OrderBy(gr => gr.Min(t => t.ID)))
            {
                int fait = 0, max = 0; bool infini = false;
                foreach (TechProto t in g)
                {
                    TechState st = h.techStates[t.ID];
                    // The reached level is the highest of each proto's `Level - 1` and its
                    // `Atteint` value. For protos covering levels 1–2 (unlocked) and 3–5
                    // (`curLevel` 4), the result is max(2, 3) = 3.
                    fait = Math.Max(fait, Math.Max(t.Level - 1, Atteint(t, st)));
                    max = Math.Max(max, t.MaxLevel);
                    if (t.MaxLevel > 1000) infini = true;   // 100000 n'est pas atteignable
                }
                s.Append("- ").Append(g.Key).Append(" : ").Append(fait).Append(infini ? " (à l'infini)" : " / " + max).Append('\n');
            }

            // C'est ça qui dit si le chantier spatial tourne, ou s'il reste à déplier.
            s.Append("POUR LE CHANTIER : vaisseaux qui distordent ")
             .Append(h.logisticShipWarpDrive ? "oui" : "non")
             .Append(", charge d'un vaisseau ").Append(N(h.logisticShipCarries))
             .Append(", d'un drone ").Append(N(h.logisticDroneCarries))
             .Append(", stockage en plus des stations ").Append(N(h.remoteStationExtraStorage))
             .Append(" (interstellaire) / ").Append(N(h.localStationExtraStorage)).Append(" (planétaire)")
             .Append(", fondations ").Append(h.foundationUnlocked ? "oui" : "non").Append('\n');
            return s.ToString();
        }
    }
}
