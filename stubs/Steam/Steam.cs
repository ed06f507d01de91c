/*
 * Stand-in for steam.exe, the store client (a host program, not rebuilt). It does only what the
 * launcher asks of it: "-applaunch <id> <arguments...>" looks for steamapps\appmanifest_<id>.acf in
 * its own folder and in every "path" of steamapps\libraryfolders.vdf, takes the manifest's
 * installdir under steamapps\common, and starts the game there with the remaining arguments.
 * A Mono-run game is started through the link beside its .exe that bears its name (DSPGAME ->
 * mono-sgen, laid by stubs/installer), as "./DSPGAME DSPGAME.exe ...", so that other programs see
 * the process under the game's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

static class Steam {
    static int Main(string[] args) {
        int i = Array.IndexOf(args, "-applaunch");
        if (i < 0 || i + 1 >= args.Length) { Console.Error.WriteLine("steam: -applaunch <id> expected"); return 1; }
        string id = args[i + 1];
        string ici = AppDomain.CurrentDomain.BaseDirectory;
        var bibliotheques = new List<string> { ici };
        string vdf = Path.Combine(ici, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
            foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\"")) bibliotheques.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
        foreach (string b in bibliotheques) {
            string acf = Path.Combine(b, "steamapps", "appmanifest_" + id + ".acf");
            if (!File.Exists(acf)) continue;
            Match dir = Regex.Match(File.ReadAllText(acf), "\"installdir\"\\s+\"([^\"]+)\"");
            string jeu = Path.Combine(b, "steamapps", "common", dir.Groups[1].Value);
            string exe = Directory.Exists(jeu) ? Directory.GetFiles(jeu, "*.exe").OrderBy(x => x).FirstOrDefault() : null;
            if (!dir.Success || exe == null) continue;
            string suite = string.Join(" ", args.Skip(i + 2).Select(a => "\"" + a + "\""));
            string lien = exe.Substring(0, exe.Length - 4);
            var psi = File.Exists(lien)
                ? new ProcessStartInfo(lien, "\"" + Path.GetFileName(exe) + "\" " + suite)
                : new ProcessStartInfo(exe, suite);
            psi.WorkingDirectory = jeu;
            psi.UseShellExecute = false;
            Console.WriteLine("steam: " + psi.FileName + " " + psi.Arguments);
            Process.Start(psi);
            return 0;
        }
        Console.Error.WriteLine("steam: app " + id + " is not installed in any library");
        return 1;
    }
}
