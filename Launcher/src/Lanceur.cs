/*
 * Holds the launcher's entry point and its shared helpers. Main either renders one window to an
 * image and exits, or takes a named mutex so that only one launcher runs, optionally starts the
 * game at once, and otherwise runs the main window. The helpers locate things in a fixed order:
 * the data folder, the voice program through Installation.Courant, Steam from the registry, and
 * the game through the Steam library manifests. Jouer chains those lookups, copies the loader
 * files into the game when needed and launches through Steam. The voice program is reached either
 * by starting its executable with arguments or by a UDP message on loopback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Lanceur {
    /// <summary>
    /// The trailing backslash is removed so that paths built from this value have a single
    /// separator.
    /// </summary>
    public readonly static string Ici = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
    // Le dossier des données : celui qu'indique un donnees.txt près du launcher ou de la voix,
    // sinon AppData.
    public static string Donnees = TrouverDonnees();

    public const string CortexAbsent = "cortex_absent_r2modman";

    /// <summary>
    /// Runs from Donnees' static initializer. It can read Ici because that field is declared
    /// earlier and is therefore already set. Through DossierVoix it also scans the mod-manager
    /// profiles. The first non-empty donnees.txt wins, checking Ici before the voice folder. An
    /// empty or whitespace-only file is skipped, and only IOException is absorbed.
    /// </summary>
    static string TrouverDonnees() {
        foreach (var d in new[] { Ici, DossierVoix() }) {
            if (d == null) continue;
            string fichier = Path.Combine(d, "donnees.txt");
            try {
                if (File.Exists(fichier)) {
                    string p = File.ReadAllText(fichier, Encoding.UTF8).Trim();
                    if (p != "") return p;
                }
            } catch (IOException) { }
        }
        // Used when no donnees.txt gives a path: a "Jarvis DSP" folder under the roaming AppData.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP");
    }

    // Où la voix est installée : à côté du launcher (installation "portable"), ou dans le
    // dossier du profil R2modman.
    public static string DossierVoix() {
        // A voice executable beside the launcher takes priority over any profile.
        if (File.Exists(Path.Combine(Ici, "JarvisVoix.exe"))) return Ici;
        var p = Installation.Courant();
        if (p == null) return null;
        var plugins = Path.Combine(p.Dossier, "BepInEx\\plugins");
        if (!Directory.Exists(plugins)) return null;
        // Searches every subfolder of plugins and takes the first match. Returns the folder of
        // that executable, or null when there is no profile, no plugins folder or no match.
        string exe = Directory.GetFiles(plugins, "JarvisVoix.exe", SearchOption.AllDirectories).FirstOrDefault();
        return exe == null ? null : Path.GetDirectoryName(exe);
    }

    // La voix écoute son port : un mot d'ordre lui suffit pour rouvrir ses préférences.
    public static void DireALaVoix(string message) {
        try {
            // Fire-and-forget to a fixed loopback port: UDP gives no reply, so nothing tells
            // whether the voice received the message, and every failure is swallowed.
            using (var udp = new UdpClient()) {
                byte[] bytes = Encoding.ASCII.GetBytes(message);
                udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 8771));
            }
        } catch (Exception) { }
    }

    // On relance le launcher avec « --fenetre », puis on quitte celui-ci.
    public static void Rouvrir(Form f) {
        // The new process starts before this one exits. Its Main sees --fenetre and waits for the
        // mutex this process owns; on exit that mutex is released or abandoned, and the waiting
        // Main handles both cases.
        Process.Start(Application.ExecutablePath, "--fenetre");
        Environment.Exit(0);
    }

    // Une page web dans le navigateur : Mono n'ouvre pas d'adresse par le shell, xdg-open le fait.
    public static void Ouvrir(string adresse) {
        if (Type.GetType("Mono.Runtime") != null) Process.Start("xdg-open", "\"" + adresse + "\"");
        else Process.Start(adresse);
    }

    public static void Ecouter(string voix, string texte, bool radio) {
        string dossier = DossierVoix();
        if (dossier == null) { MessageBox.Show(Style.E("voix_absente"), Style.E("titre")); return; }
        // Double quotes are stripped from both values so they can't close the quoted arguments
        // early, and backslashes that end a value are doubled so they don't escape its closing
        // quote; a null voice becomes an empty quoted argument. For example, voix Ana, texte
        // Bonjour and radio true give --ecouter "Ana" "Bonjour" radio.
        Process.Start(Path.Combine(dossier, "JarvisVoix.exe"),
            "--ecouter \"" + Regex.Replace((voix ?? "").Replace("\"", ""), @"\\+$", "$0$0") + "\" \""
            + Regex.Replace(texte.Replace("\"", ""), @"\\+$", "$0$0") + "\"" + (radio ? " radio" : ""));
    }

    // On demande à la voix déjà allumée (elle écoute son port { cf. DireALaVoix }) : de toute façon
    // elle ne peut pas tourner deux fois. Sinon, on la lance avec « --configurer ».
    public static void Configurer(Form f) {
        // Checked by process name: a running voice is only sent a message, so a second copy is
        // never started from here.
        if (Process.GetProcessesByName("JarvisVoix").Length > 0) DireALaVoix("configurer");
        else {
            string dossier = DossierVoix();
            if (dossier == null) { MessageBox.Show(f, Style.E("voix_absente"), Style.E("titre")); return; }
            Process.Start(Path.Combine(dossier, "JarvisVoix.exe"), "--configurer");
        }
    }

    /// <summary>
    /// Steam application id of the game, used both in the app manifest file name and in -applaunch.
    /// </summary>
    public const int AppSteam = 1366540;

    static string Steam() {
        // Read from the current user's registry; the result is null when the value is absent or
        // not a string.
        string d = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        if (d == null) return null;
        // The path is stored with forward slashes, which become the system's separator here
        // (backslashes on Windows). The folder only counts if steam.exe is in it.
        d = d.Replace('/', Path.DirectorySeparatorChar);
        return File.Exists(Path.Combine(d, "steam.exe")) ? d : null;
    }

    // On prend le premier dossier de Dyson Sphere Program qui contient le jeu (DSPGAME.exe),
    // parmi les bibliothèques Steam.
    public static string DossierJeu() {
        string steam = Steam();
        if (steam == null) return null;
        var bibliotheques = new List<string> { steam };
        string vdf = Path.Combine(steam, @"steamapps\libraryfolders.vdf");
        // Each "path" entry of libraryfolders.vdf adds a library. The file doubles backslashes, so
        // a path written D:\\SteamLibrary is read back as D:\SteamLibrary.
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) bibliotheques.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        // Duplicates are compared without regard to case, so a library listed twice is checked
        // once. Steam's own folder is tried first.
        foreach (var b in bibliotheques.Distinct(StringComparer.OrdinalIgnoreCase)) {
            string acf = Path.Combine(b, @"steamapps\appmanifest_" + AppSteam + ".acf");
            if (!File.Exists(acf)) continue;
            Match installe = Regex.Match(File.ReadAllText(acf), "\"installdir\"\\s+\"([^\"]+)\"");
            // installdir from the app manifest names the folder under steamapps\common; without
            // it, a default folder name is assumed. A library only wins if the game executable is
            // really there.
            string jeu = Path.Combine(b, @"steamapps\common\" + (installe.Success ? installe.Groups[1].Value : "Dyson Sphere Program"));
            if (File.Exists(Path.Combine(jeu, "DSPGAME.exe"))) return jeu;
        }
        return null;
    }

    // Copie winhttp.dll et doorstop_config.ini du profil dans le jeu s'ils y manquent, puis
    // lance le jeu par Steam avec BepInEx.
    public static bool Jouer(IWin32Window f) {
        string titre = Style.E("titre");
        // The checks run in this order, and each failure shows its message and returns false: game
        // already running, no current profile or no Jarvis plugin in it, no Steam, no game folder.
        if (Process.GetProcessesByName("DSPGAME").Length > 0) { MessageBox.Show(f, Style.E("jeu_deja"), titre); return false; }
        Installation.Profil profil = Installation.Courant();
        if (profil == null || profil.Jarvis == null) { MessageBox.Show(f, Style.E("jouer_pas_installe"), titre); return false; }
        string steam = Steam();
        if (steam == null) { MessageBox.Show(f, Style.E("steam_introuvable"), titre); return false; }
        string jeu = DossierJeu();
        if (jeu == null) { MessageBox.Show(f, Style.E("jeu_introuvable"), titre); return false; }
        // A missing winhttp.dll is taken as the sign that the loader files must be copied. With a
        // window owner, the user must confirm first; with a null owner (direct launch from Main),
        // the copy happens without asking.
        if (!File.Exists(Path.Combine(jeu, "winhttp.dll"))) {
            if (f != null && MessageBox.Show(f, Style.E("fichiers_jeu"), titre, MessageBoxButtons.YesNo) != DialogResult.Yes) return false;
            try {
                // Only files present in the profile and absent from the game are copied, so
                // existing game files are never overwritten. Any error aborts the launch.
                foreach (string d in new[] { "winhttp.dll", "doorstop_config.ini" })
                    if (File.Exists(Path.Combine(profil.Dossier, d)) && !File.Exists(Path.Combine(jeu, d)))
                        File.Copy(Path.Combine(profil.Dossier, d), Path.Combine(jeu, d));
            } catch (Exception e) { MessageBox.Show(f, Style.E("ins_erreur").Replace("{erreur}", e.Message), titre); return false; }
        }
        // Steam starts the game with doorstop arguments that point at the BepInEx preloader inside
        // the chosen profile, so the mods load from that profile.
        Process.Start(Path.Combine(steam, "steam.exe"),
            "-applaunch " + AppSteam
            + " --doorstop-enable true --doorstop-target \""
            + Path.Combine(profil.Dossier, "BepInEx\\core\\BepInEx.Preloader.dll") + "\"");
        string plugins = Path.Combine(profil.Dossier, "BepInEx\\plugins");
        // The voice executable beside the launcher is started only when the profile's plugins
        // folder exists and holds no copy of it.
        if (File.Exists(Path.Combine(Ici, "JarvisVoix.exe")) && Directory.Exists(plugins)
                && Directory.GetFiles(plugins, "JarvisVoix.exe", SearchOption.AllDirectories).Length == 0)
            Process.Start(Path.Combine(Ici, "JarvisVoix.exe"));
        try {
            Directory.CreateDirectory(Donnees);
            // Writes a marker file holding the launch time in sortable "s" format. IO errors are
            // ignored.
            File.WriteAllText(Path.Combine(Donnees, "Lancé par le launcher.txt"), DateTime.Now.ToString("s"));
        } catch (IOException) { }
        // True means Steam was asked to launch; whether the game actually starts is not checked.
        return true;
    }

    // Un raccourci « Jarvis DSP » sur le bureau, vers le launcher du profil s'il y en a un.
    // Renvoie null si tout va bien, sinon le message d'erreur.
    public static string Raccourci() {
        try {
            // The default target is this launcher; a "Jarvis Launcher.exe" found under the current
            // profile's plugins replaces it.
            string cible = Application.ExecutablePath;
            var p = Installation.Courant();
            if (p != null && Directory.Exists(Path.Combine(p.Dossier, "BepInEx\\plugins"))) {
                string trouve = Directory.GetFiles(Path.Combine(p.Dossier, "BepInEx\\plugins"), "Jarvis Launcher.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (trouve != null) cible = trouve;
            }
            string lien = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Jarvis DSP.lnk");
            // The shortcut is built through the WScript.Shell COM object by late binding. Any
            // failure, including a missing ProgID, ends in the catch and comes back as text.
            Type shell = Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(shell);
            object raccourci = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lien });
            Type type = raccourci.GetType();
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, raccourci, new object[] { cible });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, raccourci, new object[] { Path.GetDirectoryName(cible) });
            string jeu = DossierJeu();
            if (jeu != null)
                type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, raccourci, new object[] { Path.Combine(jeu, "DSPGAME.exe") + ",0" });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, raccourci, new object[] { "Dyson Sphere Program + Jarvis" });
            // Nothing is written until Save, which replaces an existing shortcut of the same name.
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, raccourci, null);
            return null;
        } catch (Exception e) {
            return Style.E("ins_erreur").Replace("{erreur}", e.Message);
        }
    }

    public static void Journal(string t) {
        try {
            Directory.CreateDirectory(Donnees);
            // Appends one UTF-8 line per call: a timestamp in yyyy-MM-dd HH:mm:ss, a space, the
            // text and CRLF. IO errors are dropped.
            File.AppendAllText(Path.Combine(Donnees, "Mise à jour.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + t + "\r\n", Encoding.UTF8);
        } catch (IOException) { }
    }

    // ( --image chemin [fenêtre] [langue] : capture la fenêtre puis quitte )
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        // The saved language, French by default, is chosen before any form is created.
        Textes.Choisir(Reglages.Get("langue", "fr"));
        // Image mode: args[1] is the output path, args[2] the window to show (the launcher by
        // default), and args[3] a language applied both to the texts and to the help guide. An
        // unknown window name falls back to the launcher window. This mode runs before the mutex,
        // so it also works while a launcher is open.
        if (args.Length >= 2 && args[0] == "--image") {
            string montrer = args.Length > 2 ? args[2] : "launcher";
            if (args.Length > 3) Textes.Choisir(args[3]);
            if (args.Length > 3) Textes.GuideDemande = args[3];
            Form f = montrer == "parametres" ? new FenetreParametres()
                   : montrer == "cortex" ? new FenetreCortex()
                   : montrer == "voix" ? new FenetreVoix()
                   : montrer == "aide" ? new FenetreAide() as Form
                   : new FenetreLauncher();
            using (f) { Style.Photo(f, args[1]); }
            return 0;
        }
        // The named mutex is requested as already owned; premier is true only for the process that
        // created it, so a second launcher normally just exits.
        using (var protege = new System.Threading.Mutex(true, "JarvisLauncherDSP", out bool premier)) {
            // Le relancement passe par « --fenetre » : on attend que le premier s'en aille.
            if (!premier && args.Contains("--fenetre")) {
                // A relaunch waits up to 8 seconds for the old process. An abandoned mutex, whose
                // owner exited without releasing it, still hands over ownership, so it counts as
                // success.
                try { premier = protege.WaitOne(8000); } catch (System.Threading.AbandonedMutexException) { premier = true; }
            }
            if (!premier) return 0;
            // Réglage : au lieu d'ouvrir la fenêtre, on ne fait que jouer. Shift bloque le réglage.
            if (!args.Contains("--fenetre") && Reglages.Oui("launcher_direct", false) && (Control.ModifierKeys & Keys.Shift) == 0) {
                var p = Installation.Courant();
                // Falls through to the main window when the profile has no Jarvis, the game
                // already runs or Jouer returns false. Jouer(null) copies the loader files without
                // a confirmation prompt.
                if (p != null && p.Jarvis != null && Process.GetProcessesByName("DSPGAME").Length == 0 && Jouer(null)) return 0;
            }
            // Runs inside the using block, so the mutex stays owned for the whole life of the
            // window.
            Application.Run(new FenetreLauncher());
        }
        return 0;
    }
}
