/*
 * Loads each language's phrase file into a Phrases object, and keeps the user's settings in static
 * fields that Charger reads from a key = value file and Sauver writes back. Parleur turns text
 * into WAV bytes with the Windows Runtime synthesizer, can pass the 16-bit samples through a
 * band-pass, saturation and echo chain, and plays them from a temporary file. A shared counter
 * numbers every speaking request. Each request checks that it is still the latest before and
 * during playback, so a newer message or Taire makes older ones give up. Synthese takes the voice
 * and radio choice from Reglages, so settings should be loaded before anything is spoken.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.Threading;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

/// <summary>
/// One entry of the commandes section, filled from a value of the form path | number | phrase;
/// phrase; ... with empty phrases dropped.
/// </summary>
class Commande { public string Cle, Chemin; public int Lignes; public string[] Phrases; }

class Phrases
{
    public readonly string Code, Nom;
    public string Langue = "fr-FR";
    public readonly Dictionary<string, string> Textes = new Dictionary<string, string>();
    public readonly Dictionary<string, Commande> Commandes = new Dictionary<string, Commande>();
    public readonly List<KeyValuePair<Regex, string>> Lecture = new List<KeyValuePair<Regex, string>>();
    public readonly List<KeyValuePair<string, string>> Manuel = new List<KeyValuePair<string, string>>();

    public Phrases(string fichier)
    {
        // Code is the name of the folder holding the file, so Langues/fr/Phrases.txt gives "fr".
        Code = Path.GetFileName(Path.GetDirectoryName(fichier));
        // s is the current section name; lines before any header fall into no section and are
        // dropped after being split.
        string s = "";
        foreach (string b in File.ReadAllLines(fichier, System.Text.Encoding.UTF8))
        {
            string l = b.Trim();
            if (l == "" || l[0] == '#') continue;
            // A bracketed line counts as a header only without "=>", so a reading rule whose
            // pattern starts with [ and whose replacement ends with ] stays a rule.
            if (l[0] == '[' && l[l.Length - 1] == ']' && !l.Contains("=>")) { s = l.Trim('[', ']'); continue; }
            if (s == "lecture")
            {
                int f = l.IndexOf("=>");
                // The pattern is what comes before the first "=>" and the replacement what
                // follows. Underscores become spaces, which survive the trim, so a replacement can
                // start or end with a space. Rules keep file order.
                Lecture.Add(new KeyValuePair<Regex, string>(new Regex(l.Substring(0, f).Trim()), l.Substring(f + 2).Trim().Replace("_", " ")));
                continue;
            }
            // Only the first '=' splits, so values may contain '='. A line with no '=' gives -1
            // and throws, and Toutes then rejects the whole file.
            int i = l.IndexOf('=');
            string cle = l.Substring(0, i).Trim(), val = l.Substring(i + 1).Trim();
            // A repeated key overwrites in Textes and Commandes, while Manuel keeps every entry in
            // order.
            if (s == "reglages") { if (cle == "langue") Langue = val; }
            else if (s == "textes") Textes[cle] = val;
            else if (s == "manuel") Manuel.Add(new KeyValuePair<string, string>(cle, val));
            else if (s == "commandes")
            {
                // A value with fewer than three parts or a non-integer count throws.
                string[] p = val.Split('|');
                Commandes[cle] = new Commande {
                    Cle = cle, Chemin = p[0].Trim(), Lignes = int.Parse(p[1]),
                    Phrases = p[2].Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray() };
            }
        }
        // The culture is climbed to its neutral parent, so fr-FR becomes fr, whose native name
        // "français" gives Nom "Français". An unknown Langue throws.
        CultureInfo c = new CultureInfo(Langue);
        while (!c.Parent.Equals(CultureInfo.InvariantCulture)) c = c.Parent;
        Nom = char.ToUpper(c.NativeName[0], c) + c.NativeName.Substring(1);
    }

    /// <summary>
    /// Returns an empty list when there is no Langues folder. Otherwise it returns only the files
    /// that parsed, in folder-name order. Failures are logged and skipped.
    /// </summary>
    public static List<Phrases> Toutes()
    {
        var liste = new List<Phrases>();
        string racine = Path.Combine(JarvisVoix.Dossier, "Langues");
        if (!Directory.Exists(racine)) return liste;
        foreach (string d in Directory.GetDirectories(racine).OrderBy(x => x))
        {
            string f = Path.Combine(d, "Phrases.txt");
            if (File.Exists(f)) { try { liste.Add(new Phrases(f)); } catch (Exception e) { JarvisVoix.Journal(Path.GetFileName(d) + "\\Phrases.txt : " + e.Message); } }
        }
        return liste;
    }

    public static string Fichier(string code)
    {
        // Builds the expected path only; existence is not checked.
        return Path.Combine(Path.Combine(Path.Combine(JarvisVoix.Dossier, "Langues"), code), "Phrases.txt");
    }

    /// <summary>
    /// Lists that display objects through ToString show the language name.
    /// </summary>
    public override string ToString() { return Nom; }
}

/// <summary>
/// The field values are the defaults kept when the file or a key is absent.
/// </summary>
static class Reglages
{
    public static string Nom = "Jarvis";
    public static string Prononce = "Jarvissse";
    public static string Voix = "Julie";
    public static string Langue = "fr";
    public static bool Radio = true;
    public static bool Annonces = true;
    public static bool Reponses = true;
    public static bool Manuel = true;
    public static bool Accueil = true;
    public static bool Combat = true;
    public static bool Reprendre = false;
    public static bool Casque = false;
    public static bool MajLancement = false;
    public static bool LancerDirect = false;
    public static float Seuil = 0.6f;

    private static string Fichier { get { return Path.Combine(JarvisVoix.Donnees, "08 Réglages.txt"); } }

    public static void Charger()
    {
        if (!File.Exists(Fichier)) return;
        float f;
        foreach (string l in File.ReadAllLines(Fichier, System.Text.Encoding.UTF8))
        {
            int i = l.IndexOf('=');
            // Skips comments and lines whose '=' is missing or comes first.
            if (i < 1 || l[0] == '#') continue;
            string cle = l.Substring(0, i).Trim(), val = l.Substring(i + 1).Trim();
            // nom, prononce and langue ignore empty values, but voix accepts one, which makes
            // Synthese fall back to the first voice of JarvisVoix.Langue. Only an exact "oui" sets
            // a flag, and unknown keys are ignored.
            if (cle == "nom" && val != "") Nom = val;
            else if (cle == "prononce" && val != "") Prononce = val;
            else if (cle == "langue" && val != "") Langue = val;
            else if (cle == "voix") Voix = val;
            else if (cle == "effet") Radio = val == "radio";
            else if (cle == "annonces") Annonces = val == "oui";
            else if (cle == "noter_reponses") Reponses = val == "oui";
            else if (cle == "manuel") Manuel = val == "oui";
            else if (cle == "fenetre_demarrage") Accueil = val == "oui";
            else if (cle == "ordres_combat") Combat = val == "oui";
            else if (cle == "reprendre_partie") Reprendre = val == "oui";
            else if (cle == "casque") Casque = val == "oui";
            else if (cle == "maj_lancement") MajLancement = val == "oui";
            else if (cle == "launcher_direct") LancerDirect = val == "oui";
            else if (cle == "seuil" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) Seuil = f;
        }
    }

    public static void Sauver()
    {
        // The whole file is rewritten in the form Charger reads, so unknown keys are lost. Seuil
        // is written with two decimals, so 0.6 becomes "0.60".
        File.WriteAllLines(Fichier, new[] {
            "# Réglages personnels (modifiables dans la fenêtre « Jarvis — Réglages »)",
            "# Langue utilisée : dossier « Langues/<langue> »",
            "langue = " + Langue,
            "nom = " + Nom,
            "# Comment la voix dit le nom : rajouter des S allonge le S",
            "prononce = " + Prononce,
            "voix = " + Voix,
            "# radio ou normal",
            "effet = " + (Radio ? "radio" : "normal"),
            "# Lire à voix haute les annonces du jeu (filon épuisé, relais, attaque...) : oui ou non",
            "annonces = " + (Annonces ? "oui" : "non"),
            "# Noter aussi les réponses de l'assistant dans JarvisVoix.log (sur ce PC uniquement) : oui ou non",
            "noter_reponses = " + (Reponses ? "oui" : "non"),
            "# Ouvrir le manuel des commandes dans le navigateur à chaque lancement : oui ou non",
            "manuel = " + (Manuel ? "oui" : "non"),
            "# Ouvrir la fenêtre de réglage à chaque lancement : oui ou non",
            "fenetre_demarrage = " + (Accueil ? "oui" : "non"),
            "# Ordres de combat à la voix (mode combat, flotte) : oui ou non",
            "ordres_combat = " + (Combat ? "oui" : "non"),
            "# Au menu du jeu, reprendre la dernière partie après un compte à rebours de 10 s : oui ou non",
            "reprendre_partie = " + (Reprendre ? "oui" : "non"),
            "# Avec un casque, Jarvis entend ta réponse (oui ou non) pendant qu'il pose sa question, sans attendre le bip : oui ou non",
            "casque = " + (Casque ? "oui" : "non"),
            "# Launcher : demander à GitHub s'il y a une nouvelle version à son ouverture : oui ou non",
            "maj_lancement = " + (MajLancement ? "oui" : "non"),
            "# Launcher : le raccourci du bureau lance directement le jeu (touche Maj : ouvre le launcher) : oui ou non",
            "launcher_direct = " + (LancerDirect ? "oui" : "non"),
            "# Plus haut = moins de faux déclenchements",
            "seuil = " + Seuil.ToString("0.00", CultureInfo.InvariantCulture) }, System.Text.Encoding.UTF8);
    }
}

static class Parleur
{
    // Jarvis parle tout seul, en arrière-plan. Un nouveau message coupe le précédent.
    static int numero;
    /// <summary>
    /// Kept so Taire can stop the last player started.
    /// </summary>
    static SoundPlayer lecteur;
    /// <summary>
    /// Held while a message checks it is still current and starts playing, and while Taire cuts it.
    /// </summary>
    static readonly object verrou = new object();
    /// <summary>
    /// True from the start of playback until it ends or is interrupted.
    /// </summary>
    public static volatile bool Parle;
    public static volatile int Volume = 100;   // % du volume de la phrase

    public static List<string> Voix(string langue)
    {
        // Matches on the first two letters only, so "fr-FR" also lists fr-CA voices. The names are
        // returned without "Microsoft ", the same short form Synthese matches with EndsWith.
        return Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
            .Where(v => v.Language.StartsWith(langue.Substring(0, 2), StringComparison.OrdinalIgnoreCase))
            .Select(v => v.DisplayName.Replace("Microsoft ", "")).ToList();
    }

    // Fabrique le son de Jarvis (format WAV) pour un texte ; les pauses {pause} sont des silences
    public static byte[] Synthese(string texte, string voix, bool radio)
    {
        using (var s = new Windows.Media.SpeechSynthesis.SpeechSynthesizer())
        {
            // The voice chosen is the first one whose display name ends with voix. Failing that,
            // it is the first whose language equals JarvisVoix.Langue exactly, and otherwise the
            // synthesizer's default.
            var v = Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices
                .FirstOrDefault(x => voix != "" && x.DisplayName.EndsWith(voix))
                ?? Windows.Media.SpeechSynthesis.SpeechSynthesizer.AllVoices.FirstOrDefault(x => x.Language == JarvisVoix.Langue);
            if (v != null) s.Voice = v;
            // SSML is used only when a {pause} marker is present.
            SpeechSynthesisStream f = Attendre(texte.Contains("{pause}")
                ? s.SynthesizeSsmlToStreamAsync(Ssml(texte, s.Voice.Language))
                : s.SynthesizeTextToStreamAsync(texte));
            using (f)
            using (DataReader l = new DataReader(f.GetInputStreamAt(0)))
            {
                // Loads the whole stream into one buffer.
                Attendre(l.LoadAsync((uint)f.Size));
                byte[] b = new byte[f.Size];
                l.ReadBytes(b);
                return radio ? Radio(b) : b;
            }
        }
    }

    // Le texte est transformé en SSML (langage des pauses, du débit...) pour la voix de la langue
    static string Ssml(string texte, string langue)
    {
        // Escaping comes first so characters like & or < cannot break the XML. Braces are not
        // escaped, so the marker survives to be swapped for a 500 ms break.
        return "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='" + langue + "'>"
            + System.Security.SecurityElement.Escape(texte).Replace("{pause}", "<break time='500ms'/>") + "</speak>";
    }

    // Attend la fin d'une opération WinRT, puis renvoie son résultat
    static T Attendre<T>(Windows.Foundation.IAsyncOperation<T> o)
    {
        while (o.Status == Windows.Foundation.AsyncStatus.Started) Thread.Sleep(5);
        // Polls every 5 ms and blocks the calling thread until the operation leaves Started.
        return o.GetResults();
    }

    // Position du signal audio dans le fichier WAV (il n'est pas forcément à 44 octets)
    static int Donnees(byte[] b)
    {
        // Walks RIFF chunks from byte 12, each an 8-byte header plus the size stored at i+4. For
        // example, a 16-byte fmt chunk at 12 puts the next chunk at 36 and its samples at 44.
        for (int i = 12; i + 8 < b.Length; i += 8 + BitConverter.ToInt32(b, i + 4))
            if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a') return i + 8;
        return 44;
    }

    // Effet "poste radio" : la voix est coupée autour de 350 Hz-3,8 kHz, saturée,
    // et un faible écho (45 ms) passe au fond pour faire une pièce. Tout se fait dans le fichier sonore,
    // le WAV reste un simple WAV joué normalement par le lecteur.
    static byte[] Radio(byte[] b)
    {
        int d = Donnees(b);
        // Samples are read as 16-bit single-channel PCM, and the rate is taken from the standard
        // fmt position at byte 24.
        int n = (b.Length - d) / 2;
        int rate = BitConverter.ToInt32(b, 24);
        // At 22050 Hz this is 992 samples.
        int retard = (int)(0.045 * rate);
        double[] x = new double[n];
        for (int i = 0; i < n; i++) x[i] = BitConverter.ToInt16(b, d + 2 * i) / 32768.0;
        // A high-pass at 350 Hz then a low-pass at 3.8 kHz, with each cutoff given as a fraction
        // of the rate.
        Filtrer(x, 350.0 / rate, true);
        Filtrer(x, 3800.0 / rate, false);
        // Soft clipping: 0.5 becomes about 0.80, and large values flatten toward ±1.
        for (int i = 0; i < n; i++) x[i] = Math.Tanh(2.2 * x[i]);
        for (int i = 0; i < n; i++)
        {
            // The echo is the already saturated signal 45 ms earlier at 0.22. The sum is scaled by
            // 0.8, then clamped to ±1 so the short cast cannot wrap.
            double v = 0.8 * (x[i] + (i >= retard ? 0.22 * x[i - retard] : 0));
            short s = (short)(Math.Max(-1, Math.Min(1, v)) * 32767);
            // Written back little-endian, in place in the same buffer.
            b[d + 2 * i] = (byte)s;
            b[d + 2 * i + 1] = (byte)(s >> 8);
        }
        return b;
    }

    static void Filtrer(double[] x, double f, bool haut)    // filtre de Butterworth (ordre 2)
    {
        // q is sin(w)/(2Q) with Q about 0.707. b0 is reused as the third feed-forward
        // coefficient because both are equal in each filter type.
        double w = 2 * Math.PI * f, c = Math.Cos(w), q = Math.Sin(w) / 1.4142;
        double a0 = 1 + q, b0 = (haut ? 1 + c : 1 - c) / 2 / a0, b1 = (haut ? -(1 + c) : 1 - c) / a0, a1 = -2 * c / a0, a2 = (1 - q) / a0;
        double p1 = 0, p2 = 0, o1 = 0, o2 = 0;
        for (int i = 0; i < x.Length; i++)
        {
            // Output is b0·x + b1·x[-1] + b0·x[-2] − a1·y[-1] − a2·y[-2]. p1 and p2 hold past
            // inputs, o1 and o2 past outputs.
            double y = b0 * x[i] + b1 * p1 + b0 * p2 - a1 * o1 - a2 * o2;
            p2 = p1; p1 = x[i]; o2 = o1; o1 = y; x[i] = y;
        }
    }

    public static void Dire(string texte)
    {
        // Runs on the thread pool and discards the result.
        ThreadPool.QueueUserWorkItem(delegate { DireEtAttendre(texte); });
    }

    // Dit le texte et attend la fin de la phrase ; renvoie faux si un message plus récent l'a coupé.
    public static bool DireEtAttendre(string texte)
    {
        // Any later Dire, DireEtAttendre or Taire increments numero, and every comparison with n
        // then fails.
        int n = Interlocked.Increment(ref numero);
        try
        {
            byte[] b = Synthese(texte, Reglages.Voix, Reglages.Radio);
            if (n != numero) return false;   // un message plus récent a pris la main pendant la fabrication
            // At Volume 50 each sample is halved.
            if (Volume < 100) Baisser(b, Volume / 100.0);
            // Chaque message a son fichier en rotation : rejouer à tour de rôle n'écrase pas
            // celui que le lecteur est encore en train de lire
            string f = Path.Combine(Path.GetTempPath(), "jarvis-voix" + n % 4 + ".wav");
            // Files are named by n % 4, so four consecutive messages use four different files.
            File.WriteAllBytes(f, b);
            lock (verrou)
            {
                if (n != numero) return false;   // coupé pendant l'écriture du fichier
                Parle = true;
                lecteur = new SoundPlayer(f);
                lecteur.Play();   // un message plus récent coupe celui-ci
            }
            // Duration is the data bytes times 1000 over the byte rate at byte 28, plus 100 ms.
            // For example, 44100 bytes at 44100 bytes/s gives 1100 ms.
            int duree = (int)((b.Length - Donnees(b)) * 1000L / BitConverter.ToInt32(b, 28)) + 100;
            // Checks every 50 ms and stops waiting as soon as a newer request arrives.
            for (int t = 0; t < duree && n == numero; t += 50) Thread.Sleep(50);
        }
        catch (Exception e) { JarvisVoix.Journal("Voix : " + e.Message); }
        finally { if (n == numero) Parle = false; }
        // Also true when the latest request failed, since the error is only logged.
        return n == numero;
    }

    // Le fichier est baissé sur place (16 bits), sample par sample
    static void Baisser(byte[] b, double g)
    {
        // Scales each 16-bit sample from the data offset by g, rounding toward zero.
        for (int i = Donnees(b); i + 1 < b.Length; i += 2)
        {
            short s = (short)(BitConverter.ToInt16(b, i) * g);
            b[i] = (byte)s; b[i + 1] = (byte)(s >> 8);
        }
    }

    public static void Taire()
    {
        // Makes any waiting DireEtAttendre leave its loop and return false.
        lock (verrou)
        {
            Interlocked.Increment(ref numero);
            Parle = false;
            if (lecteur != null) lecteur.Stop();
        }
    }
}
