/*
 * Exposes a fixed set of entry points to other add-ons. Handlers are registered under a normalized
 * path with optional help text, and number formatting, item names, factory listing, game-state
 * checks, confirmations, translation and spoken lines are passed straight on to Rapport,
 * Historique and Annonces. The route table is internal so the command side can look handlers up,
 * and the collected help lines are read back through AideExtensions.
 */
using System;
using System.Collections.Generic;

namespace JarvisDSP
{
    /// <summary>
    /// Connecteur pour d'autres modules : ceux qui ne s'appellent pas « JarvisDSP » ne voient
    /// pas le code ci-dessous, ils passent par ici — et par lui seulement.
    /// </summary>
    public static class JarvisApi
    {
        /// <summary>Nouvelle route, aide comprise.</summary>
        public static void AjouterRoute(string chemin, Func<Dictionary<string, string>, string> f, string aide)
        {
            // The key is trimmed of slashes and lowercased, so "/Stock/" and "stock" are the same
            // route; registering the same key again replaces the handler, while its help line is
            // still added a second time.
            routes[chemin.Trim('/').ToLowerInvariant()] = f;
            if (!string.IsNullOrEmpty(aide))
            {
                aides.Add(aide);
            }
        }

        internal static string AideExtensions()
        {
            // Returns an empty string when no help was given, otherwise one line per entry with a
            // trailing newline.
            return aides.Count == 0 ? "" : string.Join("\n", aides.ToArray()) + "\n";
        }

        public static string Nombre(double v) { return Rapport.N(v); }

        public static string NomObjet(int id) { return Rapport.NomObjetPublic(id); }

        public static IEnumerable<PlanetFactory> Usines() { return Rapport.UsinesPubliques(); }

        public static bool EnPartie() { return Rapport.EnPartie(); }

        public static string DossierHistorique() { return Historique.Dossier; }

        public static void Proposer(Func<string> f, Func<string> non)
        {
            Rapport.ProposerPublic(f, non);
        }

        /// <summary>
        /// With null or no values, the one-argument form of T is called instead of passing an empty
        /// array.
        /// </summary>
        public static string T(string fr, params object[] valeurs) { return valeurs == null || valeurs.Length == 0 ? Rapport.T(fr) : Rapport.T(fr, valeurs); }

        /// <summary>Faire dire une phrase du cortex.</summary>
        public static void Dire(string texte) { Annonces.DireCortex(texte); }

        /// <summary>
        /// Maps a normalized path to a handler that takes a string dictionary and returns the reply
        /// text.
        /// </summary>
        internal static readonly Dictionary<string, Func<Dictionary<string, string>, string>> routes
            = new Dictionary<string, Func<Dictionary<string, string>, string>>();

        private static readonly List<string> aides = new List<string>();
    }
}
