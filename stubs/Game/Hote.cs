// Stand-in for the game's executable (the host program, not rebuilt): what DSPGAME.exe does around its plug-ins.
// Started as "./DSPGAME DSPGAME.exe --doorstop-enable true --doorstop-target <profil>/BepInEx/core/BepInEx.Preloader.dll"
// it does the loader's part and no more: the libraries of <profil>/BepInEx/core and plugins are found by name, each
// BaseUnityPlugin of the DLLs under plugins/ is created on its GameObject and its Awake called. Then it shows its main
// menu and runs 60 frames a second: Time advances, the game ticks and the world moves on (Monde.Avancer), the open
// windows update, and each plug-in's Update runs. « Continuer » or DSPGame.StartGame starts a game with the world of
// Monde. The player's hands are lines on standard input: continuer, nouvelle [NOM], options, clic CHEMIN,
// valeur CHEMIN N, touche CODE, tenir CODE, lacher CODE, voler NOM, sauver [NOM], menu, quitter.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;

public static partial class Hote
{
    public const string Processus = "DSPGAME.exe";
    public static readonly List<BaseUnityPlugin> greffons = new List<BaseUnityPlugin>();
    private static readonly Queue<string> ordres = new Queue<string>();
    private static readonly Stopwatch horloge = Stopwatch.StartNew();
    private static readonly HashSet<KeyCode> lachees = new HashSet<KeyCode>();
    private static volatile bool fin;

