/*
 * Finds mod-manager profiles under two AppData roots and reports which plugin versions each one
 * holds. Profils keeps only folders containing BepInEx\core\BepInEx.dll. It reads each version
 * from a manifest.json next to the plugin dll, or failing that by scanning the dll's bytes.
 * Courant then picks the profile that contains the launcher's folder, or else the first with
 * JarvisDSP.dll. Nothing is cached: every call rescans the disk.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Les profils r2modman et Thunderstore, avec les versions de Jarvis et de Cortex qui y sont installées.
/// </summary>
internal static class Installation {
    /// <summary>Le profil « Jarvis » de r2modman, qu'il existe ou non.</summary>
    public static Installation.Profil ProfilJarvis() {
        // Only builds the path under the first profiles root; versions stay null and nothing on
        // disk is checked.
        return new Installation.Profil {
            Nom = "Jarvis",
            Dossier = Path.Combine(R2modman, "Jarvis"),
        };
    }

    /// <summary>Le dépôt GitHub et sa page des versions.</summary>
    public const string Depot = "Galmetor-Mods/Jarvis-DSP";
    public const string PageVersions = "https://github.com/Galmetor-Mods/Jarvis-DSP/releases";

    /// <summary>
    /// Jarvis and Cortex are null when the dll is absent and "?" when it exists but no version was
    /// read.
    /// </summary>
    public class Profil {
        public string Nom, Dossier;
        public string Jarvis, Cortex;   // version de chacun, null s'il manque
        public override string ToString() {
            // Without BepInEx.dll the folder shows the ins_nouveau label; otherwise, for example,
            // "Default   (Jarvis 0.1.1 + Cortex 0.2.0)", with Cortex shown only alongside Jarvis.
            if (!File.Exists(Path.Combine(Dossier, "BepInEx\\core\\BepInEx.dll"))) return Nom + "   " + Style.E("ins_nouveau");
            return Nom + (Jarvis != null ? "   (Jarvis " + Jarvis + (Cortex != null ? " + Cortex " + Cortex : "") + ")" : "");
        }
    }

    private static string R2modman {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "r2modmanPlus-local\\DysonSphereProgram\\profiles"); }
    }

    public static List<Profil> Profils() {
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var racines = new string[] { R2modman, Path.Combine(appdata, "Thunderstore Mod Manager\\DataFolder\\DysonSphereProgram\\profiles") };
        List<Profil> ps = new List<Profil>();
        foreach (string racine in racines) {
            if (!Directory.Exists(racine)) continue;
            // Sorted by path so Courant's first-match picks are stable; the first root's profiles
            // come before the second's.
            foreach (string d in Directory.GetDirectories(racine).OrderBy(x => x)) {
                if (!File.Exists(Path.Combine(d, "BepInEx\\core\\BepInEx.dll"))) continue;   // profil jamais lancé
                ps.Add(new Profil {
                    Nom = Path.GetFileName(d),
                    Dossier = d,
                    Jarvis = VersionDe(d, "JarvisDSP.dll"),
                    Cortex = VersionDe(d, "JarvisCortex.dll"),
                });
            }
        }
        return ps;
    }

    /// <summary>
    /// Version d'une extension telle qu'elle est dans ce profil. On la lit dans le manifest.json qui est à coté de la dll, sinon dans
    /// la dll elle-même ; « ? » si elle reste introuvable.
    /// </summary>
    private static string VersionDe(string profil, string dll) {
        string plugins = Path.Combine(profil, "BepInEx\\plugins");
        if (!Directory.Exists(plugins)) return null;
        // Only the first file from the recursive search is read when several copies exist.
        string trouve = System.Linq.Enumerable.FirstOrDefault(Directory.GetFiles(plugins, dll, SearchOption.AllDirectories));
        if (trouve == null) return null;
        string manifest = Path.Combine(Path.GetDirectoryName(trouve), "manifest.json");
        if (File.Exists(manifest)) {
            // version_number must be digits and dots; a manifest without it falls back to the dll
            // scan.
            Match m = Regex.Match(File.ReadAllText(manifest), "\"version_number\"\\s*:\\s*\"([0-9.]+)\"");
            if (m.Success) return m.Groups[1].Value;
        }
        // Sans manifest, la version est dans les métadonnées du BepInPlugin, écrite en clair dans la dll (chaîne préfixée par sa longueur).
        return VersionDansDll(trouve, dll == "JarvisDSP.dll" ? "galmetor.dsp.jarvis" : "galmetor.dsp.jarvis.cortex") ?? "?";
    }

    /// <summary>Cherche le guid préfixé par sa longueur, suivi du nom puis de la version du plugin.</summary>
    private static string VersionDansDll(string f, string guid) {
        // Looks for a length byte equal to the guid's byte count followed by the guid bytes, then
        // two length-prefixed strings: the name, then the version. E.g. a 19-byte guid at i puts
        // the name's length byte at i+20 and the version's right after the name. Only a d.d.d
        // match is returned; otherwise scanning goes on.
        try {
            byte[] b = File.ReadAllBytes(f);
            byte[] g = System.Text.Encoding.UTF8.GetBytes(guid);
            // The bound keeps the guid and the name's length byte inside the array.
            for (int i = 0; i + g.Length + 2 < b.Length; i++) {
                if (b[i] != g.Length) continue;
                bool egaux = true;
                for (int k = 0; k < g.Length && egaux; k++) egaux = b[i + 1 + k] == g[k];
                if (!egaux) continue;
                int p = i + 1 + g.Length;
                // Only single-byte length prefixes are followed, and the version's length byte
                // must exist.
                if (b[p] >= 128 || p + 1 + b[p] >= b.Length) continue;   // guid suivi d'autre chose : pas la bonne occurrence
                p += 1 + b[p];
                if (b[p] >= 32 || p + 1 + b[p] > b.Length) continue;
                string v = System.Text.Encoding.UTF8.GetString(b, p + 1, b[p]);
                if (Regex.IsMatch(v, @"^\d+\.\d+\.\d+$")) return v;
            }
        } catch (IOException) { }
        return null;
    }

    /// <summary>
    /// Le profil dont Jarvis vit ici si le launcher est lancé depuis un profil, sinon le premier avec Jarvis dedans.
    /// </summary>
    public static Profil Courant() {
        List<Profil> ps = Profils();
        // Ici must lie inside the profile folder; the added backslash keeps a profile named Jarvis
        // from matching a sibling such as Jarvis2.
        Profil ici = ps.FirstOrDefault(p => Lanceur.Ici.StartsWith(p.Dossier + "\\", StringComparison.OrdinalIgnoreCase));
        // Null when nothing matches and no profile has JarvisDSP.dll; a "?" version still counts
        // as installed.
        return ici != null ? ici : ps.FirstOrDefault(p => p.Jarvis != null);
    }

    /// <summary>"0.1.1" > "0.1.0". Si a est illisible, elle n'est pas plus récente ; si seule b l'est, a l'emporte.</summary>
    public static bool PlusRecente(string a, string b) {
        // ("0.1.1","0.1.0") gives true, ("?","0.1.0") false, ("0.1.0",null) true; System.Version
        // needs at least two parts, so "1" counts as unreadable.
        System.Version va, vb;
        if (!System.Version.TryParse(a, out va)) return false;
        if (!System.Version.TryParse(b, out vb)) return true;
        return va > vb;
    }
    public class Version { public string Jarvis, Cortex, ZipJarvis, ZipCortex; }
}

/// <summary>Version de la voix d'Ada.</summary>
internal static class VersionJarvis { public const string Voix = "1.2.0"; }
