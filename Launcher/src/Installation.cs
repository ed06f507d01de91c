/*
 * Finds mod-manager profiles that contain BepInEx and reads the versions of the two plugins
 * installed in them. Profils scans the profile roots of two mod managers. VersionDe reads each
 * plugin's version from its manifest.json or, failing that, from the bytes of the plugin assembly.
 * Courant picks the profile that the rest of the launcher uses, and PlusRecente compares version
 * strings numerically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

internal static class Installation {
    public const string Depot = "Galmetor-Mods/Jarvis-DSP";
    public const string PageVersions = "https://github.com/Galmetor-Mods/Jarvis-DSP/releases";
    static string R2modman {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"r2modmanPlus-local\DysonSphereProgram\profiles"); }
    }

    // Le profil « Jarvis » de R2modman.
    public static Profil ProfilJarvis() {
        // Only describes where the Jarvis profile would be, without checking that the folder
        // exists; Jarvis and Cortex stay null.
        return new Profil { Nom = "Jarvis", Dossier = Path.Combine(R2modman, "Jarvis") };
    }

    public class Profil {
        public string Nom;
        public string Dossier;
        public string Jarvis;
        public string Cortex;
        public override string ToString() {
            // A profile without BepInEx's core DLL is labelled as new. Otherwise a profile named
            // Jarvis with versions 1.3.0 and 1.1.0 reads "Jarvis   (Jarvis 1.3.0 + Cortex 1.1.0)";
            // the Cortex part only appears when Jarvis is present.
            if (!File.Exists(Path.Combine(Dossier, @"BepInEx\core\BepInEx.dll")))
                return Nom + "   " + Style.E("ins_nouveau");
            return Nom + (Jarvis != null ? "   (Jarvis " + Jarvis + (Cortex != null ? " + Cortex " + Cortex : "") + ")" : "");
        }
    }

    // Tous les profils avec BepInEx, de R2modman et du Thunderstore Mod Manager.
    public static List<Profil> Profils() {
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var liste = new List<Profil>();
        foreach (string racine in new[] { R2modman,
                Path.Combine(appdata, @"Thunderstore Mod Manager\DataFolder\DysonSphereProgram\profiles") }) {
            if (!Directory.Exists(racine)) continue;
            // Folders are sorted by path within each root, and the first root's profiles come
            // first. This order decides which profile Courant's FirstOrDefault returns.
            foreach (string dossier in Directory.GetDirectories(racine).OrderBy(x => x)) {
                if (!File.Exists(Path.Combine(dossier, @"BepInEx\core\BepInEx.dll"))) continue;
                var p = new Profil { Nom = Path.GetFileName(dossier), Dossier = dossier };
                p.Jarvis = VersionDe(dossier, "JarvisDSP.dll");
                p.Cortex = VersionDe(dossier, "JarvisCortex.dll");
                liste.Add(p);
            }
        }
        return liste;
    }

    static string VersionDe(string profil, string dll) {
        string plugins = Path.Combine(profil, @"BepInEx\plugins");
        if (!Directory.Exists(plugins)) return null;
        // Takes the first match in any subfolder. Null when the plugin is absent, which is how the
        // launcher tells that a mod isn't installed.
        string f = Directory.GetFiles(plugins, dll, SearchOption.AllDirectories).FirstOrDefault();
        if (f == null) return null;
        // Le manifeste fait foi ; un mod maison n'en a pas : on lit alors le numéro dans l'assemblage.
        string manifest = Path.Combine(Path.GetDirectoryName(f), "manifest.json");
        if (File.Exists(manifest)) {
            Match m = Regex.Match(File.ReadAllText(manifest), "\"version_number\"\\s*:\\s*\"([0-9.]+)\"");
            if (m.Success) return m.Groups[1].Value;
        }
        // Without a usable manifest, the GUID picked by the DLL name is searched for in the
        // assembly. "?" marks a plugin that was found but whose version can't be read, so it still
        // counts as installed.
        return VersionDansDll(f, dll == "JarvisDSP.dll" ? "galmetor.dsp.jarvis" : "galmetor.dsp.jarvis.cortex") ?? "?";
    }

    // Le texte d'une citation d'assemblage est préfixé par sa longueur : on retrouve le motif GUID
    // précédé de sa longueur, puis le texte qui le suit.
    static string VersionDansDll(string f, string guid) {
        try {
            byte[] d = File.ReadAllBytes(f);
            byte[] g = System.Text.Encoding.UTF8.GetBytes(guid);
            // Scans every offset for a length byte equal to the GUID length, followed by the GUID
            // bytes. For example, a 19-byte GUID needs d[i] == 19 and the next 19 bytes equal to
            // it. Then k points at the length byte of the following string, which is skipped, and
            // the string after that is read as the version, kept only if it looks like 1.2.3.
            for (int i = 0; i + g.Length + 2 < d.Length; i++) {
                if (d[i] != g.Length) continue;
                int j = 0;
                while (j < g.Length && d[i + 1 + j] == g[j]) j++;
                if (j < g.Length) continue;
                int k = i + 1 + g.Length;
                // A length byte of 128 or more would mean a two-byte length, which is not read.
                // The check also keeps the next index inside the array.
                if (d[k] >= 128 || k + 1 + d[k] >= d.Length) continue; // sur deux octets, on n'a pas
                k += 1 + d[k];
                if (d[k] >= 32 || k + 1 + d[k] > d.Length) continue;   // la version d'un mod tient en peu
                string v = System.Text.Encoding.UTF8.GetString(d, k + 1, d[k]);
                if (System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d+\.\d+\.\d+$")) return v;
            }
        } catch (IOException) { }
        // Reached when no offset matches or an IOException occurs.
        return null;
    }

    // Le profil du lancement : le sien, sinon celui où les mods sont déjà installés.
    public static Profil Courant() {
        var profils = Profils();
        // A profile whose folder contains the launcher wins; the added backslash keeps a profile
        // named Jarvis from matching a launcher under Jarvis2. Otherwise the first profile with
        // the Jarvis plugin is used, or null.
        return profils.FirstOrDefault(p => Lanceur.Ici.StartsWith(p.Dossier + "\\", StringComparison.OrdinalIgnoreCase))
            ?? profils.FirstOrDefault(p => p.Jarvis != null);
    }

    public static bool PlusRecente(string a, string b) {
        System.Version x, y;
        // An unreadable a is never newer, and an unreadable b loses to any readable a. Parts are
        // compared as numbers, so 1.10.0 is newer than 1.9.2, unlike in a string comparison; "?"
        // never parses.
        if (!System.Version.TryParse(a, out x)) return false;
        if (!System.Version.TryParse(b, out y)) return true;
        return x > y;
    }

    public class Version {
        public string Jarvis, Cortex, ZipJarvis, ZipCortex;
    }
}

internal static class VersionJarvis {
    public const string Voix = "1.3.0";
}
