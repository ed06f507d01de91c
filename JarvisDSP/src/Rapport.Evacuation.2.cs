/*
 * Renders part of the game's interface tree as indented text, starting from the options window,
 * and holds the shared state and small helpers that the reports draw on. That state includes
 * records for ore deposits, enemy target kinds, assault tallies and occupied planets. The helpers
 * are lazy enumerators over loaded factories, their stations, the galaxy's planets and stars, a
 * star's hives and map markers. ArbreUI resolves a starting node, then Ecrire walks it depth-first
 * and writes one line per node. The enumerators read live game data each time they are iterated,
 * while the static fields keep their values between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using reflection = System.Reflection;

namespace JarvisDSP;

static partial class Rapport
{
    // --- Ce que l'écran affiche, en texte -----------------------------------
    // On part de la fenêtre des options.
    internal static string ArbreUI(string chemin, int profondeur)
    {
        // Both UIRoot.instance and its options window are checked, so a call made before the
        // interface exists returns a message instead of throwing.
        UIOptionWindow options = UIRoot.instance == null ? null : UIRoot.instance.optionWindow;
        if (options == null) return "Pas de fenêtre des options";
        // An empty path starts at the window itself; otherwise Transform.Find follows a
        // slash-separated path below it, so "a/b" means child a, then its child b, and any missing
        // step gives null.
        Transform debut = chemin == "" ? options.transform : options.transform.Find(chemin);
        if (debut == null) return "Introuvable : " + chemin;
        // The header shows the start node's full path from the top of its hierarchy, not just the
        // path relative to the window.
        StringBuilder b = new StringBuilder("UI " + Chemin(debut) + "\n");
        // The start node is level 0, so a depth of 0 prints only that node and a depth of 1 adds
        // its direct children.
        Ecrire(b, debut, 0, profondeur);
        return b.ToString();
    }

    static string Chemin(Transform t)
    {
        // Recurses up to the topmost parent, so a node C under B under A yields "A/B/C".
        return t.parent == null ? t.name : Chemin(t.parent) + "/" + t.name;
    }

    static void Ecrire(StringBuilder b, Transform t, int niveau, int max)
    {
        // Two spaces per level, so a node three levels below the start is indented by six spaces.
        b.Append(new string(' ', niveau * 2)).Append(t.name);
        // activeSelf reads only the node's own flag, so the child of an inactive parent is not
        // marked even though it is hidden.
        if (!t.gameObject.activeSelf) b.Append(" [inactif]");
        // La rectangle dit où l'élément se trouve ; les composants, ce qu'il est ;
        // le texte, ce qu'il dit. C'est ce qui rend un nom quelconque lisible.
        var r = t as RectTransform;
        // Only RectTransform nodes have an anchored position and size; both are printed rounded to
        // whole units.
        if (r != null)
            b.Append(" pos=").Append(r.anchoredPosition.x.ToString("0")).Append(',')
             .Append(r.anchoredPosition.y.ToString("0")).Append(" taille=")
             .Append(r.sizeDelta.x.ToString("0")).Append('x').Append(r.sizeDelta.y.ToString("0"));
        // Null components are skipped, and Transform and CanvasRenderer are left out because
        // nearly every interface node carries them.
        string[] comps = t.GetComponents<Component>()
            .Where(c => c != null && !(c is Transform) && c.GetType().Name != "CanvasRenderer")
            .Select(c => c.GetType().Name).ToArray();
        if (comps.Length > 0) b.Append(" {").Append(string.Join(",", comps)).Append('}');
        var txt = t.GetComponent<UnityEngine.UI.Text>();
        // A label longer than 40 characters is cut, so a 55-character text shows its first 40
        // followed by an ellipsis.
        if (txt != null) b.Append(" « ").Append(txt.text.Length > 40 ? txt.text.Substring(0, 40) + "…" : txt.text).Append(" »");
        // The child count is written even when the depth limit stops the descent, so the reader
        // still sees what lies below.
        b.Append(" (").Append(t.childCount).Append(")\n");
        // Recursion stops once niveau reaches max.
        if (niveau < max)
            for (int i = 0; i < t.childCount; i++) Ecrire(b, t.GetChild(i), niveau + 1, max);
    }
    static readonly int[] Durees = { 1, 10, 60 };

    // ------------------------------------------------------------------------
    // Les gisements d'une planète : ce qui reste dessous, et le débit permis.
    class Gisement
    {
        public int Groupe, Produit, Filons, Exploites, Foreuses, Arretees;
        public EVeinType Type;
        public double Reste, ResteExploite, Debit, DebitMax;
        public double Distance = Double.MaxValue;
    }

    /// <summary>
    /// Each read of Un or Plusieurs calls its delegate again, so the label is built at read time
    /// rather than fixed at construction.
    /// </summary>
    class TypeCible
    {
        public string Cle;
        readonly Func<string> un, plusieurs;
        public bool Feminin;
        /// <summary>
        /// Either test may be null when a kind has no counterpart in that setting, as with
        /// receivers on the ground or shields in space.
        /// </summary>
        public Func<EnemyData, bool> Espace, Sol;
        public string Un { get { return un(); } }
        public string Plusieurs { get { return plusieurs(); } }
        public TypeCible(string cle, Func<string> un, Func<string> plusieurs, bool feminin, Func<EnemyData, bool> espace, Func<EnemyData, bool> sol)
        { Cle = cle; this.un = un; this.plusieurs = plusieurs; Feminin = feminin; Espace = espace; Sol = sol; }
    }

    /// <summary>
    /// Each row tests one EnemyData id field for a value above zero; the fleet row uses the same
    /// unitId test in both settings.
    /// </summary>
    static readonly TypeCible[] Types =
    {
        new TypeCible("noyau", () => T("noyau"), () => T("noyaux"), false, x => x.dfSCoreId > 0, x => x.dfGBaseId > 0),
        new TypeCible("usines", () => T("usine"), () => T("usines"), true, x => x.dfSReplicatorId > 0, x => x.dfGReplicatorId > 0),
        new TypeCible("tourelles", () => T("tourelle"), () => T("tourelles"), true, x => x.dfSTurretId > 0, x => x.dfGTurretId > 0),
        new TypeCible("recepteurs", () => T("récepteur"), () => T("récepteurs"), false, x => x.dfSGammaId > 0, null),
        new TypeCible("boucliers", () => T("bouclier"), () => T("boucliers"), false, null, x => x.dfGShieldId > 0),
        new TypeCible("ponts", () => T("pont"), () => T("ponts"), false, x => x.dfSConnectorId > 0, x => x.dfGConnectorId > 0),
        new TypeCible("flotte", () => T("vaisseau"), () => T("vaisseaux"), false, x => x.unitId > 0, x => x.unitId > 0),
    };

    // ------------------------------------------------------------------------
    // Les assauts du combat spatial.
    static readonly Dictionary<int, Assaut> assauts = new Dictionary<int, Assaut>();

    static string dernierRapport = "";
    static string derniersRestes = "";

    class Bilan
    {
        public int Lieu;
        public double Temps;
        public Dictionary<string, int> Depart = new Dictionary<string, int>();
    }

    class Graine
    {
        public int Ennemi;
        public int Cible;
        public int Etape;
        public VectorLF3 Pos;
        public Vector3 Vitesse;
        public EnemyDFHiveSystem Vers;
        public double Arrivee;
    }

    /// <summary>
    /// This stays fixed to French, while affichage below is not readonly and can be reassigned.
    /// </summary>
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    static string planeteLue = "";

    static readonly Dictionary<int, Occupation> occupees = new Dictionary<int, Occupation>();
    static readonly HashSet<int> sales = new HashSet<int>();

    static readonly Dictionary<int, VectorLF3> centres = new Dictionary<int, VectorLF3>();
    static string poursuite = "";

    static Interception interception = new Interception();
    static readonly Dictionary<int, int> grainesVues = new Dictionary<int, int>();
    static readonly HashSet<int> ciblesVides = new HashSet<int>();

    class Occupation { public int Relais, Bases; }

    class Sale
    {
        public PlanetData Planete;
        public int Bases, Relais;
        /// <summary>
        /// Computed on each read, so 3 bases and 2 relays give 5.
        /// </summary>
        public int Total { get { return Bases + Relais; } }
    }

    /// <summary>
    /// -1 cannot be a star index, because star indexes are used as array positions in Ruches.
    /// </summary>
    static int purgeSysteme = -1;

    static string langue = "";
    static Dictionary<string, string> traductions = new Dictionary<string, string>();
    static string traductionsDe = "fr";
    static CultureInfo affichage = CultureInfo.GetCultureInfo("fr-FR");

    // ------------------------------------------------------------------------
    private static IEnumerable<PlanetFactory> Usines(string planete)
    {
        // Iterates up to factoryCount rather than the array length; null slots and factories
        // without a planet are skipped.
        GameData donnees = GameMain.data;
        for (int i = 0; i < donnees.factoryCount; i++)
        {
            PlanetFactory f = donnees.factories[i];
            // A factory is kept when Contient accepts its planet name against the requested one.
            if (f != null && f.planet != null && Contient(NomPlanete(f), planete)) yield return f;
        }
    }

    private static IEnumerable<StationComponent> StationsDe(PlanetFactory f)
    {
        PlanetTransport t = f.transport;
        // Slot 0 is never read; a slot counts only when it is non-null, its id equals its index
        // and it has storage.
        for (int i = 1; i < t.stationCursor; i++)
        {
            StationComponent s = t.stationPool[i];
            if (s == null || s.id != i || s.storage == null) continue;
            yield return s;
        }
    }

    static readonly HashSet<int> semees = new HashSet<int>();

    public static bool RepereAutorise = true;
    public static bool CombatAutorise = true;

    /// <summary>
    /// Twelve names, alpha at index 0 through mu at index 11.
    /// </summary>
    static readonly string[] Lettres = { "alpha", "bêta", "gamma", "delta", "epsilon", "zêta", "êta", "thêta", "iota", "kappa", "lambda", "mu" };

    // ------------------------------------------------------------------------
    private static IEnumerable<System.Collections.Generic.KeyValuePair<int, string>> Lieux()
    {
        // Null stars and planets are skipped; each star is yielded after its planets, as astroId
        // paired with display name.
        foreach (StarData etoile in GameMain.galaxy.stars)
        {
            if (etoile == null) continue;
            foreach (PlanetData planete in etoile.planets)
            {
                if (planete == null) continue;
                yield return new System.Collections.Generic.KeyValuePair<int, string>(planete.astroId, planete.displayName);
            }
            yield return new System.Collections.Generic.KeyValuePair<int, string>(etoile.astroId, etoile.displayName);
        }
    }

    private static IEnumerable<EnemyDFHiveSystem> Ruches(StarData s)
    {
        // Les ruches d'un système sont chaînées (nextSibling).
        EnemyDFHiveSystem[] l = GameMain.data.spaceSector.dfHives;
        // Starts from the hive stored at the star's index when the star and array exist and the
        // index is in range; otherwise nothing is yielded.
        for (EnemyDFHiveSystem h = s != null && l != null && s.index < l.Length ? l[s.index] : null; h != null; h = h.nextSibling)
            yield return h;
    }

    private static IEnumerable<MarkerComponent> Balises()
    {
        GalacticDigitalSystem numerique = GameMain.data.galacticDigital;
        // Yields nothing when the digital system or its pool is missing.
        if (numerique == null || numerique.markerPool == null) yield break;
        for (int i = 1; i < numerique.markerCursor; i++)
        {
            MarkerComponent m = numerique.markerPool[i];
            // A marker counts only when its gid equals its index and PlaneteBalise finds a planet
            // for it.
            if (m == null || m.gid != i || PlaneteBalise(m) == null) continue;
            yield return m;
        }
    }
}
