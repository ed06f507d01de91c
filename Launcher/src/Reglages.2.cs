/*
 * Keeps the settings file as a list of raw lines, loaded on first use and held in memory until
 * Sauver writes it back. Set only edits or appends lines in that list, so nothing reaches the disk
 * or the voice module until Sauver runs. Comments and unrelated lines are written back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Les préférences (une ligne cle = valeur) que le launcher sait changer.
internal static class Reglages
{
    private static List<string> lignes;

    private static void Lire()
    {
        if (lignes == null) lignes = File.Exists(Fichier)
            ? File.ReadAllLines(Fichier, System.Text.Encoding.UTF8).ToList() : new List<string>();
    }

    public static string Get(string k, string defaut)
    {
        Lire();
        foreach (string l in lignes)
        {
            int egal = l.IndexOf('=');
            // The first uncommented line whose trimmed key matches wins; an empty value counts as
            // absent and yields the default.
            if (egal > 0 && l[0] != '#' && l.Substring(0, egal).Trim() == k)
                { string v = l.Substring(egal + 1).Trim(); return v != "" ? v : defaut; }
        }
        return defaut;
    }

    /// <summary>
    /// Only the exact text oui reads as true, so Oui or yes read as false unless the key is absent
    /// or empty.
    /// </summary>
    public static bool Oui(string k, bool defaut) => Get(k, defaut ? "oui" : "non") == "oui";

    public static void Set(string k, string v)
    {
        Lire();
        for (int i = 0; i < lignes.Count; i++)
        {
            int egal = lignes[i].IndexOf('=');
            // The matching line is rewritten as "k = v" in place, so the key keeps its position; a
            // missing key is appended at the end.
            if (egal > 0 && lignes[i][0] != '#' && lignes[i].Substring(0, egal).Trim() == k)
                { lignes[i] = k + " = " + v; return; }
        }
        lignes.Add(k + " = " + v);
    }
    public static void Set(string k, bool v) => Set(k, v ? "oui" : "non");

    public static void Sauver()
    {
        Directory.CreateDirectory(Lanceur.Donnees);
        File.WriteAllLines(Fichier, lignes, System.Text.Encoding.UTF8);
        // Clearing the cache makes the next Get reread the file; the voice module is then told to
        // reload.
        lignes = null;
        Lanceur.DireALaVoix("relire");
    }

    private static string Fichier => Path.Combine(Lanceur.Donnees, "08 Réglages.txt");
}
