/*
 * Keeps the settings file as a list of raw lines that is loaded on first use and edited in place,
 * so comments and unknown keys survive a save. Get and Set only touch this cache. Sauver writes
 * it, drops it so the next call rereads the file, and notifies the voice engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// « 08 Réglages.txt » : les réglages, un par ligne "clé = valeur".
/// </summary>
static class Reglages
{
    static List<string> lignes;
    static string Fichier { get { return Path.Combine(Lanceur.Donnees, "08 Réglages.txt"); } }

    /// <summary>
    /// A missing file gives an empty list, so every Get returns its default.
    /// </summary>
    static void Lire()
    {
        if (lignes == null)
            lignes = File.Exists(Fichier)
                ? File.ReadAllLines(Fichier, Encoding.UTF8).ToList()
                : new List<string>();
    }

    public static string Get(string k, string defaut)
    {
        Lire();
        foreach (var ligne in lignes)
        {
            int p = ligne.IndexOf('=');
            // Skips lines that start with '#' or have '=' first; the first matching key wins, and
            // an empty value counts as absent.
            if (p > 0 && ligne[0] != '#' && ligne.Substring(0, p).Trim() == k)
            {
                string v = ligne.Substring(p + 1).Trim();
                return v != "" ? v : defaut;
            }
        }
        return defaut;
    }

    /// <summary>
    /// Only the exact text "oui" is true; "Oui" or "yes" read as false.
    /// </summary>
    public static bool Oui(string k, bool defaut) { return Get(k, defaut ? "oui" : "non") == "oui"; }

    public static void Set(string k, string v)
    {
        Lire();
        for (int i = 0; i < lignes.Count; i++)
        {
            int p = lignes[i].IndexOf('=');
            if (p > 0 && lignes[i][0] != '#' && lignes[i].Substring(0, p).Trim() == k)
            {
                // Rewrites the line as "key = value", dropping its original spacing; nothing
                // reaches the disk until Sauver.
                lignes[i] = k + " = " + v;
                return;
            }
        }
        lignes.Add(k + " = " + v);
    }

    public static void Set(string k, bool v) { Set(k, v ? "oui" : "non"); }

    /// <summary>Enregistre, et signale au moteur vocal de relire le fichier.</summary>
    public static void Sauver()
    {
        Directory.CreateDirectory(Lanceur.Donnees);
        File.WriteAllLines(Fichier, lignes, Encoding.UTF8);
        lignes = null;   // relire au besoin
        Lanceur.DireALaVoix("relire");
    }
}
