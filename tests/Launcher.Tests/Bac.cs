// Un ordinateur de joueur jetable : dossier ApplicationData (XDG_CONFIG_HOME), registre de Mono,
// dossier des données, Steam et ses bibliothèques, profils R2modman.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

public abstract class Bac : IDisposable
{
    static readonly string Racine = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Monde = Path.Combine(Racine, "monde");
    readonly string avant = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), chemin = Environment.GetEnvironmentVariable("PATH");

    static Bac()
    {
        // Mono garde HKCU sous ~/.mono/registry et HKLM sous /etc/mono/registry : ici, dans le bac.
        var kh = typeof(Registry).Assembly.GetType("Microsoft.Win32.KeyHandler");
        kh.GetField("user_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Racine, "hkcu"));
        kh.GetField("machine_store", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Path.Combine(Racine, "hklm"));
    }

    protected Bac()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Monde, "config"));
        if (Directory.Exists(Monde)) Directory.Delete(Monde, true);
        Directory.CreateDirectory(Monde);
        Lanceur.Donnees = Path.Combine(Monde, "donnees");
        typeof(Reglages).GetField("lignes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Textes.Choisir("fr");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", avant);
        Environment.SetEnvironmentVariable("PATH", chemin);
    }

    // Un programme (script shell) dans un dossier placé en tête du PATH.
    protected static string Programme(string nom, string corps)
    {
        string f = Ecrire(Path.Combine(Monde, "bin", nom), "#!/bin/sh\n" + corps + "\n");
        Process.Start("chmod", "+x \"" + f + "\"").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(f) + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return f;
    }

    protected static string Ecrire(string chemin, string texte)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(chemin));
        File.WriteAllText(chemin, texte);
        return chemin;
    }

    // Un profil R2modman avec BepInEx ; Jarvis (manifeste) et Cortex quand leur version est donnée.
    protected static string Profil(string nom, string jarvis, string cortex = null)
    {
        string d = Path.Combine(Monde, "config", "r2modmanPlus-local", "DysonSphereProgram", "profiles", nom);
        Ecrire(Path.Combine(d, "BepInEx", "core", "BepInEx.dll"), "");
        if (jarvis != null)
        {
            Ecrire(Path.Combine(d, "BepInEx", "plugins", "Jarvis_DSP", "JarvisDSP.dll"), "");
            Ecrire(Path.Combine(d, "BepInEx", "plugins", "Jarvis_DSP", "manifest.json"), "{ \"version_number\": \"" + jarvis + "\" }");
        }
        if (cortex != null) Ecrire(Path.Combine(d, "BepInEx", "plugins", "Cortex", "JarvisCortex.dll"), "");
        if (cortex != null) Ecrire(Path.Combine(d, "BepInEx", "plugins", "Cortex", "manifest.json"), "{ \"version_number\": \"" + cortex + "\" }");
        return d;
    }

    // Steam (SteamPath), dont la bibliothèque « Lib » tient le jeu ; rend le dossier du jeu.
    protected static string Steam(bool installdir = true)
    {
        string steam = Path.Combine(Monde, "Steam"), lib = Path.Combine(Monde, "Lib");
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
        File.Copy(Path.Combine(Lanceur.Ici, "steam.exe"), Ecrire(Path.Combine(steam, "steam.exe"), ""), true);
        Ecrire(Path.Combine(steam, "steamapps", "libraryfolders.vdf"), "\"libraryfolders\" { \"0\" { \"path\" \"" + steam + "\" } \"1\" { \"path\"\t\t\"" + lib + "\" } }");
        Ecrire(Path.Combine(lib, "steamapps", "appmanifest_1366540.acf"), "\"AppState\" { \"appid\" \"1366540\" " + (installdir ? "\"installdir\"  \"DSP\"" : "") + " }");
        string jeu = Path.Combine(lib, "steamapps", "common", installdir ? "DSP" : "Dyson Sphere Program");
        Ecrire(Path.Combine(jeu, "DSPGAME.exe"), "");
        // Le lien « DSPGAME » que steam.exe lance : ici, il note ses arguments dans lance.txt, qui paraît entier.
        File.Move(Programme("DSPGAME", "printf %s \"$*\" > lance.tmp && mv lance.tmp lance.txt"), Path.Combine(jeu, "DSPGAME"));
        return jeu;
    }

    // Ce que la voix reçoit sur son port UDP 8771 pendant l'action.
    protected static string Entendu(Action action)
    {
        using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8771)))
        {
            udp.Client.ReceiveTimeout = 3000;
            action();
            var qui = new IPEndPoint(IPAddress.Any, 0);
            var s = new StringBuilder();
            try { while (true) { s.Append(Encoding.ASCII.GetString(udp.Receive(ref qui))).Append('|'); udp.Client.ReceiveTimeout = 300; } }
            catch (SocketException) { }
            return s.ToString();
        }
    }
}
