/*
 * Stand-in for the Windows Runtime speech synthesis the voice program calls
 * (Windows.Media.SpeechSynthesis, Windows.Storage.Streams, Windows.Foundation), with only the
 * members it calls. Synthesis hands on to Debian's espeak-ng, which writes real WAV bytes (SSML
 * with -m, so <break> pauses are kept); AllVoices is espeak-ng's voice list. Each wave also carries
 * its sentence in a LIST/INFO chunk (ICMT), placed before the data so that the samples stay last,
 * which is how the recogniser stand-in hears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    // Une opération qui tourne sur un fil du pool.
    class Operation<T> : IAsyncOperation<T>
    {
        volatile AsyncStatus etat = AsyncStatus.Started;
        T resultat;
        Exception erreur;

        public Operation(Func<T> travail)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { resultat = travail(); etat = AsyncStatus.Completed; }
                catch (Exception e) { erreur = e; etat = AsyncStatus.Error; }
            });
        }

        public AsyncStatus Status { get { return etat; } }

        public T GetResults()
        {
            if (etat == AsyncStatus.Error) throw new InvalidOperationException(erreur.Message, erreur);
            if (etat != AsyncStatus.Completed) throw new InvalidOperationException("Started");
            return resultat;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }

    class Flux : IInputStream
    {
        public byte[] Octets;
        public int Position;
        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        readonly Flux flux;
        int charges;

        /// <summary>
        /// Only streams made by this stub's GetInputStreamAt work here: any other IInputStream
        /// fails the cast, whereas the Windows DataReader reads from any input stream.
        /// </summary>
        public DataReader(IInputStream inputStream) { flux = (Flux)inputStream; }

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            return new Operation<uint>(() =>
            {
                var n = (int)Math.Min(count, flux.Octets.Length - flux.Position - charges);
                charges += n;
                return (uint)n;
            });
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > charges) throw new InvalidOperationException("Not enough data loaded");
            Array.Copy(flux.Octets, flux.Position, value, 0, value.Length);
            flux.Position += value.Length;
            charges -= value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.SpeechSynthesis
{
    public sealed class VoiceInformation
    {
        public string DisplayName { get; internal set; }
        public string Language { get; internal set; }
        // nom de la voix pour espeak-ng -v
        internal string Id;
    }

    public sealed class SpeechSynthesisStream : IDisposable
    {
        internal byte[] Octets;

        public ulong Size { get { return (ulong)Octets.Length; } }
        public IInputStream GetInputStreamAt(ulong position) { return new Flux { Octets = Octets, Position = (int)position }; }
        public void Dispose() { }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        static List<VoiceInformation> voix;
        VoiceInformation choisie;

        // Lignes de « espeak-ng --voices » : Pty Language Age/Gender VoiceName File ...
        // « fr-fr ... French_(France) » donne la voix « French (France) » de langue « fr-FR ».
        public static IReadOnlyList<VoiceInformation> AllVoices
        {
            get
            {
                if (voix != null) return voix;
                var l = new List<VoiceInformation>();
                foreach (var ligne in Espeak("--voices").Split('\n').Skip(1))
                {
                    var c = ligne.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (c.Length < 5) continue;
                    var p = c[1].Split('-');
                    for (int i = 1; i < p.Length; i++) if (p[i].Length == 2) p[i] = p[i].ToUpperInvariant();
                    l.Add(new VoiceInformation { Id = c[1], Language = string.Join("-", p), DisplayName = c[3].Replace('_', ' ') });
                }
                return voix = l;
            }
        }

        // Sans choix, la voix de la langue de l'utilisateur, sinon la première.
        public VoiceInformation Voice
        {
            // Windows starts from the system's default voice. Here the voice whose Language equals
            // CurrentUICulture.Name is taken, else the first listed, and null when espeak-ng lists
            // none.
            get
            {
                return choisie ?? AllVoices.FirstOrDefault(v => v.Language == CultureInfo.CurrentUICulture.Name)
                               ?? AllVoices.FirstOrDefault();
            }
            set { choisie = value; }
        }

        public IAsyncOperation<SpeechSynthesisStream> SynthesizeTextToStreamAsync(string text)
        {
            var v = Voice;
            return new Operation<SpeechSynthesisStream>(() => Dire(v, text, false, text));
        }

        public IAsyncOperation<SpeechSynthesisStream> SynthesizeSsmlToStreamAsync(string Ssml)
        {
            var v = Voice;
            // La phrase portée par l'onde : le texte du SSML, sans ses balises.
            var phrase = System.Net.WebUtility.HtmlDecode(Regex.Replace(Ssml, "<[^>]*>", " "));
            return new Operation<SpeechSynthesisStream>(() => Dire(v, Ssml, true, Regex.Replace(phrase, @"\s+", " ").Trim()));
        }

        public void Dispose() { }

        static SpeechSynthesisStream Dire(VoiceInformation v, string texte, bool ssml, string phrase)
        {
            var entree = Path.GetTempFileName();
            var sortie = Path.GetTempFileName();
            try
            {
                File.WriteAllText(entree, texte, new UTF8Encoding(false));
                Espeak("-b 1" + (ssml ? " -m" : "") + (v != null ? " -v " + v.Id : "") + " -w \"" + sortie + "\" -f \"" + entree + "\"");
                return new SpeechSynthesisStream { Octets = AvecPhrase(File.ReadAllBytes(sortie), phrase) };
            }
            finally { File.Delete(entree); File.Delete(sortie); }
        }

        // Refait l'onde : RIFF, fmt (à l'octet 12, comme la lit le programme), LIST/INFO/ICMT, data.
        static byte[] AvecPhrase(byte[] b, string phrase)
        {
            byte[] fmt = null, donnees = null;
            for (int i = 12; i + 8 <= b.Length; )
            {
                var id = Encoding.ASCII.GetString(b, i, 4);
                int taille = Math.Min(BitConverter.ToInt32(b, i + 4), b.Length - i - 8);
                if (id == "fmt ") fmt = b.Skip(i).Take(8 + taille).ToArray();
                if (id == "data") donnees = b.Skip(i + 8).Take(taille & ~1).ToArray();
                i += 8 + taille + (taille & 1);
            }
            var texte = Encoding.UTF8.GetBytes(phrase + "\0");
            if (texte.Length % 2 == 1) texte = texte.Concat(new byte[1]).ToArray();
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(4 + fmt.Length + 20 + texte.Length + 8 + donnees.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVE")); w.Write(fmt);
            w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(12 + texte.Length);
            w.Write(Encoding.ASCII.GetBytes("INFOICMT")); w.Write(texte.Length); w.Write(texte);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(donnees.Length); w.Write(donnees);
            return m.ToArray();
        }

        static string Espeak(string arguments)
        {
            var i = new ProcessStartInfo("espeak-ng", arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (var p = Process.Start(i))
            {
                var s = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("espeak-ng " + arguments + " : " + p.ExitCode);
                return s;
            }
        }
    }
}
