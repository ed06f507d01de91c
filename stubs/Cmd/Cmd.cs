/*
 * Stand-in for cmd.exe, the Windows command interpreter, which this machine has not (the launcher's
 * Cortex window starts the AI program through "cmd.exe /k ..."). "/c LINE" runs LINE through
 * /bin/sh in the current folder and returns its exit code; "/k LINE" runs it, then keeps the console
 * open: each further line read on standard input is run the same way, until "exit" or the end.
 * As cmd.exe does, LINE's command name without extension is looked for with the extensions of
 * PATHEXT in the current folder, then in each PATH folder (a NAME.cmd or NAME.bat is a shell script here).
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

static class Cmd
{
    static int Main(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase) || a.Equals("/k", StringComparison.OrdinalIgnoreCase));
        int code = 0;
        // Mono has already split the command line: each word goes back to the shell quoted.
        if (i >= 0 && i + 1 < args.Length)
        {
            args[i + 1] = Chercher(args[i + 1]);
            code = Executer(string.Join(" ", args.Skip(i + 1).Select(a => "'" + a.Replace("'", "'\\''") + "'")));
        }
        if (i >= 0 && args[i].Equals("/c", StringComparison.OrdinalIgnoreCase)) return code;
        string ligne;
        while ((ligne = Console.ReadLine()) != null && !ligne.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
            if (ligne.Trim() != "") code = Executer(ligne);
        return code;
    }

    static string Chercher(string nom)
    {
        if (Path.HasExtension(nom) || nom.Contains("/")) return nom;
        string[] exts = (Environment.GetEnvironmentVariable("PATHEXT") ?? ".COM;.EXE;.BAT;.CMD").Split(';');
        return new[] { "." }.Concat((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)).Where(d => d != "")
            .SelectMany(d => exts.Select(ext => Path.Combine(d, nom + ext.ToLowerInvariant()))).FirstOrDefault(File.Exists) ?? nom;
    }

    static int Executer(string ligne)
    {
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        psi.Arguments = "-c \"" + ligne.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }
}
