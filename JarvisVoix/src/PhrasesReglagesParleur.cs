/*
 * Loads each language's phrase file into a Phrases object, keeps the personal settings in a key =
 * value text file, and turns sentences into WAV bytes that it then plays. Phrases.Toutes scans the
 * language folders and hands each Phrases.txt to the Phrases constructor, which parses it section
 * by section. Reglages.Charger fills static fields that Sauver writes back, and Parleur reads them
 * when it speaks. In Parleur, a shared counter numero is bumped by every DireEtAttendre and by
 * Taire, so a call keeps playing only while its own number is still the latest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Windows.Media.SpeechSynthesis;

/// <summary>
/// One entry of the [commandes] section: its key, the first field as Chemin, the line count as
/// Lignes, and the phrases split on ';' with blank items dropped.
/// </summary>
class Commande {
  public string Cle, Chemin;
  public int Lignes;
  public string[] Phrases;
}

class Phrases {
  public readonly string Code, Nom;
  public string Langue = "fr-FR";
  /// <summary>
  /// Filled from [textes]; a repeated key keeps the value that comes last in the file.
  /// </summary>
  public readonly Dictionary<string, string> Textes = new Dictionary<string, string>();
  public readonly Dictionary<string, Commande> Commandes = new Dictionary<string, Commande>();
  /// <summary>
  /// Pairs from [lecture], in file order: a compiled pattern and its replacement text.
  /// </summary>
  public readonly List<KeyValuePair<Regex, string>> Lecture = new List<KeyValuePair<Regex, string>>();
  /// <summary>
  /// A list rather than a dictionary, so [manuel] entries keep their file order and duplicate keys.
  /// </summary>
  public readonly List<KeyValuePair<string, string>> Manuel = new List<KeyValuePair<string, string>>();

  // nom affiché de la langue, dans la langue elle-même (ex. « Español » pour es)
  public override string ToString() {
    return Nom;
  }

  // toutes les langues livrées (Langues/<code>/Phrases.txt)
  public static List<Phrases> Toutes() {
    var ls = new List<Phrases>();
    // Folders are sorted by path so the list order does not depend on how the file system
    // enumerates them.
    string dossier = Path.Combine(JarvisVoix.Dossier, "Langues");
    if (Directory.Exists(dossier))
      foreach (string d in Directory.GetDirectories(dossier).OrderBy(x => x)) {
        string f = Path.Combine(d, "Phrases.txt");
        if (File.Exists(f)) {
          // A file that fails to parse is logged and skipped, so one broken language does not hide
          // the others.
          try { ls.Add(new Phrases(f)); }
          catch (Exception e) { JarvisVoix.Journal(Path.GetFileName(d) + @"\Phrases.txt : " + e.Message); }
        }
      }
    return ls;
  }

  // le fichier d'une langue dans Langues\<code>
  public static string Fichier(string code) {
    // Only builds the path; it does not check that the folder or file exists.
    return Path.Combine(Path.Combine(Path.Combine(JarvisVoix.Dossier, "Langues"), code), "Phrases.txt");
  }

  public Phrases(string fichier) {
    // le code est le nom du dossier (« fr », « zh-CN »...)
    Code = Path.GetFileName(Path.GetDirectoryName(fichier));
    string section = "";
    foreach (var ligne in File.ReadAllLines(fichier, System.Text.Encoding.UTF8)) {
      string x = ligne.Trim();
      if (x == "" || x[0] == '#') continue;
      // A header must not contain "=>", so a [lecture] pattern that begins with '[' and ends with
      // ']' is not mistaken for a section. Trim removes every bracket at either end.
      if (x[0] == '[' && x[x.Length - 1] == ']' && !x.Contains("=>")) { section = x.Trim('[', ']'); continue; }

      if (section == "lecture") {
        // motif technique => phrase de remplacement (« _ » à la place de l'espace)
        int f = x.IndexOf("=>");
        Lecture.Add(new KeyValuePair<Regex, string>(
          new Regex(x.Substring(0, f).Trim()), x.Substring(f + 2).Trim().Replace("_", " ")));
        continue;
      }

      // Splits on the first '=', so a value may itself contain '='. Every line outside [lecture]
      // needs an '=', even in an unknown section or before the first header, or Substring throws.
      int i = x.IndexOf('=');
      string cle = x.Substring(0, i).Trim(), val = x.Substring(i + 1).Trim();
      if (section == "reglages") {
        if (cle == "langue") Langue = val;
      } else if (section == "textes") {
        Textes[cle] = val;
      } else if (section == "manuel") {
        Manuel.Add(new KeyValuePair<string, string>(cle, val));
      } else if (section == "commandes") {
        var v = val.Split('|');
        // Value format "path | lines | phrase; phrase". For example "a/b | 3 | x; ; y" gives
        // Chemin "a/b", Lignes 3 and Phrases {"x", "y"}. Fewer than three fields or a non-integer
        // count throws.
        var c = new Commande { Cle = cle, Chemin = v[0].Trim(), Lignes = int.Parse(v[1]) };
        c.Phrases = v[2].Split(';').Select(s => s.Trim()).Where(s => s != "").ToArray();
        Commandes[cle] = c;
      }
    }

    // nom lisible de la langue, remonte à la langue parente
    var ci = new CultureInfo(Langue);
    while (!ci.Parent.Equals(CultureInfo.InvariantCulture)) ci = ci.Parent;
    // Capitalises the first letter with that culture's own rules, so "français" becomes
    // "Français".
    Nom = char.ToUpper(ci.NativeName[0], ci) + ci.NativeName.Substring(1);
  }
}

// réglages personnels, lus et écrits dans « 08 Réglages.txt »
static class Reglages {
  /// <summary>
  /// These defaults stay in force when the file is missing or a key is absent.
  /// </summary>
  public static string Nom = "Jarvis", Prononce = "Jarvissse", Voix = "Julie";
  // langue, par défaut le français
  public static string Langue = "fr";
  public static string VoixCortex = "";
  public static string NomCortex = "Cortex";
  public static bool Radio = true;
  // annonces du jeu lues à voix haute (filon épuisé, relais, attaque...)
  public static bool Annonces = true;
  // noter aussi dans JarvisVoix.log les réponses de l'assistant
  public static bool Reponses = true;
  // ouvrir le manuel des commandes dans le navigateur à chaque lancement
  public static bool Manuel = true;
  // fenêtre de réglage à chaque lancement
  public static bool Accueil = true;
  // ordres de combat à la voix (mode combat, flotte)
  public static bool Combat = true;
  // au menu du jeu, reprendre la dernière partie après un compte à rebours de 10 s
  public static bool Reprendre = false;
  // avec un casque, Jarvis entend la réponse (oui ou non) pendant qu'il pose sa question, sans attendre le bip
  public static bool Casque = false;
  // à l'arrêt : plus aucune annonce à voix haute ni bip — la touche « parler » fonctionne bien sûr toujours
  public static bool ArretMuet = false;
  // à l'arrêt, la touche « parler » (la maintenir) fonctionne quand même : Jarvis écoute sans dire son nom
  public static bool ParlerArret = true;
  // launcher : demander à GitHub à son ouverture s'il y a une nouvelle version
  public static bool MajLancement = false;
  // launcher : le raccourci du bureau lance directement le jeu (touche Maj : ouvre le launcher)
  public static bool LancerDirect = false;
  /// <summary>
  /// Parsed and written with the invariant culture, so the file always uses a dot, as in "0.60".
  /// </summary>
  public static float Seuil = 0.6f;

  /// <summary>
  /// Lives in JarvisVoix.Donnees, apart from the language files under JarvisVoix.Dossier.
  /// </summary>
  static string Fichier { get { return Path.Combine(JarvisVoix.Donnees, "08 Réglages.txt"); } }

  public static void Charger() {
    if (!File.Exists(Fichier)) return;
    foreach (var ligne in File.ReadAllLines(Fichier, System.Text.Encoding.UTF8)) {
      int i = ligne.IndexOf('=');
      // Skips lines without '=', lines that begin with '=', and lines whose very first character
      // is '#'. An indented '#' is not treated as a comment.
      if (i < 1 || ligne[0] == '#') continue;
      string cle = ligne.Substring(0, i).Trim(), val = ligne.Substring(i + 1).Trim();
      // An empty nom, prononce or langue leaves the default in place, while voix and voix_cortex
      // accept an empty value. Every yes/no key is true only for the exact text "oui", and effet
      // is radio only for "radio".
      if (cle == "nom" && val != "") Nom = val;
      else if (cle == "prononce" && val != "") Prononce = val;
      else if (cle == "langue" && val != "") Langue = val;
      else if (cle == "voix") Voix = val;
      else if (cle == "voix_cortex") VoixCortex = val;
      else if (cle == "nom_cortex") NomCortex = (val != "" ? val : "Cortex");
      else if (cle == "effet") Radio = (val == "radio");
      else if (cle == "annonces") Annonces = (val == "oui");
      else if (cle == "noter_reponses") Reponses = (val == "oui");
      else if (cle == "manuel") Manuel = (val == "oui");
      else if (cle == "fenetre_demarrage") Accueil = (val == "oui");
      else if (cle == "ordres_combat") Combat = (val == "oui");
      else if (cle == "reprendre_partie") Reprendre = (val == "oui");
      else if (cle == "casque") Casque = (val == "oui");
      else if (cle == "arret_muet") ArretMuet = (val == "oui");
      else if (cle == "parler_arret") ParlerArret = (val == "oui");
      else if (cle == "maj_lancement") MajLancement = (val == "oui");
      else if (cle == "launcher_direct") LancerDirect = (val == "oui");
      else if (cle == "seuil" && float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float s)) Seuil = s;
    }
  }

  public static void Sauver() {
    // Known keys are written in a fixed order, each with its own comment line, whatever the order
    // in the old file.
    var l = new List<string>(new[] {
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
      "# À l'arrêt (touche ou « mets-toi en pause »), Jarvis se tait aussi : plus aucune annonce ni bip (la touche « parler » marche toujours) : oui ou non",
      "arret_muet = " + (ArretMuet ? "oui" : "non"),
      "# À l'arrêt, la touche « parler » (maintenir) le fait quand même écouter, sans dire son nom : oui ou non",
      "parler_arret = " + (ParlerArret ? "oui" : "non"),
      "# Launcher : demander à GitHub s'il y a une nouvelle version à son ouverture : oui ou non",
      "maj_lancement = " + (MajLancement ? "oui" : "non"),
      "# Launcher : le raccourci du bureau lance directement le jeu (touche Maj : ouvre le launcher) : oui ou non",
      "launcher_direct = " + (LancerDirect ? "oui" : "non"),
      "# Plus haut = moins de faux déclenchements",
      "seuil = " + Seuil.ToString("0.00", CultureInfo.InvariantCulture)
    });
    l.Add("voix_cortex = " + VoixCortex);
    l.Add("nom_cortex = " + NomCortex);
    // Holds the keys this method writes itself, so the copy below does not duplicate them.
    var dejaLa = new HashSet<string>(l.Where(x => !x.StartsWith("#") && x.Contains("=")).Select(x => x.Substring(0, x.IndexOf('=')).Trim()));
    // les autres lignes « clé = valeur » du fichier sont conservées
    if (File.Exists(Fichier))
      foreach (var ligne in File.ReadAllLines(Fichier, System.Text.Encoding.UTF8)) {
        int i = ligne.IndexOf('=');
        // Old comments and lines without '=' are dropped and replaced by the fixed ones. Unknown
        // keys are appended at the end.
        if (i > 0 && !ligne.StartsWith("#") && !dejaLa.Contains(ligne.Substring(0, i).Trim())) l.Add(ligne);
      }
    // The old file must be read before this write, which overwrites it.
    File.WriteAllLines(Fichier, l, System.Text.Encoding.UTF8);
  }
}

// La parole de Jarvis : synthèse Windows, effet radio éventuel, lecture du son
static class Parleur {
  /// <summary>
  /// Call number shared by all threads; only Interlocked changes it, and a sentence is current
  /// while numero equals its own number.
  /// </summary>
  static int numero;
  /// <summary>
  /// The most recent player, kept so Taire can stop it.
  /// </summary>
  static System.Media.SoundPlayer lecteur;
  /// <summary>
  /// Held while a sentence checks it is still current and starts playing, and while Taire cuts it.
  /// </summary>
  static readonly object verrou = new object();
  /// <summary>
  /// True from the start of playback until the current sentence ends or is cut off.
  /// </summary>
  public static volatile bool Parle;

  /// <summary>
  /// Matches on the first two letters of langue, ignoring case, so a code shorter than two
  /// characters throws. The Replace turns "Microsoft Julie" into "Julie".
  /// </summary>
  public static List<string> Voix(string langue) {
    return SpeechSynthesizer.AllVoices.Where(v => v.Language.StartsWith(langue.Substring(0, 2), StringComparison.OrdinalIgnoreCase))
      .Select(v => v.DisplayName.Replace("Microsoft ", "")).ToList();
  }

  /// <summary>
  /// Returns a complete WAV file in memory, with the radio effect applied when requested.
  /// </summary>
  public static byte[] Synthese(string texte, string voix, bool radio) {
    byte[] d;
    using (var syn = new SpeechSynthesizer()) {
      // la voix demandée, sinon une voix de la langue de Jarvis
      var v = SpeechSynthesizer.AllVoices.FirstOrDefault(x => voix != "" && x.DisplayName.EndsWith(voix))
           ?? SpeechSynthesizer.AllVoices.FirstOrDefault(x => x.Language == JarvisVoix.Langue);
      if (v != null) syn.Voice = v;
      // SSML is built only when the text contains {pause}; otherwise plain text synthesis avoids
      // any XML escaping.
      using (var flux = Attendre(texte.Contains("{pause}") ? syn.SynthesizeSsmlToStreamAsync(Ssml(texte, syn.Voice.Language)) : syn.SynthesizeTextToStreamAsync(texte)))
      using (var lecteur = new Windows.Storage.Streams.DataReader(flux.GetInputStreamAt(0))) {
        Attendre(lecteur.LoadAsync((uint)flux.Size));
        d = new byte[flux.Size];
        lecteur.ReadBytes(d);
      }
    }
    return radio ? Radio(d) : d;
  }

  // {pause} dans un texte : un silence d'une demi-seconde
  static string Ssml(string texte, string langue) {
    // The text is escaped before {pause} is replaced, so characters such as '<' or '&' in the
    // sentence cannot break the XML while the inserted break tag stays intact.
    return "<speak version='1.0' xmlns='http://www.w3.org/2001/10/synthesis' xml:lang='" + langue + "'>"
      + System.Security.SecurityElement.Escape(texte).Replace("{pause}", "<break time='500ms'/>") + "</speak>";
  }
  // attend la fin d'une opération asynchrone
  static T Attendre<T>(Windows.Foundation.IAsyncOperation<T> o) {
    while (o.Status == Windows.Foundation.AsyncStatus.Started) Thread.Sleep(5);
    // Blocks the calling thread, polling every 5 ms. GetResults throws if the operation failed or
    // was cancelled.
    return o.GetResults();
  }

  /// <summary>
  /// Walks the RIFF chunks from offset 12, each made of an 8-byte header plus its size, and returns
  /// the first byte after the "data" header. For example, a 16-byte fmt chunk at 12 puts the next
  /// chunk at 36, and a data chunk there gives 44. The fallback is also 44.
  /// </summary>
  static int Donnees(byte[] b) {
    for (int i = 12; i + 8 < b.Length; i += 8 + BitConverter.ToInt32(b, i + 4))
      if (b[i] == 'd' && b[i + 1] == 'a' && b[i + 2] == 't' && b[i + 3] == 'a') return i + 8;
    return 44;
  }

  /// <summary>
  /// Treats the samples as 16-bit and reads the sample rate at offset 24. It changes wav in place
  /// and returns the same array, and an odd trailing byte is ignored.
  /// </summary>
  static byte[] Radio(byte[] wav) {
    int d = Donnees(wav);
    int n = (wav.Length - d) / 2;
    int rate = BitConverter.ToInt32(wav, 24);
    // A 45 ms echo delay; at 16000 Hz that is 720 samples.
    int retard = (int)(0.045 * rate);
    var x = new double[n]; // filtre haut (350 Hz), filtre bas (3800 Hz), saturation, écho
    for (int i = 0; i < n; i++) x[i] = BitConverter.ToInt16(wav, d + 2 * i) / 32768.0;
    Filtrer(x, 350.0 / rate, true);
    Filtrer(x, 3800.0 / rate, false);
    for (int i = 0; i < n; i++) x[i] = Math.Tanh(2.2 * x[i]);
    for (int i = 0; i < n; i++) {
      // The echo reads the saturated signal in x, which this loop never rewrites, so it repeats
      // once and does not feed back. The 0.8 gain and the clamp keep the sum within 16-bit range.
      double v = 0.8 * (x[i] + (i >= retard ? 0.22 * x[i - retard] : 0));
      short e = (short)(Math.Max(-1, Math.Min(1, v)) * 32767.0);
      wav[d + 2 * i] = (byte)e;
      wav[d + 2 * i + 1] = (byte)(e >> 8);
    }
    return wav;
  }

  /// <summary>
  /// Second-order filter with Q = 0.7071, applied in place with state starting at zero. f is a
  /// fraction of the sample rate, for example 350 / 16000.
  /// </summary>
  static void Filtrer(double[] x, double f, bool haut) {
    const double q = 0.7071;
    double w = 2 * Math.PI * f, c = Math.Cos(w), s = Math.Sin(w) / (2 * q), a0 = 1 + s;
    // a1 is the feedback weight of the previous output and a2 that of the output before it. The
    // last input term reuses b0.
    double b0 = (haut ? 1 + c : 1 - c) / 2 / a0, b1 = (haut ? -(1 + c) : 1 - c) / a0, a1 = -2 * c / a0, a2 = (1 - s) / a0;
    double x1 = 0, y2 = 0, x2 = 0, y1 = 0;
    for (int i = 0; i < x.Length; i++) {
      double y = b0 * x[i] + b1 * x1 + b0 * x2 - a1 * y1 - a2 * y2;
      // x1 and x2 hold the last two inputs, and y1 and y2 the last two outputs.
      x2 = x1; x1 = x[i]; y2 = y1; y1 = y;
      x[i] = y;
    }
  }

  public static void Dire(string texte) {
    // Returns at once. The sentence is synthesised and played on a pool thread, and its result is
    // discarded.
    ThreadPool.QueueUserWorkItem(param => DireEtAttendre(texte));
  }

  public static bool DireEtAttendre(string texte) { return DireEtAttendre(texte, false); }

  // voix de Cortex : celle des réglages, sinon une autre voix de la langue (Hortense en dernier)
  public static string VoixCortex() {
    var voix = Voix(JarvisVoix.Langue);
    // A configured Cortex voice is used only if it differs from Jarvis's voice and is installed
    // for the current language. With a single voice installed, both speak with the same one.
    if (Reglages.VoixCortex != "" && Reglages.VoixCortex != Reglages.Voix && voix.Contains(Reglages.VoixCortex)) return Reglages.VoixCortex;
    return voix.FirstOrDefault(v => v != Reglages.Voix && !v.StartsWith("Hortense")) ?? voix.FirstOrDefault(v => v != Reglages.Voix) ?? Reglages.Voix;
  }

  // true si la phrase n'a pas été coupée par une plus récente ;
  // cortex : voix de Cortex, sans effet radio
  public static bool DireEtAttendre(string texte, bool cortex) {
    // Any later call or Taire raises numero, which marks this sentence as cut off.
    int moi = Interlocked.Increment(ref numero);
    try {
      byte[] w = cortex ? Synthese(texte, VoixCortex(), false) : Synthese(texte, Reglages.Voix, Reglages.Radio);
      if (moi != numero) return false; // une phrase plus récente la remplace déjà
      if (Volume < 100) Baisser(w, Volume / 100.0); // volume des consignes
      // Four temp files are used in turn by call number, so consecutive sentences write to
      // different files; calls 5 and 6 use jarvis-voix1 and jarvis-voix2.
      string fichier = Path.Combine(Path.GetTempPath(), "jarvis-voix" + (moi % 4) + ".wav");
      File.WriteAllBytes(fichier, w);
      lock (verrou) {
        if (moi != numero) return false; // coupée pendant l'écriture du fichier
        Parle = true;
        (lecteur = new System.Media.SoundPlayer(fichier)).Play();
      }
      // Data bytes times 1000 divided by the byte rate at offset 28, plus a 100 ms margin. For
      // example, 64000 bytes at 32000 bytes per second gives 2100 ms.
      int attente = (int)((w.Length - Donnees(w)) * 1000L / BitConverter.ToInt32(w, 28)) + 100;
      // Polling in 50 ms steps lets a newer sentence or Taire end the wait within about 50 ms.
      for (int i = 0; i < attente && moi == numero; i += 50) Thread.Sleep(50); // attend la fin ou l'arrêt pendant le temps de la lecture
    } catch (Exception e) { JarvisVoix.Journal("Voix : " + e.Message); }
    finally { if (moi == numero) Parle = false; }
    // After a logged error this still returns true if no newer sentence came in.
    return moi == numero;
  }

  // ramène l'amplitude des échantillons au volume voulu (de 0 à 1)
  static void Baisser(byte[] w, double g) {
    // Scales each 16-bit sample from the data start, rounding toward zero. With g at most 1 the
    // result cannot overflow; Volume 50 turns 1000 into 500.
    for (int i = Donnees(w); i + 1 < w.Length; i += 2) {
      short x = (short)(BitConverter.ToInt16(w, i) * g);
      w[i] = (byte)x;
      w[i + 1] = (byte)(x >> 8);
    }
  }

  public static void Taire() {
    // Raising the counter makes any sentence still synthesising or waiting stop and return false.
    lock (verrou) {
      Interlocked.Increment(ref numero);
      Parle = false;
      if (lecteur != null) lecteur.Stop();
    }
  }

  /// <summary>
  /// A percentage. Only values below 100 change the sound, so there is no amplification.
  /// </summary>
  public static volatile int Volume = 100;
}
