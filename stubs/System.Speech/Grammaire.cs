/*
 * Stand-in for the grammar part of the Windows speech recogniser (System.Speech.Recognition):
 * Choices, GrammarBuilder, SemanticResultKey, SemanticResultValue and Grammar, with only the
 * members the voice program calls. A grammar is kept as the list of every phrase it can say
 * (Tournure), each with its words and the semantic values it sets; the engine stand-in
 * (Moteur.cs) matches heard text against that list.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Speech.Recognition
{
    // Une phrase qu'une grammaire sait dire : ses mots, les clés sémantiques qu'elle pose, et la
    // valeur d'un SemanticResultValue en attente de la clé qui l'entoure.
    class Tournure
    {
        public List<string> Mots = new List<string>();
        public Dictionary<string, object> Sens = new Dictionary<string, object>();
        public object Valeur;

        public Tournure Puis(Tournure b)
        {
            var t = new Tournure { Mots = Mots.Concat(b.Mots).ToList(), Valeur = b.Valeur ?? Valeur };
            t.Sens = new Dictionary<string, object>(Sens);
            foreach (var s in b.Sens) t.Sens[s.Key] = s.Value;
            return t;
        }

        // Mots d'une phrase : séparés par les espaces et la ponctuation.
        public static List<string> Decouper(string phrase)
        {
            return phrase.Split(new[] { ' ', '\t', ',', ';', '.', '!', '?', ':', '-', '"', '«', '»', '(', ')' },
                                StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        // Forme comparée d'un mot : minuscules, sans accents, lettres et chiffres seulement.
        public static string Simple(string mot)
        {
            var b = new StringBuilder();
            foreach (var c in mot.ToLowerInvariant().Normalize(NormalizationForm.FormD))
                if (char.IsLetterOrDigit(c)) b.Append(c);
            return b.ToString();
        }
    }

    interface IElement { IEnumerable<Tournure> Tournures(); }

    public class Choices : IElement
    {
        readonly List<GrammarBuilder> elements = new List<GrammarBuilder>();

        public Choices() { }
        public Choices(params string[] phrases) { foreach (var p in phrases) elements.Add(new GrammarBuilder(p)); }
        public void Add(params GrammarBuilder[] choix) { elements.AddRange(choix); }
        public GrammarBuilder ToGrammarBuilder() { return new GrammarBuilder(this); }

        IEnumerable<Tournure> IElement.Tournures() { return elements.SelectMany(e => ((IElement)e).Tournures()); }
    }

    public class GrammarBuilder : IElement
    {
        // Les parties se suivent : la grammaire dit une tournure de chacune, dans l'ordre.
        readonly List<IElement> parties = new List<IElement>();
        readonly string mots;

        public CultureInfo Culture { get; set; }

        public GrammarBuilder() { }
        public GrammarBuilder(Choices c) { parties.Add(c); }
        internal GrammarBuilder(IElement e) { parties.Add(e); }
        internal GrammarBuilder(string phrase) { mots = phrase; }

        public void Append(Choices c) { parties.Add(c); }
        public void Append(GrammarBuilder g) { parties.Add(g); }
        public void Append(SemanticResultKey k) { parties.Add(k); }

        IEnumerable<Tournure> IElement.Tournures()
        {
            var toutes = new List<Tournure> { new Tournure { Mots = mots == null ? new List<string>() : Tournure.Decouper(mots) } };
            foreach (var p in parties)
            {
                var suites = p.Tournures().ToList();
                toutes = toutes.SelectMany(a => suites.Select(b => a.Puis(b))).ToList();
            }
            return toutes;
        }
    }

    public class SemanticResultValue : IElement
    {
        readonly string phrase;
        readonly object valeur;

        public SemanticResultValue(string phrase, object value) { this.phrase = phrase; valeur = value; }
        public GrammarBuilder ToGrammarBuilder() { return new GrammarBuilder(this); }

        IEnumerable<Tournure> IElement.Tournures()
        {
            yield return new Tournure { Mots = Tournure.Decouper(phrase), Valeur = valeur };
        }
    }

    public class SemanticResultKey : IElement
    {
        readonly string cle;
        readonly GrammarBuilder contenu;

        public SemanticResultKey(string semanticResultKey, GrammarBuilder builder) { cle = semanticResultKey; contenu = builder; }

        // The key takes the value set inside it, or else the words said.
        IEnumerable<Tournure> IElement.Tournures()
        {
            foreach (var t in ((IElement)contenu).Tournures())
            {
                var k = t.Puis(new Tournure());
                k.Sens[cle] = t.Valeur ?? string.Join(" ", t.Mots.ToArray());
                k.Valeur = null;
                yield return k;
            }
        }
    }

    public class Grammar
    {
        internal readonly List<Tournure> Tournures;
        // Formes comparées des mots de chaque tournure, calculées une fois.
        internal readonly List<string[]> Simples;

        public string Name { get; set; }
        public bool Enabled { get; set; } = true;
        public float Weight { get; set; } = 1f;

        public Grammar(GrammarBuilder builder)
        {
            Tournures = ((IElement)builder).Tournures().ToList();
            Simples = Tournures.Select(t => t.Mots.Select(Tournure.Simple).Where(x => x != "").ToArray()).ToList();
        }
    }
}
