using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using JarvisDSP;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Les écrans et les veilleurs du plug-in dans le jeu de la doublure : ce que le joueur fait passe par les
// ordres de l'hôte (Hote.Ordre) et ses images ; ce que le plug-in envoie à la voix est écouté sur 127.0.0.1:8771.
public class EcransTests
{
    public EcransTests() { Jeu.Lancer(); }

    private const string Panneau = "Option Window/details/content-jarvis/list/scroll-view/viewport/content";

    // n images du jeu, au rythme de l'hôte.
    private static void Images(int n) { for (int i = 0; i < n; i++) { Hote.Image(); Thread.Sleep(5); } }

    private static void Ordres(params string[] ordres) { foreach (string o in ordres) { Hote.Ordre(o); Hote.Image(); } }

    // Les ordres reçus par la voix pendant f.
    private static List<string> Voix(Action f)
    {
        using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8771)))
        {
            f();
            var l = new List<string>();
            var de = new IPEndPoint(IPAddress.Any, 0);
            Thread.Sleep(50);
            while (u.Available > 0) l.Add(Encoding.ASCII.GetString(u.Receive(ref de)));
            return l;
        }
    }

    private static Transform Ligne(string nom, int rang)
    {
        return UIRoot.instance.transform.Find(Panneau).Cast<Transform>().Where(t => t.name == nom).ElementAt(rang);
    }

    // L'onglet Jarvis, copié des lignes du jeu à l'ouverture des options ; ses réglages vont à la voix et au
    // filtre des annonces (niveau, types coupés), les réponses aux ordres passent toujours.
    [Fact]
    public void OngletJarvisReglages()
    {
        var caseCasque = new Func<Toggle>(() => Ligne("jarvis-tech-queue", 2).GetComponentInChildren<Toggle>(true));
        try
        {
            List<string> dit = Voix(() =>
            {
                Ordres("options", "clic Option Window/tab-line/tab-button-jarvis", "valeur " + Panneau + "/jarvis-autosave 40",
                       "clic " + Panneau + "/jarvis-building-warn/jarvis-nuee", "valeur " + Panneau + "/jarvis-building-view 1");
                caseCasque().isOn = !caseCasque().isOn;
                Ligne("jarvis-new-multi-thread", 0).GetComponentInChildren<UIButton>(true).Clic();
            });
            Assert.Equal(new[] { "volume 40", caseCasque().isOn ? "casque 1" : "casque 0", "reglages" }, dit);
            Assert.Equal("Jarvis", UIRoot.instance.transform.Find("Option Window/tab-line/tab-button-jarvis").GetComponentInChildren<Text>(true).text);
            int n = int.Parse(Annonces.Depuis(new Dictionary<string, string>()).Split('|')[1]);
            foreach (int code in new[] { 9, 20, 160, 115, 151 }) Annonces.Ajouter(code, "Héliade I", "");
            Assert.Equal(new[] { "9", "20", "151" }, Annonces.Depuis(new Dictionary<string, string> { { "depuis", n.ToString() } })
                .Split('\n').Skip(1).Select(l => l.Split('|')[1]));
            Assert.Equal("40", Annonces.Depuis(new Dictionary<string, string>()).Split('|')[3]);
            // « Changer » : l'onglet des touches, sa liste au bas (les touches des mods).
            Ligne("jarvis-new-multi-thread", 1).GetComponentInChildren<UIButton>(true).Clic();
            Transform touches = UIRoot.instance.transform.Find("Option Window/details/content-4");
            Assert.True(touches.gameObject.activeSelf);
            Assert.Equal(0f, touches.GetComponentInChildren<ScrollRect>(true).verticalNormalizedPosition);
        }
        finally
        {
            Ordres("valeur " + Panneau + "/jarvis-autosave 100", "valeur " + Panneau + "/jarvis-building-view 2", "clic " + Panneau + "/jarvis-building-warn/jarvis-nuee");
            caseCasque().isOn = !caseCasque().isOn;
            UIRoot.instance.optionWindow._Close();
        }
    }

    // Les diffusions du jeu vont aux annonces ; filon épuisé au réglage 1 : le pétrole toujours, un autre filon
    // (même rare) seulement quand une foreuse de la planète n'a plus rien à extraire.
    [Fact]
    public void DiffusionsDeFilons()
    {
        Jeu.Menu(); Jeu.Partie();
        try
        {
            Images(100);
            int n = int.Parse(Annonces.Depuis(new Dictionary<string, string>()).Split('|')[1]);
            var diffusions = GameMain.data.warningSystem.broadcasts;
            diffusions.Add(new BroadcastData { vocal = EBroadcastVocal.VeinEncountered, astroId = 101, context = (int)EVeinType.Oil });
            diffusions.Add(new BroadcastData { vocal = EBroadcastVocal.VeinRareEncountered, astroId = 201, context = (int)EVeinType.Fireice });
            PlanetFactory f = GameMain.galaxy.PlanetById(101).factory;
            for (int i = 1; i < f.veinCursor; i++) if (f.veinPool[i].type == EVeinType.Iron) f.veinPool[i].amount = 0;
            diffusions.Add(new BroadcastData { vocal = EBroadcastVocal.VeinEncountered, astroId = 101, context = (int)EVeinType.Iron });
            Images(100);
            string a = Annonces.Depuis(new Dictionary<string, string> { { "depuis", n.ToString() } });
            Assert.Contains("|20|Héliade I|Pétrole", a);
            Assert.Contains("|20|Héliade I|Fer", a);
            Assert.DoesNotContain("Glace combustible", a);
        }
        finally { Jeu.Menu(); }
    }

    // Clic droit sur une alerte : son objet n'est plus dessiné dans le détail (l'alerte reste), l'icône pâlit ;
    // un second clic la remet.
    [Fact]
    public void AlertesMasquees()
    {
        Jeu.Partie();
        Images(2);
        WarningSystem ws = GameMain.data.warningSystem;
        UIWarningItemEntry e = Interface.fenetreAlertes.GetComponentsInChildren<UIWarningItemEntry>(false).First(x => x.detailId1 == 1104);
        Func<bool> dessinee = () => ws.focusDetail.Any(i => ws.warningPool[i].detailId1 == 1104);
        Assert.True(dessinee());
        e.button.ClicDroit();
        Images(2);
        Assert.False(dessinee());
        Assert.Equal(0.25f, e.iconImage1.color.a);
        Assert.Contains(ws.warningPool, w => w.detailId1 == 1104 && w.state > 0);
        e.button.ClicDroit();
        Images(2);
        Assert.True(dessinee());
    }

    // Les touches ajoutées : « parler » tenue puis lâchée, « marche » et « arrêt » (même bouton par défaut).
    [Fact]
    public void TouchesVersLaVoix()
    {
        Assert.Equal(new[] { "parle", "fini", "bascule" }, Voix(() => Ordres("tenir 326", "lacher 326", "touche 327")));
    }

    // La dernière sauvegarde faite est retenue ; « Continuer » la reprend plutôt que la partie quittée en dernier.
    [Fact]
    public void ContinuerReprendLaDerniereSauvegarde()
    {
        Jeu.Menu(); Jeu.Partie();
        Ordres("sauver Reprise");
        Assert.Equal("Reprise", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP", "Derniere partie.txt")));
        GameMain.data = null; GameMain.instance.isMenuDemo = true;           // le jeu s'est fermé sans sauver en sortant
        UIRoot.instance.uiMainMenu.Montrer();
        Ordres("continuer");
        Assert.Equal("Reprise", GameMain.gameName);
        Jeu.Menu();
    }

    // « Reprendre » au lancement : compte à rebours sur « Continuer », puis la sauvegarde retenue se charge. Un
    // second jeu, dans un domaine à part, dont l'heure est avancée à la main.
    [Fact]
    public void CompteAReboursReprend()
    {
        Jeu.Menu(); Jeu.Partie();
        Ordres("sauver Rebours");
        string d = Path.Combine(Jeu.Dossier, "rebours"), cfg = Path.Combine(d, "BepInEx", "config", "galmetor.dsp.jarvis.cfg");
        Jeu.Profil(d);
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Serveur]\nPort = 8773\n[Partie]\nReprendre = true\n[Voix]\nLancer = false\n");
        AppDomain a = AppDomain.CreateDomain("rebours", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            a.SetData("cible", Path.Combine(d, "BepInEx", "core", "BepInEx.Preloader.dll"));
            a.SetData("jeu", GameConfig.gameDocumentFolder);
            a.DoCallBack(Rebours);
            Assert.Equal("Continuer (7)", a.GetData("bouton"));
            Assert.Equal("Rebours", a.GetData("partie"));
        }
        finally { a.DoCallBack(Hote.Arreter); AppDomain.Unload(a); }
    }

    private static void Rebours()
    {
        GameConfig.gameDocumentFolder = (string)AppDomain.CurrentDomain.GetData("jeu");
        Hote.Demarrer((string)AppDomain.CurrentDomain.GetData("cible"));
        MethodInfo update = Hote.greffons[0].GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);
        Text bouton = UIRoot.instance.uiMainMenu.continueButton.GetComponentInChildren<Text>(true);
        for (int s = 0; s <= 11; s++)
        {
            Time.realtimeSinceStartup = 100 + s;
            update.Invoke(Hote.greffons[0], null);
            if (s == 3) AppDomain.CurrentDomain.SetData("bouton", bouton.text);
        }
        AppDomain.CurrentDomain.SetData("partie", GameMain.gameName);
    }

    // Le journal : la clé de la partie (graine.txt), les relevés (CSV) et les commandes du jour, relus par
    // /evolution.
    [Fact]
    public void JournalRelu()
    {
        Jeu.Menu(); Jeu.Partie();
        Thread.Sleep(1100); Images(1); Thread.Sleep(300);
        string dossier = Path.Combine(Historique.Dossier, "Essai");
        Historique.Ecrire("Essai", DateTime.Now, GameMain.gameTick, Rapport.Instantane());
        GameMain.gameTick += 7200;
        Historique.Ecrire("Essai", DateTime.Now, GameMain.gameTick, Rapport.Instantane());
        Historique.TickActuel = GameMain.gameTick;
        string e = Jeu.Demander("/evolution?quoi=energie", false).Texte;
        Assert.StartsWith("ÉVOLUTION sur ", e);
        Assert.Equal("18437-4", File.ReadAllText(Path.Combine(dossier, "graine.txt")));
        Assert.Contains("- Énergie Héliade II : demande ", e);
        Assert.Contains(";energie;Héliade I;;", File.ReadAllText(Path.Combine(dossier, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv")));
        string commandes = Path.Combine(dossier, "Commandes " + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".txt");
        Assert.True(Jeu.Attendre(() => File.Exists(commandes) && File.ReadAllText(commandes).Contains(" | voix | /evolution?quoi=energie | ÉVOLUTION sur ")));
        Jeu.Menu();
    }

    // En distorsion vers une graine, le copilote compte la coupure : trois bips puis « coupe » à la voix.
    [Fact]
    public void BipsDeCoupure()
    {
        Jeu.Menu(); Jeu.Partie();
        try
        {
            Player j = GameMain.mainPlayer;
            SpaceSector sp = GameMain.data.spaceSector;
            j.factory = null; GameMain.data.localPlanet = null; GameMain.data.localStar = null;
            j.uPosition = GameMain.galaxy.stars[0].uPosition + new VectorLF3(3e6, 0, 0);
            j.navigation.indicatorEnemyId = sp.AjouterEnnemi(new EnemyData { protoId = 504, pos = (Vector3)(j.uPosition + new VectorLF3(1.6e6, 0, 0)), dfTinderId = 1 });
            j.sailing = j.warping = true; j.warpState = 1;
            j.uVelocity = new VectorLF3(1000, 0, 0);
            j.controller.actionSail.currentWarpVelocity = new VectorLF3(j.mecha.maxWarpSpeed, 0, 0);
            Thread.Sleep(300);
            List<string> dit = Voix(() =>
            {
                for (int i = 0; i < 300; i++) { Hote.Image(); j.uPosition += (j.uVelocity + j.controller.actionSail.currentWarpVelocity) * (1 / 60.0); Thread.Sleep(2); }
            });
            Assert.Equal(new[] { "bip", "bip", "bip", "coupe" }, dit);
        }
        finally { Jeu.Menu(); }
    }

    // Au chargement, le chantier en attente de la partie est relu ; une station posée à l'endroit noté est réglée.
    [Fact]
    public void ChantierRelu()
    {
        Jeu.Menu(); Jeu.Partie();
        PlanetFactory f = GameMain.galaxy.PlanetById(101).factory;
        EntityData station = f.entityPool.Last(x => x.id > 0 && x.stationId > 0);
        EntityData autre = f.entityPool.First(x => x.id > 0 && x.stationId > 0);
        string p(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP");
        Directory.CreateDirectory(d);
        // L'autre station a sa logique notée sans maximum (objet:local:interstellaire).
        File.WriteAllText(Path.Combine(d, "Chantier.txt"),
            "partie|Essai|101\nregler|" + p(station.pos.x) + "|" + p(station.pos.y) + "|" + p(station.pos.z) + "|1210,1106|-1|0|Relais\n"
            + "regler|" + p(autre.pos.x) + "|" + p(autre.pos.y) + "|" + p(autre.pos.z) + "|1106|-1|0||1106:1:0\n");
        Jeu.Menu(); Jeu.Partie();
        Images(3);
        StationComponent s = GameMain.galaxy.PlanetById(101).factory.transport.stationPool[station.stationId];
        Assert.Equal(new[] { 1210, 1106 }, s.storage.Take(2).Select(x => x.itemId));
        Assert.Equal(ELogisticStorage.Demand, s.storage[0].remoteLogic);
        Assert.Equal(100, s.deliveryDrones);
        Assert.Equal(ELogisticStorage.Supply, GameMain.galaxy.PlanetById(101).factory.transport.stationPool[autre.stationId].storage[0].localLogic);
        Jeu.Menu();
    }
}