    public static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "--doorstop-target"), e = Array.IndexOf(args, "--doorstop-enable");
        bool chargeur = i >= 0 && i + 1 < args.Length && !(e >= 0 && e + 1 < args.Length && args[e + 1] == "false");
        Demarrer(chargeur ? args[i + 1] : null);
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lock (ordres) ordres.Enqueue(l.Trim()); }) { IsBackground = true }.Start();
        while (!fin)
        {
            long debut = horloge.ElapsedMilliseconds;
            Image();
            Thread.Sleep((int)Math.Max(1, 16 - (horloge.ElapsedMilliseconds - debut)));
        }
        Arreter();
        return 0;
    }

    // Le jeu s'ouvre : ses tables, ses touches, sa scène d'interface, les plug-ins (cible du chargeur), le menu principal.
    public static void Demarrer(string cible)
    {
        if (UIRoot.instance != null) { if (cible != null) Charger(cible); return; }
        Monde.Tables();
        DSPGame.key.builtinKeys = new[] {
            new BuiltinKey("Avancer", 1, 'w', 0, ECombineKeyAction.OnceClick, false, true, 1), new BuiltinKey("Reculer", 2, 's', 0, ECombineKeyAction.OnceClick, false, true, 1),
            new BuiltinKey("Construire", 10, 'b', 0, ECombineKeyAction.OnceClick, false, true, 2), new BuiltinKey("Carte stellaire", 20, 'v', 0, ECombineKeyAction.OnceClick, false, true, 2) };
        DSPGame.Charger = Lancer;
        GameMain.instance = new GameMain { isMenuDemo = true };
        GameMain.isRunning = true;
        Interface.Construire();
        if (cible != null) Charger(cible);
        DSPGame.InitBuiltinKeyStringTokens();
        UIRoot.instance.uiMainMenu.Montrer();
        Console.WriteLine("[Jeu] menu principal");
    }

    // La part du chargeur : la racine BepInEx du profil d'après la cible (<profil>/BepInEx/core/...), puis chaque
    // plug-in de plugins/ (sous-dossiers compris) créé une fois et réveillé.
    public static void Charger(string cible)
    {
        string core = Path.GetDirectoryName(Path.GetFullPath(cible.Replace('\\', Path.DirectorySeparatorChar)));
        Paths.BepInExRootPath = Path.GetDirectoryName(core);
        if (!Directory.Exists(Paths.PluginPath)) return;
        AppDomain.CurrentDomain.AssemblyResolve += (s, a) =>
        {
            string nom = new AssemblyName(a.Name).Name + ".dll";
            string f = new[] { core, Paths.PluginPath }.SelectMany(d => Directory.GetFiles(d, nom, SearchOption.AllDirectories)).FirstOrDefault();
            return f == null ? null : Assembly.LoadFrom(f);
        };
        foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (Exception x) { Console.WriteLine("[Jeu] " + Path.GetFileName(dll) + " ignoré : " + x.Message); continue; }
            foreach (Type t in types.Where(x => typeof(BaseUnityPlugin).IsAssignableFrom(x) && !x.IsAbstract))
            {
                var m = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                var p = (BepInProcess[])Attribute.GetCustomAttributes(t, typeof(BepInProcess));
                if (m == null || Chainloader.PluginInfos.ContainsKey(m.GUID)
                    || (p.Length > 0 && !p.Any(x => string.Equals(x.ProcessName, Processus, StringComparison.OrdinalIgnoreCase)))) continue;
                var g = (BaseUnityPlugin)new GameObject(m.Name).AddComponent(t);
                greffons.Add(g);
                Appeler(g, "Awake");
                Console.WriteLine("[Jeu] plug-in chargé : " + m.Name + " " + m.Version);
            }
        }
    }

    // Les méthodes de cycle de vie (privées chez le plug-in) ; une exception est notée, le jeu continue.
    private static void Appeler(MonoBehaviour b, string methode)
    {
        MethodInfo mi = b.GetType().GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        try { mi?.Invoke(b, null); }
        catch (TargetInvocationException x) { Console.WriteLine("[Jeu] " + b.name + "." + methode + " : " + x.InnerException); }
    }

    public static bool EnPartie { get { return GameMain.data != null && !GameMain.instance.isMenuDemo; } }

    // Une image : les ordres du joueur, le temps, la partie, les fenêtres, puis l'Update de chaque plug-in.
    public static void Image()
    {
        foreach (KeyCode k in lachees) Input.tenues.Remove(k);
        lachees.Clear();
        Input.enfoncees.Clear();
        List<string> l;
        lock (ordres) { l = ordres.ToList(); ordres.Clear(); }
        foreach (string o in l)
            try { Executer(o); }
            catch (Exception x) { Console.WriteLine("[Jeu] " + o + " : " + x.Message); }
        Time.realtimeSinceStartup = (float)horloge.Elapsed.TotalSeconds;
        Time.frameCount++;
        if (EnPartie)
        {
            GameMain.gameTick++;
            Monde.Avancer(GameMain.data, GameMain.gameTick);
            Vol(GameMain.data);
            GameMain.data.warningSystem.DrawFocusDetail();
            Interface.Alertes(GameMain.data.warningSystem);
        }
        UIRoot.instance.optionWindow._Update();
        foreach (BaseUnityPlugin p in greffons.ToList()) if (p.enabled) Appeler(p, "Update");
    }

    public static void Ordre(string o) { lock (ordres) ordres.Enqueue(o); }

    private static void Executer(string o)
    {
        string[] m = o.Split(new[] { ' ' }, 2);
        string a = m.Length > 1 ? m[1].Trim() : "";
        string chemin = m[0] == "valeur" && a.Contains(" ") ? a.Substring(0, a.LastIndexOf(' ')) : a;
        Transform t = chemin == "" ? null : UIRoot.instance.transform.Find(chemin);
        switch (m[0])
        {
            case "continuer": UIRoot.instance.uiMainMenu.continueButton.Clic(); break;
            case "nouvelle": DSPGame.StartGame(a == "" ? "Nouvelle partie" : a); break;
            case "options": Interface.Options(); break;
            case "clic":
                if (t == null) throw new ArgumentException("introuvable");
                if (t.GetComponent<UIButton>() != null) t.GetComponent<UIButton>().Clic();
                else if (t.GetComponent<Button>() != null) t.GetComponent<Button>().Press();
                else t.GetComponentInChildren<Toggle>(true).isOn = !t.GetComponentInChildren<Toggle>(true).isOn;
                break;
            case "valeur":
                float v = float.Parse(a.Substring(chemin.Length), System.Globalization.CultureInfo.InvariantCulture);
                if (t.GetComponentInChildren<UIComboBox>(true) != null) t.GetComponentInChildren<UIComboBox>(true).itemIndex = (int)v;
                else t.GetComponentInChildren<Slider>(true).value = v;
                break;
            case "touche": case "tenir":
                KeyCode k = (KeyCode)int.Parse(a);
                Input.enfoncees.Add(k); Input.tenues.Add(k);
                if (m[0] == "touche") lachees.Add(k);
                break;
            case "lacher": lachees.Add((KeyCode)int.Parse(a)); break;
            case "voler": Voler(a); break;
            case "sauver": GameSave.SaveCurrentGame(a == "" ? GameMain.gameName : a); break;
            case "menu": Menu(); break;
            case "quitter": Quitter(); break;
            default: Console.WriteLine("[Jeu] ordre inconnu : " + o); break;
        }
    }

    // Le vol d'Icarus : l'astre visé (0 : aucun), et la distorsion quand il est dans un autre système.
    private static int cap;
    private static bool distorsion;

    // voler NOM : Icarus décolle vers une planète ou une étoile du monde.
    private static void Voler(string nom)
    {
        GalaxyData g = EnPartie ? GameMain.galaxy : null;
        Func<string, bool> nomme = x => string.Equals(x, nom, StringComparison.OrdinalIgnoreCase);
        PlanetData p = g?.stars.SelectMany(x => x.planets).FirstOrDefault(x => nomme(x.displayName));
        StarData s = p?.star ?? g?.stars.FirstOrDefault(x => nomme(x.displayName));
        if (s == null) throw new ArgumentException("aucune planète ni étoile de ce nom");
        Player j = GameMain.mainPlayer;
        cap = p != null ? p.astroId : s.astroId;
        distorsion = s != GameMain.localStar;
        j.sailing = true; j.factory = null; GameMain.data.localPlanet = null;
        Console.WriteLine("[Jeu] Icarus décolle vers " + (p != null ? p.displayName : s.displayName));
    }

    // Une image de vol, à la vitesse du mécha : la distorsion (pleine en 3 s, freinée à l'approche) vers un autre
    // système, puis la voile. Icarus se pose sur la planète (le repère qui y menait s'éteint), ou s'arrête à 80 km de
    // l'étoile. Posé pour la première fois sur une planète, il y trouve ses filons : le jeu les annonce (rares : glace
    // combustible et au-delà).
    private static void Vol(GameData g)
    {
        if (cap == 0) return;
        Player j = g.mainPlayer;
        AstroData a = g.spaceSector.Astre(cap);
        VectorLF3 rel = a.uPos - j.uPosition;
        double d = rel.magnitude, reste = d - a.uRadius - (cap % 100 == 0 ? 80000 : 0);
        VectorLF3 sens = rel * (1 / Math.Max(1, d));
        j.warping = distorsion && reste > 5000;
        j.warpState = j.warping ? Math.Min(1, j.warpState + 1 / 180f) : 0;
        double w = j.warping ? Math.Min(j.mecha.maxWarpSpeed * (Math.Pow(1001, j.warpState) - 1) / 1000, (reste - 4000) * 3) : 0;
        double pas = (w + j.mecha.maxSailSpeed) / 60;
        j.controller.actionSail.currentWarpVelocity = sens * w;
        j.uVelocity = sens * j.mecha.maxSailSpeed;
        j.uPosition += sens * Math.Max(0, Math.Min(pas, reste));
        g.localStar = g.galaxy.stars.FirstOrDefault(x => (x.uPosition - j.uPosition).magnitude < 400000);
        if (reste > pas) return;
        PlanetData p = g.galaxy.PlanetById(cap);
        StarData s = g.galaxy.StarById(cap / 100);
        cap = 0;
        j.uVelocity = j.controller.actionSail.currentWarpVelocity = default(VectorLF3);
        if (p == null) { Console.WriteLine("[Jeu] Icarus arrêté près de " + s.displayName); return; }
        j.sailing = false;
        g.localPlanet = p;
        j.factory = j.controller.actionBuild.reformTool.factory = g.GetOrCreateFactory(p);
        j.position = ((Vector3)(j.uPosition - p.uPosition)).normalized * p.realRadius;
        j.uPosition = p.uPosition + j.position;
        if (j.navigation.indicatorAstroId == p.id) j.navigation.indicatorAstroId = 0;
        if (!g.warningSystem.broadcasts.Any(b => b.astroId == p.id))
            foreach (EVeinType t in p.runtimeVeinGroups.Select(v => v.type).Where(t => t != EVeinType.None).Distinct())
                g.warningSystem.broadcasts.Add(new BroadcastData { astroId = p.id, context = (int)t,
                    vocal = t >= EVeinType.Fireice ? EBroadcastVocal.VeinRareEncountered : EBroadcastVocal.VeinEncountered });
        Console.WriteLine("[Jeu] Icarus posé sur " + p.displayName);
    }

    // Le chargement d'une sauvegarde (ou d'une partie neuve) : le monde, le temps de jeu enregistré, plus de menu.
    private static void Lancer(string nom)
    {
        GameDesc desc = GameSave.LoadGameDesc(nom) ?? new GameDesc { galaxySeed = 18437, starCount = 4 };
        string[] lignes = GameSave.SaveExist(nom) ? File.ReadAllLines(GameSave.Chemin(nom)) : new string[0];
        GameMain.gameTick = lignes.Length > 1 && long.TryParse(lignes[1], out long t) ? t : Monde.Depart;
        GameMain.gameName = nom;
        cap = 0;
        Monde.Creer(desc);
        GameMain.instance.isMenuDemo = false;
        UIRoot.instance.uiMainMenu._Close();
        Interface.fenetreAlertes._Open();
        Console.WriteLine("[Jeu] partie « " + nom + " » chargée");
    }

    // Retour au menu principal : la partie quittée est sauvée sous « LastExit ».
    public static void Menu()
    {
        if (!EnPartie) return;
        GameSave.SaveAsLastExit();
        GameMain.data = null;
        GameMain.instance.isMenuDemo = true;
        Interface.fenetreAlertes._Close();
        UIRoot.instance.uiMainMenu.Montrer();
        Console.WriteLine("[Jeu] menu principal");
    }

    public static void Quitter() { fin = true; }

    // Fermeture : la partie en cours sauvée, puis OnDestroy de chaque plug-in.
    public static void Arreter()
    {
        if (EnPartie) GameSave.SaveAsLastExit();
        foreach (BaseUnityPlugin p in greffons) Appeler(p, "OnDestroy");
        Console.WriteLine("[Jeu] fin");
    }
}
