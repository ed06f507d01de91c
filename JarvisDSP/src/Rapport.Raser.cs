/*
 * Dismantles the player's base on the current planet, puts the leftovers away and reports the
 * result, and also dumps the Unity UI tree as text. Raser checks the planet and stores a first
 * pending action, proposition, together with propositionPour and propositionFin. RaserConfirmer
 * re-checks the planet and stores a second action. Only that second action runs RaserMaintenant,
 * which lists the targets with ARaser, orders them with Trier and Temps, dismantles them, then
 * hands the new trash and surplus inventory to RangerDechets and Completer. RaserBilan reads what
 * is still on the ground, and ArbreUI with its helpers walks Transform hierarchies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        /// <summary>
        /// Uses the string returned by T(fr) as the format template for the values. Only a
        /// FormatException is caught, so the French text itself must have placeholders that match
        /// the values passed in.
        /// </summary>
        internal static string T(string fr, params object[] valeurs)
        {
            var modele = T(fr);
            try { return string.Format(modele, valeurs); }
            // Un catalogue étranger peut disposer les emplacements autrement :
            // on retombe alors sur le français.
            catch (FormatException) { return string.Format(fr, valeurs); }
        }

        // Dump de l'arbre d'interface : le nom et la place de chaque élément,
        // pour viser un clic ou vérifier qu'un panneau est au bon endroit.
        //   /ui                      la fenêtre d'options
        //   /ui?chemin=/Hint/Manual  ce chemin, p. ex. UI Root/Game Menu/Hint/Manual
        //   /ui?actifs=0             aussi les éléments cachés
        //   /ui?textes=1             les textes affichés plutôt que l'arbre
        internal static string ArbreUI(string chemin, int profondeur)
        { return ArbreUI(chemin, profondeur, "", false, false, false); }

        /// <summary>
        /// There are three ways to choose the root: the fenetres flag returns the list of open
        /// windows, a non-empty type starts from a behaviour of that type, and otherwise the root
        /// is the options window, or UI Root when there is none. The textes flag prints the visible
        /// texts instead of the tree.
        /// </summary>
        internal static string ArbreUI(string chemin, int profondeur, string type, bool fenetres, bool actifs, bool textes)
        {
            // « ui?type=... » part de la fenêtre de ce type (la visible d'abord)
            // au lieu de deviner son chemin.
            if ((UIRoot.instance == null)) return "Pas d'interface";
            // La liste des fenêtres ouvertes donne les types à viser.
            if (fenetres) return FenetresOuvertes();
            Transform racine;
            if ((type != ""))
            {
                var portees = GameObject.FindObjectsOfType<ManualBehaviour>();
                // The type name is compared without regard to case. Sorting by activeInHierarchy
                // in descending order puts the active matches before the inactive ones, so a
                // visible instance is chosen when one exists.
                var portee = portees.Where(x => ((x != null) && (x.GetType().Name.Equals(type, StringComparison.OrdinalIgnoreCase)))).OrderByDescending(x => x.gameObject.activeInHierarchy).FirstOrDefault();
                if ((portee == null)) return (("Introuvable : type " + type) + " (voir /ui?fenetres=1)");
                racine = portee.transform;
            }
            else
            {
                // The options window can be missing, and UI Root is then used as the root.
                var optionWindow = UIRoot.instance.optionWindow;
                racine = ((optionWindow != null) ? optionWindow.transform : UIRoot.instance.transform);
            }
            // Un chemin introuvable depuis la racine est retenté depuis UI Root.
            var cible = ((chemin == "") ? racine : racine.Find(chemin));
            // A path copied from a dump starts with "UI Root/", and Find on UI Root is relative to
            // it. The first 8 characters, exactly that prefix, are removed before retrying.
            if ((cible == null) && (chemin != ""))
            {
                cible = UIRoot.instance.transform.Find(chemin.StartsWith("UI Root/") ? chemin.Substring(8) : chemin);
            }
            if ((cible == null)) return ("Introuvable : " + chemin);
            // The header gives the full path of the target and flags it when it or one of its
            // parents is inactive. The dump is still produced for a hidden target.
            var sb = new StringBuilder((("UI " + Chemin(cible)) + (cible.gameObject.activeInHierarchy ? "" : " [fermée ou cachée]")) + "\n");
            if (textes) EcrireTextes(sb, cible); else Ecrire(sb, cible, 0, profondeur, actifs);
            return sb.ToString();
        }

        // Les fenêtres ouvertes à cet instant, avec leur chemin.
        static string FenetresOuvertes()
        {
            // The header reminds the user how to read the texts of one of the listed types.
            var sb = new StringBuilder("FENÊTRES OUVERTES (pour lire : /ui?type=<type>&textes=1)\n");
            foreach (var b in GameObject.FindObjectsOfType<ManualBehaviour>())
            {
                // Only behaviours that are active in the hierarchy are listed, so closed windows
                // never appear.
                if ((b == null) || (!b.gameObject.activeInHierarchy)) continue;
                var nom = b.GetType().Name;
                // The name filter keeps only types whose names start with "UI" and then look like
                // a window, panel, editor or dialog.
                if (!nom.StartsWith("UI")) continue;
                // Seules les fenêtres, panneaux, éditeurs et dialogues.
                if (!(nom.EndsWith("Window") || nom.EndsWith("Panel") || nom.EndsWith("Editor") || nom.EndsWith("Dialog") || nom.Contains("Editor"))) continue;
                sb.Append("- ").Append(nom).Append(" : ").Append(Chemin(b.transform)).Append('\n');
            }
            return sb.ToString();
        }

        // /ui?textes=1 : les textes affichés, éléments visibles seulement.
        static void EcrireTextes(StringBuilder b, Transform t)
        {
            // An inactive element ends the walk for its whole subtree, because its children cannot
            // be on screen.
            if (!t.gameObject.activeInHierarchy) return;
            var txt = t.GetComponent<Text>();
            // Disabled or blank Text components are skipped. Line breaks become spaces so that
            // each text takes exactly one output line.
            if ((txt != null) && (txt.enabled) && (txt.text.Trim() != "")) b.Append(t.name).Append(" : ").Append(txt.text.Replace('\n', ' ')).Append('\n');
            for (var i = 0; i < t.childCount; i++) EcrireTextes(b, t.GetChild(i));
        }

        /// <summary>
        /// Builds the path by recursion from the root down. A Manual object under Hint, under Game
        /// Menu, under UI Root gives "UI Root/Game Menu/Hint/Manual".
        /// </summary>
        static string Chemin(Transform t)
        {
            // Le chemin complet a, lui, la forme qu'attend Transform.Find.
            return ((t.parent == null) ? t.name : (Chemin(t.parent) + "/" + t.name));
        }

        /// <summary>
        /// Writes one line for t and then recurses into its children. niveau is the current depth
        /// and max is the deepest level printed. With max 2, the root, its children and its
        /// grandchildren are written.
        /// </summary>
        static void Ecrire(StringBuilder b, Transform t, int niveau, int max, bool actifs)
        {
            // Each level is indented by two spaces, so the depth can be read from the indentation.
            b.Append(new string(' ', (niveau * 2)));
            b.Append(t.name);
            // The activeSelf flag marks only the element's own switch. A child of a hidden parent
            // is therefore not marked.
            if (!t.gameObject.activeSelf) b.Append(" [inactif]");
            var rect = t as RectTransform;
            // The anchored position and the size delta are rounded to whole units. Only
            // RectTransforms have them.
            if ((rect != null)) b.Append(" pos=").Append(rect.anchoredPosition.x.ToString("0")).Append(',').Append(rect.anchoredPosition.y.ToString("0")).Append(" taille=").Append(rect.sizeDelta.x.ToString("0")).Append('x').Append(rect.sizeDelta.y.ToString("0"));
            // Every component type is listed except the Transform and the CanvasRenderer. Null
            // entries are filtered out first.
            var composants = t.GetComponents<Component>().Where(c => ((c != null) && (!(c is Transform)) && (c.GetType().Name != "CanvasRenderer"))).Select(c => c.GetType().Name).ToArray();
            if ((composants.Length > 0)) b.Append(" {").Append(string.Join(",", composants)).Append('}');
            var txt = t.GetComponent<Text>();
            // Texts longer than 40 characters are cut to 40 and followed by an ellipsis.
            if ((txt != null)) b.Append(" « ").Append(((txt.text.Length > 40) ? (txt.text.Substring(0, 40) + "…") : txt.text)).Append(" »");
            // The child count is printed even at the depth limit, which shows where branches were
            // cut off.
            b.Append(" (").Append(t.childCount).Append(")\n");
            // Stopping here, after the line is written, means the element at depth max appears but
            // its children do not.
            if (niveau >= max) return;
            for (var i = 0; i < t.childCount; i++)
            {
                // When actifs is true, children that are switched off are skipped, together with
                // their whole subtrees.
                if ((actifs && (!t.GetChild(i).gameObject.activeSelf))) continue;
                Ecrire(b, t.GetChild(i), (niveau + 1), max, actifs);
            }
        }

        // Ce qu'il y a à démonter : les stations (hors collecteurs de filons),
        // entrepôts et réservoirs non vides sont gardés et comptés à part ;
        // les fantômes (bâtiments pas encore construits) viennent en négatif.
        static List<int> ARaser(PlanetFactory f, out int stations, out int fantomes)
        {
            var l = new List<int>();
            stations = fantomes = 0;
            // Slots run from 1 up to entityCursor. A slot counts as live only when its stored id
            // equals its index, and the check on the next line skips freed slots.
            for (var id = 1; id < f.entityCursor; id++)
            {
                if (!(f.entityPool[id].id == id)) continue;
                var objet = LDB.items.Select(f.entityPool[id].protoId);
                // Entities whose item proto is unknown or not buildable are never listed.
                if ((objet == null) || (!objet.CanBuild)) continue;
                var vers = f.entityPool[id].stationId;
                // A station index is trusted only when it is below stationCursor and points to a
                // non-null entry. Vein collectors are not kept as stations, so they get
                // dismantled.
                if ((vers > 0) && (f.transport != null) && (vers < f.transport.stationCursor) && ((f.transport.stationPool[vers] != null)) && (!(f.transport.stationPool[vers].isVeinCollector))) { stations++; continue; }
                var rangee = f.entityPool[id].storageId;
                // The same bounds check applies to storage. A storage that holds anything is kept
                // and counted in stations.
                if ((rangee > 0) && ((f.factoryStorage != null)) && (rangee < f.factoryStorage.storageCursor) && ((f.factoryStorage.storagePool[rangee] != null)) && (!(f.factoryStorage.storagePool[rangee].isEmpty))) { stations++; continue; }
                var enReserve = f.entityPool[id].tankId;
                // A tank that still holds fluid is kept in the same way.
                if ((enReserve > 0) && ((f.factoryStorage != null)) && (enReserve < f.factoryStorage.tankCursor) && (f.factoryStorage.tankPool[enReserve].fluidCount > 0)) { stations++; continue; }
                // Entrepôt ou réservoir vide : gardé aussi si ce qui est posé
                // dessus n'est pas vide.
                if (((rangee > 0) || (enReserve > 0)) && (PleinDessus(f, id))) { stations++; continue; }
                l.Add(id);
            }
            // Prebuilds are added as negative ids, so -i stands for prebuildPool[i]. Every live
            // prebuild is listed and also counted in fantomes.
            for (var i = 1; i < f.prebuildCursor; i++)
                if (f.prebuildPool[i].id == i) { l.Add(-i); fantomes++; }
            return l;
        }

        // L'ordre de démontage : fantômes, bandes, trieuses, extracteurs et
        // générateurs solaires d'abord, puis les machines, puis entrepôts et
        // réservoirs, et en dernier le réseau électrique et la défense.
        static int Temps(PlanetFactory f, int id)
        {
            if (id < 0) return 0;                              // les fantômes d'abord
            var d = f.entityPool[id];
            // The power network, power exchangers, turrets, field generators, battle bases and
            // beacons are checked first. An entity that also has a belt or storage part still goes
            // in the last group, 3.
            if ((d.powerNodeId > 0) || (d.powerAccId > 0) || (d.powerExcId > 0) || (d.turretId > 0) || (d.fieldGenId > 0) || (d.battleBaseId > 0) || (d.beaconId > 0)) return 3;
            // Un générateur non photovoltaïque part avec le réseau électrique.
            if ((d.powerGenId > 0) && (!(f.powerSystem.genPool[d.powerGenId].photovoltaic))) return 3;
            // A generator reaches this test only when it is photovoltaic, because the other
            // generators already returned 3.
            if ((d.beltId > 0) || (d.inserterId > 0) || (d.splitterId > 0) || (d.monitorId > 0) || (d.pilerId > 0) || (d.minerId > 0) || (d.spraycoaterId > 0) || (d.powerGenId > 0)) return 0;
            // Storages and tanks go just before the last group, 3. Group 1 holds everything else:
            // the machines.
            if ((d.storageId > 0) || (d.tankId > 0)) return 2;
            return 1;
        }

        /// <summary>
        /// Sorts the list in place by Temps group, then by protoId, then by id, so buildings of the
        /// same kind are dismantled together.
        /// </summary>
        static void Trier(PlanetFactory f, List<int> l)
        {
            var cle = new Dictionary<int, long>();
            foreach (var id in l)
            {
                var p = ((id > 0) ? f.entityPool[id].protoId : f.prebuildPool[-id].protoId);
                // The key packs the Temps group into bits 40 and up, the protoId into bits 24 to
                // 39 and the low 24 bits of the id below that. For example, group 1 with protoId p
                // and id 7 gives (1<<40)|(p<<24)|7, which sorts after every key in group 0.
                cle[id] = ((((long)Temps(f, id)) << 40) | (((long)p) << 24) | ((long)id & 0xFFFFFF));
            }
            // The keys are computed once, before sorting, so the comparer never calls Temps again.
            l.Sort((a, b) => cle[a].CompareTo(cle[b]));
        }

        // /raser : démonter la colonie de la planète courante. Confirmation
        // d'abord : on ne rase pas sur un simple « /raser ».
        internal static string Raser(bool evacuer)
        {
            // The player must be on the surface, not sailing, and the planet must have a factory.
            var p = GameMain.localPlanet; var j = GameMain.mainPlayer;
            if ((p == null) || (p.factory == null) || (j == null) || (j.sailing)) return T("Pose-toi sur la planète d'abord.");
            int protegees, nFantomes;
            var cibles = ARaser(p.factory, out protegees, out nFantomes);
            // Évacuer sans rien à démonter : on attend que les stations
            // temporaires se soient vidées.
            int pleins = (evacuer && cibles.Count == 0) ? RemplissageTemporaires(p) : -1;
            // pleins stays at -1 unless the player is evacuating with nothing to dismantle, so the
            // fill check above 50 only applies in that case.
            if (pleins > 50) return T("Tes stations temporaires sont encore pleines à {0} % : attends que les vaisseaux les vident avant de relancer.", pleins);
            if ((cibles.Count == 0) && (!evacuer)) return T("Rien à démonter sur {0}.", p.displayName);
            // The pending action is bound to the current game data and expires 40 seconds from
            // now. Running it only asks the second question.
            propositionPour = GameMain.data;
            propositionFin = DateTime.Now.AddSeconds(40);
            proposition = () => RaserConfirmer(p, evacuer);
            // The number of buildings excludes the prebuilds, which are reported separately. The
            // evacuation wording is added only when evacuer is true.
            if (evacuer) return T("{0} : {1} bâtiments à démonter, dont {2} fantômes ; {3} stations, entrepôts et réservoirs non vides gardés.", p.displayName, N(cibles.Count - nFantomes), N(nFantomes), protegees) + " " + T("Puis j'évacue : les ressources rangées sur la planète partent dans des stations temporaires, les demandées d'abord. J'évacue ?");
            return T("{0} : {1} bâtiments à démonter, dont {2} fantômes ; {3} stations, entrepôts et réservoirs non vides gardés.", p.displayName, N(cibles.Count - nFantomes), N(nFantomes), protegees) + " " + T("Tout va dans ton inventaire ; ce qui ne rentre pas va dans des entrepôts à côté de toi. Je rase ?");
        }

        // On ne démonte pas une planète qu'on quitte entre la question et la réponse.
        static string RaserConfirmer(PlanetData p, bool evacuer)
        {
            // The planet is checked again, because the player may have moved while the question
            // was open.
            var j = GameMain.mainPlayer;
            if ((GameMain.localPlanet != p) || (p.factory == null) || (j == null) || (j.sailing)) return T("Tu as quitté la planète. Rien n'est démonté.");
            // Une deuxième confirmation : la rase ne part qu'au second oui.
            propositionPour = GameMain.data; propositionFin = DateTime.Now.AddSeconds(40);
            // The action first takes a snapshot of the inventory in sac and then dismantles. An
            // evacuation error is logged without losing the dismantling report. The report is
            // stored in dernierBilan, recorded with Historique and returned.
            proposition = () => { var sac = Inventaire(GameMain.mainPlayer); dernierBilan = RaserMaintenant(p, sac); if (evacuer) { try { dernierBilan = (dernierBilan + (" " + Evacuer(p, GameMain.mainPlayer, sac))); } catch (Exception e) { UnityEngine.Debug.LogError(("Jarvis, évacuer : " + e)); } } Historique.Commande("jarvis", "/raser (bilan)", dernierBilan); return dernierBilan; };
            // This is the question for the second confirmation. Nothing has been dismantled yet.
            return T("Sûr ? Tout sera démonté sur {0}, sauf les stations logistiques et le pod de départ. Pas de retour en arrière. Je rase vraiment ?", p.displayName);
        }

        // Le compte rendu du dernier démontage, et ce qui reste au sol de la
        // planète courante : « /raser bilan ».
        internal static string RaserBilan()
        {
            // Without any earlier dismantling, the report starts with a notice that none has run
            // since launch. It still goes on to describe the current ground when the player is on
            // a planet with a factory.
            var bilan = dernierBilan ?? T("Pas encore de démontage depuis le lancement du jeu.");
            var planète = GameMain.localPlanet;
            if ((planète == null) || (planète.factory == null)) return bilan;
            // The trash container is global to the game, which is why each entry is filtered by
            // planet id below.
            var dechets = GameMain.data.trashSystem.container;
            var restes = new Dictionary<int, long>(); long total = 0;
            for (int i = 0; i < dechets.trashCursor; i++)
            {
                var obj = dechets.trashObjPool[i];
                // Empty or zero-count entries in the trash pool are ignored.
                if ((obj.item <= 0) || (obj.count <= 0)) continue;
                var d = dechets.trashDataPool[i];
                // Seulement les déchets près de la planète courante ou posés dessus.
                if ((d.nearPlanetId != planète.id) && (d.landPlanetId != planète.id)) continue;
                // Counts are summed per item id into a long, so large piles do not overflow an
                // int.
                long k; restes.TryGetValue(obj.item, out k); restes[obj.item] = k + obj.count; total += obj.count;
            }
            bilan += "\n" + T("Au sol sur {0} : {1} objets, {2} sortes.", planète.displayName, N(total), restes.Count);
            // The totals are sorted by count in descending order, and only the first 8 are printed
            // below.
            var liste = new List<KeyValuePair<int, long>>(restes); liste.Sort((a, b) => b.Value.CompareTo(a.Value));
            // An item id with no proto is printed as its number.
            for (int i = 0; (i < liste.Count) && (i < 8); i++) { var objet = LDB.items.Select(liste[i].Key); bilan += "\n  - " + ((objet != null) ? objet.name : liste[i].Key.ToString()) + " : " + N(liste[i].Value); }
            // Les entrepôts de la planète et leurs cases libres.
            int entrepots = 0, cases = 0, libres = 0;
            var f = planète.factory;
            for (int i = 1; i < f.entityCursor; i++)
            {
                // Only live entities that have storage are looked at, and among them only the two
                // Entrepot protos.
                if (!(f.entityPool[i].id == i) || (f.entityPool[i].storageId <= 0)) continue;
                int p = f.entityPool[i].protoId;
                if ((p != Entrepot) && (p != EntrepotMk1)) continue;
                var store = f.factoryStorage.storagePool[f.entityPool[i].storageId];
                if ((store == null)) continue;
                entrepots++;
                cases += store.size;
                // A grid slot counts as free when its itemId is 0.
                for (int s = 0; s < store.size; s++) if (store.grids[s].itemId == 0) libres++;
            }
            bilan += "\n" + T("Entrepôts sur {0} : {1}, {2} cases libres sur {3}.", planète.displayName, entrepots, N(libres), N(cases));
            return bilan;
        }

        // Démonter, dans l'ordre de Trier, ce que ARaser liste, et s'arrêter
        // dès que l'inventaire et les entrepôts ne peuvent plus rien recevoir.
        // Les déchets nés du démontage sont ensuite rangés.
        static string RaserMaintenant(PlanetData p, Dictionary<int, int> sac)
        {
            var j = GameMain.mainPlayer;
            // The planet is checked once more when the second yes arrives.
            if ((GameMain.localPlanet != p) || (p.factory == null) || (j.sailing)) return T("Tu as quitté la planète. Rien n'est démonté.");
            var construction = j.controller.actionBuild;
            int garde, fantomes;
            // The targets are listed again at this point, since the factory may have changed since
            // the question was asked.
            var ordre = ARaser(p.factory, out garde, out fantomes);
            Trier(p.factory, ordre);
            // Les déchets déjà au sol avant le démontage ne sont pas rangés.
            var dechets = GameMain.data.trashSystem.container;
            // The indices of trash already present are recorded so that RangerDechets only puts
            // away the trash this run creates.
            var avant = new HashSet<int>();
            for (int i = 0; i < dechets.trashCursor; i++) if (dechets.trashObjPool[i].item > 0) avant.Add(i);
            var démontés = 0;
            var compteur = new Compteur(dechets, avant);
            var plein = false;
            foreach (var id in ordre)
            {
                // An id that is no longer live is skipped. The test uses the entity pool for
                // positive ids and the prebuild pool for negative ids.
                if ((id > 0) ? (p.factory.entityPool[id].id != id) : (p.factory.prebuildPool[-id].id != -id)) continue;
                var reservoir = (id > 0) ? p.factory.entityPool[id].tankId : 0;
                // Before dismantling a tank that holds fluid, compteur.Manque is asked about that
                // fluid and amount. When it returns true, the loop stops and the tank is left
                // standing.
                if ((reservoir > 0) && (p.factory.factoryStorage.tankPool[reservoir].fluidCount > 0) && (compteur.Manque(j, p.factory.factoryStorage.tankPool[reservoir].fluidId, p.factory.factoryStorage.tankPool[reservoir].fluidCount))) { plein = true; break; }
                var fait = false;
                // An exception during dismantling counts as a failed dismantle, and the loop goes
                // on.
                try { fait = construction.DoDismantleObject(id); }
                catch (Exception) { fait = false; }
                if (fait) démontés++;
                // After each attempt, Manque is asked with no extra item. Its answer stops the
                // whole run, and later targets are left untouched.
                if (compteur.Manque(j, 0, 0L)) { plein = true; break; }
            }
            // Listing again counts whatever is still standing, whether it was skipped, failed or
            // left because space ran out.
            var restent = ARaser(p.factory, out garde, out fantomes).Count;
            var s = T("{0} bâtiments démontés sur {1}.", N(démontés), p.displayName);
            if (plein) s += " " + T("Je m'arrête : plus de place dans ton inventaire ni dans tes entrepôts. {0} bâtiments restent.", N(restent));
            else if (restent > 0) s += " " + T("{0} n'ont pas pu l'être.", N(restent));
            // A failure while putting trash away is logged, and the report of what was dismantled
            // is kept.
            try { s += RangerDechets(p, j, dechets, avant, sac); }
            catch (Exception e) { UnityEngine.Debug.LogError("Jarvis, rase : rangement des déchets : " + e); }
            return s;
        }

        /// <summary>
        /// Takes the fluid capacity from the Reservoir item's prefab. When the proto, its prefab or
        /// the capacity is missing, it uses 10000.
        /// </summary>
        static int CapaciteReservoir()
        {
            var objet = LDB.items.Select(Reservoir);
            if ((objet != null) && (objet.prefabDesc != null) && (objet.prefabDesc.fluidStorageCount > 0)) return objet.prefabDesc.fluidStorageCount;
            return 10000;
        }

        /// <summary>
        /// An item id with no proto is treated as not fluid.
        /// </summary>
        static bool Fluide(int objet)
        {
            var proto = LDB.items.Select(objet);
            return (proto != null) && proto.IsFluid;
        }

        /// <summary>
        /// Returns the storage grid size, columns times rows, so a 10 by 3 grid gives 30. An
        /// unknown proto or a missing prefab gives 0.
        /// </summary>
        static int Cases(int entrepot)
        {
            var objet = LDB.items.Select(entrepot);
            if ((objet != null) && (objet.prefabDesc != null)) return objet.prefabDesc.storageCol * objet.prefabDesc.storageRow;
            return 0;
        }

        // Ranger les déchets laissés par ce démontage : d'abord dans les
        // stations de la planète qui ont déjà l'objet, les fluides dans des
        // réservoirs posés, le reste dans des entrepôts posés à côté du joueur.
        // Les objets non constructibles entrés dans l'inventaire pendant le
        // démontage sont repris et rangés de même ; ce qui ne trouve pas de
        // place retourne à l'inventaire ou reste au sol.
        static string RangerDechets(PlanetData p, Player j, TrashContainer dechets, HashSet<int> avant, Dictionary<int, int> sac)
        {
            // Each entry is {item, count, inc, trash index}. Only trash created after the snapshot
            // in avant is taken.
            var liste = new List<int[]>();
            for (int i = 0; i < dechets.trashCursor; i++)
            {
                var o = dechets.trashObjPool[i];
                if ((o.item <= 0) || (o.count <= 0) || (avant.Contains(i))) continue;
                liste.Add(new[] { o.item, o.count, o.inc, i });
            }
            if ((sac != null))
                foreach (var kv in Inventaire(j))
                {
                    // A missing key leaves av at 0, so an item that was absent from the snapshot
                    // counts entirely as new.
                    int av; sac.TryGetValue(kv.Key, out av);
                    var objet = LDB.items.Select(kv.Key);
                    // Only the increase since the snapshot is taken, and only for items that are
                    // not buildable. Buildings that were picked up stay in the inventory.
                    if ((kv.Value <= av) || (objet == null) || (objet.CanBuild)) continue;
                    int retiré;
                    // What is actually removed can be less than asked for. The entry is stored
                    // with -1 instead of a trash index to mark that it came from the inventory.
                    var repris = j.package.TakeItem(kv.Key, kv.Value - av, out retiré);
                    if (repris > 0) liste.Add(new[] { kv.Key, repris, retiré, -1 });
                }
            // When there is nothing new, the method returns an empty string and places no
            // container.
            if ((liste.Count == 0)) return "";
            // Entrepôts et réservoirs en dernier ; sinon par objet, puis dans
            // l'ordre du sol.
            liste.Sort((a, b) => ((((((a[0] == Entrepot) || (a[0] == EntrepotMk1)) || (a[0] == Reservoir)) ? 1 : 0)).CompareTo((((((b[0] == Entrepot) || (b[0] == EntrepotMk1)) || (b[0] == Reservoir)) ? 1 : 0))) == 0 ? (a[0] == b[0] ? a[3].CompareTo(b[3]) : a[0].CompareTo(b[0])) : ((((((a[0] == Entrepot) || (a[0] == EntrepotMk1)) || (a[0] == Reservoir)) ? 1 : 0)).CompareTo((((((b[0] == Entrepot) || (b[0] == EntrepotMk1)) || (b[0] == Reservoir)) ? 1 : 0))))));
            // Containers are only placed as they are needed: Entrepot first, then EntrepotMk1.
            var colonnes = new Colonnes(p, j);
            var reserves = new Reservoirs(p, j);
            int restants = 0; long complétés = 0;
            StorageComponent colonne = null;
            // Each entry goes, in order, to the stations that already stock the item, then to
            // tanks if it is a fluid, then to placed containers.
            foreach (var d in liste)
            {
                int n = d[1], inc = d[2];
                // The difference between the count before and after Completer is what went into
                // stations.
                int total0 = n; Completer(p.factory, d[0], ref n, ref inc); complétés += total0 - n;
                if (Fluide(d[0])) reserves.Remplir(d[0], ref n, ref inc, liste);
                while (n > 0)
                {
                    // A new container is placed only after the current one is missing or full.
                    // When neither container kind can be placed, the loop gives up for this entry.
                    if (colonne == null) colonne = colonnes.Poser(Entrepot, liste) ?? colonnes.Poser(EntrepotMk1, liste);
                    if (colonne == null) break;
                    int v, retiré2 = colonne.AddItem(d[0], n, inc, out v, false);
                    // When AddItem takes nothing, the container is treated as full and the next
                    // turn of the loop places another one.
                    if (retiré2 <= 0) { colonne = null; continue; }
                    inc = v; n -= retiré2;
                }
                // Whatever is left from the inventory goes back to the inventory. Trash that was
                // fully stored is removed, and partly stored trash keeps its remaining count and
                // inc on the ground.
                if (d[3] < 0) { if (n > 0) { int resteInc; j.package.AddItem(d[0], n, inc, out resteInc, false); } }
                else if (n <= 0) GameMain.data.trashSystem.RemoveTrash(d[3]);
                else { dechets.trashObjPool[d[3]].count = n; dechets.trashObjPool[d[3]].inc = inc; restants += n; }
            }
            // The container count is always reported, even when it is zero.
            var s = " " + T("Ce qui ne rentrait pas dans ton inventaire est dans {0} entrepôts à côté de toi.", colonnes.Poses);
            if (reserves.Poses > 0) s += " " + T("Les fluides sont dans {0} réservoirs.", reserves.Poses);
            if (complétés > 0) s += " " + T("{0} objets ajoutés aux stations de la planète qui en avaient déjà.", N(complétés));
            if (restants > 0) s += " " + T("Il manque des entrepôts : {0} objets restent au sol.", N(restants));
            return s;
        }

        // La place libre pour cet objet dans les stations de la planète qui
        // le stockent déjà (hors collecteurs).
        static long Place(PlanetFactory f, int objet)
        {
            // Adds up the free space in every slot of a live, non-collector station that already
            // holds this item. Empty slots assigned to another item do not count.
            long a = 0;
            if (f.transport == null) return 0;
            for (var i = 1; i < f.transport.stationCursor; i++)
            {
                var st = f.transport.stationPool[i];
                // Vein collectors and other collectors are skipped, and so are freed slots where
                // the stored id does not match the index.
                if ((st == null) || (st.id != i) || (st.isVeinCollector) || (st.isCollector) || (st.storage == null)) continue;
                foreach (var it in st.storage)
                    if ((it.itemId == objet) && (it.count < it.max)) a += it.max - it.count;
            }
            return a;
        }

        // Verser l'objet dans les stations de la planète qui le stockent déjà,
        // avec sa part de pulvérisation.
        static void Completer(PlanetFactory f, int objet, ref int n, ref int inc)
        {
            // n and inc are passed by reference. What stays in them after the call is what could
            // not be placed in any station.
            if (f.transport == null || n <= 0) return;
            for (var i = 1; (i < f.transport.stationCursor) && (n > 0); i++)
            {
                var st = f.transport.stationPool[i];
                if ((st == null) || (st.id != i) || (st.isVeinCollector) || (st.isCollector) || (st.storage == null)) continue;
                for (var k = 0; (k < st.storage.Length) && (n > 0); k++)
                {
                    if ((st.storage[k].itemId != objet) || (st.storage[k].count >= st.storage[k].max)) continue;
                    var ajout = Math.Min(n, st.storage[k].max - st.storage[k].count);
                    // inc is split in proportion to the amount moved, rounded down. Moving 30 of
                    // n=100 with inc=400 adds 120 to the slot and leaves n=70 and inc=280, so the
                    // inc per item stays the same.
                    var inc1 = (int)((((long)inc) * ajout) / n);
                    st.storage[k].count += ajout; st.storage[k].inc += inc1;
                    n -= ajout; inc -= inc1;
                }
            }
        }

    }
}
