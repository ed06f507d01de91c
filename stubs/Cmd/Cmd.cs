/*
 * Stand-in for cmd.exe, the Windows command interpreter, which this machine has not (the launcher's
 * Cortex window starts the AI program through "cmd.exe /k ..."). "/c LINE" runs LINE through
 * /bin/sh in the current folder and returns its exit code; "/k LINE" runs it, then keeps the console
 * open: each further line read on standard input is run the same way, until "exit" or the end.
 */
using System;
using System.Diagnostics;
using System.Linq;

static class Cmd
{
    static int Main(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase) || a.Equals("/k", StringComparison.OrdinalIgnoreCase));
        int code = 0;
        // Mono has already split the command line: each word goes back to the shell quoted.
        if (i >= 0 && i + 1 < args.Length)
            code = Executer(string.Join(" ", args.Skip(i + 1).Select(a => "'" + a.Replace("'", "'\\''") + "'")));
        if (i >= 0 && args[i].Equals("/c", StringComparison.OrdinalIgnoreCase)) return code;
        string ligne;
        while ((ligne = Console.ReadLine()) != null && !ligne.Trim().Equals("exit", StringComparison.OrdinalIgnoreCase))
            if (ligne.Trim() != "") code = Executer(ligne);
        return code;
    }

    static int Executer(string ligne)
    {
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        psi.Arguments = "-c \"" + ligne.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
    }
}
