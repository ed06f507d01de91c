using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using JarvisDSP;
using Xunit;

// Le jeu de la doublure, lancé une fois pour tous les tests comme DSPGAME.exe le lance : un profil temporaire (le
// plug-in et ses Langues dans BepInEx/plugins/Jarvis_DSP, une voix factice qui note son lancement), puis
// Hote.Demarrer avec la cible du chargeur. Appelé avant toute ligne qui nomme un type du plug-in (constructeur de la
// classe de test), le plug-in est chargé depuis le profil, comme dans le jeu. Les images ne passent que pendant
// Demander : le fil du test est celui du jeu.
internal static class Jeu
{
    internal static string Dossier, Plugins;

    internal static void Lancer()
    {
        if (Dossier != null) return;
        Dossier = Path.Combine(Path.GetTempPath(), "jarvis-jeu-" + System.Diagnostics.Process.GetCurrentProcess().Id);
        if (Directory.Exists(Dossier)) Directory.Delete(Dossier, true);
        Plugins = Profil(Dossier);
        // Un test qui a déjà nommé un type du plug-in l'a fait charger depuis ici : c'est alors son dossier.
        string deja = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "JarvisDSP").Select(a => Path.GetDirectoryName(a.Location)).FirstOrDefault();
        if (deja != null) Voix(Plugins = deja);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dossier, "config"));
        GameConfig.gameDocumentFolder = Path.Combine(Dossier, "Jeu");
        Hote.Demarrer(Path.Combine(Dossier, "BepInEx", "core", "BepInEx.Preloader.dll"));
    }

    // Rend le dossier du plug-in dans le profil.
    internal static string Profil(string d)
    {
        string bin = Path.GetDirectoryName(typeof(Jeu).Assembly.Location), plugins = Path.Combine(d, "BepInEx", "plugins", "Jarvis_DSP");
        Directory.CreateDirectory(Path.Combine(d, "BepInEx", "core"));
        Directory.CreateDirectory(Path.Combine(plugins, "Langues", "en"));
        File.Copy(Path.Combine(bin, "JarvisDSP.dll"), Path.Combine(plugins, "JarvisDSP.dll"), true);
        File.Copy(Path.Combine(bin, "Langues", "en", "Réponses.txt"), Path.Combine(plugins, "Langues", "en", "Réponses.txt"), true);
        Voix(plugins);
        return plugins;
    }

    // Une voix factice : elle note son lancement à côté d'elle.
    private static void Voix(string dossier)
    {
        File.WriteAllText(Path.Combine(dossier, "JarvisVoix.exe"), "#!/bin/sh\necho lancee > \"$(dirname \"$0\")/voix-lancee\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(dossier, "JarvisVoix.exe") + "\"").WaitForExit();
    }

    internal static void Partie() { if (!Hote.EnPartie) DSPGame.StartGame("Essai"); }

    internal static void Menu() { Hote.Menu(); }

    // Un GET sur le serveur du plug-in ; le jeu fait ses images en attendant (sauf images = false).
    internal static (int Code, string Texte) Demander(string chemin, bool images = true, string origine = null, int port = 8770)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + chemin);
        req.Proxy = null;
        req.Timeout = 30000;
        if (origine != null) req.Headers["Origin"] = origine;
        Task<(int, string)> t = Task.Run(() =>
        {
            HttpWebResponse r;
            try { r = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { r = (HttpWebResponse)e.Response; }
            using (r) using (var s = new StreamReader(r.GetResponseStream())) return ((int)r.StatusCode, s.ReadToEnd());
        });
        while (!t.IsCompleted) { if (images) Hote.Image(); Thread.Sleep(5); }
        return t.GetAwaiter().GetResult();
    }

    internal static bool Attendre(Func<bool> f)
    {
        for (int i = 0; i < 100 && !f(); i++) Thread.Sleep(100);
        return f();
    }
}

public class JeuTests
{
    public JeuTests() { Jeu.Lancer(); }

    // Le plug-in chargé comme le jeu le charge donne son aide, même au menu.
    [Fact]
    public void AideDuPluginCharge()
    {
        Jeu.Menu();
        Assert.StartsWith("Jarvis Voice Command - Dyson Sphere Program 1.3.0 (lecture seule", Rapport.Repondre("aide", new Dictionary<string, string>()));
    }

    // Au réveil, le plug-in lit et écrit son fichier de réglages (le port en vient), pose ses crochets, inscrit les
    // routes du chantier, lance la voix posée à côté de lui et ouvre son serveur ; OnDestroy le ferme. Un second jeu,
    // dans un domaine à part, sur le port 8772 (Mono peut y reprendre la copie du plug-in déjà chargée : le dossier de
    // la voix est celui du plug-in créé).
    [Fact]
    public void ReveilEtArret()
    {
        string d = Path.Combine(Jeu.Dossier, "p1"), cfg = Path.Combine(d, "BepInEx", "config", "galmetor.dsp.jarvis.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Serveur]\nPort = 8772\n");
        Jeu.Profil(d);
        File.Delete(Path.Combine(Jeu.Plugins, "voix-lancee"));
        AppDomain a = AppDomain.CreateDomain("p1", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            a.SetData("cible", Path.Combine(d, "BepInEx", "core", "BepInEx.Preloader.dll"));
            a.DoCallBack(Reveiller);
            Assert.StartsWith("REGLAGE|combat=1|", Jeu.Demander("/reglage", false, null, 8772).Texte);
            string texte = File.ReadAllText(cfg);
            foreach (string s in new[] { "Serveur", "Journal", "Navigation", "Combat", "Voix", "Partie", "Annonces" }) Assert.Contains("[" + s + "]", texte);
            Assert.Contains("Port = 8772", texte);
            Assert.Contains("/exploiter :", (string)a.GetData("extensions"));
            Assert.Superset(new HashSet<string> { "UIMainMenu.OnContinueButtonClick", "WarningSystem.DrawFocusDetail", "UIOptionWindow._OnOpen", "DSPGame.InitBuiltinKeyStringTokens" },
                new HashSet<string>((string[])a.GetData("crochets")));
            Assert.True(Jeu.Attendre(() => File.Exists(Path.Combine((string)a.GetData("dossier"), "voix-lancee"))));
            a.DoCallBack(Hote.Arreter);
            Assert.Throws<WebException>(() => Jeu.Demander("/reglage", false, null, 8772));
        }
        finally { AppDomain.Unload(a); }
    }

