/*
 * Stand-in for the Windows speech recogniser, a device plus an engine (System.Speech.Recognition
 * SpeechRecognitionEngine and its results), with only the members the voice program and the
 * launcher call. It hears text, not sound: the "microphone" (SetInputToDefaultAudioDevice) is the
 * lines typed on standard input (or written to the named pipe that JARVIS_MICRO names), and a
 * wave (SetInputToWaveFile/WaveStream) is heard as the sentence that the synthesis stand-in wrote
 * in its LIST/INFO chunk (ICMT), other waves as nothing.
 * Heard text is matched against every phrase of the loaded, enabled grammars: each word of the
 * phrase must be found, in order, among the words heard (a word counts when at least half its
 * letters agree); the confidence is the sum of those words' likeness over the number of words
 * heard. The best phrase wins, then the heavier grammar, then the longer phrase, then the first
 * loaded. InstalledRecognizers lists the cultures of the Langues/<code> folders beside the program.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Speech.Recognition
{
    public enum AudioState { Stopped, Silence, Speech }
    public enum RecognizeMode { Single, Multiple }

    public class RecognizerInfo
    {
        public CultureInfo Culture { get; internal set; }
    }

    public class RecognizedAudio
    {
        public TimeSpan Duration { get; internal set; }
    }

    public class SemanticValue
    {
        readonly Dictionary<string, SemanticValue> enfants = new Dictionary<string, SemanticValue>();

        public object Value { get; internal set; }
        public SemanticValue this[string key] { get { return enfants[key]; } }

        internal SemanticValue(Dictionary<string, object> sens)
        {
            if (sens != null) foreach (var s in sens) enfants[s.Key] = new SemanticValue(null) { Value = s.Value };
        }
    }

    public class RecognitionResult
    {
        public string Text { get; internal set; }
        public float Confidence { get; internal set; }
        public Grammar Grammar { get; internal set; }
        public SemanticValue Semantics { get; internal set; }
        public RecognizedAudio Audio { get; internal set; }
    }

    public class SpeechRecognizedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; internal set; }
    }

    public class SpeechRecognitionRejectedEventArgs : EventArgs { }

    public class RecognizeCompletedEventArgs : EventArgs
    {
        public RecognitionResult Result { get; internal set; }
    }

    public class AudioLevelUpdatedEventArgs : EventArgs
    {
        public int AudioLevel { get; internal set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        readonly List<Grammar> grammaires = new List<Grammar>();
        readonly Dictionary<string, int> reglages = new Dictionary<string, int>();
        // Entrée : le micro (lignes de l'entrée standard), une onde déjà lue, ou rien.
        bool micro;
        byte[] onde;
        // Écoute en cours sur le micro, son mode, et un numéro qui change à chaque départ ou arrêt.
        bool enCours;
        RecognizeMode mode;
        int tour;

        public TimeSpan EndSilenceTimeout { get; set; }
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; }
        public TimeSpan InitialSilenceTimeout { get; set; }
        public AudioState AudioState { get; private set; }

        public event EventHandler<SpeechRecognizedEventArgs> SpeechRecognized;
        public event EventHandler<SpeechRecognitionRejectedEventArgs> SpeechRecognitionRejected;
        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;
        public event EventHandler<AudioLevelUpdatedEventArgs> AudioLevelUpdated;

        public SpeechRecognitionEngine(CultureInfo culture) { }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            var dossier = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Langues");
            var l = new List<RecognizerInfo>();
            if (Directory.Exists(dossier))
                foreach (var d in Directory.GetDirectories(dossier).OrderBy(x => x))
                    l.Add(new RecognizerInfo { Culture = CultureInfo.CreateSpecificCulture(Path.GetFileName(d)) });
            return l.AsReadOnly();
        }

        public void LoadGrammar(Grammar grammar) { lock (grammaires) grammaires.Add(grammar); }
        public void LoadGrammarAsync(Grammar grammar) { LoadGrammar(grammar); }
        public void UnloadGrammar(Grammar grammar) { lock (grammaires) grammaires.Remove(grammar); }
        public void UpdateRecognizerSetting(string settingName, int updatedValue) { reglages[settingName] = updatedValue; }

        public void SetInputToDefaultAudioDevice() { onde = null; micro = true; Micro.Brancher(this); }
        public void SetInputToWaveFile(string path) { SetInputToNull(); onde = File.ReadAllBytes(path); }
        public void SetInputToWaveStream(Stream audioSource)
        {
            SetInputToNull();
            var m = new MemoryStream();
            audioSource.CopyTo(m);
            onde = m.ToArray();
        }
        public void SetInputToNull() { onde = null; micro = false; Micro.Debrancher(this); }

        // Reconnaît l'onde en entrée, entendue comme la phrase qu'elle porte.
        public RecognitionResult Recognize()
        {
            if (onde == null) return null;
            TimeSpan duree;
            var texte = Onde.Phrase(onde, out duree);
            var r = texte == null ? null : Comprendre(texte);
            if (r != null) r.Audio = new RecognizedAudio { Duration = duree };
            Annoncer(r);
            return r;
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            int moi;
            lock (grammaires) { enCours = true; this.mode = mode; moi = ++tour; }
            AudioState = AudioState.Silence;
            // En mode Single, rien d'entendu avant InitialSilenceTimeout termine l'écoute sans résultat.
            if (mode == RecognizeMode.Single && InitialSilenceTimeout > TimeSpan.Zero)
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(InitialSilenceTimeout);
                    if (Finir(moi)) Terminer(null);
                });
        }

        public void RecognizeAsyncCancel()
        {
            int moi;
            lock (grammaires) moi = tour;
            if (Finir(moi)) ThreadPool.QueueUserWorkItem(_ => Terminer(null));
        }

        public void Dispose() { SetInputToNull(); lock (grammaires) { enCours = false; tour++; } }

        // Arrête l'écoute numéro moi si elle court encore ; vrai pour l'appel qui l'a arrêtée.
        bool Finir(int moi)
        {
            lock (grammaires)
            {
                if (!enCours || moi != tour) return false;
                enCours = false;
                tour++;
            }
            AudioState = AudioState.Stopped;
            return true;
        }

        void Terminer(RecognitionResult r)
        {
            var e = RecognizeCompleted;
            if (e != null) e(this, new RecognizeCompletedEventArgs { Result = r });
        }

        void Annoncer(RecognitionResult r)
        {
            if (r != null) { var e = SpeechRecognized; if (e != null) e(this, new SpeechRecognizedEventArgs { Result = r }); }
            else { var e = SpeechRecognitionRejected; if (e != null) e(this, new SpeechRecognitionRejectedEventArgs()); }
        }

        // Une ligne dite au micro, pendant une écoute.
        internal void Entendre(string ligne)
        {
            int moi;
            lock (grammaires) { if (!enCours || !micro) return; moi = tour; }
            AudioState = AudioState.Speech;
            // Le niveau sonore suit la longueur de ce qui est dit.
            var n = AudioLevelUpdated;
            if (n != null) n(this, new AudioLevelUpdatedEventArgs { AudioLevel = Math.Min(100, 4 * ligne.Trim().Length) });
            var r = Comprendre(ligne);
            AudioState = AudioState.Silence;
            Annoncer(r);
            if (mode == RecognizeMode.Single && Finir(moi)) Terminer(r);
        }

        // La meilleure phrase des grammaires actives pour le texte entendu, ou null.
        internal RecognitionResult Comprendre(string texte)
        {
            var entendus = Tournure.Decouper(texte).Select(Tournure.Simple).Where(x => x != "").ToArray();
            if (entendus.Length == 0) return null;
            Grammar[] actives;
            lock (grammaires) actives = grammaires.Where(g => g.Enabled).ToArray();
            var proches = new Dictionary<string, float>();
            Func<string, string, float> proche = (a, b) =>
            {
                float p;
                if (!proches.TryGetValue(a + "\n" + b, out p)) proches[a + "\n" + b] = p = Ressemblance(a, b);
                return p;
            };
            Grammar meilleure = null;
            int laquelle = -1;
            float note = 0;
            foreach (var g in actives)
                for (int t = 0; t < g.Simples.Count; t++)
                {
                    var mots = g.Simples[t];
                    if (mots.Length == 0 || mots.Length > entendus.Length) continue;
                    float n = Accord(mots, entendus, proche) / entendus.Length;
                    if (n <= 0) continue;
                    if (meilleure == null || n > note ||
                        n == note && (g.Weight > meilleure.Weight ||
                                      g.Weight == meilleure.Weight && mots.Length > meilleure.Simples[laquelle].Length))
                    {
                        meilleure = g; laquelle = t; note = n;
                    }
                }
            if (meilleure == null) return null;
            var tr = meilleure.Tournures[laquelle];
            return new RecognitionResult
            {
                Grammar = meilleure,
                Text = string.Join(" ", tr.Mots.ToArray()),
                Confidence = note,
                Semantics = new SemanticValue(tr.Sens)
            };
        }

        // Somme des ressemblances quand chaque mot de la phrase trouve, dans l'ordre, un mot entendu
        // qui lui ressemble au moins à moitié ; 0 sinon.
        static float Accord(string[] mots, string[] entendus, Func<string, string, float> proche)
        {
            int n = mots.Length, m = entendus.Length;
            var s = new float[n + 1, m + 1];
            for (int i = 1; i <= n; i++) s[i, 0] = float.NegativeInfinity;
            for (int i = 1; i <= n; i++)
                for (int j = 1; j <= m; j++)
                {
                    s[i, j] = s[i, j - 1];
                    var p = proche(mots[i - 1], entendus[j - 1]);
                    if (p >= 0.5f) s[i, j] = Math.Max(s[i, j], s[i - 1, j - 1] + p);
                }
            return Math.Max(0, s[n, m]);
        }

        // 1 moins la distance d'édition rapportée au plus long des deux mots.
        static float Ressemblance(string a, string b)
        {
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            return 1f - (float)d[a.Length, b.Length] / Math.Max(a.Length, b.Length);
        }
    }

    // Le micro : un fil lit l'entrée standard et passe chaque ligne aux moteurs branchés.
    static class Micro
    {
        static readonly List<SpeechRecognitionEngine> branches = new List<SpeechRecognitionEngine>();
        static Thread fil;

        public static void Brancher(SpeechRecognitionEngine e)
        {
            lock (branches)
            {
                if (!branches.Contains(e)) branches.Add(e);
                if (fil != null) return;
                fil = new Thread(Lire) { IsBackground = true, Name = "Micro" };
                fil.Start();
            }
        }

        public static void Debrancher(SpeechRecognitionEngine e) { lock (branches) branches.Remove(e); }

        // With JARVIS_MICRO naming a named pipe, the lines come from it instead (reopened after each
        // writer), for a voice that shares its terminal with the game stand-in that started it.
        static void Lire()
        {
            var tube = Environment.GetEnvironmentVariable("JARVIS_MICRO");
            do
                using (var entree = string.IsNullOrEmpty(tube) ? Console.In : new StreamReader(tube, Encoding.UTF8))
                {
                    string ligne;
                    while ((ligne = entree.ReadLine()) != null)
                    {
                        SpeechRecognitionEngine[] l;
                        lock (branches) l = branches.ToArray();
                        foreach (var e in l) e.Entendre(ligne);
                    }
                }
            while (!string.IsNullOrEmpty(tube));
        }
    }

    // Lecture d'une onde RIFF : la phrase de son bloc LIST/INFO (ICMT) et la durée de ses données.
    static class Onde
    {
        public static string Phrase(byte[] b, out TimeSpan duree)
        {
            string phrase = null;
            int debit = 0;
            duree = TimeSpan.Zero;
            for (int i = 12; i + 8 <= b.Length; )
            {
                var id = Encoding.ASCII.GetString(b, i, 4);
                int taille = BitConverter.ToInt32(b, i + 4);
                if (id == "fmt ") debit = BitConverter.ToInt32(b, i + 16);
                if (id == "data" && debit > 0) duree = TimeSpan.FromSeconds((double)Math.Min(taille, b.Length - i - 8) / debit);
                if (id == "LIST" && Encoding.ASCII.GetString(b, i + 8, 4) == "INFO")
                    for (int j = i + 12; j + 8 <= i + 8 + taille; )
                    {
                        int t = BitConverter.ToInt32(b, j + 4);
                        if (Encoding.ASCII.GetString(b, j, 4) == "ICMT") phrase = Encoding.UTF8.GetString(b, j + 8, t).TrimEnd('\0');
                        j += 8 + t + (t & 1);
                    }
                i += 8 + taille + (taille & 1);
            }
            return phrase;
        }
    }
}
