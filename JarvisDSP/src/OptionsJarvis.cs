/*
 * Adds a Jarvis tab to the game's options window, keeps its controls in step with BepInEx config
 * entries, and decides which announcements are spoken. Installer must run first: it binds the
 * config entries, makes Garder the filter in Annonces and applies the Harmony postfixes on
 * SetTabIndex and _OnOpen. The first opening of the window builds the tab once, by cloning a
 * native tab button and content panel and reusing their rows as templates. Every opening then
 * calls Rafraichir, which pushes config values into the controls while chargement is set, so their
 * listeners do not write back. TaireFilon, Suivre and NoterForeuses share the foreusesVides
 * snapshots to decide whether a depleted vein is announced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JarvisDSP
{
    // Onglet "Jarvis" ajouté à la fenêtre native des options. Il regroupe le
    // volume de la voix, le niveau et les types d'annonces, le filon épuisé, les
    // cases de comportement et un accès aux touches du mod.
    internal static class OptionsJarvis
    {
        private static ManualLogSource log = BepInEx.Logging.Logger.CreateLogSource("Jarvis options");

        /// <summary>
        /// types and icones are parallel arrays: types[i] is the name stored in the Coupees setting
        /// and used by pastille i, and icones[i] is the item id whose icon that pastille shows.
        /// NomType uses the same indices, so all three must keep the same order.
        /// </summary>
        private static string[] types = { "attaques", "nuee", "filons", "vol", "mecha", "rapports", "purge", "balises" };
        private static int[] icones = { 3005, 5201, 1001, 1406, 1128, 5111, 5103, 2401 };

        private static ConfigEntry<int> volume;
        /// <summary>
        /// Highest announcement level kept, 0 to 2. Garder drops any code whose NiveauDe result is
        /// above it.
        /// </summary>
        private static ConfigEntry<int> niveau;
        /// <summary>
        /// Comma-separated names from types. Entries are trimmed when read, and unknown names match
        /// nothing.
        /// </summary>
        private static ConfigEntry<string> coupees;
        private static ConfigEntry<int> filon;
        private static ConfigEntry<bool> combat, reprendre, casque, muet, parlerArret;
        /// <summary>
        /// Maps a factory index to the ids of its vein miners found with nothing left to extract at
        /// the last snapshot. This is the baseline for filon mode 1.
        /// </summary>
        private static Dictionary<int, HashSet<int>> foreusesVides = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// MinValue makes the next Suivre call take a snapshot at once.
        /// </summary>
        private static DateTime prochainReleve = DateTime.MinValue;
        /// <summary>
        /// The game data the snapshots belong to. When GameMain.data becomes a different instance,
        /// Suivre forces a new snapshot.
        /// </summary>
        private static GameData partieRelevee;

        private static GameObject contenu;
        private static UIOptionWindow fenetre;
        /// <summary>
        /// Set only inside Rafraichir. Every control listener checks it, so values set from the
        /// config are not written back to the config or sent to TouchesJarvis.
        /// </summary>
        private static bool chargement;

        // Tout ce qui doit suivre la langue en direct : Rafraichir les
        // reapplique sans reconstruire la fenetre.
        private static List<KeyValuePair<Text, Func<string>>> textes = new List<KeyValuePair<Text, Func<string>>>();
        private static Slider glisseur;
        private static Text texteVolume;
        private static Text avertissement;
        private static UIComboBox choixNiveau, choixFilon;
        private static UIToggle caseCombat, caseReprendre, caseCasque, caseMuet, caseParler;
        private static UIButton bulleCasque, bulleMuet;
        private static List<UIButton> boutonsTypes = new List<UIButton>();
        private static Action<UIComboBox> remplirNiveau, remplirFilon;
        private static List<Text> textesTouches = new List<Text>();
        private static Text titreOnglet;
        /// <summary>
        /// Stays -1 until Construire appends the tab. Rafraichir skips the title colour while it is
        /// negative.
        /// </summary>
        private static int indexOnglet = -1;

        // Nom affiché du type d'annonce i (bulle des pastilles).
        private static string NomType(int i)
        {
            // Index 7, and any index outside 0 to 6, falls to the default and gets the Balises
            // name.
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

        public static void Installer(ConfigFile c, ConfigEntry<bool> ordresCombat, ConfigEntry<bool> reprendrePartie,
                                     ConfigEntry<bool> casqueVoix, ConfigEntry<bool> arretMuet, ConfigEntry<bool> parlerAArret)
        {
            // The defaults are full volume, all levels, no type cut and filon mode 1.
            volume = c.Bind("Annonces", "Volume", 100, "Volume de la voix de Jarvis, de 0 à 100. Réglé aussi dans Options > Jarvis.");
            niveau = c.Bind("Annonces", "Niveau", 2, "0 = essentielles, 1 = importantes, 2 = toutes. Les réponses à tes ordres sont toujours dites.");
            coupees = c.Bind("Annonces", "Coupees", "", "Types d'annonces coupés, séparés par des virgules : " + string.Join(", ", types));
            filon = c.Bind("Annonces", "Filon", 1, "Filon épuisé : 0 = chaque filon, 1 = quand une foreuse n'a plus rien à extraire, 2 = quand ce minerai n'est plus exploité sur la planète");
            combat = ordresCombat;
            reprendre = reprendrePartie;
            casque = casqueVoix;
            muet = arretMuet;
            parlerArret = parlerAArret;
            // Pushes the saved volume to Annonces at startup, before the tab exists, because the
            // slider listener only runs once the tab is built.
            Annonces.Volume = volume.Value;
            Annonces.Filtre = Garder;
            // The class processor of this class applies the HarmonyPatch attributes on OngletChoisi
            // and Ouverte.
            new Harmony("galmetor.dsp.jarvis.options").CreateClassProcessor(typeof(OptionsJarvis)).Patch();
        }

        // Niveau d'une annonce : 0 = essentielle, 1 = importante, 2 = informative,
        // -1 = réponse à un ordre → toujours dite.
        private static int NiveauDe(int code)
        {
            // This range test runs before the switch and wins over it. For example, 180 and 181
            // return -1 and are always kept, even though TypeDe gives them the balises type.
            if ((code >= 151 && code <= 153) || (code >= 156 && code <= 159) || (code >= 161 && code <= 163) ||
                (code >= 171 && code <= 174) || (code >= 178 && code <= 186)) return -1;
            switch (code)
            {
                case 9: case 10: case 12: case 114: case 122: case 123: case 130: case 140: case 141: case 142:
                    return 0;
                case 11: case 13: case 17: case 18: case 19: case 20: case 21: case 131: case 143: case 144: case 150:
                case 154: case 155: case 160: case 164: case 165: case 166: case 167: case 168: case 175: case 176: case 177: case 187: case 188:
                    return 1;
                // Codes that are not listed are informative. They are spoken only when niveau is
                // 2.
                default: return 2;
            }
        }

        // Type d'une annonce (null = sans type), pour pouvoir couper un type entier.
        private static string TypeDe(int code)
        {
            switch (code)
            {
                case 9: case 10: case 12: case 17: case 140: case 141: case 142: case 143: case 144: return "attaques";
                case 11: case 13: case 18: case 19: case 122: case 123: case 155: case 160: case 164: return "nuee";
                case 20: case 21: return "filons";
                case 114: case 130: case 131: return "mecha";
                case 150: case 154: return "rapports";
                case 165: case 166: case 167: case 168: case 175: case 176: case 177: return "purge";
                case 169: case 170: case 180: case 181: return "balises";
            }
            // Codes from 110 to 125 that no case above matched become "vol". For example, 115 is
            // vol while 114 stays mecha. Any other unlisted code gets null, and Garder never drops
            // it by type.
            return code >= 110 && code <= 125 ? "vol" : null;
        }

        private static bool Coupe(string type)
        {
            // Compares trimmed entries, so "vol, nuee" counts as cutting nuee. An empty setting
            // splits into a single empty entry that matches no type.
            return coupees.Value.Split(',').Any(x => x.Trim() == type);
        }

        // True = on annonce. Les réponses à tes ordres sont toujours dites, quel
        // que soit le niveau ou le type choisi.
        private static bool Garder(int code)
        {
            // Worked example: code 20 has level 1. With niveau 0 it is dropped because 1 > 0. With
            // niveau 2 it reaches TypeDe, gets "filons", and is dropped only if "filons" is listed
            // in Coupees.
            int n = NiveauDe(code);
            if (n < 0) return true;
            if (n > niveau.Value) return false;
            string t = TypeDe(code);
            return t == null || !Coupe(t);
        }

        // Filon épuisé : true = on tait l'annonce. 0 : chaque filon est annoncé.
        // 1 : annoncé seulement si une foreuse de la planète n'a plus rien à
        // extraire depuis le dernier relevé. 2 : tu tant qu'une foreuse de la
        // planète extrait encore ce minerai.
        public static bool TaireFilon(int astroId, int typeFilon, bool petrole)
        {
            // Returning false means the announcement is spoken. That happens in mode 0, before
            // Installer has run, and when the galaxy or the planet's factory is not available.
            if (filon == null || filon.Value == 0 || GameMain.galaxy == null) return false;
            PlanetData p = GameMain.galaxy.PlanetById(astroId);
            if (p == null || p.factory == null) return false;
            PlanetFactory f = p.factory;

            if (filon.Value >= 2)
            {
                // Un autre filon du même minerai est encore exploité sur la planète.
                for (int i = 1; i < f.veinCursor; i++)
                {
                    VeinData v = f.veinPool[i];
                    if (v.id != i || (int)v.type != typeFilon || v.minerCount <= 0 || v.amount <= 0) continue;
                    return true;
                }
                return false;
            }

            // Le pétrole est toujours annoncé.
            if (petrole) return false;
            // Annoncé seulement si une foreuse s'est retrouvée sans minerai
            // depuis le dernier relevé.
            HashSet<int> vides = ForeusesVides(f);
            bool dit = !foreusesVides.TryGetValue(f.index, out HashSet<int> avant) || vides.Any(x => !avant.Contains(x));
            foreusesVides[f.index] = vides;
            return !dit;
        }

        // Relevé périodique (toutes les deux minutes) des foreuses sans minerai,
        // utile au réglage 1 du filon épuisé.
        public static void Suivre()
        {
            // Works only in mode 1. Because of the time check below, repeated calls take at most
            // one snapshot every two minutes.
            if (filon == null || filon.Value != 1) return;
            if (GameMain.data != partieRelevee)
            {
                // Nouvelle partie ou chargement : relevé immédiat.
                partieRelevee = GameMain.data;
                prochainReleve = DateTime.MinValue;
            }
            if (DateTime.Now < prochainReleve) return;
            NoterForeuses();
        }

        private static void NoterForeuses()
        {
            // The next due time is set and the map is cleared before the game data is checked.
            // With no game loaded, the map stays empty and no new snapshot is attempted for two
            // minutes.
            prochainReleve = DateTime.Now.AddMinutes(2.0);
            foreusesVides.Clear();
            GameData d = GameMain.data;
            if (d == null || d.factories == null) return;
            for (int i = 0; i < d.factoryCount; i++)
            {
                PlanetFactory f = d.factories[i];
                // Every factory gets a fresh baseline. TaireFilon then reports only miners that
                // become empty after this point.
                if (f != null) foreusesVides[f.index] = ForeusesVides(f);
            }
        }

        // Indices des foreuses de la planète qui n'ont plus rien à extraire.
        private static HashSet<int> ForeusesVides(PlanetFactory f)
        {
            HashSet<int> r = new HashSet<int>();
            FactorySystem fs = f.factorySystem;
            if (fs == null) return r;
            // Miner slots start at 1. Freed slots (id different from the index) and miners that
            // are not vein miners are skipped.
            for (int i = 1; i < fs.minerCursor; i++)
            {
                MinerComponent m = fs.minerPool[i];
                if (m.id != i || m.type != EMinerType.Vein) continue;
                // A miner counts as empty unless one of its veins is valid, still in use and has a
                // positive amount. A miner with no vein array, or with every vein out of range,
                // freed or at zero, is reported.
                bool vide = true;
                if (m.veins != null)
                {
                    // The loop is bounded by both veinCount and the array length, so an array
                    // shorter than veinCount is not read past its end.
                    for (int j = 0; j < m.veinCount && j < m.veins.Length; j++)
                    {
                        int v = m.veins[j];
                        if (v <= 0 || v >= f.veinCursor) continue;
                        VeinData d = f.veinPool[v];
                        if (d.id == v && d.amount > 0) { vide = false; break; }
                    }
                }
                if (vide) r.Add(i);
            }
            return r;
        }

        /// <summary>
        /// Postfix on SetTabIndex: the Jarvis title stays full orange while its tab is shown and is
        /// dimmed to alpha 0.55 otherwise. Selecting the tab refreshes its controls. Exceptions are
        /// logged here instead of being raised into the game's window code.
        /// </summary>
        [HarmonyPatch(typeof(UIOptionWindow), "SetTabIndex"), HarmonyPostfix]
        private static void OngletChoisi(int index)
        {
            try
            {
                if (titreOnglet == null) return; // onglet pas encore construit
                Color c = TouchesJarvis.Orange;
                titreOnglet.color = (index == indexOnglet) ? c : new Color(c.r, c.g, c.b, 0.55f);
                if (index == indexOnglet) Rafraichir();
            }
            catch (Exception e) { log.LogError("Onglet Jarvis : " + e); }
        }

        [HarmonyPatch(typeof(UIOptionWindow), "_OnOpen"), HarmonyPostfix]
        private static void Ouverte(UIOptionWindow __instance)
        {
            try
            {
                // The tab is built only while contenu is null, so once it exists later openings
                // only refresh it.
                if (contenu == null) Construire(__instance);
                Rafraichir();
            }
            catch (Exception e) { log.LogError("Onglet Jarvis : " + e); }
        }

        /// <summary>
        /// contenu is assigned only after the template lookup succeeds. If that lookup fails, the
        /// next opening of the window tries again.
        /// </summary>
        private static void Construire(UIOptionWindow w)
        {
            fenetre = w;

            // L'onglet tab-button-5 et le panneau content-3 servent de modèles.
            Transform modeleOnglet = w.transform.Find("tab-line/tab-button-5");
            Transform modeleContenu = w.transform.Find("details/content-3");
            // These are the six template rows the settings rows are copied from, and all six must
            // exist in the panel; they are looked for in the model before anything is built.
            string[] lignesModeles = { "autosave", "tech-queue", "intelligent-move", "building-view", "building-warn", "new-multi-thread" };
            if (modeleOnglet == null || modeleContenu == null || lignesModeles.Any(g => modeleContenu.Find("list/scroll-view/viewport/content/" + g) == null))
            {
                log.LogWarning("Onglet Jarvis : fenêtre des options inattendue");
                return;
            }

            // Le bouton de l'onglet Jarvis est une copie du modèle, 160 px plus à droite.
            GameObject bouton = UnityEngine.Object.Instantiate(modeleOnglet.gameObject, modeleOnglet.parent);
            bouton.name = "tab-button-jarvis";
            RectTransform br = (RectTransform)bouton.transform, rm = (RectTransform)modeleOnglet;
            // The copy sits 160 px to the right of tab-button-5.
            br.anchoredPosition = rm.anchoredPosition + new Vector2(160f, 0f);
            // Cleaned before any edit, so the copy's inspector links to the original tab are cut
            // before it is used.
            Nettoyer(bouton);
            Text titreBouton = bouton.GetComponentInChildren<Text>(true);
            titreBouton.text = "Jarvis";

            UIButton b = bouton.GetComponent<UIButton>();

            contenu = UnityEngine.Object.Instantiate(modeleContenu.gameObject, modeleContenu.parent);
            contenu.name = "content-jarvis";
            // Created hidden. The window's own tab switching shows this panel once it is
            // registered below.
            contenu.SetActive(false);
            Nettoyer(contenu);
            Transform revert = contenu.transform.Find("revert-button");
            if (revert != null) revert.gameObject.SetActive(false);

            // La fenêtre liste les boutons, les titres et les panneaux dans des
            // tableaux indexés sur l'onglet choisi : allonger chacun pour que
            // notre onglet ait sa place.
            Traverse t = Traverse.Create(w);
            // The index of the new tab is the current length of tabButtons. For example, with N
            // buttons the Jarvis tab gets index N, the slot Allonger appends to. It must be read
            // before the arrays are lengthened.
            int indexOnglet = ((Array)t.Field("tabButtons").GetValue()).Length;
            Allonger(t.Field("tabButtons"), b);
            Allonger(t.Field("tabTexts"), titreBouton);
            Array tweeners = (Array)t.Field("tabTweeners").GetValue();
            // The tweener added for this tab is the component of the array's element type found on
            // the cloned panel.
            Allonger(t.Field("tabTweeners"), contenu.GetComponent(tweeners.GetType().GetElementType()));

            // Le clic passe par OnTabButtonClick, comme pour les onglets du jeu.
            b.data = indexOnglet;
            b.onClick += Onglet;
            titreOnglet = titreBouton;
            OptionsJarvis.indexOnglet = indexOnglet;

            Transform panneau = contenu.transform.Find("list/scroll-view/viewport/content");

            // Les lignes modèles, recopiées pour chaque réglage.
            Dictionary<
                string, GameObject> modeles = new Dictionary<string, GameObject>();
            foreach (string g in lignesModeles)
            {
                Transform m = panneau.Find(g);
                if (m == null) { log.LogWarning("Onglet Jarvis : ligne modèle absente : " + g); return; }
                modeles[g] = m.gameObject;
            }
            // Les lignes d'origine sont cachées, puis détruites une fois les copies faites.
            foreach (Transform x in panneau.Cast<Transform>().ToList()) x.gameObject.SetActive(false);
            // The vertical position of the next row. It starts at -20 and goes down by each row's
            // height.
            float y = -20f;

            // Copie une ligne modèle sous la précédente ; son libellé suit la langue.
            Func<string, Func<string>, float, GameObject> reglette = (modele, texte, hauteur) =>
            {
                GameObject gc = UnityEngine.Object.Instantiate(modeles[modele], panneau);
                gc.name = "jarvis-" + modele;
                gc.SetActive(true);
                ((RectTransform)gc.transform).anchoredPosition = new Vector2(30f, y);
                y -= hauteur;
                Text nomLigne = gc.GetComponent<Text>();
                textes.Add(new KeyValuePair<Text, Func<string>>(nomLigne, texte));
                return gc;
            };

            // Volume : glissière de 0 à 100 (pas de 1) et pourcentage à droite.
            {
                GameObject ligne = reglette("autosave", () => Rapport.T("Volume de Jarvis"), 40f);
                glisseur = ligne.GetComponentInChildren<Slider>(true);
                glisseur.minValue = 0f; glisseur.maxValue = 100f; glisseur.wholeNumbers = true;
                texteVolume = glisseur.GetComponentsInChildren<Text>(true).FirstOrDefault();
                // The percentage text is updated on every change. The config, Annonces and the
                // spoken command are updated only when the change does not come from Rafraichir.
                glisseur.onValueChanged.AddListener(v =>
                {
                    if (texteVolume != null) texteVolume.text = (int)v + " %";
                    if (chargement) return;
                    volume.Value = (int)v;
                    Annonces.Volume = (int)v;
                    TouchesJarvis.Dire("volume " + (int)v);
                });
            }

            // Annonces : niveau.
            {
                GameObject ligne = reglette("building-view", () => Rapport.T("Annonces"), 40f);
                choixNiveau = ligne.GetComponentInChildren<UIComboBox>(true);
                // Kept as a delegate so Rafraichir can refill the items in the current language.
                // Item index 0, 1 and 2 equals the stored level.
                remplirNiveau = c => Remplir(c, Rapport.T("Essentielles"), Rapport.T("Importantes"), Rapport.T("Toutes"));
                choixNiveau.onItemIndexChange.AddListener(() => { if (!chargement) niveau.Value = choixNiveau.itemIndex; });
            }
            // Leaves an extra 15 px gap before the types row.
            y -= 15f;

            // Types d'annonces : une pastille cliquable par type, avec son icône.
            {
                GameObject ligne = reglette("building-warn", () => Rapport.T("Types d'annonces"), 60f);
                // On garde une seule pastille du modèle, recopiée pour chaque type.
                List<Transform> lignes = ligne.transform.Cast<Transform>().Where(x => x.GetComponent<UIButton>() != null).ToList();
                GameObject pastille = lignes[0].gameObject;
                foreach (Transform autre in lignes.Skip(1)) UnityEngine.Object.Destroy(autre.gameObject);
                // Le Button du modèle lancerait son action d'origine : on le retire.
                Button ouvrirSpecialisation = pastille.GetComponent<Button>();
                if (ouvrirSpecialisation != null) UnityEngine.Object.DestroyImmediate(ouvrirSpecialisation);
                boutonsTypes.Clear();

                for (int i = 0; i < types.Length; i++)
                {
                    GameObject b2 = (i == 0) ? pastille : UnityEngine.Object.Instantiate(pastille, ligne.transform);
                    b2.name = "jarvis-" + types[i];
                    RectTransform r = (RectTransform)b2.transform;
                    // The pastilles are 48 px apart from x = 310. For example, i = 7 gives 646.
                    r.anchoredPosition = new Vector2(310f + 48 * i, r.anchoredPosition.y);
                    Transform chassis = b2.transform.Find("floor");
                    Transform image = b2.transform.Find("image");
                    Image chassisImage = (chassis == null) ? null : chassis.GetComponent<Image>();
                    // The floor image is made fully transparent but stays a raycast target, so
                    // clicks on the pastille's area still land.
                    if (chassisImage != null) { chassisImage.color = new Color(1, 1, 1, 0); chassisImage.raycastTarget = true; } // la zone où l'on clique
                    // If the item id is not found, or the pastille has no image, the icon copied
                    // from the template stays.
                    ItemProto objet = LDB.items.Select(icones[i]);
                    Image img = (image == null) ? null : image.GetComponent<Image>();
                    if (objet != null && img != null) img.sprite = objet.iconSprite;
                    UIButton ub = b2.GetComponent<UIButton>();
                    // data carries the type index that BasculerType receives on click.
                    ub.data = i;
                    ub.onClick += BasculerType;
                    boutonsTypes.Add(ub);
                }
            }

            // Filon épuisé : à quel moment Jarvis l'annonce.
            {
                GameObject ligne = reglette("building-view", () => Rapport.T("Filon épuisé"), 40f);
                choixFilon = ligne.GetComponentInChildren<UIComboBox>(true);
                // Every part of the combo that has the combo's own width becomes 420 px wide, to
                // fit the longer choices.
                Elargir(choixFilon, 420f);
                remplirFilon = c => Remplir(c, Rapport.T("Chaque filon"), Rapport.T("Quand une foreuse n'a plus rien à extraire"), Rapport.T("Quand ce minerai n'est plus exploité sur la planète"));
                choixFilon.onItemIndexChange.AddListener(() =>
                {
                    if (chargement) return;
                    filon.Value = choixFilon.itemIndex;
                    // A new snapshot follows every change of mode, so mode 1 starts from the
                    // current state of the miners.
                    NoterForeuses();
                });
            }

            // Ordres de combat à la voix.
            {
                GameObject ligne = reglette("tech-queue", () => Rapport.T("Ordres de combat à la voix"), 40f);
                caseCombat = ligne.GetComponentInChildren<UIToggle>(true);
                caseCombat.toggle.onValueChanged.AddListener(v =>
                {
                    if (chargement) return;
                    // Also updates Rapport.CombatAutorise right away, in addition to the config.
                    combat.Value = v; Rapport.CombatAutorise = v;
                });
            }

            // Reprise de la dernière partie au lancement.
            {
                GameObject ligne = reglette("tech-queue", () => Rapport.T("Reprendre la dernière partie au lancement"), 40f);
                caseReprendre = ligne.GetComponentInChildren<UIToggle>(true);
                caseReprendre.toggle.onValueChanged.AddListener(v => { if (!chargement) reprendre.Value = v; });
            }

            // Casque, comportement à l'arrêt et réglages de la voix ; les cases
            // casque et muet ont une bulle d'aide.
            {
                GameObject ligne = reglette("tech-queue", () => Rapport.T("Je joue avec un casque"), 40f);
                caseCasque = ligne.GetComponentInChildren<UIToggle>(true);
                caseCasque.toggle.onValueChanged.AddListener(v =>
                {
                    if (chargement) return;
                    casque.Value = v;
                    TouchesJarvis.Dire(v ? "casque 1" : "casque 0");
                });
                // Reuses the UIButton on the toggle, or adds one, so the checkbox can carry a
                // tooltip. The tip texts are set in Rafraichir.
                bulleCasque = caseCasque.gameObject.GetComponent<UIButton>()
                    ?? caseCasque.gameObject.AddComponent<UIButton>();
                // Copies the first pastille's tips value as a starting point, and gives the button
                // an empty transitions array when it has none.
                if (boutonsTypes.Count > 0) bulleCasque.tips = boutonsTypes[0].tips;
                if (bulleCasque.transitions == null) bulleCasque.transitions = new UIButton.Transition[0];
                // Une ligne de titre sans case, puis deux cases pour l'arrêt.
                GameObject auRepos = reglette("tech-queue", () => Rapport.T("Quand Jarvis est à l'arrêt :"), 40f);
                // This row is a heading only, so its toggles are hidden.
                foreach (UIToggle sans in auRepos.GetComponentsInChildren<UIToggle>(true)) sans.gameObject.SetActive(false);
                caseMuet = reglette("tech-queue", () => Rapport.T("– se taire (plus aucune annonce)"), 40f).GetComponentInChildren<UIToggle>(true);
                caseMuet.toggle.onValueChanged.AddListener(v =>
                {
                    if (chargement) return;
                    muet.Value = v;
                    TouchesJarvis.Dire(v ? "muet 1" : "muet 0");
                });
                bulleMuet = caseMuet.gameObject.GetComponent<UIButton>()
                    ?? caseMuet.gameObject.AddComponent<UIButton>();
                if (boutonsTypes.Count > 0) bulleMuet.tips = boutonsTypes[0].tips;
                if (bulleMuet.transitions == null) bulleMuet.transitions = new UIButton.Transition[0];
                caseParler = reglette("tech-queue", () => Rapport.T("– écouter la touche « parler »"), 40f).GetComponentInChildren<UIToggle>(true);
                caseParler.toggle.onValueChanged.AddListener(v =>
                {
                    if (chargement) return;
                    parlerArret.Value = v;
                    TouchesJarvis.Dire(v ? "parlerarret 1" : "parlerarret 0");
                });

                // The button sends the "reglages" command through TouchesJarvis.Dire.
                Bouton(reglette("new-multi-thread", () => Rapport.T("Réglages de la voix (nom, voix, langue, micro)"), 40f),
                    () => Rapport.T("Ouvrir"), () => TouchesJarvis.Dire("reglages"));
            }

            // Touches : trois lignes qui affichent les touches du mod, puis un
            // bouton qui ouvre la page des touches du jeu.
            textesTouches.Clear();
            for (int i = 0; i < 3; i++)
            {
                // A copy is needed because the lambda captures the variable. Capturing the shared
                // loop variable i would make all three rows call NomTouche(3).
                int n = i;
                GameObject ligneTouche = reglette("intelligent-move", () => TouchesJarvis.NomTouche(n), 40f);
                Transform caseTouche = ligneTouche.transform.Find("CheckBox");
                if (caseTouche != null) UnityEngine.Object.Destroy(caseTouche.gameObject);
                Transform nomTouche = ligneTouche.transform.Find("Text");
                // If a key row has no "Text" child, the row keeps its label but gets no key text,
                // so textesTouches can end up with fewer than three entries.
                if (nomTouche == null) continue;
                nomTouche.gameObject.SetActive(true);
                Text tTouche = nomTouche.GetComponent<Text>();
                // Texte élargi à 300 px, sans retour à la ligne.
                ((RectTransform)nomTouche).sizeDelta = new Vector2(300f, ((RectTransform)nomTouche).sizeDelta.y);
                tTouche.horizontalOverflow = HorizontalWrapMode.Overflow;
                textesTouches.Add(tTouche);
            }
            Bouton(reglette("new-multi-thread", () => Rapport.T("Changer ces touches"), 40f), () => Rapport.T("Changer"), VoirTouches);

            // Avertissement : le jeu lit aussi ses propres annonces. Affiché
            // seulement si le volume de diffusion du jeu n'est pas à 0.
            {
                GameObject ligne = reglette("tech-queue", () => Rapport.T("Le jeu lit aussi ses annonces (Son > Volume de diffusion système) : mets-le à 0 pour ne pas les entendre deux fois."), 40f);
                // Every child is removed and only the row's own label is kept, so the warning is a
                // plain line of text.
                foreach (Transform enfant in ligne.transform.Cast<Transform>().ToList()) UnityEngine.Object.Destroy(enfant.gameObject);
                avertissement = ligne.GetComponent<Text>();
                avertissement.color = new Color(1f, 0.6f, 0.2f); // orange : mis en avant
                avertissement.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            // Les lignes modèles et celles d'origine ne servent plus.
            foreach (GameObject modele in modeles.Values) UnityEngine.Object.Destroy(modele);
            // Every row that is not a copy named "jarvis-" is destroyed, including the hidden
            // original rows.
            foreach (Transform reste in panneau.Cast<Transform>().Where(o => !o.name.StartsWith("jarvis-"))) UnityEngine.Object.Destroy(reste.gameObject);

            // Hauteur du panneau ajustée aux lignes ajoutées.
            RectTransform rp = (RectTransform)panneau;
            // The content height follows the last y. For example, if y ends at -700 the height
            // becomes 720.
            rp.sizeDelta = new Vector2(rp.sizeDelta.x, -y + 20f);
            log.LogInfo("Onglet Jarvis ajouté aux options");
        }

        // Élargit une combo : tous ses éléments qui ont sa largeur prennent la
        // nouvelle largeur.
        private static void Elargir(UIComboBox c, float largeur)
        {
            // Compares each RectTransform with the combo's own width within 1 px. The combo
            // itself, its list and any part that matches get the new width; other parts keep their
            // size.
            RectTransform r = (RectTransform)c.transform;
            float d = r.sizeDelta.x;
            foreach (RectTransform x in c.GetComponentsInChildren<RectTransform>(true))
                if (Mathf.Abs(x.sizeDelta.x - d) < 1f) x.sizeDelta = new Vector2(largeur, x.sizeDelta.y);
        }

        // Fait d'une ligne de réglages une ligne à bouton : la case à cocher est
        // retirée, le bouton fait 140 px et son libellé suit la langue.
        private static void Bouton(GameObject ligneBouton, Func<string> texte, Action quoi)
        {
            Transform caseTouche = ligneBouton.transform.Find("CheckBox");
            if (caseTouche != null) UnityEngine.Object.Destroy(caseTouche.gameObject);
            // The first UIButton in the row gets the new width, the label getter and the action.
            UIButton b = ligneBouton.GetComponentInChildren<UIButton>(true);
            RectTransform r = (RectTransform)b.transform;
            r.sizeDelta = new Vector2(140f, r.sizeDelta.y);
            Text t = b.GetComponentInChildren<Text>(true);
            if (t != null) textes.Add(new KeyValuePair<Text, Func<string>>(t, texte));
            // The int passed by onClick is ignored; the action takes no argument.
            b.onClick += p => quoi();
        }

        // Une copie garde les liaisons de l'inspecteur vers le modèle : on
        // retire les Localizer et on coupe les liaisons dont la cible n'est pas
        // dans la copie.
        private static void Nettoyer(GameObject g)
        {
            // Localizer components are destroyed immediately, before the labels get their texts
            // through textes.
            foreach (Localizer l in g.GetComponentsInChildren<Localizer>(true)) UnityEngine.Object.DestroyImmediate(l);
            foreach (Slider x in g.GetComponentsInChildren<Slider>(true)) Couper(x.onValueChanged, g);
            foreach (Toggle x in g.GetComponentsInChildren<Toggle>(true)) Couper(x.onValueChanged, g);
            foreach (Button x in g.GetComponentsInChildren<Button>(true)) Couper(x.onClick, g);
            foreach (UIComboBox x in g.GetComponentsInChildren<UIComboBox>(true)) Couper(x.onItemIndexChange, g);
        }

        private static void Couper(UnityEngine.Events.UnityEventBase e, GameObject copie)
        {
            // Only persistent (inspector) listeners are looked at, and they are switched off
            // rather than removed. Listeners added in code are untouched. A target that is null,
            // not a Component or GameObject, or outside the copy is switched off.
            for (int n = 0; n < e.GetPersistentEventCount(); n++)
            {
                UnityEngine.Object v = e.GetPersistentTarget(n);
                Component c = v as Component;
                GameObject go = (c != null) ? c.gameObject : v as GameObject;
                if (go == null || !go.transform.IsChildOf(copie.transform))
                    e.SetPersistentListenerState(n, UnityEngine.Events.UnityEventCallState.Off);
            }
        }

        // Allonge d'un élément un des tableaux privés de la fenêtre.
        private static void Allonger(Traverse champ, object element)
        {
            // The window's arrays cannot grow, so the field is replaced by a new array of the same
            // element type with one more slot. For example, a length of 6 becomes 7 and the
            // element goes at index 6.
            Array liste = (Array)champ.GetValue();
            Array augmentee = Array.CreateInstance(liste.GetType().GetElementType(), liste.Length + 1);
            Array.Copy(liste, augmentee, liste.Length);
            augmentee.SetValue(element, liste.Length);
            champ.SetValue(augmentee);
        }

        // Remplit une combo avec nos choix, sans retraduction par le jeu.
        private static void Remplir(UIComboBox c, params string[] choix)
        {
            Traverse tc = Traverse.Create(c);
            // The "translated" flag is reset only when the field exists on this UIComboBox.
            if (tc.Field("translated").FieldExists()) tc.Field("translated").SetValue(false);
            c.Items = choix.ToList();
            // The item data is 0 to n-1, so itemIndex, the item data and the stored config value
            // all match.
            c.ItemsData = Enumerable.Range(0, choix.Length).ToList();
            c.UpdateItems();
        }

        private static void Onglet(int i)
        {
            // OnTabButtonClick is private, so it is looked up and invoked by reflection each time,
            // on the window saved by Construire.
            AccessTools.Method(typeof(UIOptionWindow), "OnTabButtonClick").Invoke(fenetre, new object[] { i });
        }

        // Ouvre l'onglet des touches du jeu et fait défiler sa liste jusqu'en
        // bas, où se trouvent les touches des mods.
        private static void VoirTouches()
        {
            // Switches to tab 3 first, then looks for that tab's panel under details/content-4.
            Onglet(3);
            Transform page2 = fenetre.transform.Find("details/content-4");
            // Takes the last ScrollRect under that panel. Setting the position to 0 scrolls it to
            // the bottom.
            ScrollRect zone = (page2 == null) ? null : page2.GetComponentsInChildren<ScrollRect>(true).LastOrDefault();
            if (zone != null) zone.verticalNormalizedPosition = 0f; // 1 en haut, 0 sur la dernière ligne
        }

        // Coupe ou rétablit un type d'annonce : même liste que le .cfg (Annonces.Coupees)
        private static void BasculerType(int i)
        {
            // Entries are trimmed and empty ones dropped, then the type is added or removed and
            // the list is joined back without spaces. Example: "vol, nuee" with nuee toggled
            // becomes "vol". Rafraichir then repaints the pastilles.
            List<string> c = coupees.Value.Split(',').Select(x => x.Trim()).Where(x => x != "").ToList();
            if (c.Contains(types[i])) c.Remove(types[i]); else c.Add(types[i]);
            coupees.Value = string.Join(",", c.ToArray());
            Rafraichir();
        }

        // Remet les contrôles aux valeurs de la config et les libellés à la
        // langue courante.
        private static void Rafraichir()
        {
            // Called before the tab is built (for example from OngletChoisi or BasculerType), this
            // does nothing.
            if (contenu == null) return;
            // The finally block clears chargement even if a control throws, so the listeners do
            // not stay muted.
            chargement = true;
            try
            {
                foreach (KeyValuePair<Text, Func<string>> entree in textes)
                    if (entree.Key != null) entree.Key.text = entree.Value();
                for (int i = 0; i < textesTouches.Count; i++) textesTouches[i].text = TouchesJarvis.TexteTouche(i);
                if (titreOnglet != null && indexOnglet >= 0) // orange sur l'onglet affiché, assombri sinon
                {
                    Color c = TouchesJarvis.Orange;
                    // The window's private tabIndex is read to decide between full orange and the
                    // 0.55 alpha dim.
                    titreOnglet.color = (Traverse.Create(fenetre).Field("tabIndex").GetValue<int>() == indexOnglet) ? c : new Color(c.r, c.g, c.b, 0.55f);
                }
                glisseur.value = volume.Value;
                if (texteVolume != null) texteVolume.text = volume.Value + " %";
                remplirNiveau(choixNiveau);
                // A config value outside 0 to 2 is clamped for display only. For example, 5 shows
                // as Toutes and -1 shows as Essentielles; the stored value is unchanged.
                choixNiveau.itemIndex = Math.Max(0, Math.Min(2, niveau.Value));
                remplirFilon(choixFilon);
                choixFilon.itemIndex = Math.Max(0, Math.Min(2, filon.Value));
                caseCombat.isOn = combat.Value;
                caseReprendre.isOn = reprendre.Value;
                caseCasque.isOn = casque.Value;
                caseMuet.isOn = muet.Value;
                caseParler.isOn = parlerArret.Value;
                if (bulleMuet != null)
                {
                    // The tip texts are set again on every refresh so they follow the current
                    // language.
                    bulleMuet.tips.tipTitle = Rapport.T("Jarvis à l'arrêt");
                    bulleMuet.tips.tipText = Rapport.T("Jarvis a deux états : en marche, il écoute quand tu dis son nom ; à l'arrêt (touche « arrêt » ou « mets-toi en pause »), il n'écoute plus. Coché : à l'arrêt, il se tait aussi (plus aucune annonce ni bip). La case suivante : à l'arrêt, maintenir la touche « parler » le fait quand même écouter, sans dire son nom.");
                }
                if (bulleCasque != null)
                {
                    bulleCasque.tips.tipTitle = Rapport.T("Casque");
                    bulleCasque.tips.tipText = Rapport.T("Avec un casque, Jarvis entend ton « oui » ou ton « non » pendant qu'il pose sa question : plus besoin d'attendre le bip. Sans casque, ne coche pas : le micro l'entendrait parler, il pourrait se répondre à lui-même et tourner en boucle.");
                }

                for (int i = 0; i < boutonsTypes.Count; i++)
                {
                    // A cut type is shown without highlight, with its icon at alpha 0.25, and a
                    // tip that offers to turn it back on.
                    bool on = !Coupe(types[i]);
                    UIButton b = boutonsTypes[i];
                    b.highlighted = on;
                    // Icône pâlie quand le type est coupé.
                    Transform image = b.transform.Find("image");
                    Image icone = (image == null) ? null : image.GetComponent<Image>();
                    if (icone != null) icone.color = new Color(1, 1, 1, on ? 1f : 0.25f);
                    b.tips.tipTitle = NomType(i);
                    b.tips.tipText = on ? Rapport.T("Annonces dites. Clic : les couper.") : Rapport.T("Annonces coupées. Clic : les remettre.");
                }
                // The warning row is shown only while the game's broadcastWarningVolume is above
                // 0.
                avertissement.gameObject.SetActive(DSPGame.globalOption.broadcastWarningVolume > 0f);
            }
            finally { chargement = false; }
        }
    }
}
