/*
 * Loads every interface and help text from resource files embedded in the assembly, builds one
 * Langue per matching file, and serves the texts to the windows by key. Charger runs during static
 * initialization, so Toutes and Guides are filled before any other member is used. Choisir must
 * then set Choisie before E is called, because E reads Choisie without a null check. E looks in
 * the chosen language, falls back to French and then to the key itself, and finally inserts the
 * assistant name taken from Reglages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Tous les textes du lanceur, dans des fichiers .txt livrés avec le programme
/// (Textes/Launcher.fr.txt, Launcher.en.txt…). Ajouter une langue = ajouter un
/// fichier, rien à écrire dans le code.
/// </summary>
static class Textes
{
    /// <summary>
    /// Lines under this section header become Aide as they are, blank lines and '#' lines included.
    /// </summary>
    const string SectionAide = "mode_emploi_r2modman";

    /// <summary>
    /// Set by Choisir; FenetreLauncher also swaps it briefly to show one message in another
    /// language.
    /// </summary>
    public static Langue Choisie;

    /// <summary>Guide demandé avant le premier affichage ("" = le sien, code = une langue).</summary>
    public static string GuideDemande = "";

    public class Langue
    {
        /// <summary>
        /// Taken from the resource name, e.g. "fr" from "Launcher.fr.txt".
        /// </summary>
        public string Code;
        /// <summary>
        /// Optional culture from a "langue =" line in the [reglages] section; when it is null, Code
        /// is used as the culture.
        /// </summary>
        public string Culture;
        /// <summary>
        /// Display name built from the culture's neutral native name, with its first letter
        /// upper-cased.
        /// </summary>
        public string Nom;
        public string Aide = "";   // mode d'emploi R2ModMan
        public string AideCortex = "";   // mode d'emploi Cortex
        /// <summary>
        /// Maps a key to its text, from the [textes] section; when a key is repeated, the last
        /// value wins.
        /// </summary>
        public readonly Dictionary<string, string> T = new Dictionary<string, string>();
    }

    /// <summary>Langues de l'interface, d'après les fichiers Launcher.*.txt intégrés.</summary>
    public static readonly List<Langue> Toutes = Charger("Launcher");

    /// <summary>Langues des guides : celles de l'interface + Textes/Aide.*.txt.</summary>
    public static readonly List<Langue> Guides = Toutes.Concat(Charger("Aide")).ToList();

    /// <summary>
    /// Reads only the embedded resources whose whole name is the prefix, a dot, a code of lowercase
    /// letters and hyphens, then ".txt", in sorted name order, so the list follows that order.
    /// Toutes is declared above Guides, so it is built first and Guides can append to it.
    /// </summary>
    static List<Langue> Charger(string prefixe)
    {
        var resultat = new List<Langue>();
        var asm = System.Reflection.Assembly.GetExecutingAssembly();
        foreach (var nom in asm.GetManifestResourceNames().OrderBy(x => x))
        {
            var motif = Regex.Match(nom, "^" + prefixe + @"\.([a-z-]+)\.txt$");
            if (!motif.Success) continue;
            var l = new Langue { Code = motif.Groups[1].Value };
            var section = "";
            var aide = new StringBuilder();
            var aideCortex = new StringBuilder();
            using (var f = new StreamReader(asm.GetManifestResourceStream(nom), Encoding.UTF8))
            {
                string ligne;
                while ((ligne = f.ReadLine()) != null)
                {
                    // Only the end of the line is trimmed, so a section header must start in the
                    // first column.
                    var l0 = ligne.TrimEnd();
                    if (l0.StartsWith("[") && l0.EndsWith("]"))
                        section = l0.Trim('[', ']');
                    else if (section == SectionAide)
                        aide.AppendLine(l0);
                    else if (section == "mode_emploi_cortex")
                        aideCortex.AppendLine(l0);
                    else if (!section.StartsWith("mode_emploi") && l0 != "" && l0[0] != '#')
                    {
                        // Outside the help sections, non-blank lines not starting with '#' are
                        // read as key = value. A line with no '=' or with '=' first is skipped,
                        // keys outside [reglages] and [textes] are ignored, and any other
                        // mode_emploi section is dropped.
                        int egal = l0.IndexOf('=');
                        if (egal >= 1)
                        {
                            var clef = l0.Substring(0, egal).Trim();
                            var val = l0.Substring(egal + 1).Trim();
                            if (section == "reglages" && clef == "langue") l.Culture = val;
                            else if (section == "textes") l.T[clef] = val;
                        }
                    }
                }
            }
            l.Aide = aide.ToString().Trim();
            l.AideCortex = aideCortex.ToString().Trim();
            // An unknown culture name throws here, during the static initialization of the class.
            var culture = new System.Globalization.CultureInfo(l.Culture ?? l.Code);
            // Climbs to the neutral culture just under the invariant one, e.g. "fr-FR" becomes
            // "fr", so the name shows no country.
            while (!culture.Parent.Equals(System.Globalization.CultureInfo.InvariantCulture))
                culture = culture.Parent;
            // Upper-cases with the language's own casing rules, e.g. "français" becomes
            // "Français".
            l.Nom = char.ToUpper(culture.NativeName[0], culture) + culture.NativeName.Substring(1);
            resultat.Add(l);
        }
        return resultat;
    }

    public static void Choisir(string code)
    {
        // Falls back to French, then to the first loaded language; First throws only when no
        // Launcher resource exists.
        Choisie = Toutes.FirstOrDefault(x => x.Code == code) ?? Toutes.FirstOrDefault(x => x.Code == "fr") ?? Toutes.First();
    }

    /// <summary>Le texte de la langue choisie, en français à défaut.</summary>
    public static string E(string k)
    {
        string texte;
        // Looks in the chosen language, then French, then uses the key itself, so a missing text
        // shows its key instead of failing.
        if (!Choisie.T.TryGetValue(k, out texte))
            if (!((Toutes.FirstOrDefault(x => x.Code == "fr")) != null && Toutes.First(x => x.Code == "fr").T.TryGetValue(k, out texte)))
                texte = k;
        // Le nom d'assistant choisi dans les réglages remplace le « {nom} » des textes.
        return texte.Replace("{nom}", Reglages.Get("nom", "Jarvis"));
    }
}
