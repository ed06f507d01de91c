/*
 * Starts and coordinates the launcher process. Main picks the language, then either hands a form
 * to Style.Photo or holds a single-instance mutex and either starts the game at once or runs the
 * launcher window. Jouer gets the current profile from Installation.Courant and the game folder
 * from the Steam registry path and its library files. On first run it copies the loader files into
 * the game, starts the game through steam.exe with the profile's BepInEx preloader as doorstop
 * target, and may start the voice executable. Only Donnees is fixed once, when the type is first
 * used; profile and folders are looked up again on every call.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Ordonnance la fenêtre, les paramètres, le lancement du jeu et les mises à jour. Ne contient pas la logique d'installation
/// (Installation.cs).
/// </summary>
internal static class Lanceur {

    /// <summary>
    /// Store app id, used both to find the appmanifest file and in the -applaunch argument.
    /// </summary>
    public const int AppSteam = 1366540;
    /// <summary>
    /// Base folder without a trailing backslash, so Courant can test Ici.StartsWith(profile folder
    /// + "\\"). It must stay declared above Donnees, since static field initializers run in textual
    /// order and TrouverDonnees reads it through DossierVoix and Courant.
    /// </summary>
    public static readonly string Ici = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    /// <summary>
    /// Le dossier qui reçoit les données de Jarvis (journal, lancement). Indiqué par un fichier donnees.txt au premier endroit qui en
    /// a un : d'abord le dossier du lanceur, puis celui de la voix. À défaut, AppData\Jarvis DSP.
    /// </summary>
    public static string Donnees = TrouverDonnees();

    private static string TrouverDonnees() {
        // Candidates are tried in order and a null folder from DossierVoix is skipped; a
        // donnees.txt holding only whitespace falls through to the next candidate.
        foreach (string dossier in new string[] { Ici, DossierVoix() }) {
            if (dossier == null) continue;
            string indication = Path.Combine(dossier, "donnees.txt");
            // Only IOException is caught, so a read failure on one candidate still lets the next
            // one be tried.
            try {
                if (File.Exists(indication)) {
                    string cible = File.ReadAllText(indication, Encoding.UTF8).Trim();
                    if (cible != "") return cible;
                }
            } catch (IOException) { }
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP");
    }

    /// <summary>
    /// The launcher's own folder wins when it holds JarvisVoix.exe; otherwise the first
    /// JarvisVoix.exe found anywhere under the current profile's plugins gives the folder. Returns
    /// null when there is no profile, no plugins folder or no match.
    /// </summary>
    public static string DossierVoix() {
        if (File.Exists(Path.Combine(Ici, "JarvisVoix.exe"))) return Ici;
        Installation.Profil p = Installation.Courant();
        if (p == null) return null;
        string plugins = Path.Combine(p.Dossier, "BepInEx\\plugins");
        if (!Directory.Exists(plugins)) return null;
        string trouve = System.Linq.Enumerable.FirstOrDefault(Directory.GetFiles(plugins, "JarvisVoix.exe", SearchOption.AllDirectories));
        return trouve == null ? null : Path.GetDirectoryName(trouve);
    }

    /// <summary>
    /// Envoie un message à la voix d'Ada par UDP, sur le port local 8771.
    /// </summary>
    public static void DireALaVoix(string message) {
        // Any failure is ignored and no reply is read; under Encoding.ASCII non-ASCII characters
        // are sent as '?'.
        try {
            using (UdpClient u = new UdpClient()) {
                byte[] b = Encoding.ASCII.GetBytes(message);
                u.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, 8771));
            }
        } catch (Exception) { }
    }

    /// <summary>
    /// The new copy is started with --fenetre before this one exits; Environment.Exit leaves the
    /// mutex unreleased, and Main treats the resulting AbandonedMutexException as having acquired
    /// it.
    /// </summary>
    public static void Rouvrir(Form f) {
        Process.Start(Application.ExecutablePath, "--fenetre");
        Environment.Exit(0);
    }

    /// <summary>
    /// Si la voix tourne déjà, passe par son canal UDP ; sinon la lance avec --configurer.
    /// </summary>
    public static void Configurer(Form f) {
        // Any running process named JarvisVoix counts, whichever folder it was started from.
        if (Process.GetProcessesByName("JarvisVoix").Length > 0) {
            DireALaVoix("configurer");
            return;
        }
        string voix = DossierVoix();
        if (voix == null) { MessageBox.Show(f, Style.E("voix_absente"), Style.E("titre")); return; }
        Process.Start(Path.Combine(voix, "JarvisVoix.exe"), "--configurer");
    }

    // ---- Lancement du jeu

    private static string Steam() {
        // SteamPath is stored with forward slashes; it is normalized and accepted only if
        // steam.exe is really there.
        string s = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (s == null) return null;
        s = s.Replace('/', '\\');
        return File.Exists(Path.Combine(s, "steam.exe")) ? s : null;
    }

    /// <summary>
    /// Le jeu peut être n'importe où : Steam écrit ses dossiers dans libraryfolders.vdf.
    /// </summary>
    public static string DossierJeu() {
        string steam = Steam();
        if (steam == null) return null;
        // The Steam folder itself is always tried first as a library root; libraryfolders.vdf adds
        // the others.
        var dossiers = new List<string> { steam };
        string vdf = Path.Combine(steam, "steamapps\\libraryfolders.vdf");
        if (File.Exists(vdf)) {
            // Each "path" value is read by regex; the file doubles its backslashes, so a value
            // written as D:\\Games becomes D:\Games.
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) dossiers.Add(m.Groups[1].Value.Replace("\\\\", "\\"));
        }
        // Ignoring case drops the Steam folder when the vdf lists it again; the first root holding
        // both the manifest and DSPGAME.exe wins.
        foreach (string rac in dossiers.Distinct(StringComparer.OrdinalIgnoreCase)) {
            string man = Path.Combine(rac, "steamapps\\appmanifest_" + AppSteam + ".acf");
            if (!File.Exists(man)) continue;
            Match n = Regex.Match(File.ReadAllText(man), "\"installdir\"\\s+\"([^\"]+)\"");
            // installdir from the manifest names the folder under steamapps\common; a fixed folder
            // name is used when the manifest lacks it.
            string dossier = Path.Combine(rac, "steamapps\\common\\" + (n.Success ? n.Groups[1].Value : "Dyson Sphere Program"));
            if (File.Exists(Path.Combine(dossier, "DSPGAME.exe"))) return dossier;
        }
        return null;
    }

    /// <summary>
    /// Returns true only once steam.exe has been started; each refusal shows its message and
    /// returns false. Called with null from Main for a direct start, so message boxes then have no
    /// owner.
    /// </summary>
    public static bool Jouer(IWin32Window f) {
        string titre = Style.E("titre");
        if (Process.GetProcessesByName("DSPGAME").Length > 0) { MessageBox.Show(f, Style.E("jeu_deja"), titre); return false; }
        Installation.Profil p = Installation.Courant();
        // Il faut un profil où Jarvis est installé.
        if (p == null || p.Jarvis == null) { MessageBox.Show(f, Style.E("jouer_pas_installe"), titre); return false; }
        string steam = Steam();
        if (steam == null) { MessageBox.Show(f, Style.E("steam_introuvable"), titre); return false; }

        string jeu = DossierJeu();
        if (jeu == null) { MessageBox.Show(f, Style.E("jeu_introuvable"), titre); return false; }

        // Le loader et ses réglages vivent dans le jeu : ils sont copiés depuis le profil, en ne remplaçant jamais ce qui existe.
        if (!File.Exists(Path.Combine(jeu, "winhttp.dll"))) {
            // With no window the copy goes ahead without asking.
            if (f != null && MessageBox.Show(f, Style.E("fichiers_jeu"), titre, MessageBoxButtons.YesNo) != DialogResult.Yes) return false;
            try {
                // Le jeu a besoin du loader (winhttp.dll) et de ses reglages : on les copie au premier lancement.
                foreach (string nom in new string[] { "winhttp.dll", "doorstop_config.ini" }) {
                    // If the profile lacks winhttp.dll nothing reaches the game, and since only
                    // winhttp.dll in the game gates this block, the prompt comes back on the next
                    // launch.
                    if (File.Exists(Path.Combine(p.Dossier, nom)) && !File.Exists(Path.Combine(jeu, nom))) File.Copy(Path.Combine(p.Dossier, nom), Path.Combine(jeu, nom));
                }
            } catch (Exception e) { MessageBox.Show(f, Style.E("ins_erreur").Replace("{erreur}", e.Message), titre); return false; }
        }

        // --doorstop-enable true active le loader quel que soit doorstop_config.ini.
        Process.Start(Path.Combine(steam, "steam.exe"),
            "-applaunch " + AppSteam + " --doorstop-enable true --doorstop-target \"" + Path.Combine(p.Dossier, "BepInEx\\core\\BepInEx.Preloader.dll") + "\"");

        // La voix d'Ada est lancée d'ici si le profil n'en a pas sa propre copie.
        string plugins = Path.Combine(p.Dossier, "BepInEx\\plugins");
        // The launcher-folder copy is started only when the profile's plugins folder exists and
        // holds no JarvisVoix.exe; a missing plugins folder means nothing is started.
        if (File.Exists(Path.Combine(Ici, "JarvisVoix.exe")) && Directory.Exists(plugins)
            && Directory.GetFiles(plugins, "JarvisVoix.exe", SearchOption.AllDirectories).Length == 0) {
            Process.Start(Path.Combine(Ici, "JarvisVoix.exe"));
        }
        try {
            // The marker holds the launch time in the sortable "s" format; failing to write it
            // does not change the result.
            Directory.CreateDirectory(Donnees);
            File.WriteAllText(Path.Combine(Donnees, "Lancé par le launcher.txt"), DateTime.Now.ToString("s"));
        } catch (IOException) { }
        return true;
    }

    /// <summary>
    /// Crée ou remplace le raccourci « Jarvis DSP » sur le bureau. Renvoie null, ou le message d'erreur.
    /// </summary>
    public static string Raccourci() {
        // A Jarvis Launcher.exe found in the current profile's plugins is preferred over the
        // running executable as the shortcut target.
        try {
            string cible = Application.ExecutablePath;
            Installation.Profil p = Installation.Courant();
            if (p != null && Directory.Exists(Path.Combine(p.Dossier, "BepInEx\\plugins"))) {
                string trouve = System.Linq.Enumerable.FirstOrDefault(Directory.GetFiles(Path.Combine(p.Dossier, "BepInEx\\plugins"), "Jarvis Launcher.exe", SearchOption.AllDirectories));
                if (trouve != null) cible = trouve;
            }
            string lien = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Jarvis DSP.lnk");
            // WScript.Shell is used through late-bound reflection calls, so no interop reference
            // is needed.
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // CreateShortcut on an existing path loads that shortcut and Save overwrites it, which
            // is how an old shortcut gets replaced.
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lien });
            Type s = sc.GetType();
            s.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { cible });
            s.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(cible) });
            string jeu = DossierJeu();
            // Index 0 takes the first icon of the game executable; when the game is not found no
            // icon is set.
            if (jeu != null) s.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { Path.Combine(jeu, "DSPGAME.exe") + ",0" });
            s.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Dyson Sphere Program + Jarvis" });
            s.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            return null;
        } catch (Exception e) { return Style.E("ins_erreur").Replace("{erreur}", e.Message); }
    }

    /// <summary>
    /// Appends one UTF-8 line per call, such as "yyyy-MM-dd HH:mm:ss text", in local time;
    /// IOException is dropped.
    /// </summary>
    public static void Journal(string t) {
        try {
            Directory.CreateDirectory(Donnees);
            File.AppendAllText(Path.Combine(Donnees, "Mise à jour.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + t + "\r\n", Encoding.UTF8);
        } catch (IOException) { }
    }

    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // The saved language, fr by default, is chosen before any form is built.
        Textes.Choisir(Reglages.Get("langue", "fr"));

        // Builds the form named by args[2] (launcher by default, any unknown value too), switches
        // language to args[3] if given, hands it with args[1] to Style.Photo and returns before
        // the mutex is taken.
        if (args.Length >= 2 && args[0] == "--image") {
            string ecran = args.Length > 2 ? args[2] : "launcher";
            if (args.Length > 3) Textes.Choisir(args[3]);
            using (Form f = ecran == "parametres" ? (Form)new FenetreParametres() : ecran == "aide" ? (Form)new FenetreAide() : new FenetreLauncher()) Style.Photo(f, args[1]);
            return 0;
        }

        // Une seule instance à la fois.
        using (Mutex anti = new Mutex(true, "JarvisLauncherDSP", out bool premier)) {
            // Rouvrir() relance avec --fenetre : on attend alors que l'ancienne instance ait fermé.
            if (!premier && args.Contains("--fenetre")) {
                // Waits up to 8000 ms for the instance that called Rouvrir to exit; an abandoned
                // mutex counts as acquired.
                try { premier = anti.WaitOne(8000); } catch (AbandonedMutexException) { premier = true; }
            }
            // A second copy started without --fenetre, or whose wait timed out, exits silently.
            if (!premier) return 0;
            // Lancement direct sans fenêtre (réglage launcher_direct), sauf avec --fenetre ou la touche Maj enfoncée.
            if (!args.Contains("--fenetre") && Reglages.Oui("launcher_direct", false) && (Control.ModifierKeys & Keys.Shift) == 0) {
                Installation.Profil courant = Installation.Courant();
                // A direct start needs a profile with Jarvis and no running game; if Jouer
                // refuses, after showing its message, the window opens instead.
                if (courant != null && courant.Jarvis != null && Process.GetProcessesByName("DSPGAME").Length == 0 && Jouer(null)) return 0;
            }
            // Run sits inside the using block, so the mutex stays held for the whole message loop.
            Application.Run(new FenetreLauncher());
        }
        return 0;
    }
}
