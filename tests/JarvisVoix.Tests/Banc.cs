// Test bench: a fresh data folder (donnees.txt beside the program), the microphone fed by the
// tests (the recogniser stand-in reads Console.In), the game's HTTP server answered on 8770, the
// program's private members by reflection, and the sentences spoken, read back from the waves.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

/// <summary>
/// Every test class constructor reads Donnees, so this static constructor has already pointed the
/// program at a fresh folder and replaced Console.In before any test calls into the program.
/// </summary>
static class Banc
{
    /// <summary>
    /// A folder under the system temp directory, unique to this run through a new Guid, created
    /// once and shared by every test of the run.
    /// </summary>
    public static readonly string Donnees;
    static readonly BlockingCollection<string> micro = new BlockingCollection<string>();

    static Banc()
    {
        Donnees = Path.Combine(Path.GetTempPath(), "jarvis-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Donnees);
        // donnees.txt sits in the base directory beside the program, so the program reads and
        // writes its data here, and so does any copy started from that directory.
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "donnees.txt"), Donnees);
        // From here on, every Console.ReadLine in the process blocks until a test calls Dire.
        Console.SetIn(new Micro());
    }

    /// <summary>
    /// Only ReadLine goes through the queue, and Take has no timeout, so a read with nothing queued
    /// waits until the next Dire.
    /// </summary>
    class Micro : TextReader { public override string ReadLine() { return micro.Take(); } }

    // Une phrase dite au micro.
    public static void Dire(string phrase) { micro.Add(phrase); }

    public static string Fichier(string nom) { return Path.Combine(Donnees, nom); }
    /// <summary>
    /// Returns "" while the log does not exist yet, so Contains checks on it just fail until the
    /// program has written something.
    /// </summary>
    public static string Journal() { return File.Exists(Fichier("JarvisVoix.log")) ? File.ReadAllText(Fichier("JarvisVoix.log")) : ""; }

    /// <summary>
    /// Takes the first static method of JarvisVoix, of any visibility, with this name and this
    /// parameter count; the parameter types are not compared.
    /// </summary>
    public static object Appel(string methode, params object[] args)
    {
        var m = typeof(JarvisVoix).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .First(x => x.Name == methode && x.GetParameters().Length == args.Length);
        // Rethrows the program's own exception in place of the reflection wrapper, so
        // Assert.Throws and failure messages show the real error.
        try { return m.Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    /// <summary>
    /// The argument array is wrapped in an object[] so it reaches Main as its single parameter
    /// instead of being spread over several; the int returned is the exit code.
    /// </summary>
    public static int Main(params string[] args) { return (int)Appel("Main", new object[] { args }); }

    public static T Champ<T>(object o, string nom)
    {
        // When o is a Type, the field is read as a static one with a null target; otherwise it is
        // looked up on the object's runtime type.
        var t = o as Type ?? o.GetType();
        return (T)t.GetField(nom, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o is Type ? null : o);
    }

    public static void Poser(object o, string nom, object valeur)
    {
        var t = o as Type ?? o.GetType();
        t.GetField(nom, BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(o is Type ? null : o, valeur);
    }

    /// <summary>
    /// Polls every 100 ms until the deadline and checks once more after it, so a condition that
    /// turns true at the last moment still counts; for example, 5 seconds gives about 50 polls.
    /// </summary>
    public static bool Attendre(Func<bool> condition, int secondes)
    {
        var fin = DateTime.Now.AddSeconds(secondes);
        while (!condition() && DateTime.Now < fin) Thread.Sleep(100);
        return condition();
    }

    // Le serveur du plug-in : chaque chemin reçu est noté, Repondre donne la réponse.
    public static readonly List<string> Demandes = new List<string>();
    /// <summary>
    /// A null answer becomes a 404 with an empty body; each test replaces this function to script
    /// the game's replies.
    /// </summary>
    public static Func<string, string> Repondre = c => null;
    static HttpListener jeu;

    public static void Jeu()
    {
        // The listener is started once for the whole run, so several tests can call Jeu without
        // binding port 8770 twice.
        if (jeu != null) return;
        jeu = new HttpListener();
        jeu.Prefixes.Add("http://127.0.0.1:8770/");
        jeu.Start();
        // A background thread, so it never keeps the test process alive; requests are served one
        // at a time, in arrival order.
        new Thread(() =>
        {
            while (true)
            {
                var c = jeu.GetContext();
                var chemin = c.Request.Url.PathAndQuery;
                // Locked because Demande reads the list from the test threads while this thread
                // writes to it.
                lock (Demandes) Demandes.Add(chemin);
                // Repondre is read again for each request, so a test that swaps it affects the
                // very next request.
                var r = Repondre(chemin);
                var b = Encoding.UTF8.GetBytes(r ?? "");
                c.Response.StatusCode = r == null ? 404 : 200;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// The match is exact on path and query, for example "/reglage?langue=fr".
    /// </summary>
    public static bool Demande(string chemin) { lock (Demandes) return Demandes.Contains(chemin); }

    // Phrases dites, dans l'ordre : la voix écrit chaque phrase dans jarvis-voix<n>.wav, dont l'onde
    // porte son texte (bloc ICMT).
    public static List<string> Ecouter(string dossier, Func<List<string>, bool> fin, int secondes)
    {
        var dites = new List<string>();
        // Waves that already exist are noted with their write times, so only files written or
        // rewritten after this call count as spoken.
        var vus = Directory.GetFiles(dossier, "jarvis-voix*.wav").ToDictionary(f => f, f => File.GetLastWriteTime(f));
        var limite = DateTime.Now.AddSeconds(secondes);
        while (!fin(dites) && DateTime.Now < limite)
        {
            foreach (var f in Directory.GetFiles(dossier, "jarvis-voix*.wav"))
            {
                DateTime quand = File.GetLastWriteTime(f), avant;
                // A file is read again only when its write time has changed since it was last
                // seen.
                if (vus.TryGetValue(f, out avant) && avant == quand) continue;
                vus[f] = quand;
                string t = null;
                try { t = Phrase(File.ReadAllBytes(f)); } catch (IOException) { }
                // A file that could not be read, or that has no ICMT block yet, is forgotten, so
                // the next pass tries it again.
                if (t != null) dites.Add(t); else vus.Remove(f);
            }
            Thread.Sleep(30);
        }
        return dites;
    }

    public static string Phrase(byte[] b)
    {
        var s = Encoding.ASCII.GetString(b);
        int i = s.IndexOf("ICMT");
        // The ASCII view has one character per byte, so the string index of "ICMT" is also its
        // byte offset. The next 4 bytes hold the length, and the text starts 8 bytes after the
        // tag. For example, with "ICMT" at 100 and a length of 12, the text is bytes 108 to 119.
        // Trailing NULs are removed.
        return i < 0 ? null : Encoding.UTF8.GetString(b, i + 8, BitConverter.ToInt32(b, i + 4)).TrimEnd('\0');
    }
}
