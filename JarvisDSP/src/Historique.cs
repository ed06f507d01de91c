/*
 * Appends timestamped snapshot rows and player command lines to per-day files in a folder chosen
 * for the current save, then reads them back to compare snapshots. Callers build rows with Ajouter
 * and pass the text to Ecrire, which puts date and tick in front of each row. Lire rebuilds
 * snapshots from the newest file backwards. Evolution turns the first, middle and last snapshots
 * into threat, power, production, bottleneck and vein reports. The verrou lock serializes file
 * access, TickActuel bounds the read window, and Partie and Cle choose the folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace JarvisDSP
{
    // Relevés périodiques du journal (fichiers du jour, un dossier par partie sous Dossier)
    // et rapports calculés : menace, énergie, débits, goulots, filons, évolution.
    internal static class Historique
    {
        /// <summary>
        /// Ecrire and Lire both use this exact pattern, and rows whose date does not match it are
        /// skipped on read.
        /// </summary>
        const string FormatDate = "yyyy-MM-dd HH:mm:ss"; // partagé par writer et lecteur
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Serializes appends from Ecrire and the background Commande writes with the reads in
        /// Lire, so a half-written file is never parsed.
        /// </summary>
        static readonly object verrou = new object();
        public static string Dossier = ""; // dossier racine du journal
        // Partie chargée et sa clé de regroupement. Un même plan rechargé retrouve ainsi
        // ses relevés via la clé, sous le nom qu'il porte à ce moment-là.
        public static volatile string Partie = "";
        public static volatile string Cle = "";
        /// <summary>
        /// Cache of resolved folders keyed by "partie|cle", so the graine.txt files are scanned
        /// only once for each name and key pair.
        /// </summary>
        static readonly Dictionary<string, string> dossiers = new Dictionary<string, string>();
        /// <summary>
        /// Interlocked makes the 64-bit read and write atomic.
        /// </summary>
        public static long TickActuel
        {
            get { return Interlocked.Read(ref tickActuel); }
            set { Interlocked.Exchange(ref tickActuel, value); }
        }
        static long tickActuel;

        /// <summary>
        /// Builds one row "type;lieu;nom;v1;v2..." with invariant numbers of up to four decimals,
        /// so 12.345678 becomes 12.3457. After Ecrire adds date and tick, Lire finds the key in
        /// fields 2 to 4 and the values from field 5 on.
        /// </summary>
        public static void Ajouter(StringBuilder b, string type, string lieu, string nom, params double[] v)
        {
            b.Append(type).Append(';').Append(Propre(lieu)).Append(';').Append(Propre(nom));
            foreach (var e in v) b.Append(';').Append(e.ToString("0.####", Inv));
            b.Append('\n');
        }
        /// <summary>
        /// Turns separators and line breaks into harmless characters so a free-text name can never
        /// split a row or shift its fields, and null becomes empty.
        /// </summary>
        static string Propre(string s) { return (s ?? "").Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ').Trim(); }
        // Chaque plan vit dans son dossier, nommé comme la partie. Un dossier dont le
        // fichier graine.txt porte la clé donnée est repris, quel que soit son nom.
        static string DossierPartie(string partie, string cle)
        {
            // Invalid filename characters become underscores and leading or trailing spaces and
            // dots are trimmed. An empty result maps to "sans nom".
            string nom = string.Join("_", partie.Split(Path.GetInvalidFileNameChars())).Trim(' ', '.');
            string b = Path.Combine(Dossier, nom == "" ? "sans nom" : nom);
            // Without a key there is no caching and no graine.txt, and the name-based folder is
            // used as is.
            if (cle == "") return b;
            lock (dossiers)
            {
                string c;
                if (dossiers.TryGetValue(partie + "|" + cle, out c)) return c;
                string d = b;
                // The name-based folder is kept when its graine.txt holds the current key.
                // Otherwise every folder under Dossier is searched for one that does, so a save
                // under a new name finds its old data.
                if (!File.Exists(Path.Combine(b, "graine.txt")) || File.ReadAllText(Path.Combine(b, "graine.txt")).Trim() != cle)
                {
                    if (Directory.Exists(Dossier)) foreach (var s in Directory.GetDirectories(Dossier))
                    {
                        string g = Path.Combine(s, "graine.txt");
                        if (File.Exists(g) && File.ReadAllText(g).Trim() == cle) { d = s; break; }
                    }
                    // When nothing matches, the name-based folder is created and tagged, but an
                    // existing graine.txt is never overwritten.
                    if (d == b) { Directory.CreateDirectory(b); string g = Path.Combine(b, "graine.txt"); if (!File.Exists(g)) File.WriteAllText(g, cle); }
                }
                dossiers[partie + "|" + cle] = d;
                return d;
            }
        }
        // Commande d'un joueur, consignée dans le fichier de commandes du jour.
        // Fire and forget : l'écriture se fait sur un thread de fond.
        public static void Commande(string qui, string quoi, string reponse)
        {
            // Time, game and key are captured on the calling thread, so the line goes to the game
            // that was active when the command was given, even if Partie or Cle changes before the
            // background write.
            DateTime du = DateTime.Now;
            string partie = Partie, cle = Cle;
            // Only the first line of the reply is kept, cut to 160 characters plus an ellipsis.
            string r = (reponse ?? "").Replace("\r", "").Split('\n')[0];
            if (r.Length > 160) r = r.Substring(0, 160) + "…";
            string ligne = du.ToString("HH:mm:ss", Inv) + " | " + qui + " | " + quoi + (r != "" ? " | " + r : "") + "\r\n";
            // Any write failure is swallowed, and the caller is never told.
            System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { lock (verrou)
            {
                // With no game loaded, the command goes to the root folder.
                string d = partie == "" ? Dossier : DossierPartie(partie, cle);
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "Commandes " + du.ToString("yyyy-MM-dd", Inv) + ".txt"), ligne, new UTF8Encoding(false));
            } } catch { } });
        }

        /// <summary>
        /// Empty lines are dropped and each kept row gets "date;tick;" in front. The rows are then
        /// appended to that date's csv under the lock.
        /// </summary>
        public static void Ecrire(string partie, DateTime date, long tick, string lignes)
        {
            string pre = date.ToString(FormatDate, Inv) + ";" + tick + ";";
            var b = new StringBuilder();
            foreach (var l in lignes.Split('\n')) if (l != "") b.Append(pre).Append(l).Append("\r\n");
            lock (verrou)
            {
                string d = DossierPartie(partie, Cle);
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, date.ToString("yyyy-MM-dd", Inv) + ".csv"), b.ToString(), new UTF8Encoding(false));
            }
        }
        /// <summary>
        /// One snapshot holds every row sharing a date, tick and reprise flag, with values keyed by
        /// "type;lieu;nom".
        /// </summary>
        class Releve
        {
            public DateTime Date;
            public long Tick;
            public bool Reprise;
            public Dictionary<string, double[]> V = new Dictionary<string, double[]>();
        }
        /// <summary>
        /// Returns snapshots in strictly increasing tick order for the last heures of play, plus
        /// the first snapshot at or before the window start.
        /// </summary>
        static List<Releve> Lire(string partie, double heures)
        {
            var l = new List<Releve>();
            string dossier = DossierPartie(partie, Cle);
            if (!Directory.Exists(dossier)) return l;
            // Une partie a pu durer plusieurs sauvegardes : un relevé de reprise repart de zéro,
            // ses débits ne sont comparables ni au relevé précédent ni au suivant.
            long fin = TickActuel + 1, debut = TickActuel - (long)(heures * 216000);
            // yyyy-MM-dd names sort by date, so files are walked newest first. Command logs are
            // .txt and are ignored.
            foreach (var f in Directory.GetFiles(dossier, "*.csv").OrderByDescending(x => x, StringComparer.Ordinal))
            {
                var releves = new List<Releve>();
                string[] lignes;
                lock (verrou) lignes = File.ReadAllLines(f, Encoding.UTF8);
                string courant = "";
                foreach (var s in lignes)
                {
                    var c = s.Split(';');
                    if (c.Length < 5) continue;
                    long tick; DateTime d;
                    if (!long.TryParse(c[1], out tick) || !DateTime.TryParseExact(c[0], FormatDate, Inv, DateTimeStyles.None, out d)) continue;
                    bool reprise = c[2] == "reprise";
                    // Appending the flag keeps a reprise row apart from an ordinary snapshot with
                    // the same date and tick. Grouping only compares with the previous row, so the
                    // rows of one snapshot must be contiguous.
                    string cle = c[0] + ";" + c[1] + reprise;
                    if (cle != courant)
                    {
                        releves.Add(new Releve { Date = d, Tick = tick, Reprise = reprise });
                        courant = cle;
                    }
                    var v = new double[c.Length - 5];
                    // A value that fails to parse stays at 0.
                    for (int i = 0; i < v.Length; i++) double.TryParse(c[i + 5], NumberStyles.Float, Inv, out v[i]);
                    releves[releves.Count - 1].V[c[2] + ";" + c[3] + ";" + c[4]] = v;
                }
                for (int i = releves.Count - 1; i >= 0; i--)
                {
                    var r = releves[i];
                    // A reprise snapshot is never returned. It lowers fin to its tick + 1, so
                    // older entries with a later tick are dropped.
                    if (r.Reprise) { fin = Math.Min(fin, r.Tick + 1); continue; }
                    // Also drops a snapshot whose tick equals or exceeds one already taken.
                    if (r.Tick >= fin) continue;
                    fin = r.Tick;
                    l.Add(r);
                    // Stops at the first snapshot at or before the window start. For example,
                    // heures 2 at tick 1,000,000 gives debut 568,000.
                    if (r.Tick <= debut) { l.Reverse(); return l; }
                }
            }
            l.Reverse();
            return l;
        }
        static string Arg(Dictionary<string, string> a, string k)
        {
            string v; return a.TryGetValue(k, out v) ? v : "";
        }
        public static string Evolution(Dictionary<string, string> a)
        {
            if (Partie == "") return Rapport.T("Aucune partie en cours (menu principal ou chargement).");
            double heures;
            // A comma is accepted as the decimal separator. A missing, unreadable or non-positive
            // value falls back to 2 hours.
            if (!double.TryParse(Arg(a, "heures").Replace(',', '.'), NumberStyles.Float, Inv, out heures) || heures <= 0) heures = 2;
            var l = Lire(Partie, heures);
            if (l.Count < 2)
                return "ÉVOLUTION\n" + Rapport.T("Pas encore assez de relevés ({0}). Il en faut deux, un toutes les 5 minutes.", l.Count) + "\n";
            Releve x = l[0], y = l[l.Count - 1];
            // Span in game minutes, floored at 1 so rates never divide by zero.
            double minutes = Math.Max(1, (y.Tick - x.Tick) / 3600.0);
            var b = new StringBuilder("ÉVOLUTION sur " + Rapport.Duree(minutes) + " de jeu (" + x.Date.ToString("dd/MM HH:mm", Inv) + " -> " + y.Date.ToString("dd/MM HH:mm", Inv) + ", " + l.Count + " relevés)\n");
            string quoi = Arg(a, "quoi"), objet = Arg(a, "objet");
            // Defaults to 5 for the full report and 15 when only one section is asked for.
            int max; if (!int.TryParse(Arg(a, "max"), out max) || max <= 0) max = quoi == "" ? 5 : 15;
            // An objet argument replaces all sections with that item's timeline, and an unknown
            // quoi value yields only the header.
            if (objet != "") return b.Append(Objet(l, objet)).ToString();
            if (quoi == "" || quoi == "menace") b.Append(Menace(x, y));
            if (quoi == "" || quoi == "energie") b.Append(Energie(l));
            if (quoi == "" || quoi == "production") b.Append(Production(l, minutes, max));
            if (quoi == "" || quoi == "goulots") b.Append(Goulots(x, y, max));
            if (quoi == "" || quoi == "filons") b.Append(Filons(x, y, minutes, max));
            return b.ToString();
        }
        static string Fleche(double v1, double v2, Func<double, string> f)
        {
            // Values are compared after formatting, so a change too small to show is reported as
            // stable.
            string s = f(v1), t = f(v2);
            return s == t ? Rapport.T("stable à {0}", t) : s + " -> " + t;
        }
        static double[] Val(Releve r, string k, int n)
        {
            // Returns null when the key is missing or has fewer than n values, and callers read
            // that as "not recorded".
            double[] v; return r.V.TryGetValue(k, out v) && v.Length >= n ? v : null;
        }
        static bool RucheOuBase(string k) { return k.StartsWith("ruche;") || k.StartsWith("base;"); }

        // indice 0 niveau, 1 menace 0-1, 2 vagues lancées, 3 unités en ligne.
        static string Menace(Releve x, Releve y)
        {
            var b = new StringBuilder(); int inchange = 0;
            foreach (var k in y.V.Keys.Where(RucheOuBase))
            {
                var v1 = Val(y, k, 4); var v0 = Val(x, k, 4);
                if (v1 == null) continue;
                // An entry counts as unchanged when threat matches at displayed precision and
                // level, waves and units match exactly.
                if (v0 != null && Rapport.Pct(v0[1]) == Rapport.Pct(v1[1]) && v0[0] == v1[0] && v0[2] == v1[2] && v0[3] == v1[3]) { inchange++; continue; }
                var c = k.Split(';');
                b.Append("- ").Append(c[0] == "ruche" ? Rapport.T("Ruche {0} ({1}) : ", c[2], c[1]) : Rapport.T("Base au sol {0} ({1}) : ", c[2], c[1]));
                if (v0 == null) { b.Append(Rapport.T("NOUVELLE, niveau {0}, menace {1}, unités {2}", v1[0], Rapport.Pct(v1[1]), Rapport.N(v1[3]))).Append('\n'); continue; }
                b.Append(Rapport.T("menace {0}, niveau {1}, unités {2}", Fleche(v0[1], v1[1], Rapport.Pct), Fleche(v0[0], v1[0], Rapport.N), Fleche(v0[3], v1[3], Rapport.N)));
                // Index 2 is compared as a running count, so the difference is the number of waves
                // launched between the two snapshots.
                b.Append(v1[2] > v0[2] ? Rapport.T(", {0} vague(s) lancée(s)", v1[2] - v0[2]) : "").Append('\n');
            }
            foreach (var k in x.V.Keys.Where(k => RucheOuBase(k) && !y.V.ContainsKey(k))) b.Append("- ").Append(Rapport.T("{0} ({1}) : disparue", k.Split(';')[2], k.Split(';')[1])).Append('\n');
            if (inchange > 0) b.Append("- ").Append(Rapport.T("{0} ruches ou bases sans changement", inchange)).Append('\n');
            return b.Length == 0 ? "- " + Rapport.T("Nuée des ombres : rien à signaler") + "\n" : b.ToString();
        }

        // indice 0 demande W, 1 capacité W, 2 satisfaction 0-1.
        static string Energie(List<Releve> l)
        {
            var b = new StringBuilder();
            var x = l[0]; var y = l[l.Count - 1];
            foreach (var k in y.V.Keys.Where(k => k.StartsWith("energie;")))
            {
                var v1 = Val(y, k, 3); var v0 = Val(x, k, 3);
                // Networks missing at either end are skipped.
                if (v1 == null || v0 == null) continue;
                // Minimum satisfaction over every snapshot, so a dip between the two ends is still
                // reported. Anything below 0.995 counts as a drop.
                double satmin = l.Select(r => Val(r, k, 3)).Where(v => v != null).Min(v => v[2]);
                b.Append("- ").Append(Rapport.T("Énergie {0} : demande {1}, capacité {2}", k.Split(';')[1], Fleche(v0[0], v1[0], Rapport.W), Fleche(v0[1], v1[1], Rapport.W)));
                b.Append(satmin < 0.995 ? Rapport.T(", satisfaction tombée à {0}", Rapport.Pct(satmin)) : "").Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Sums each item's first five values over all places, keyed by item name, and ignores rows
        /// with fewer than five values. Index 0 and 1 are used as running production and
        /// consumption totals and index 4 as stock.
        /// </summary>
        static Dictionary<string, double[]> Objets(Releve r)
        {
            var d = new Dictionary<string, double[]>();
            foreach (var kv in r.V)
            {
                if (!kv.Key.StartsWith("objet;") || kv.Value.Length < 5) continue;
                string n = kv.Key.Split(';')[2];
                double[] x;
                if (!d.TryGetValue(n, out x)) d[n] = x = new double[5];
                for (int i = 0; i < 5; i++) x[i] += kv.Value[i];
            }
            return d;
        }

        static string Production(List<Releve> l, double minutes, int max)
        {
            // The middle snapshot splits the span into two halves whose production rates are
            // compared.
            var mid = l[l.Count / 2];
            var o0 = Objets(l[0]); var o1 = Objets(mid); var o2 = Objets(l[l.Count - 1]);
            double m1 = Math.Max(1, (mid.Tick - l[0].Tick) / 3600.0), m2 = Math.Max(1, (l[l.Count - 1].Tick - mid.Tick) / 3600.0);
            var bilans = new List<Bilan>();
            foreach (var kv in o2)
            {
                // An item missing at the start counts from zero. If it is missing at the middle,
                // the start values are reused, so its first-half rate is 0.
                double[] v0, v1 = kv.Value; if (!o0.TryGetValue(kv.Key, out v0)) v0 = new double[5];
                double[] vm; if (!o1.TryGetValue(kv.Key, out vm)) vm = v0;
                bilans.Add(new Bilan { Nom = kv.Key, P = (v1[0] - v0[0]) / minutes, C = (v1[1] - v0[1]) / minutes,
                    P1 = (vm[0] - v0[0]) / m1, P2 = (v1[0] - vm[0]) / m2, S1 = v0[4], S2 = v1[4] });
            }
            var b = new StringBuilder();
            // Flags stock that started at 100 or more and fell by over 10 %, largest relative drop
            // first. For example, 1000 to 850 gives 0.85.
            foreach (var x in bilans.Where(o => o.S1 >= 100 && o.S2 < o.S1 * 0.9).OrderBy(o => o.S2 / o.S1).Take(max))
                b.Append("- ").Append(Rapport.T("Stock en baisse, {0} : {1} (prod {2}/min, conso {3}/min)", x.Nom, Fleche(x.S1, x.S2, Rapport.N), Rapport.N(x.P), Rapport.N(x.C))).Append('\n');
            // Needs three snapshots, because with two the middle is the last one and the
            // second-half rate would always be 0. Flags a second-half rate under 70 % of a
            // first-half rate of at least 10 per minute.
            if (l.Count >= 3) foreach (var x in bilans.Where(o => o.P1 >= 10 && o.P2 < o.P1 * 0.7).OrderByDescending(o => o.P1 - o.P2).Take(max))
                b.Append("- ").Append(Rapport.T("Production en baisse, {0} : {1} par minute", x.Nom, Fleche(x.P1, x.P2, Rapport.N))).Append('\n');
            // Rising means a second-half rate of at least 10 per minute that is over 1.4 times the
            // first half, for example 20 to 30.
            if (l.Count >= 3) foreach (var x in bilans.Where(o => o.P2 >= 10 && o.P2 > o.P1 * 1.4).OrderByDescending(o => o.P2 - o.P1).Take(max))
                b.Append("- ").Append(Rapport.T("Production en hausse, {0} : {1} par minute", x.Nom, Fleche(x.P1, x.P2, Rapport.N))).Append('\n');
            return b.Length == 0 ? "- " + Rapport.T("Production : pas de changement marquant") + "\n" : b.ToString();
        }

        // P = prod/min, C = conso/min, P1 = première moitié, P2 = seconde moitié, S1 / S2 = stock au début / à la fin.
        class Bilan { public string Nom; public double P, C, S1, S2, P1, P2; }

        static string Objet(List<Releve> l, string objet)
        {
            // Candidates are item names containing the query per Rapport.Contient. A match equal
            // under Rapport.Simple wins, else a lone candidate, else an error listing up to 20
            // names.
            var noms = l.SelectMany(r => r.V.Keys).Where(k => k.StartsWith("objet;")).Select(k => k.Split(';')[2]).Distinct().Where(n => Rapport.Contient(n, objet)).ToList();
            string o = noms.FirstOrDefault(n => Rapport.Simple(n) == Rapport.Simple(objet)) ?? (noms.Count == 1 ? noms[0] : null);
            if (o == null) return (noms.Count == 0 ? Rapport.T("Objet introuvable dans le journal : {0}", objet) : Rapport.T("Plusieurs objets : {0}", string.Join(", ", noms.Take(20).ToArray()))) + "\n";
            var b = new StringBuilder(o + Rapport.T(" (heure | prod/min | conso/min | stock)") + "\n");
            // The step rounds up so there are at most 12 rows. For example, 30 snapshots give pas
            // 3 and rows at indices 3, 6 ... 27, then 29.
            int pas = Math.Max(1, (l.Count - 1 + 11) / 12);
            var pre = l[0];
            for (int i = pas; ; i += pas)
            {
                // The index is clamped, so the final snapshot always gets a row.
                var y = l[Math.Min(i, l.Count - 1)];
                if (y != pre)
                {
                    double[] v; if (Objets(y).TryGetValue(o, out v))
                    {
                        double[] p; if (!Objets(pre).TryGetValue(o, out p)) p = new double[5];
                        // Each rate is measured from the previous sampled snapshot, even if that
                        // one printed no row, and a missing previous entry counts as zero.
                        double m = Math.Max(1, (y.Tick - pre.Tick) / 3600.0);
                        b.Append(y.Date.ToString("HH:mm", Inv)).Append(" | ").Append(Rapport.N((v[0] - p[0]) / m)).Append(" | ").Append(Rapport.N((v[1] - p[1]) / m)).Append(" | ").Append(Rapport.N(v[4])).Append('\n');
                    }
                }
                pre = y;
                if (i >= l.Count - 1) break;
            }
            return b.ToString();
        }

        /// <summary>
        /// Compares blocked-machine counts at index 0, treating missing ones as 0. Only changes of
        /// 10 or more are shown, largest first, so 5 to 20 reads as worsening.
        /// </summary>
        static string Goulots(Releve x, Releve y, int max)
        {
            var b = new StringBuilder();
            foreach (var o in x.V.Keys.Concat(y.V.Keys).Where(k => k.StartsWith("goulot;")).Distinct().Select(k => new { Nom = k.Split(';')[2], P = (Val(x, k, 1) ?? new double[1])[0], Q = (Val(y, k, 1) ?? new double[1])[0] }).Where(o => Math.Abs(o.Q - o.P) >= 10).OrderByDescending(o => Math.Abs(o.Q - o.P)).Take(max))
                b.Append("- ").Append(o.Q > o.P ? Rapport.T("Goulot qui s'aggrave, {0} : {1} machines bloquées", o.Nom, Fleche(o.P, o.Q, Rapport.N))
                    : Rapport.T("Goulot qui s'améliore, {0} : {1} machines bloquées", o.Nom, Fleche(o.P, o.Q, Rapport.N))).Append('\n');
            return b.ToString();
        }

        static string Filons(Releve x, Releve y, double minutes, int max)
        {
            var b = new StringBuilder();
            // Keeps only veins recorded at both ends that are shrinking, sorted by remaining over
            // amount lost, which puts the soonest to empty first.
            foreach (var o in y.V.Keys.Where(k => k.StartsWith("filon;") && Val(x, k, 1) != null && Val(y, k, 1) != null)
                .Select(k => new { Cle = k.Split(';'), P = x.V[k][0], Q = y.V[k][0] }).Where(o => o.Q < o.P).OrderBy(o => o.Q / (o.P - o.Q)).Take(max))
                b.Append("- ").Append(Rapport.T("Filon {0} sur {1} : {2}, vide dans {3} à ce rythme", o.Cle[2], o.Cle[1], Fleche(o.P, o.Q, Rapport.N), Rapport.Duree(o.Q / ((o.P - o.Q) / minutes)))).Append('\n');
            return b.ToString();
        }
    }
}
