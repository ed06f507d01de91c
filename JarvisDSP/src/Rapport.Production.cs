/*
 * Per-item reports on the factories: production and consumption rates over a chosen window, what
 * blocks the machines and why, one item planet by planet, power per planet, and the stations'
 * slots with the alerts that the summary reads. Machines fills the machine counts of Objet from a
 * factory's assemblers and miners; a machine that lacks an input counts that input as awaited,
 * through Attendre, under the planet held in planeteLue. Each report starts with a heading line
 * and adds one "- " line per entry, like the other parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace JarvisDSP
{
    internal static partial class Rapport
    {
        /// <summary>L'objet de la table, créé au premier besoin avec son nom d'affichage.</summary>
        private static Objet Obtenir(Dictionary<int, Objet> g, int id)
        {
            Objet o;
            if (!g.TryGetValue(id, out o)) g[id] = o = new Objet { Id = id, Nom = NomObjet(id) };
            return o;
        }

        /// <summary>Le consommateur est branché sur un réseau qui reçoit du courant.</summary>
        private static bool Alimente(PowerSystem ps, int pcId)
        {
            // Callers read networkServes[consumerPool[pcId].networkId] once this holds, so a
            // missing consumer or network (id 0) is never powered.
            if (ps == null || pcId <= 0) return false;
            int n = ps.consumerPool[pcId].networkId;
            return n > 0 && ps.networkServes[n] > 0;
        }

        /// <summary>
        /// Les machines d'une planète : combien fabriquent chaque objet, combien tournent,
        /// manquent d'un ingrédient, sont pleines ou sans courant. Chaque ingrédient qui manque
        /// à une machine est attendu, sur cette planète.
        /// </summary>
        private static void Machines(PlanetFactory f, Dictionary<int, Objet> g)
        {
            planeteLue = NomPlanete(f);
            FactorySystem fs = f.factorySystem;
            if (fs == null) return;
            for (int i = 1; i < fs.assemblerCursor; i++)
            {
                AssemblerComponent a = fs.assemblerPool[i];
                if (a.id != i || a.recipeId <= 0) continue;
                RecipeProto r = LDB.recipes.Select(a.recipeId);
                if (r == null) continue;
                bool courant = Alimente(f.powerSystem, a.pcId);
                // A powered machine that does not run lacks the inputs served under the recipe's
                // count; with every input there, its output is full.
                List<int> manque = new List<int>();
                for (int k = 0; courant && !a.replicating && k < r.Items.Length; k++)
                    if (a.served[k] < r.ItemCounts[k]) manque.Add(r.Items[k]);
                foreach (int res in r.Results)
                {
                    Objet o = Obtenir(g, res);
                    o.Total++;
                    if (!courant) o.SansCourant++;
                    else if (a.replicating) o.Marche++;
                    else if (manque.Count > 0)
                    {
                        o.Manque++;
                        foreach (int m in manque) { int n; o.ManqueDe.TryGetValue(m, out n); o.ManqueDe[m] = n + 1; }
                    }
                    else { o.Plein++; Plus(o.PleinSur, planeteLue); }
                }
                foreach (int m in manque) Attendre(Obtenir(g, m));
            }
            // Les foreuses : même règle que Filon, pleine à 50 produits en attente.
            for (int i = 1; i < fs.minerCursor; i++)
            {
                MinerComponent m = fs.minerPool[i];
                if (m.id != i || m.veinCount <= 0 || m.veins == null) continue;
                Objet o = Obtenir(g, f.veinPool[m.veins[0]].productId);
                o.Total++;
                if (!Alimente(f.powerSystem, m.pcId)) o.SansCourant++;
                else if (m.productCount >= 50) { o.Plein++; Plus(o.PleinSur, planeteLue); }
                else o.Marche++;
            }
        }

        /// <summary>
        /// Débits par minute sur la fenêtre demandée (1, 10 ou 60 minutes) : produit, consommé,
        /// déficit et stock. Tri par déficit (le plus gros d'abord), par volume ou par nom.
        /// </summary>
        private static string Production(Dictionary<int, Objet> g, string duree, string tri, int max)
        {
            // An unknown window falls back to 10 minutes, an unknown sort to the deficit.
            int d, t = int.TryParse(duree, out d) ? Array.IndexOf(Durees, d) : -1;
            if (t < 0) t = 1;
            IEnumerable<Objet> actifs = g.Values.Where(o => o.Prod[t] > 0 || o.Cons[t] > 0);
            List<Objet> l = (tri == "nom" ? actifs.OrderBy(o => o.Nom)
                : tri == "volume" ? actifs.OrderByDescending(o => o.Prod[t] + o.Cons[t])
                : actifs.OrderBy(o => o.Prod[t] - o.Cons[t])).ToList();
            StringBuilder sb = new StringBuilder("PRODUCTION par minute, sur " + Durees[t] + " min\n");
            foreach (Objet o in l.Take(max))
            {
                sb.Append("- ").Append(T("{0} : produit {1}, consommé {2}", o.Nom, N(o.Prod[t]), N(o.Cons[t])));
                if (o.Cons[t] > o.Prod[t]) sb.Append(T(", DÉFICIT {0}", N(o.Cons[t] - o.Prod[t])));
                if (o.Stock > 0) sb.Append(T(", stock {0}", N(o.Stock)));
                sb.Append('\n');
            }
            if (l.Count > max) sb.Append(T("(+{0} autres)", l.Count - max)).Append('\n');
            if (l.Count == 0) sb.Append(T("rien de produit ni de consommé")).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Ce qui bloque les machines : l'ingrédient qu'elles attendent (avec la planète qui
        /// l'attend le plus et la cause, lue sur les machines qui le font), les machines pleines
        /// dont rien n'emporte la production, et celles sans courant.
        /// </summary>
        private static string Goulots(Dictionary<int, Objet> g, int max)
        {
            List<KeyValuePair<int, string>> l = new List<KeyValuePair<int, string>>();
            foreach (Objet o in g.Values)
            {
                if (o.Attendu > 0) l.Add(new KeyValuePair<int, string>(o.Attendu,
                    T("{0} : {1} machine(s) l'attendent, surtout sur {2} ; {3}", o.Nom, o.Attendu, Pire(o.AttenduSur), Cause(o))));
                if (o.Plein > 0) l.Add(new KeyValuePair<int, string>(o.Plein,
                    T("{0} : {1} machine(s) pleines, rien n'emporte ce qu'elles font, surtout sur {2}", o.Nom, o.Plein, Pire(o.PleinSur))));
                if (o.SansCourant > 0) l.Add(new KeyValuePair<int, string>(o.SansCourant,
                    T("{0} : {1} machine(s) sans courant", o.Nom, o.SansCourant)));
            }
            StringBuilder sb = new StringBuilder("GOULOTS (machines bloquées)\n");
            foreach (KeyValuePair<int, string> x in l.OrderByDescending(x => x.Key).Take(max)) sb.Append("- ").Append(x.Value).Append('\n');
            if (l.Count > max) sb.Append(T("(+{0} autres)", l.Count - max)).Append('\n');
            if (l.Count == 0) sb.Append(T("aucune machine bloquée")).Append('\n');
            return sb.ToString();
        }

        /// <summary>Pourquoi un objet attendu manque, d'après les machines qui le fabriquent.</summary>
        private static string Cause(Objet o)
        {
            if (o.Total == 0) return T("aucune machine n'en fabrique");
            if (o.SansCourant > 0) return T("{0} de ses {1} machine(s) sans courant", o.SansCourant, o.Total);
            if (o.Manque > 0) return T("ses machines manquent de {0}", NomObjet(o.ManqueDe.OrderByDescending(x => x.Value).First().Key));
            // Made somewhere with nowhere to put it, and awaited elsewhere: it does not travel.
            if (o.Plein > 0) return T("ses machines sont pleines sur {0} : il n'arrive pas jusque-là", Pire(o.PleinSur));
            if (o.Cons[1] > o.Prod[1]) return T("consommé plus vite que produit ({0} contre {1} par minute)", N(o.Cons[1]), N(o.Prod[1]));
            return T("pas assez de machines ({0} en marche)", o.Marche);
        }

        /// <summary>Un objet planète par planète : débits sur 10 minutes, stock, machines et attente.</summary>
        private static string DetailObjet(string nom)
        {
            if (nom == "") return "OBJET\n" + T("Préciser ?nom=");
            string erreur;
            int id = IdObjet(nom, out erreur);
            if (id == 0) return "OBJET\n" + erreur;
            // The whole galaxy first, reference speeds recomputed, then each planet alone on
            // those figures.
            List<PlanetFactory> usines = Usines("").ToList();
            Objet tout;
            StringBuilder sb = new StringBuilder("OBJET " + NomObjet(id) + "\n");
            if (!Analyser(usines, true).TryGetValue(id, out tout)) return sb.Append(T("Ni produit, ni consommé, ni stocké nulle part")).Append('\n').ToString();
            sb.Append(T("En tout : produit {0}, consommé {1} par minute, prévu {2}, stock {3}", N(tout.Prod[1]), N(tout.Cons[1]), N(tout.RefProd), N(tout.Stock))).Append('\n');
            foreach (PlanetFactory f in usines)
            {
                Objet o;
                if (!Analyser(new List<PlanetFactory> { f }, false).TryGetValue(id, out o)) continue;
                sb.Append("- ").Append(T("{0} : produit {1}, consommé {2}, stock {3}", NomPlanete(f), N(o.Prod[1]), N(o.Cons[1]), N(o.Stock)));
                if (o.Total > 0) sb.Append(T(", {0} machine(s) : {1} en marche, {2} en manque, {3} pleines, {4} sans courant", o.Total, o.Marche, o.Manque, o.Plein, o.SansCourant));
                if (o.Attendu > 0) sb.Append(T(", {0} machine(s) l'attendent", o.Attendu));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Le courant de chaque planète : demande, capacité et part servie du réseau le moins
        /// servi. Sans le détail, seules les planètes qui en manquent sont nommées.
        /// </summary>
        private static string Energie(string planete, bool detail)
        {
            StringBuilder sb = new StringBuilder("ÉNERGIE\n");
            int planetes = 0, manques = 0;
            foreach (PlanetFactory f in Usines(planete))
            {
                PowerSystem ps = f.powerSystem;
                if (ps == null) continue;
                // Same figures as the journal's energie rows in Instantane.
                double besoin = 0, capacite = 0, servi = 1;
                int reseaux = 0;
                for (int i = 1; i < ps.netCursor; i++)
                {
                    PowerNetwork n = ps.netPool[i];
                    if (n == null || n.id != i) continue;
                    reseaux++;
                    besoin += n.energyRequired * 60;
                    capacite += (n.energyCapacity + n.energyExchangedOutputTotal) * 60;
                    if (n.energyRequired > 0) servi = Math.Min(servi, ps.networkServes[i]);
                }
                if (reseaux == 0) continue;
                planetes++;
                if (servi < 1) manques++;
                if (detail || servi < 1)
                    sb.Append("- ").Append(T("{0} : demande {1}, capacité {2}, servi à {3}", NomPlanete(f), W(besoin), W(capacite), Pct(servi)))
                      .Append(servi < 1 ? T(", MANQUE DE COURANT") : "").Append('\n');
            }
            if (planetes == 0) sb.Append(planete == "" ? T("aucun réseau électrique") : T("Aucune planète exploitée avec du courant ne correspond à « {0} »", planete)).Append('\n');
            else if (manques == 0 && !detail) sb.Append(T("courant suffisant sur {0} planète(s)", planetes)).Append('\n');
            return sb.ToString();
        }

        /// <summary>Ce qu'une case de station a d'anormal : demandée et vide, offerte et pleine.</summary>
        private static string Alerte(StationStore e)
        {
            bool demande = e.localLogic == ELogisticStorage.Demand || e.remoteLogic == ELogisticStorage.Demand;
            if (demande && e.count <= 0) return T("demandé, VIDE");
            if (!demande && e.max > 0 && e.count >= e.max) return T("offert, PLEIN");
            return "";
        }

        /// <summary>Offre, demande ou stock, pour la logistique locale et l'interstellaire.</summary>
        private static string Sens(ELogisticStorage l)
        {
            return l == ELogisticStorage.Supply ? T("offre") : l == ELogisticStorage.Demand ? T("demande") : T("stock");
        }

        /// <summary>
        /// Les cases des stations dont le nom d'objet contient celui demandé, les anormales
        /// d'abord : quantité sur le maximum, sens local et interstellaire.
        /// </summary>
        private static string Stations(string objet, string planete, int max)
        {
            List<KeyValuePair<string, string>> l = new List<KeyValuePair<string, string>>();
            foreach (PlanetFactory f in Usines(planete))
                foreach (StationComponent s in StationsDe(f))
                    foreach (StationStore e in s.storage)
                        if (e.itemId > 0 && Contient(NomObjet(e.itemId), objet))
                            l.Add(new KeyValuePair<string, string>(Alerte(e), T("{0}, station {1} : {2} {3}/{4}, {5}", NomPlanete(f), s.id, NomObjet(e.itemId), N(e.count), N(e.max),
                                s.isStellar ? T("local {0}, interstellaire {1}", Sens(e.localLogic), Sens(e.remoteLogic)) : Sens(e.localLogic))));
            StringBuilder sb = new StringBuilder("STATIONS\n");
            foreach (KeyValuePair<string, string> x in l.OrderBy(x => x.Key == "").Take(max))
                sb.Append("- ").Append(x.Value).Append(x.Key != "" ? ", " + x.Key : "").Append('\n');
            if (l.Count > max) sb.Append(T("(+{0} autres)", l.Count - max)).Append('\n');
            if (l.Count == 0) sb.Append(T("Aucune case de station ne correspond")).Append('\n');
            return sb.ToString();
        }

        /// <summary>Pour le résumé : les cases de station demandées et vides, ou offertes et pleines.</summary>
        private static string AlertesStations(string planete)
        {
            List<string> l = new List<string>();
            foreach (PlanetFactory f in Usines(planete))
                foreach (StationComponent s in StationsDe(f))
                    foreach (StationStore e in s.storage)
                        if (e.itemId > 0 && Alerte(e) != "")
                            l.Add(T("{0}, station {1} : {2} {3}", NomPlanete(f), s.id, NomObjet(e.itemId), Alerte(e)));
            StringBuilder sb = new StringBuilder("STATIONS\n");
            foreach (string x in l.Take(10)) sb.Append("- ").Append(x).Append('\n');
            if (l.Count > 10) sb.Append(T("(+{0} autres)", l.Count - 10)).Append('\n');
            if (l.Count == 0) sb.Append(T("rien à signaler")).Append('\n');
            return sb.ToString();
        }
    }
}
