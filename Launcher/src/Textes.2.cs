/*
 * Reads every embedded resource named Launcher.<code>.txt once, when the class is first touched,
 * and builds one Langue per file holding its key=value texts, its culture and its help text.
 * Choisir must pick the current language before E is called, because E reads Choisie without
 * checking for null. E looks a key up in the chosen language, then in French, then falls back to
 * the key itself. On every call it also fills in the user's name from Reglages, so a renamed name
 * shows without reloading the texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

// Les textes du launcher : une ressource "Launcher.xx.txt" par langue.
// Une clé absente d'une langue s'affiche en français, ou sous son nom.
internal static class Textes
{
    /// <summary>
    /// Only this section is kept as help text; Charger drops every other section whose name begins
    /// with mode_emploi.
    /// </summary>
    private const string SectionAide = "mode_emploi_r2modman";

    public class Langue
    {
        public string Code;
        public string Nom;
        public string Culture;
        public string Aide = "";
        /// <summary>
        /// Key-to-text map filled from the [textes] section; a key repeated in the file keeps its
        /// last value.
        /// </summary>
        public readonly Dictionary<string, string> T = new Dictionary<string, string>();
    }

    /// <summary>
    /// Built by the static initialiser in resource-name order, so the language buttons follow the
    /// sorted codes.
    /// </summary>
    public static readonly List<Langue> Toutes = Charger();
    public static Langue Choisie;

    private static List<Langue> Charger()
    {
        var resultat = new List<Langue>();
        Assembly ici = Assembly.GetExecutingAssembly();

        foreach (string ressource in ici.GetManifestResourceNames().OrderBy(x => x))
        {
            // The code is the lowercase letters and hyphens between the dots, e.g. Launcher.fr.txt
            // gives fr; any other resource is ignored.
            var match = Regex.Match(ressource, @"^Launcher\.([a-z-]+)\.txt$");
            if (!match.Success) continue;

            var langue = new Langue { Code = match.Groups[1].Value };
            string section = "";
            var aide = new StringBuilder();
            using (var lignes = new StreamReader(ici.GetManifestResourceStream(ressource), Encoding.UTF8))
            {
                string ligne;
                while ((ligne = lignes.ReadLine()) != null)
                {
                    string l = ligne.TrimEnd();
                    // The header test comes first and the help test comes before the blank and #
                    // tests, so the help keeps its empty lines and lines starting with #; only
                    // trailing spaces are trimmed.
                    if (l.StartsWith("[") && l.EndsWith("]")) section = l.Trim('[', ']');
                    else if (section == SectionAide) aide.AppendLine(l);
                    else if (section.StartsWith("mode_emploi")) continue;
                    else if (l == "" || l[0] == '#') continue;
                    else
                    {
                        int egal = l.IndexOf('=');
                        // No '=' gives -1 and a leading '=' gives 0, so lines without a key are
                        // skipped.
                        if (egal < 1) continue;
                        string k = l.Substring(0, egal).Trim(), v = l.Substring(egal + 1).Trim();
                        if (section == "reglages" && k == "langue") langue.Culture = v;
                        else if (section == "textes") langue.T[k] = v;
                    }
                }
            }
            langue.Aide = aide.ToString().Trim();
            // Nom de la langue dans sa propre langue (fr-fr -> "Français"), des l'accueil.
            var cul = new CultureInfo(langue.Culture ?? langue.Code);
            while (!cul.Parent.Equals(CultureInfo.InvariantCulture)) cul = cul.Parent;
            // Climbs to the neutral culture just under the invariant one, e.g. fr-FR to fr, whose
            // native name français becomes Français; a culture name .NET does not know throws
            // here.
            langue.Nom = char.ToUpper(cul.NativeName[0], cul) + cul.NativeName.Substring(1);
            resultat.Add(langue);
        }
        return resultat;
    }

    public static void Choisir(string code)
    {
        // An unknown code falls back to fr, then to the first language; with no language resource
        // at all, First throws.
        Choisie = Toutes.FirstOrDefault(x => x.Code == code)
            ?? Toutes.FirstOrDefault(x => x.Code == "fr") ?? Toutes.First();
    }

    // Le texte dans la langue choisie ; en français si cette langue l'ignore ; le nom sinon.
    public static string E(string k)
    {
        if (!Choisie.T.TryGetValue(k, out string v))
        {
            Langue fr = Toutes.FirstOrDefault(x => x.Code == "fr");
            // Example: a key missing from en but present in fr shows the French text; a key
            // missing from both shows its own name.
            if (fr == null || !fr.T.TryGetValue(k, out v)) v = k;
        }
        // {nom} -> le nom choisi par l'utilisateur (Jarvis par défaut).
        v = v.Replace("{nom}", Reglages.Get("nom", "Jarvis"));
        return v;
    }
}
