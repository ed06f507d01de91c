/*
 * Adds a Jarvis tab to the game's options window and decides which voice announcements get
 * through. Installer binds the config entries, makes Garder the announcement filter and patches
 * UIOptionWindow. On the first opening, Construire builds the page by cloning an existing tab and
 * panel. Rafraichir then updates it on every opening and whenever the tab is selected. Widgets
 * write straight into the config entries, but ignore their own events while the chargement flag is
 * set. Separately, TaireFilon, Suivre and NoterForeuses keep a per-planet record of miners with
 * nothing left to extract, so repeated exhausted-vein announcements can be silenced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace JarvisDSP
{
    // Jarvis, dans les options du jeu (Échap > Options > Jarvis) : volume de sa voix, choix
    // des annonces qu'il fait, et des touches à portée de main. Le volume et les catégories
    // sont aussi dans jarvis.cfg : les deux faces du même réglage.

    [HarmonyPatch]
    internal static class OptionsJarvis
    {
        /// <summary>
        /// Exceptions inside the Harmony postfixes are caught and logged here rather than thrown
        /// into the game's UI code.
        /// </summary>
        static readonly ManualLogSource log = Logger.CreateLogSource("Jarvis options");

        /// <summary>
        /// Category keys as stored in the Coupees setting. Index i lines up with icones[i],
        /// NomType(i) and the data of the i-th category button, so all of these must keep the same
        /// order.
        /// </summary>
        static readonly string[] types = { "attaques", "nuee", "filons", "vol", "mecha", "rapports", "purge", "balises" };
        /// <summary>
        /// Item ids whose icons are looked up with LDB.items.Select, one per entry of types in the
        /// same order.
        /// </summary>
        static readonly int[] icones = { 3005, 5201, 1001, 1406, 1128, 5111, 5103, 2401 };

        /// <summary>
        /// Null until Installer runs, which is why TaireFilon and Suivre test filon for null first.
        /// </summary>
        static ConfigEntry<int> volume, niveau, filon;
        static ConfigEntry<string> coupees;
        static ConfigEntry<bool> combat, reprendre, casque;
        /// <summary>
        /// DateTime.MinValue makes the first Suivre call take a snapshot immediately.
        /// </summary>
        static DateTime prochainReleve = DateTime.MinValue;       // relevé coûteux qu'on espace
        /// <summary>
        /// The GameData the snapshots belong to. When GameMain.data becomes a different object, the
        /// timer is reset and a new snapshot is taken.
        /// </summary>
        static GameData partieRelevee;
        /// <summary>
        /// Keyed by factory index. Each set holds the ids of vein miners that had no usable vein at
        /// the last look.
        /// </summary>
        static readonly Dictionary<int, HashSet<int>> foreusesVides = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Non-null once the page has been cloned, so Ouverte builds it only once.
        /// </summary>
        static GameObject contenu;
        static UIOptionWindow fenetre;
        /// <summary>
        /// True while Rafraichir pushes values into the widgets. The listeners then return early,
        /// so a refresh neither rewrites config, nor speaks, nor retakes the snapshot.
        /// </summary>
        static bool chargement;
        static Slider glisseur;
        static Text texteVolume;
        static Text avertissement;
        static UIComboBox choixNiveau;
        static UIComboBox choixFilon;
        static UIToggle caseCombat, caseReprendre, caseCasque;
        static UIButton bulleCasque;
        /// <summary>
        /// Refill the two combo boxes with labels translated at refresh time.
        /// </summary>
        static Action<UIComboBox> remplirNiveau, remplirFilon;
        static readonly List<UIButton> boutonsTypes = new List<UIButton>();
        static Text titreOnglet;
        /// <summary>
        /// Stays -1 until the tab is appended. After that it is the tab's position in the window's
        /// tab arrays.
        /// </summary>
        static int indexOnglet = -1;

        // Les intitulés suivent aussi la langue du jeu : relus à chaque ouverture.
        static readonly List<KeyValuePair<Text, Func<string>>> textes = new List<KeyValuePair<Text, Func<string>>>();
        /// <summary>
        /// One text per key row, filled in order by TouchesJarvis.TexteTouche(i).
        /// </summary>
        static readonly List<Text> textesTouches = new List<Text>();

        /// <summary>
        /// Tooltip title of category i. Any index other than 0 to 6 falls through to "Balises".
        /// </summary>
        static string NomType(int i)
        {
            switch (i)
            {
                case 0: return Rapport.T("Attaques");
                case 1: return Rapport.T("Nuée des ombres");
                case 2: return Rapport.T("Filons épuisés");
                case 3: return Rapport.T("Vol");
                case 4: return Rapport.T("Mécha");
                case 5: return Rapport.T("Rapports de combat");
                case 6: return Rapport.T("Purge du système");
                default: return Rapport.T("Balises");
            }
        }

        /// <summary>
        /// Must run before the options window opens and before any announcement is filtered,
        /// because Garder and Rafraichir read these entries. The three bool entries are passed in
        /// and shared with their owner.
        /// </summary>
        public static void Installer(ConfigFile c, ConfigEntry<bool> ordresCombat, ConfigEntry<bool> reprendrePartie,
                                     ConfigEntry<bool> casqueVoix)
        {
            volume = c.Bind("Annonces", "Volume", 100, "Volume de la voix de Jarvis, de 0 à 100. Réglé aussi dans Options > Jarvis.");
            niveau = c.Bind("Annonces", "Niveau", 2, "0 = essentielles, 1 = importantes, 2 = toutes. Les réponses à tes ordres sont toujours dites.");
            coupees = c.Bind("Annonces", "Coupees", "", "Types d'annonces coupés, séparés par des virgules : " + string.Join(", ", types));
            filon = c.Bind("Annonces", "Filon", 1, "Filon épuisé : 0 = chaque filon, 1 = quand une foreuse n'a plus rien à extraire, 2 = quand ce minerai n'est plus exploité sur la planète");
            combat = ordresCombat;
            reprendre = reprendrePartie;
            casque = casqueVoix;
            // The cfg value is applied to the voice at startup, before the page is ever shown.
            Annonces.Volume = volume.Value;
            Annonces.Filtre = Garder;
            // Patching comes last, so the postfixes never see unbound entries.
            Harmony.CreateAndPatchAll(typeof(OptionsJarvis), "galmetor.dsp.jarvis.options");
        }

        // Niveau de gravité d'un message : 0 essentiel, 1 important, 2 normal.
        // -1 : toujours dit (la réponse à un ordre de la voix).
        static int NiveauDe(int code)
        {
            // Codes in these ranges return -1, which Garder always keeps whatever the level or
            // muted categories.
            if (code >= 151 && code <= 153 || code >= 156 && code <= 159 || code >= 161 && code <= 163
                || code >= 171 && code <= 174 || code >= 178 && code <= 183) return -1;
            switch (code)
            {
                case 9: case 10: case 12: case 114: case 122: case 123: case 130: case 140: case 141: case 142: return 0;
                case 11: case 13: case 17: case 18: case 19: case 20: case 21: case 131: case 143:
                case 144: case 150: case 154: case 155: case 160: case 164: case 165: case 166: case 167:
                case 168: case 175: case 176: case 177: return 1;
                // Any code not listed counts as normal (2), so it is only spoken when the level is
                // set to "Toutes".
                default: return 2;
            }
        }

        // Le type d'un message, pour le couper par catégorie. null : jamais coupé.
        static string TypeDe(int code)
        {
            // Explicit cases win over the range below. For example, 114 is "mecha", but 115 falls
            // to the 110–125 range and gives "vol". Any other code gives null and can never be
            // muted by category.
            switch (code)
            {
                case 9: case 10: case 12: case 17: case 140: case 141: case 142: case 143: case 144: return "attaques";
                case 11: case 13: case 18: case 19: case 122: case 123: case 155: case 160: case 164: return "nuee";
                case 20: case 21: return "filons";
                case 114: case 130: case 131: return "mecha";
                case 150: case 154: return "rapports";
                case 165: case 166: case 167: case 168: case 175: case 176: case 177: return "purge";
                case 169: case 170: case 180: case 181: return "balises";
                default: return (code >= 110 && code <= 125) ? "vol" : null;
            }
        }

        static bool Coupe(string type)
        {
            // Entries are trimmed, so "attaques, vol" still matches "vol". An empty setting splits
            // into one empty entry, which matches no type.
            return coupees.Value.Split(',').Any(x => x.Trim() == type);
        }

        /// <summary>
        /// Example: code 20 has level 1 and type "filons". With Niveau 2 it passes the level test,
        /// then is dropped only if "filons" is muted. With Niveau 0 it is dropped before the
        /// category is looked at.
        /// </summary>
        static bool Garder(int code)
        {
            int n = NiveauDe(code);
            if (n < 0) return true;
            if (n > niveau.Value) return false;
            string t = TypeDe(code);
            return t == null || !Coupe(t);
        }

        // Filon épuisé : vrai s'il faut taire l'annonce, selon le réglage « Filon ».
        public static bool TaireFilon(int astroId, int typeFilon, bool petrole)
        {
            // Setting 0, no galaxy, or a planet without a factory: the announcement is always
            // spoken.
            if (filon == null || filon.Value == 0 || GameMain.galaxy == null) return false;
            PlanetData p = GameMain.galaxy.PlanetById(astroId);
            if (p == null || p.factory == null) return false;
            PlanetFactory f = p.factory;

            // Ce minerai est encore exploité ailleurs sur la planète : on se tait.
            if (filon.Value >= 2)
            {
                // Slot 0 is skipped and slots whose id differs from their index are free entries.
                // The first live vein of the same type that has a miner and ore left means the ore
                // is still mined here, so silence.
                for (int i = 1; i < f.veinCursor; i++)
                {
                    VeinData v = f.veinPool[i];
                    if (v.id != i || (int)v.type != typeFilon || v.minerCount <= 0 || v.amount <= 0) continue;
                    return true;
                }
                return false;
            }

            // Le pétrole : pas de foreuse sur veines à regarder, l'annonce passe.
            if (petrole) return false;

            // On tait l'annonce tant qu'aucune foreuse n'est devenue vide depuis le dernier relevé.
            HashSet<int> actuel = ForeusesVides(f);
            HashSet<int> avant;
            // A planet with no record yet lets the announcement through. Otherwise it passes only
            // if some miner is empty now that was not in the record. For example, before {4} and
            // now {4,7} announces, but before {4,7} and now {4} stays silent.
            bool nouvelle = !foreusesVides.TryGetValue(f.index, out avant)
                || actuel.Any(x => !avant.Contains(x));   // pas de planète notée : l'annonce passe
            // The record is replaced either way, so each newly empty miner triggers at most one
            // announcement.
            foreusesVides[f.index] = actuel;
            return !nouvelle;
        }

        // Relevé périodique : si le joueur y a planté des foreuses depuis, on les surveille aussi.
        public static void Suivre()
        {
            // Only setting 1 compares against snapshots, so the other settings skip the periodic
            // scan.
            if (filon == null || filon.Value != 1) return;
            if (!ReferenceEquals(GameMain.data, partieRelevee)) { partieRelevee = GameMain.data; prochainReleve = DateTime.MinValue; }
            // Scans all factories at most once every two minutes, since the scan touches every
            // miner.
            if (DateTime.Now < prochainReleve) return;
            NoterForeuses();
        }

        static void NoterForeuses()
        {
            // The next scan is scheduled before the early return, so a missing game does not cause
            // a scan on every call.
            prochainReleve = DateTime.Now.AddMinutes(2);
            // Planets are dropped and rebuilt. A factory that is null here gets no record, so
            // TaireFilon lets its next announcement pass.
            foreusesVides.Clear();
            GameData data = GameMain.data;
            if (data == null || data.factories == null) return;
            for (int i = 0; i < data.factoryCount; i++)
                if (data.factories[i] != null) foreusesVides[data.factories[i].index] = ForeusesVides(data.factories[i]);
        }

        // Foreuses sur veines (pas les foreuses orbitales de géante gazeuse, qui extraient
        // d'autres ressources) qui ne reçoivent plus aucun filon utilisable.
        static HashSet<int> ForeusesVides(PlanetFactory f)
        {
            HashSet<int> vides = new HashSet<int>();
            FactorySystem fs = f.factorySystem;
            if (fs == null) return vides;
            for (int i = 1; i < fs.minerCursor; i++)
            {
                MinerComponent m = fs.minerPool[i];
                // Slot 0 and free slots are skipped, as are non-vein miners.
                if (m.id != i || m.type != EMinerType.Vein) continue;
                // A miner with a null vein array or a veinCount of 0 counts as empty.
                bool epuisee = true;
                if (m.veins != null)
                    for (int k = 0; k < m.veinCount && k < m.veins.Length; k++)
                    {
                        // Only the first veinCount ids are read, bounded by the array length. An
                        // id counts only if it is in range, points to a live slot and still has
                        // ore.
                        int v = m.veins[k];
                        if (v > 0 && v < f.veinCursor && f.veinPool[v].id == v && f.veinPool[v].amount > 0) { epuisee = false; break; }
                    }
                if (epuisee) vides.Add(i);
            }
            return vides;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIOptionWindow), "SetTabIndex")]
        static void OngletChoisi(int index)
        {
            try
            {
                // Notre onglet en orange vif quand il est choisi, estompé sinon.
                if (titreOnglet == null) return;
                Color o = TouchesJarvis.Orange;
                // The Jarvis tab title is full orange when selected and drawn at 0.55 alpha
                // otherwise.
                titreOnglet.color = (index == indexOnglet) ? o : new Color(o.r, o.g, o.b, 0.55f);
                if (index == indexOnglet) Rafraichir();   // on atterrit dessus : contenu à jour
            }
            catch (Exception e) { log.LogError("Onglet Jarvis : " + e); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(UIOptionWindow), "_OnOpen")]
        static void Ouverte(UIOptionWindow __instance)
        {
            try
            {
                // Built on the first opening, refreshed on every opening, so cfg edits and
                // language changes show.
                if (contenu == null) Construire(__instance);
                Rafraichir();
            }
            catch (Exception e) { log.LogError("Onglet Jarvis : " + e); }
        }

        static void Construire(UIOptionWindow w)
        {
            fenetre = w;
            // On clone les panneaux déjà faits : mêmes polices, couleurs et marges que le jeu.
            Transform cadre = w.transform.Find("tab-line/tab-button-5");
            Transform panneau = w.transform.Find("details/content-3");
            // If the window layout or one of the six template rows is not found, contenu stays
            // null and the build is tried again at the next opening.
            string[] lignesModeles = { "autosave", "tech-queue", "intelligent-move", "building-view", "building-warn", "new-multi-thread" };
            if (cadre == null || panneau == null || lignesModeles.Any(m => panneau.Find("list/scroll-view/viewport/content/" + m) == null)) { log.LogWarning("Onglet Jarvis : fenêtre des options inattendue"); return; }

            GameObject onglet = UnityEngine.Object.Instantiate(cadre.gameObject, cadre.parent);
            onglet.name = "tab-button-jarvis";
            RectTransform pos = onglet.transform as RectTransform, cadrePos = cadre as RectTransform;
            // Placed 160 units to the right of the cloned tab.
            pos.anchoredPosition = cadrePos.anchoredPosition + new Vector2(160f, 0f);
            Nettoyer(onglet);
            Text titre = onglet.GetComponentInChildren<Text>(true);
            titre.text = "Jarvis";
            UIButton bouton = onglet.GetComponent<UIButton>();

            // The cloned panel starts hidden. The window shows it through its tabTweeners entry
            // when the tab is chosen.
            contenu = UnityEngine.Object.Instantiate(panneau.gameObject, panneau.parent);
            contenu.name = "content-jarvis";
            contenu.SetActive(false);
            Nettoyer(contenu);
            Transform retablir = contenu.transform.Find("revert-button");
            if (retablir != null) retablir.gameObject.SetActive(false);

            // Onglets et panneaux ne tiennent pas une liste ouverte : ils sont dans de
            // vrais tableaux, qu'on allonge d'un exemplaire.
            Traverse fen = Traverse.Create(w);
            // The new index is the current length, which is exactly the slot Allonger appends to.
            // All three arrays get one element in the same order, so that index matches in each of
            // them.
            int indexOnglet = ((Array)fen.Field("tabButtons").GetValue()).Length;
            Allonger(fen.Field("tabButtons"), bouton);
            Allonger(fen.Field("tabTexts"), titre);
            Array exemplaires = (Array)fen.Field("tabTweeners").GetValue();
            // The tweener component is fetched from the clone using the array's element type, so
            // it fits the array.
            Allonger(fen.Field("tabTweeners"), contenu.GetComponent(exemplaires.GetType().GetElementType()));

            // The button's data is the tab index, which Onglet forwards to the window's own click
            // handler.
            bouton.data = indexOnglet;   // dans la barre, on a cliqué sur le nôtre : la page s'ouvre
            bouton.onClick += Onglet;
            titreOnglet = titre;
            OptionsJarvis.indexOnglet = indexOnglet;

            // Une ligne du jeu (fond, légende, séparateur) servant de modèle à nos réglages.
            Transform liste = contenu.transform.Find("list/scroll-view/viewport/content");
            Dictionary<string, GameObject> modeles = new Dictionary<string, GameObject>();
            // Game rows used as templates for each kind of setting. If any is missing, building
            // stops at this point.
            foreach (string m in lignesModeles)
            {
                Transform t = liste.Find(m);
                if (t == null) { log.LogWarning("Onglet Jarvis : ligne modèle absente : " + m); return; }
                modeles[m] = t.gameObject;
            }
            // Every original row of the cloned list is hidden before the new rows are added.
            foreach (Transform t in liste.Cast<Transform>().ToList()) t.gameObject.SetActive(false);

            // Each row is placed at the current y, then y moves down by that row's height. The
            // volume row sits at -20 and the next row at -60. The final y sizes the list.
            float y = -20f;
            Func<string, Func<string>, float, GameObject> ligne = (modele, texte, hauteur) =>
            {
                GameObject g = UnityEngine.Object.Instantiate(modeles[modele], liste);
                g.name = "jarvis-" + modele;
                g.SetActive(true);
                (g.transform as RectTransform).anchoredPosition = new Vector2(30f, y);
                y -= hauteur;
                Text t = g.GetComponent<Text>();
                // Every row label is registered so Rafraichir can translate it again.
                textes.Add(new KeyValuePair<Text, Func<string>>(t, texte));
                return g;
            };

            GameObject ligneVolume = ligne("autosave", () => Rapport.T("Volume de Jarvis"), 40f);
            glisseur = ligneVolume.GetComponentInChildren<Slider>(true);
            // Whole numbers from 0 to 100, the same range as the Volume setting.
            glisseur.minValue = 0; glisseur.maxValue = 100; glisseur.wholeNumbers = true;
            texteVolume = glisseur.GetComponentsInChildren<Text>(true).FirstOrDefault();
            glisseur.onValueChanged.AddListener(v =>
            {
                if (texteVolume != null) texteVolume.text = (int)v + " %";
                // The percentage label follows the slider even during a refresh. Config, voice
                // volume and speech change only on a user move.
                if (chargement) return;
                volume.Value = (int)v;
                Annonces.Volume = (int)v;
                // Spoken at every step while dragging, so the new volume is heard.
                TouchesJarvis.Dire("volume " + (int)v);   // dit tant qu'on bouge
            });

            GameObject g1 = ligne("building-view", () => Rapport.T("Annonces"), 40f);
            choixNiveau = g1.GetComponentInChildren<UIComboBox>(true);
            remplirNiveau = c => Remplir(c, Rapport.T("Essentielles"), Rapport.T("Importantes"), Rapport.T("Toutes"));
            // The combo index 0–2 is stored as Niveau directly, because ItemsData maps index to
            // value one to one.
            choixNiveau.onItemIndexChange.AddListener(() => { if (!chargement) niveau.Value = choixNiveau.itemIndex; });

            // Extra 15-unit gap before the taller icon group.
            y -= 15f;
            GameObject groupe = ligne("building-warn", () => Rapport.T("Types d'annonces"), 60f);
            // Only children that carry a UIButton count as cases. The first becomes the template
            // and the others are destroyed.
            List<Transform> cases = groupe.transform.Cast<Transform>().Where(x => x.GetComponent<UIButton>() != null).ToList();
            GameObject gabarit = cases[0].gameObject;
            foreach (Transform t in cases.Skip(1)) UnityEngine.Object.Destroy(t.gameObject);
            UnityEngine.UI.Button bouclier = gabarit.GetComponent<UnityEngine.UI.Button>();
            // Removed immediately, so the clones made from the template below do not carry it.
            if (bouclier != null) UnityEngine.Object.DestroyImmediate(bouclier);   // il empêche de cliquer les nôtres
            boutonsTypes.Clear();
            for (int i = 0; i < types.Length; i++)
            {
                // Category 0 reuses the template itself and the others are clones. The x position
                // is 310 + 48·i, so category 3 sits at 454.
                GameObject cote = (i == 0) ? gabarit : UnityEngine.Object.Instantiate(gabarit, groupe.transform);
                cote.name = "jarvis-" + types[i];
                RectTransform posicion = cote.transform as RectTransform;
                posicion.anchoredPosition = new Vector2(310f + 48f * i, posicion.anchoredPosition.y);
                // le fond « floor » devient transparent, mais reçoit toujours le clic
                Transform dalle = cote.transform.Find("floor");
                Transform image = cote.transform.Find("image");
                Image surface = (dalle == null) ? null : dalle.GetComponent<Image>();
                // Alpha 0 hides the floor, while raycastTarget keeps it catching clicks for the
                // whole case.
                if (surface != null) { surface.color = new Color(1f, 1f, 1f, 0f); surface.raycastTarget = true; }
                ItemProto chose = LDB.items.Select(icones[i]);
                Image dessin = (image == null) ? null : image.GetComponent<Image>();
                if (chose != null && dessin != null) dessin.sprite = chose.iconSprite;
                UIButton b = cote.GetComponent<UIButton>();
                // The category index travels in data and reaches BasculerType.
                b.data = i;
                b.onClick += BasculerType;
                boutonsTypes.Add(b);
            }

            GameObject g2 = ligne("building-view", () => Rapport.T("Filon épuisé"), 40f);
            choixFilon = g2.GetComponentInChildren<UIComboBox>(true);
            Elargir(choixFilon, 420f);      // les trois choix sont plus longs que le modèle
            remplirFilon = c => Remplir(c, Rapport.T("Chaque filon"), Rapport.T("Quand une foreuse n'a plus rien à extraire"), Rapport.T("Quand ce minerai n'est plus exploité sur la planète"));
            // Changing the mode retakes the snapshot and resets the two-minute timer, so setting 1
            // starts from the current state.
            choixFilon.onItemIndexChange.AddListener(() => { if (chargement) return; filon.Value = choixFilon.itemIndex; NoterForeuses(); });

            caseCombat = ligne("tech-queue", () => Rapport.T("Ordres de combat à la voix"), 40f).GetComponentInChildren<UIToggle>(true);
            // Rapport.CombatAutorise is also set, so the change takes effect without a restart.
            caseCombat.toggle.onValueChanged.AddListener(v => { if (chargement) return; combat.Value = v; Rapport.CombatAutorise = v; });

            caseReprendre = ligne("tech-queue", () => Rapport.T("Reprendre la dernière partie au lancement"), 40f).GetComponentInChildren<UIToggle>(true);
            caseReprendre.toggle.onValueChanged.AddListener(v => { if (!chargement) reprendre.Value = v; });

            caseCasque = ligne("tech-queue", () => Rapport.T("Je joue avec un casque"), 40f).GetComponentInChildren<UIToggle>(true);
            caseCasque.toggle.onValueChanged.AddListener(v =>
            {
                if (chargement) return;
                casque.Value = v;
                // The new state is also spoken as a command, so it applies right away.
                TouchesJarvis.Dire(v ? "casque 1" : "casque 0");   // Jarvis en est prévenu tout de suite
            });
            // Une bulle pour expliquer en quoi ça change quelque chose : c'est loin d'être
            // évident quand on voit la case sans y rien avoir touché.
            bulleCasque = caseCasque.gameObject.GetComponent<UIButton>() ?? caseCasque.gameObject.AddComponent<UIButton>();
            if (boutonsTypes.Count > 0) bulleCasque.tips = boutonsTypes[0].tips;   // même bulle ; le contenu est mis à jour au rafraîchissement

            // Réglages de la voix, puis les trois touches de Jarvis.
            Bouton(ligne("new-multi-thread", () => Rapport.T("Réglages de la voix (nom, voix, langue, micro)"), 40f), () => Rapport.T("Ouvrir"),
                () => TouchesJarvis.Dire("reglages"));

            textesTouches.Clear();
            for (int n = 0; n < 3; n++)
            {
                // A copy per iteration, so each label lambda keeps its own key index instead of
                // the final loop value.
                int i = n;
                GameObject l = ligne("intelligent-move", () => TouchesJarvis.NomTouche(i), 40f);
                Transform coche = l.transform.Find("CheckBox");
                // The checkbox is removed and the text widened to 300 with overflow, so long key
                // names show in full.
                if (coche != null) UnityEngine.Object.Destroy(coche.gameObject);
                Transform tex = l.transform.Find("Text");
                if (tex != null)
                {
                    tex.gameObject.SetActive(true);
                    Text t = tex.GetComponent<Text>();
                    (tex as RectTransform).sizeDelta = new Vector2(300f, (tex as RectTransform).sizeDelta.y);
                    t.horizontalOverflow = HorizontalWrapMode.Overflow;
                    textesTouches.Add(t);
                }
            }
            // Opens the game's own key page rather than editing the keys here.
            Bouton(ligne("new-multi-thread", () => Rapport.T("Changer ces touches"), 40f), () => Rapport.T("Changer"), VoirTouches);

            GameObject g3 = ligne("tech-queue", () => Rapport.T("Le jeu lit aussi ses annonces (Son > Volume de diffusion système) : mets-le à 0 pour ne pas les entendre deux fois."), 40f);
            // Every child is removed, leaving only the row's own label as a coloured warning line.
            foreach (Transform t in g3.transform.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(t.gameObject);
            avertissement = g3.GetComponent<Text>();
            avertissement.color = new Color(1f, 0.6f, 0.2f);                      // c'est un avertissement, pas une info de plus
            avertissement.horizontalOverflow = HorizontalWrapMode.Overflow;

            // Les lignes modèles du jeu ne servent plus.
            foreach (GameObject m in modeles.Values) UnityEngine.Object.Destroy(m);
            // Anything not named with the jarvis- prefix is removed, which is why every row built
            // above is given that prefix.
            foreach (Transform t in liste.Cast<Transform>().Where(x => !x.name.StartsWith("jarvis-")).ToList())
                UnityEngine.Object.Destroy(t.gameObject);

            RectTransform rc = liste as RectTransform;
            // Height -y + 20 makes the scroll content cover every row plus a margin.
            rc.sizeDelta = new Vector2(rc.sizeDelta.x, -y + 20f);
            log.LogInfo("Onglet Jarvis ajouté aux options");
        }

        // L'intitulé du plus long choix ne tient pas dans la case du modèle : la case et
        // ce qui a sa largeur sont élargis.
        static void Elargir(UIComboBox c, float largeur)
        {
            // Every RectTransform within one unit of the box's width is treated as sized to it and
            // widened. Other parts keep their size.
            RectTransform r0 = c.transform as RectTransform;
            float etroit = r0.sizeDelta.x;
            foreach (RectTransform rt in c.GetComponentsInChildren<RectTransform>(true))
                if (Mathf.Abs(rt.sizeDelta.x - etroit) < 1f) rt.sizeDelta = new Vector2(largeur, rt.sizeDelta.y);
        }

        // Un bouton sur une ligne modèle : on lui donne l'action et l'intitulé, la coche du jeu disparaît.
        static void Bouton(GameObject ligneBouton, Func<string> texte, Action quoi)
        {
            Transform coche = ligneBouton.transform.Find("CheckBox");
            if (coche != null) UnityEngine.Object.Destroy(coche.gameObject);
            // The row's own button is reused. Its click now runs quoi and ignores the int it
            // receives.
            UIButton b = ligneBouton.GetComponentInChildren<UIButton>(true);
            RectTransform rt = b.transform as RectTransform;
            rt.sizeDelta = new Vector2(140f, rt.sizeDelta.y);            // le modèle est un bouton à coche, plus large que ça
            Text t = b.GetComponentInChildren<Text>(true);
            // The button label is registered so Rafraichir translates it with the row labels.
            if (t != null) textes.Add(new KeyValuePair<Text, Func<string>>(t, texte));
            b.onClick += _ => quoi();
        }

        // Les Localizer des copies remettraient le texte du jeu : on les retire.
        static void Nettoyer(GameObject g)
        {
            // Destroyed immediately, so no Localizer can overwrite the texts set later during the
            // same build.
            foreach (Localizer l in g.GetComponentsInChildren<Localizer>(true)) UnityEngine.Object.DestroyImmediate(l);
            // Les actions persistantes vers des objets hors de la copie sont coupées.
            foreach (Slider s in g.GetComponentsInChildren<Slider>(true)) Couper(s.onValueChanged, g);
            foreach (Toggle t in g.GetComponentsInChildren<Toggle>(true)) Couper(t.onValueChanged, g);
            foreach (Button b in g.GetComponentsInChildren<Button>(true)) Couper(b.onClick, g);
            foreach (UIComboBox c in g.GetComponentsInChildren<UIComboBox>(true)) Couper(c.onItemIndexChange, g);
        }

        static void Couper(UnityEngine.Events.UnityEventBase e, GameObject copie)
        {
            // Persistent listeners pointing outside the clone, or with no resolvable target, are
            // switched off. The clone's controls then no longer drive the game's own settings,
            // while listeners inside the clone keep working.
            for (int i = 0; i < e.GetPersistentEventCount(); i++)
            {
                UnityEngine.Object cible = e.GetPersistentTarget(i);
                Component x = cible as Component;
                GameObject go = (x != null) ? x.gameObject : cible as GameObject;
                if (go == null || !go.transform.IsChildOf(copie.transform))
                    e.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            }
        }

        // Tableau de panneaux et d'onglets : un exemplaire de plus, dimensionné comme les autres.
        static void Allonger(Traverse champ, object element)
        {
            Array a = (Array)champ.GetValue();
            // Arrays cannot grow, so a new one of the same element type and one slot longer is
            // filled and written back. Six tabs become seven, and the new element goes to index 6.
            Array b = Array.CreateInstance(a.GetType().GetElementType(), a.Length + 1);
            Array.Copy(a, b, a.Length);
            b.SetValue(element, a.Length);
            champ.SetValue(b);
        }

        // La liste du jeu (« translated ») ne se relit que si on la change : la présenter à nouveau ne suffit pas.
        static void Remplir(UIComboBox c, params string[] choix)
        {
            Traverse t = Traverse.Create(c);
            // Resetting the flag makes the combo box translate the new list again. It is only done
            // if the field exists.
            if (t.Field("translated").FieldExists()) t.Field("translated").SetValue(false);   // la liste est relue à la langue
            c.Items = choix.ToList();
            // Data 0..n-1 makes itemIndex equal the stored setting value.
            c.ItemsData = Enumerable.Range(0, choix.Length).ToList();
            c.UpdateItems();
        }

        static void Onglet(int i)
        {
            // Goes through the window's private click handler, the same path as a real click on
            // tab i.
            AccessTools.Method(typeof(UIOptionWindow), "OnTabButtonClick").Invoke(fenetre, new object[] { i });
        }

        // Ouvre la page des touches du jeu et la fait défiler tout en bas.
        static void VoirTouches()
        {
            // Tab 3's panel is content-4. Its last ScrollRect is scrolled to 0, the bottom.
            Onglet(3);                                     // la page des touches du jeu
            Transform panneau = fenetre.transform.Find("details/content-4");
            ScrollRect voir = (panneau == null) ? null : panneau.GetComponentsInChildren<ScrollRect>(true).LastOrDefault();
            if (voir != null) voir.verticalNormalizedPosition = 0f;   // on va en bas de la liste
        }

        static void BasculerType(int i)
        {
            // Blanks are dropped, then the type is toggled in or out. For example, "vol" plus a
            // click on category 0 gives "vol,attaques".
            List<string> actuel = coupees.Value.Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
            if (actuel.Contains(types[i])) actuel.Remove(types[i]); else actuel.Add(types[i]);
            coupees.Value = string.Join(",", actuel.ToArray());
            // Refreshing at once dims or lights the icon and updates its tooltip.
            Rafraichir();
        }

        static void Rafraichir()
        {
            // Nothing to refresh until the page has been built.
            if (contenu == null) return;
            // Listeners stay muted for the whole refresh. The finally block clears the flag even
            // if a step throws.
            chargement = true;
            try
            {
                foreach (KeyValuePair<Text, Func<string>> t in textes)
                    if (t.Key != null) t.Key.text = t.Value();

                for (int i = 0; i < textesTouches.Count; i++) textesTouches[i].text = TouchesJarvis.TexteTouche(i);

                if (titreOnglet != null && indexOnglet >= 0)
                {
                    // Est-ce nos options qui sont ouvertes, en ce moment ?
                    Color o = TouchesJarvis.Orange;
                    // The window's current tab is read by reflection, because the title may be
                    // refreshed while another tab is open.
                    titreOnglet.color = Traverse.Create(fenetre).Field("tabIndex").GetValue<int>() == indexOnglet
                        ? o : new Color(o.r, o.g, o.b, 0.55f);
                }

                glisseur.value = volume.Value;
                if (texteVolume != null) texteVolume.text = volume.Value + " %";
                // The list is refilled before its index is set, so the labels follow the current
                // language.
                remplirNiveau(choixNiveau);
                // Clamped to 0–2, so a cfg value of 5 shows "Toutes" and -1 shows the first
                // choice. The config value itself is left unchanged.
                choixNiveau.itemIndex = Math.Max(0, Math.Min(2, niveau.Value));
                remplirFilon(choixFilon);
                choixFilon.itemIndex = Math.Max(0, Math.Min(2, filon.Value));
                caseCombat.isOn = combat.Value;
                caseReprendre.isOn = reprendre.Value;
                caseCasque.isOn = casque.Value;
                if (bulleCasque != null)
                {
                    bulleCasque.tips.tipTitle = Rapport.T("Casque");
                    bulleCasque.tips.tipText = Rapport.T("Avec un casque, Jarvis entend ton « oui » ou ton « non » pendant qu'il pose sa question : plus besoin d'attendre le bip. Sans casque, ne coche pas : le micro l'entendrait parler, il pourrait se répondre à lui-même et tourner en boucle.");
                }
                for (int i = 0; i < boutonsTypes.Count; i++)
                {
                    bool dite = !Coupe(types[i]);
                    UIButton b = boutonsTypes[i];
                    b.highlighted = dite;
                    Transform image = b.transform.Find("image");
                    Image img = (image == null) ? null : image.GetComponent<Image>();
                    // A muted category's icon drops to 0.25 alpha, still visible and clickable.
                    if (img != null) img.color = new Color(1f, 1f, 1f, dite ? 1f : 0.25f);   // éteinte, toujours visible
                    b.tips.tipTitle = NomType(i);
                    b.tips.tipText = dite ? Rapport.T("Annonces dites. Clic : les couper.") : Rapport.T("Annonces coupées. Clic : les remettre.");
                }
                // The warning is shown only while the game's broadcast warning volume is above
                // zero.
                avertissement.gameObject.SetActive(DSPGame.globalOption.broadcastWarningVolume > 0f);
            }
            finally { chargement = false; }
        }
    }
}
