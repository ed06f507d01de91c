/*
 * Lets other add-ons plug into the assistant by registering query handlers under a normalised
 * path, each with an optional help line. The registry and help list are static and shared by every
 * caller. Thin public wrappers also expose a few Rapport helpers to these add-ons.
 */
using System;
using System.Collections.Generic;

namespace JarvisDSP;

/// <summary>
/// Interface de programmation de Jarvis. Une extension s'y raccorde au chargement :
/// elle ajoute ses routes et ses lignes d'aide.
/// </summary>
public static class JarvisApi
{
    internal static readonly Dictionary<string, Func<Dictionary<string, string>, string>> routes
        = new Dictionary<string, Func<Dictionary<string, string>, string>>();
    static readonly List<string> aides = new List<string>();

    /// Déclare une route de l'API.
    /// f : demande → réponse ;
    /// aide : une ligne pour la page d'aide, vide pour ne pas l'afficher.
    public static void AjouterRoute(
        string chemin,
        Func<Dictionary<string, string>, string> f,
        string aide)
    {
        // The path is trimmed of slashes at both ends and lowercased, so "/Mine/" and "mine" share
        // a key. Registering the same key again replaces the handler but still appends the new
        // help line.
        routes[chemin.Trim('/').ToLowerInvariant()] = f;
        if (!string.IsNullOrEmpty(aide)) aides.Add(aide);
    }

    /// <summary>Les lignes des extensions pour la page d'aide, chacune suivie d'un retour à la ligne.</summary>
    internal static string AideExtensions()
    {
        // With no help lines this returns an empty string; otherwise, for example, "a" and "b"
        // become "a\nb\n".
        return aides.Count == 0 ? "" : string.Join("\n", aides.ToArray()) + "\n";
    }

    // Les habituels du cadre, pour une extension :

    /// Nombre en français.
    public static string Nombre(double v) { return Rapport.N(v); }

    /// Le nom courant d'un objet du jeu, d'après son numéro.
    public static string NomObjet(int id) { return Rapport.NomObjetPublic(id); }

    /// Les usines chargées.
    public static System.Collections.Generic.IEnumerable<PlanetFactory> Usines()
    { return Rapport.UsinesPubliques(); }

    /// Vrai en partie.
    public static bool EnPartie() { return Rapport.EnPartie(); }

    /// Un bouton qui propose une suite à ce que l'on fait : f donne la réponse au clic,
    /// non retourne ce qu'il faut dire tant que l'action n'est pas permise.
    public static void Proposer(Func<string> f, Func<string> non)
    { Rapport.ProposerPublic(f, non); }

    /// Traduire un libellé d'extension dans la langue du joueur.
    public static string T(string fr, params object[] valeurs)
    {
        // The values overload is used only when values are given; null and an empty array both
        // take the single-argument path.
        return valeurs != null && valeurs.Length > 0 ? Rapport.T(fr, valeurs) : Rapport.T(fr);
    }
}