    private static void Reveiller()
    {
        Hote.Demarrer((string)AppDomain.CurrentDomain.GetData("cible"));
        Noter();
    }

    private static void Noter()
    {
        AppDomain.CurrentDomain.SetData("dossier", Path.GetDirectoryName(Hote.greffons[0].Info.Location));
        AppDomain.CurrentDomain.SetData("extensions", JarvisApi.AideExtensions());
        AppDomain.CurrentDomain.SetData("crochets", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToArray());
    }

    // /reglage lit et change les cases ; le fichier de réglages n'est écrit que si une valeur change.
    [Fact]
    public void ReglageEcritSeulementUnChangement()
    {
        string cfg = Path.Combine(Jeu.Dossier, "BepInEx", "config", "galmetor.dsp.jarvis.cfg");
        bool casque = Jeu.Demander("/reglage").Texte.Contains("|casque=1|");
        File.Delete(cfg);
        Jeu.Demander("/reglage?casque=" + (casque ? "oui" : "0"));
        Assert.False(File.Exists(cfg));
        Assert.Contains(casque ? "|casque=0|" : "|casque=1|", Jeu.Demander("/reglage?casque=" + (casque ? "non" : "1")).Texte);
        Assert.Contains("Casque = " + !casque, File.ReadAllText(cfg));
        // Un fichier de réglages qui ne peut s'écrire : la requête a tout de même sa réponse.
        File.Delete(cfg);
        Directory.CreateDirectory(cfg);
        try { Assert.Equal(500, Jeu.Demander("/reglage?casque=" + (casque ? "1" : "0")).Code); }
        finally { Directory.Delete(cfg); }
        Jeu.Demander("/reglage?casque=" + (casque ? "0" : "1"));
        Jeu.Demander("/reglage?casque=" + (casque ? "1" : "0"));
    }

    // /reglage, /annonces et /evolution sont servis sans le jeu (aucune image) ; /annonces?depuis=N rend ce qui
    // suit N ; une page web (en-tête Origin) est refusée.
    [Fact]
    public void RoutesDeServiceSansLeJeu()
    {
        Jeu.Menu();
        int n = int.Parse(Jeu.Demander("/annonces", false).Texte.Split('|')[1]);
        Annonces.Ajouter(151, "Héliade I", "premiere");
        Annonces.Ajouter(151, "Héliade I", "seconde");
        string a = Jeu.Demander("/annonces?depuis=" + (n + 1), false).Texte;
        Assert.EndsWith("\n" + (n + 2) + "|151|Héliade I|seconde", a);
        Assert.DoesNotContain("premiere", a);
        Assert.Equal("Aucune partie en cours (menu principal ou chargement).", Jeu.Demander("/evolution", false).Texte);
        Assert.Equal((403, "Refusé."), Jeu.Demander("/reglage", true, "http://page.test"));
    }

    // Les autres routes passent par la file et l'Update du jeu : au menu la réponse d'attente, en partie le
    // rapport ; une route qui lève rend « ERREUR » et l'exception.
    [Fact]
    public void FileRepondueParUpdate()
    {
        Jeu.Menu();
        Assert.Equal((200, "Aucune partie en cours (menu principal ou chargement)."), Jeu.Demander("/resume"));
        Jeu.Partie();
        Assert.StartsWith("PARTIE « Essai », 12 h de jeu, 3 planète(s) : Héliade I, Héliade II, Tyrsa I", Jeu.Demander("/resume").Texte);
        JarvisApi.AjouterRoute("panne", x => throw new InvalidOperationException("panne voulue"), null);
        Assert.StartsWith("ERREUR System.InvalidOperationException: panne voulue", Jeu.Demander("/panne").Texte);
    }

    // Le jeu ne fait plus d'image : au bout de 10 s, 503 et la phrase d'attente.
    [Fact]
    public void JeuFigeDonne503()
    {
        var r = Jeu.Demander("/lieux", false);
        Assert.Equal(503, r.Code);
        Assert.StartsWith("Le jeu ne répond pas", r.Texte);
        Hote.Image();
    }

    // /reglage?langue=en, puis /resume répond en anglais (Langues/en/Réponses.txt à côté du plug-in) ; un code
    // qui n'est pas un nom de dossier est ignoré ; le français n'a pas de fichier.
    [Fact]
    public void ReponsesEnAnglais()
    {
        Jeu.Partie();
        try
        {
            Assert.Contains("|langue=en\n", Jeu.Demander("/reglage?langue=en").Texte);
            string en = Jeu.Demander("/resume").Texte;
            Assert.Contains("\nQueue: Logistique planétaire, ", en);
            Assert.DoesNotContain("File : ", en);
            Assert.Equal("en", Rapport.ChoisirLangue("../fr"));
        }
        finally { Rapport.ChoisirLangue("fr"); }
        Assert.Contains("\nFile : Logistique planétaire, ", Jeu.Demander("/resume").Texte);
    }
}
