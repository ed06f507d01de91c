/*
 * Reads the player's mecha armour design and the game's armour configuration, and answers one text
 * command per call through Lire. Lire checks its arguments in a fixed order: creer, guide,
 * peindre, etapes, ouvrir/charger, and otherwise builds a full report. Every write goes to a new
 * .mecha file made from a serialised copy of the editor's design, so the design in the editor and
 * the applied design are never changed. Game figures come from CalculateProperty, and Os and Hp
 * recompute the same formulas so that bones can be ranked and upgrades costed one at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace JarvisDSP
{
    // LE CORTEX DU MÉCHA
    // Le jeu 0.10.35 : Résistance (= points de vie) et Consommation viennent du calcul de
    // MechaAppearance.CalculateProperty ; les autres propriétés d'un design n'affectent rien.
    // Structure : customArmor.materials[8] = 8 emplacements, chacun leur matériau (protoId) ;
    // boneArmors[] = l'armure de chaque os, voxels = [forme, palette] en paires, forme 0 vide,
    // 1 cube plein, autre demi-cube ; matIds[palette] = emplacement. partHideMask cache les
    // pièces d'origine (chacune retire sa part des 1500 hp / 2000 kg de base).
    // Calcul par os (os caché ignoré) : n = cubes (demi = 0,5) ; D = somme des solidités ; W = somme
    // des densités ; V = volume de la boîte par défaut de l'os. Remplissage r = n / V / 1,5 : jusqu'à
    // r = 1 chaque cube compte en entier, au-delà l'os rapporte D*(ln(ln r + 1)+1) / r — les cubes en
    // trop ne servent presque à rien. Apport de l'os = D * facteur * multiplicateur de l'os (certains
    // os valent plus) ; poids += W * taille_cube³ / 1 000 000.
    // Total : x = (somme des apports / 22 + hp de base) / 2500 ; si x > 1 : x = ln x + 1 ;
    // résistance = 2500 * x (hp). => doubler les solidités n'ajoute qu'environ +1733 hp.
    // Consommation : c = poids / 2000 * 0,5 + 0,5 ; si c > 1 : c = ln(ln c + 1) + 1.
    // Coût : chaque cube (même demi) coûte son objet de matériau ; arrondi par emplacement.
    // Fichiers : <dossier du jeu>/Icarus/Mecha (livrés avec le jeu) et ~/Documents/Dyson Sphere Program/Customize/
    // Mecha (GameConfig.mechaFolder). Le joueur applique : Sac -> Tout transférer -> Appliquer.
    // CHOISIR UN MATÉRIAU : le bon critère est la solidité gagnée par objet dépensé (solidité /
    // coût), pas par kilo, sauf si l'énergie manque.
    // CRÉER = mécanique : rien n'est inventé ; c'est la copie du plan de l'éditeur dans un autre
    // matériau, le jeu recalcule tout. L'IA n'applique JAMAIS (clic du joueur).
    internal static class MechaCortex
    {
        // Noms des parties (jeu : chinois) -> noms courts.
        private static readonly string[][] Parties = new[]
        {
            new[] { "核心元件", "noyau" }, new[] { "胸甲", "torse" }, new[] { "腰甲", "taille" },
            new[] { "头部", "tête" }, new[] { "胯部", "bassin" }, new[] { "上臂", "bras" },
            new[] { "前臂", "avant-bras" }, new[] { "肩", "épaule" }, new[] { "手", "main" },
            new[] { "大腿", "cuisse" }, new[] { "膝", "genou" }, new[] { "小腿", "jambe" },
            new[] { "踝", "cheville" }, new[] { "机翼", "aile" }, new[] { "翼", "aile" },
            new[] { "脚", "pied" }, new[] { "足", "pied" }, new[] { "背", "dos" }, new[] { "颈", "cou" },
        };
        /// <summary>
        /// Help text returned by guide=1; it restates the formulas that Os and Hp implement, so a
        /// change to one should be mirrored in the other.
        /// </summary>
        internal const string Guide =
            "MÉCHA : CE QU'IL FAUT SAVOIR (calcul du jeu 0.10.35, MechaAppearance.CalculateProperty)\n" +
            "EFFETS : résistance = points de vie max du mécha ; consommation = coefficient sur TOUTE son énergie. Le poids ne sert qu'à la consommation. Rien d'autre (vitesse, armes) ne dépend du design.\n" +
            "STRUCTURE d'un design (MechaAppearance) :\n" +
            "- customArmor.materials[8] = 8 EMPLACEMENTS ; chacun = un matériau (protoId = n° de la liste des matériaux) + ses couleurs (colors). Couleur et matériau vont ensemble : 8 combinaisons au plus.\n" +
            "- customArmor.boneArmors[] = l'armure de chaque os : voxels = paires d'octets [forme, palette] ; forme 0 = vide, 1 = cube plein, autre = demi-cube (compte 0,5) ; matIds[palette] = emplacement.\n" +
            "- partHideMask = pièces d'origine cachées : chacune retire sa part des 1500 hp et 2000 kg de base (Configs.builtin.mechaArmorProperties x = hp, y = kg).\n" +
            "CALCUL, os par os (os caché = ignoré) :\n" +
            "- n = cubes (demi = 0,5) ; D = somme des solidités ; W = somme des densités (demi = 0,5) ; V = volume de la boîte par défaut de l'os (defBox).\n" +
            "- remplissage r = n / V / 1,5. Jusqu'à r = 1 (100 %), chaque cube compte en entier ; au-delà, l'os rapporte D × (ln(ln r + 1) + 1) / r : les cubes en trop ne servent presque à rien.\n" +
            "- apport de l'os = D × ce facteur × multiplicateur de l'os (BoneArmorModel.durability : certains os valent plus) ; poids += W × taille de cube³ / 1 000 000.\n" +
            "TOTAL : x = (somme des apports / 22 + hp de base) / 2500 ; si x > 1 : x = ln x + 1 ; résistance = 2500 × x (en hp de l'éditeur).\n" +
            "  => doubler toute la solidité ne donne qu'environ +1733 hp : c'est pourquoi les matrices, 6 fois plus chères, battent à peine les lentilles.\n" +
            "Consommation : c = poids / 2000 × 0,5 + 0,5 ; si c > 1 : c = ln(ln c + 1) + 1.\n" +
            "COÛT : chaque cube (même un demi) coûte « coût » objets de son matériau ; total arrondi par emplacement. Le joueur paie en appliquant (« Tout transférer depuis Sac » puis « Appliquer le design au mécha »).\n" +
            "RÉSERVE (Mecha.diyItems, lu dans UIMechaEditor.ApplyMechaAppearance) : le transfert va du sac vers la réserve, SANS retour vers le sac.\n" +
            "  Appliquer un design : réserve += coût de l'ancien - coût du nouveau (refusé si un objet passe sous 0). L'ancienne armure est donc RENDUE à la réserve,\n" +
            "  pour un prochain design, jamais à l'inventaire. Ce qu'on paie, c'est la différence. La réserve est affichée par /mecha.\n" +
            "CHOISIR UN MATÉRIAU : le bon critère est la solidité gagnée par objet dépensé (solidité / coût), pas par kilo, sauf si l'énergie manque.\n" +
            "  Remplir chaque os jusqu'à 100 % de remplissage, pas plus. Un os à fort multiplicateur passe en premier.\n" +
            "FICHIERS : plans du jeu dans <dossier du jeu>\\Icarus\\Mecha ; plans du joueur dans Documents\\Dyson Sphere Program\\Customize\\Mecha (GameConfig.mechaFolder), fichiers .mecha (en-tête « DSPMechaAppearance »).\n" +
            "RÈGLES : l'IA n'applique JAMAIS un design (c'est le clic du joueur) ; elle ne remplace ni n'efface aucun plan ; elle travaille sur des copies.\n" +
            "COMMANDES : /mecha (état, os, emplacements, matériaux) ; ouvrir=1 (éditeur, jeu en pause) ; charger=<plan> (dans l'éditeur, sans appliquer) ;\n" +
            "  etapes=<n° de matériau>[&budget=] : ordre d'amélioration os par os, le plus rentable d'abord, avec le stock du joueur (inventaire + usines) ;\n" +
            "  creer=<n° de matériau>&nom=<nom>[&etapes=k] : copie du plan de l'éditeur, toute l'armure (ou les k premières étapes) dans ce matériau, couleurs gardées ; guide=1 : ce texte.\n" +
            "  peindre=<emplacement>:#RRGGBB[/#RRGGBB],...&nom=[&zone=<parties>&de=<empl.>&vers=<empl.>] : copie repeinte ; zone = deux tons (sur ces parties, les cubes de « de » passent dans « vers » ; « vers » doit avoir le MÊME matériau, sinon la résistance change).\n" +
            "BEAU (pour un humain) : 2 ou 3 couleurs ; une dominante (~60 %), une seconde (~30 %) sur des parties entières (épaules, avant-bras, jambes), une sombre pour le contraste (~10 %) ; gauche = droite ; garder le dessin du plan, ne changer que les couleurs.\n" +
            "DÉBUT DE PARTIE : peu de stock -> etapes= puis creer=&etapes=k avec ce que le joueur peut payer ; recommencer quand le stock monte. Fin de partie : tout dans le meilleur matériau payable.\n";

        private static string N(double v) { return JarvisApi.Nombre(v); }

        /// <summary>
        /// Argument keys are tested in a fixed order and the first match returns, so creer wins
        /// over every other key; inside creer, etapes means a step count, while on its own it means
        /// a material number.
        /// </summary>
        internal static string Lire(Dictionary<string, string> a)
        {
            if (!JarvisApi.EnPartie()) return "Aucune partie en cours.";
            var player = GameMain.mainPlayer;
            if (player == null || player.mecha == null || player.mechaArmorModel == null)
                return "Pas de mécha.";
            var models = player.mechaArmorModel.boneModels;
            var mats = Configs.builtin.mechaArmorMaterials;
            // Uses the editor only if its object is active in the hierarchy and the editor reports
            // itself active; otherwise editor is null and the creer, peindre and charger branches
            // refuse or open it.
            var editor = UnityEngine.Object.FindObjectsOfType<UIMechaEditor>()
                .FirstOrDefault(x => x != null && x.gameObject.activeInHierarchy && x.active);

            if (a.ContainsKey("creer"))
            {
                // The material number indexes Configs.builtin.mechaArmorMaterials directly, so it
                // must be in range and refer to a non-null entry.
                if (!int.TryParse(a["creer"], out int to) || to < 0 || to >= mats.Length || mats[to] == null)
                    return "REFUS : creer=<numéro de matériau> (voir la liste de /mecha).";
                if (editor == null || editor.mechaAppearance == null)
                    return "REFUS : ouvre l'éditeur et charge le plan de départ (/mecha?ouvrir=1 puis charger=).";
                // With no usable nom=, the name is the design's display name followed by the
                // material's item name.
                string nom = a.ContainsKey("nom") && a["nom"].Trim() != "" ? a["nom"].Trim()
                    : editor.mechaAppearance.displayName + " " + NomObjet(mats[to]);
                // Each character that is invalid in a file name becomes a space, so a name such as
                // "Rouge:vif" is saved as "Rouge vif".
                foreach (char c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, ' ');
                string chemin = Path.Combine(GameConfig.mechaFolder, nom + ".mecha");
                // An existing plan is never overwritten; the caller has to pick another name.
                if (File.Exists(chemin))
                    return "REFUS : le plan « " + nom + " » existe déjà (autre nom=).";
                MechaAppearance copie;
                // If etapes does not parse as an integer, the branch falls through to the full
                // conversion below instead of refusing.
                if (a.ContainsKey("etapes") && int.TryParse(a["etapes"], out int nEtapes))
                {
                    copie = CopieEtapes(editor.mechaAppearance, models, mats, to, nEtapes, out string raison);
                    if (copie == null) return "ÉCHEC : " + raison + ".";
                }
                else
                {
                    copie = Copier(editor.mechaAppearance);
                    if (copie == null || copie.customArmor == null || copie.customArmor.materials == null)
                        return "ÉCHEC : copie impossible.";
                    // Full conversion switches every slot's material and item but leaves its
                    // colours alone, so the copy keeps the original look.
                    foreach (var e in copie.customArmor.materials)
                        if (e != null) { e.protoId = to; e.itemId = mats[to].itemId; }
                }
                copie.overrideName = nom;
                var p = new MechaArmorPropertyDesc();
                // The game computes weight, consumption, durability and cost for the copy;
                // durability is divided by 100 in the message to give hp.
                copie.CalculateProperty(models, p);
                Directory.CreateDirectory(GameConfig.mechaFolder);
                if (!copie.SaveToFile(chemin))
                    return "ÉCHEC de l'enregistrement : " + chemin;
                return "CRÉÉ : plan « " + nom + " » (" + N(p.weight) + " kg, " + N(p.consumption * 100) + " % d'énergie, "
                    + N(p.durability / 100) + " hp, coût : " + Cout(p) + "). À charger dans l'éditeur (/mecha?charger=" + nom + "), puis le joueur l'applique.";
            }

            if (a.ContainsKey("guide")) return Guide;

            if (a.ContainsKey("peindre"))
            {
                if (editor == null || editor.mechaAppearance == null)
                    return "REFUS : ouvre l'éditeur et charge le plan à peindre.";
                var cp = Copier(editor.mechaAppearance);
                if (cp == null || cp.customArmor == null) return "ÉCHEC : copie impossible.";
                // Expected form "0:#FF0000/#202020,3:#FFFFFF": a slot, then one colour per colour
                // index of that slot.
                foreach (string paire in a["peindre"].Split(','))
                {
                    string[] p = paire.Split(':');
                    if (p.Length != 2 || !int.TryParse(p[0].Trim(), out int i) || i < 0
                        || i >= cp.customArmor.materials.Length || cp.customArmor.materials[i] == null)
                        return "REFUS : peindre=<emplacement>:#RRGGBB[/#RRGGBB],...";
                    var couleurs = p[1].Split('/');
                    var mat = cp.customArmor.materials[i];
                    for (int k = 0; k < couleurs.Length; k++)
                    {
                        if (!Couleur(couleurs[k].Trim(), out Color32 c))
                            return "REFUS : couleur « " + couleurs[k] + " » (#RRGGBB).";
                        // Colours are parsed before this check, so a malformed colour is still
                        // refused even when it falls past the end of the slot's colour array,
                        // while a valid extra colour is ignored.
                        if (mat.colors == null || k >= mat.colors.Length) break;
                        // Only RGB is replaced; the existing alpha of that colour entry is kept.
                        mat.colors[k] = new Color32(c.r, c.g, c.b, mat.colors[k].a);
                    }
                }
                // Two-tone mode remaps palette entries rather than voxels, so every cube on a
                // matching bone that used slot de now uses slot vers.
                if (a.ContainsKey("zone"))
                {
                    // The target slot must be one of the design's slots.
                    if (!a.ContainsKey("de") || !a.ContainsKey("vers") || !int.TryParse(a["de"], out int de) || !int.TryParse(a["vers"], out int vers)
                        || vers < 0 || vers >= cp.customArmor.materials.Length)
                        return "REFUS : zone=<parties>&de=<emplacement>&vers=<emplacement>.";
                    string[] zone = SansAccent(a["zone"].ToLowerInvariant()).Split(',').Select(z => z.Trim()).Where(z => z != "").ToArray();
                    int changes = 0;
                    var os = cp.customArmor.boneArmors;
                    for (int k = 0; k < os.Length; k++)
                    {
                        if (!Compte(os[k], models)) continue;
                        // Bone names are compared without accents and in lower case, so "épaule"
                        // and "epaule" match alike.
                        string nomOs = SansAccent(NomOs(models[os[k].boneId], k).ToLowerInvariant());
                        // Strips the " #rank" suffix and the side marker: "épaule (G) #12" becomes
                        // "epaule (g) #12", then "epaule (g)", then "epaule", which is the form
                        // the zone list is compared against.
                        string partie = nomOs.Substring(0, nomOs.IndexOf(" #") > 0 ? nomOs.IndexOf(" #") : nomOs.Length)
                            .Replace(" (g)", "").Replace(" (d)", "");
                        if (!zone.Contains(partie)) continue;
                        for (int m = 0; m < os[k].matIds.Length; m++)
                            if (os[k].matIds[m] == de) { os[k].matIds[m] = vers; changes++; }
                    }
                    // changes counts remapped palette entries, not cubes; zero means no listed
                    // part matched or none of its entries used slot de.
                    if (changes == 0) return "REFUS : aucune partie « " + a["zone"] + " » (noms de la liste de /mecha, sans (G)/(D)).";
                }
                string nom = a.ContainsKey("nom") && a["nom"].Trim() != "" ? a["nom"].Trim() : editor.mechaAppearance.displayName + " peint";
                foreach (char c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, ' ');
                string f = Path.Combine(GameConfig.mechaFolder, nom + ".mecha");
                if (File.Exists(f))
                    return "REFUS : le plan « " + nom + " » existe déjà (autre nom=).";
                cp.overrideName = nom;
                Directory.CreateDirectory(GameConfig.mechaFolder);
                if (!cp.SaveToFile(f)) return "ÉCHEC de l'enregistrement : " + f;
                return "CRÉÉ : plan peint « " + nom + " ». À charger dans l'éditeur (/mecha?charger=" + nom + ").";
            }

            if (a.ContainsKey("etapes"))
            {
                if (!int.TryParse(a["etapes"], out int nm) || nm < 0 || nm >= mats.Length || mats[nm] == null)
                    return "REFUS : etapes=<numéro de matériau> (voir la liste de /mecha).";
                // Rankings use the design open in the editor if there is one, otherwise the
                // applied design.
                var ap = editor != null && editor.mechaAppearance != null ? editor.mechaAppearance : player.mecha.appearance;
                if (ap.customArmor == null || ap.customArmor.boneArmors == null)
                    return "Aucune armure dans ce plan : en charger un (/mecha?ouvrir=1 puis charger=).";
                long budget;
                // With no budget, or a budget that does not parse, the budget is the stock of the
                // material's item from Stock.
                if (!a.ContainsKey("budget") || !long.TryParse(a["budget"], out budget)) budget = Stock(mats[nm].itemId);
                return Etapes(ap, models, mats, nm, budget);
            }
            string charger = a.ContainsKey("charger") ? a["charger"].Trim() : "";
            if (a.ContainsKey("ouvrir") || charger != "")
            {
                // Loading needs an open editor, so when it is closed this only opens it (pausing
                // the game) and the caller must repeat the charger request.
                if (editor == null)
                {
                    DSPGame.PauseGameToMechaEditor();
                    return "ÉDITEUR DU MÉCHA : ouverture (le jeu est en pause)." + (charger != "" ? " Redemande /mecha?charger=" + charger + " dans 2 s." : "");
                }
                if (charger == "") return "ÉDITEUR DU MÉCHA : déjà ouvert.";
                var plans = Plans();
                // An exact, case-insensitive file-name match wins; otherwise the first name
                // containing the text is used, in the order Plans returns, with the game's own
                // folder listed first.
                string fic = plans.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).Equals(charger, StringComparison.OrdinalIgnoreCase))
                          ?? plans.FirstOrDefault(p => Path.GetFileNameWithoutExtension(p).ToLowerInvariant().Contains(charger.ToLowerInvariant()));
                if (fic == null)
                    return "REFUS : plan « " + charger + " » introuvable. Plans : " + string.Join(", ", Plans().Select(p => Path.GetFileNameWithoutExtension(p)).ToArray());
                bool ok = editor.LoadMechaAppearance(fic);
                return (ok ? "CHARGÉ dans l'éditeur (pas appliqué) : " : "ÉCHEC du chargement : ") + Path.GetFileName(fic);
            }

            var b = new StringBuilder("MÉCHA (lecture seule ; chiffres calculés par le jeu)\n");
            b.Append("Plans : ").Append(string.Join(", ", Plans().Select(p => Path.GetFileNameWithoutExtension(p)).ToArray()))
             .Append(" (/mecha?charger=<nom>, ouvrir=1)\n");
            b.Append("Éditeur : ").Append(editor != null ? "ouvert" : "fermé").Append('\n');
            b.Append("Effets réels : Résistance = points de vie max ; Consommation = toute l'énergie du mécha × ce % ; le poids ne sert qu'à la consommation.\n");
            Proprietes(b, "Appliqué", player.mecha.appearance, models);
            // Only non-zero reserve entries are listed; negative counts would still be shown.
            if (player.mecha.diyItems != null && player.mecha.diyItems.items != null)
            {
                var reserve = player.mecha.diyItems.items.Where(k => k.Value != 0).ToList();
                b.Append("Réserve du design (pour un prochain design, ne revient pas au sac) : ")
                 .Append(reserve.Count == 0 ? "vide" : string.Join(", ", reserve.Select(k =>
                    N(k.Value) + " " + (LDB.items.Select(k.Key) != null ? Localization.Translate(LDB.items.Select(k.Key).name) : k.Key.ToString())).ToArray()))
                 .Append('\n');
            }
            var editeur = editor != null ? editor.mechaAppearance : null;
            // The editor's design is only shown separately when it is a different object from the
            // applied one.
            if (editeur != null && !ReferenceEquals(editeur, player.mecha.appearance))
                Proprietes(b, "Dans l'éditeur", editeur, models);
            var ap2 = editeur ?? player.mecha.appearance;
            b.Append("\nARMURE de « ").Append(ap2.displayName).Append(" » (savoir et formules : /mecha?guide=1)\n");
            var ca = ap2.customArmor;
            if (ca == null || ca.boneArmors == null) b.Append("- aucune armure personnalisée\n");
            else
            {
                b.Append("os | cubes | remplissage (au-delà de 100 % les cubes rapportent peu) | multiplicateur de l'os | apport | emplacements\n");
                // matDe maps each of the 8 slots to its material index, so Os can find each cube's
                // material through its palette entry.
                int[] matDe = MatDe(ap2);
                var parMat = new double[8];
                double somme = 0;
                for (int k = 0; k < ca.boneArmors.Length; k++)
                {
                    var x = ca.boneArmors[k];
                    if (!Compte(x, models)) continue;
                    Os(x, models[x.boneId], mats, matDe, -1, out double cubes, out double apport, out _, out _);
                    somme += apport;
                    var mat_utilises = new HashSet<int>();
                    // Voxels come in [shape, palette] pairs; the i + 1 bound skips a trailing odd
                    // byte.
                    for (int i = 0; i + 1 < x.voxels.Length; i += 2)
                        if (x.voxels[i] != 0)
                        {
                            int em = x.matIds[x.voxels[i + 1]];
                            mat_utilises.Add(em);
                            // Per-slot tallies add 1 for full and half cubes alike, unlike Os,
                            // which counts a half cube as 0.5.
                            if (em >= 0 && em < 8) parMat[em] += 1;
                        }
                    b.Append("- ").Append(NomOs(models[x.boneId], k)).Append(" | ").Append(N(cubes)).Append(" | ")
                     .Append(N(Remplissage(x, models[x.boneId]) * 100)).Append(" %").Append(" | ×").Append(N(models[x.boneId].durability)).Append(" | ")
                     .Append(N(apport)).Append(" | ").Append(string.Join(",", mat_utilises.OrderBy(s => s).Select(s => s.ToString()).ToArray()))
                     .Append('\n');
                }
                if (ca.materials != null)
                    for (int k = 0; k < ca.materials.Length; k++)
                        if (ca.materials[k] != null)
                            b.Append("  emplacement ").Append(k).Append(" = ").Append(NomMat(mats, ca.materials[k].protoId))
                             .Append(", couleurs ").Append(Couleurs(ca.materials[k])).Append(", ").Append(k < 8 ? N(parMat[k]) : "?").Append(" cubes\n");
                var calcul = new MechaArmorPropertyDesc();
                ap2.CalculateProperty(models, calcul);
                // Puts the Hp formula applied to the summed bone contributions beside the game's
                // own result, so any difference between the two shows up in the report.
                b.Append("Vérification : formule de /mecha ").Append(N(Hp(ap2, somme))).Append(" hp, jeu ").Append(N(calcul.durability / 100)).Append(" hp\n");
            }
            // Each set bit is a hidden default part, and Hp subtracts that part's base hp.
            b.Append("Pièces par défaut cachées (masque) : ").Append(Convert.ToString((long)ap2.partHideMask, 2)).Append('\n');
            b.Append("\nMATÉRIAUX (numéro : nom, objet, coût, solidité, densité, solidité/densité) ; puis « ").Append(ap2.displayName)
             .Append(" » tout dans ce matériau : poids, énergie, résistance\n");
            for (int i = 0; i < mats.Length; i++)
            {
                var s = mats[i];
                if (s == null) continue;
                var it = s.itemId > 0 ? LDB.items.Select(s.itemId) : null;
                b.Append("- ").Append(i).Append(" : ").Append(it != null ? Localization.Translate(it.name) : s.name)
                 .Append(", coût ").Append(N(s.cost)).Append(", solidité ").Append(N(s.durability))
                 .Append(", densité ").Append(N(s.density)).Append(", rapport ")
                 .Append(s.density > 0 ? N(s.durability / s.density) : "-");
                // For each material a fresh copy gets every slot set to that material and is
                // scored by the game, giving a what-if for the whole design without touching ap2.
                var clone = Copier(ap2);
                if (clone != null && clone.customArmor != null && clone.customArmor.materials != null)
                {
                    foreach (var e in clone.customArmor.materials) if (e != null) e.protoId = i;
                    var d = new MechaArmorPropertyDesc();
                    clone.CalculateProperty(models, d);
                    b.Append(" -> ").Append(N(d.weight)).Append(" kg, ").Append(N(d.consumption * 100)).Append(" % d'énergie, ")
                     .Append(N(d.durability / 100)).Append(" hp, coût : ").Append(Cout(d));
                }
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>
        /// Adds one report line with the game's weight, consumption as a percentage and durability
        /// in hp (divided by 100); a null design adds nothing.
        /// </summary>
        private static void Proprietes(StringBuilder b, string quoi, MechaAppearance ap, BoneArmorModel[] os)
        {
            if (ap == null) return;
            var d = new MechaArmorPropertyDesc();
            ap.CalculateProperty(os, d);
            b.Append("- ").Append(quoi).Append(" : « ").Append(ap.displayName).Append(" » : ").Append(N(d.weight))
             .Append(" kg, ").Append(N(d.consumption * 100)).Append(" % d'énergie, ").Append(N(d.durability / 100)).Append(" hp\n");
        }

        /// <summary>
        /// Gathers .mecha files from the folder next to the game's data folder and then from the
        /// player's folder; any exception is swallowed, so the list may be partial or empty.
        /// </summary>
        private static List<string> Plans()
        {
            var l = new List<string>();
            try
            {
                string rep = Path.Combine(Path.GetDirectoryName(Application.dataPath), Path.Combine("Icarus", "Mecha"));
                if (Directory.Exists(rep)) l.AddRange(Directory.GetFiles(rep, "*.mecha"));
                if (Directory.Exists(GameConfig.mechaFolder)) l.AddRange(Directory.GetFiles(GameConfig.mechaFolder, "*.mecha"));
            }
            catch { }
            return l;
        }

        /// <summary>
        /// Falls back to the setting's own name when the item id has no item.
        /// </summary>
        private static string NomObjet(MechaMaterialSetting s)
        {
            var it = LDB.items.Select(s.itemId);
            return it != null ? Localization.Translate(it.name) : s.name;
        }

        /// <summary>
        /// Lists only positive counts from the game's cost table; an absent or empty table reads
        /// "rien".
        /// </summary>
        private static string Cout(MechaArmorPropertyDesc d)
        {
            if (d.costItems == null || d.costItems.items == null || d.costItems.items.Count == 0) return "rien";
            return string.Join(", ", d.costItems.items.Where(k => k.Value > 0).Select(k =>
                N(k.Value) + " " + (LDB.items.Select(k.Key) != null ? Localization.Translate(LDB.items.Select(k.Key).name) : k.Key.ToString())).ToArray());
        }

        /// <summary>
        /// An index outside the table, or a null entry, is shown as the bare number.
        /// </summary>
        private static string NomMat(MechaMaterialSetting[] mats, int i)
        {
            if (i < 0 || i >= mats.Length || mats[i] == null) return i.ToString();
            return i + " (" + (LDB.items.Select(mats[i].itemId) != null ? Localization.Translate(LDB.items.Select(mats[i].itemId).name) : mats[i].name) + ")";
        }

        // Apport d'un os : somme des solidités des cubes * facteur(remplissage) * multiplicateur de l'os. force >= 0 : matériau imposé à tous les cubes ; sinon celui du cube.
        private static void Os(BoneArmor x, BoneArmorModel m, MechaMaterialSetting[] mats, int[] matDe, int force,
            out double n, out double apport, out double poids, out double cout)
        {
            // Worked case: a bone with a 4×4×4 box (V = 64) and 120 full cubes has r = 120 / 64 /
            // 1.5 = 1.25, facteur = ln(ln 1.25 + 1) + 1 ≈ 1.201, so apport ≈ D × 0.961 × the bone
            // multiplier; at r ≤ 1 facteur / r is 1 and apport is D × multiplier.
            n = 0; apport = 0; poids = 0; cout = 0;
            double d = 0, w = 0;
            for (int i = 0; i + 1 < x.voxels.Length; i += 2)
            {
                if (x.voxels[i] == 0) continue;
                int em = x.matIds[x.voxels[i + 1]];
                var setting = mats[force >= 0 ? force : matDe[em]];
                // Shape 1 is a full cube; any other non-zero shape counts as a half for solidity
                // and density.
                double poids_cube = x.voxels[i] == 1 ? 1 : 0.5;
                n += poids_cube;
                d += setting.durability * poids_cube;
                w += setting.density * poids_cube;
                // Cost adds the material's full cost for each non-empty voxel, half cubes
                // included.
                cout += setting.cost;
            }
            double volume = (double)m.defBox.x * m.defBox.y * m.defBox.z;
            double remplissage = volume > 0 ? n / volume / 1.5 : 0;
            double facteur = remplissage > 1 ? Math.Log(Math.Log(remplissage) + 1) + 1 : remplissage;
            // An empty or zero-volume bone has r = 0; the factor of 1 avoids dividing by zero, and
            // D is 0 anyway when there are no cubes.
            apport = d * (remplissage == 0 ? 1 : facteur / remplissage) * m.durability;
            // Density sum times the cube volume, divided by 1 000 000, gives the bone's weight in
            // the game's units.
            poids = w * m.voxelSize * m.voxelSize * m.voxelSize / 1000000d;
        }

        /// <summary>
        /// Same fill ratio as in Os, without the materials: counted cubes / box volume / 1.5, and 0
        /// for a zero-volume box.
        /// </summary>
        private static double Remplissage(BoneArmor x, BoneArmorModel m)
        {
            double n = 0;
            for (int i = 0; i + 1 < x.voxels.Length; i += 2)
                if (x.voxels[i] != 0) n += x.voxels[i] == 1 ? 1 : 0.5;
            double volume = (double)m.defBox.x * m.defBox.y * m.defBox.z;
            return volume > 0 ? n / volume / 1.5 : 0;
        }

        private static double Hp(MechaAppearance ap, double somme)
        {
            // Base hp starts at 1500, and each hidden part (mask bits 0 to 62 that have an entry
            // in the properties table) removes its x value.
            double bonus = 1500;
            for (int i = 0; i < 63; i++)
                if (((long)ap.partHideMask & (1L << i)) != 0 && i < Configs.builtin.mechaArmorProperties.Length)
                    bonus -= Configs.builtin.mechaArmorProperties[i].x;
            // Example: with no hidden part, somme = 22000 gives x = (1000 + 1500) / 2500 = 1, so
            // 2500 hp; somme = 44000 gives x = 1.4, ln 1.4 + 1 ≈ 1.336, so about 3341 hp.
            double x = (somme / 22 + bonus) / 2500d;
            if (x > 1) x = Math.Log(x) + 1;
            // The result never drops below 0.01, even when hidden parts push x to zero or below.
            return Math.Max(0.01, 2500 * x);
        }

        /// <summary>
        /// Only the first 8 slots are mapped, and a null slot maps to material 0.
        /// </summary>
        private static int[] MatDe(MechaAppearance ap)
        {
            var r = new int[8];
            for (int i = 0; i < 8 && i < ap.customArmor.materials.Length; i++)
                r[i] = ap.customArmor.materials[i] != null ? ap.customArmor.materials[i].protoId : 0;
            return r;
        }

        /// <summary>
        /// A bone counts only if it is visible, has voxel and palette data, and its boneId indexes
        /// a non-null model; all scoring and listing loops skip the others.
        /// </summary>
        private static bool Compte(BoneArmor x, BoneArmorModel[] os)
        {
            return x != null && !x.hide && x.voxels != null && x.matIds != null
                && x.boneId >= 0 && x.boneId < os.Length && os[x.boneId] != null;
        }

        /// <summary>
        /// The first Parties entry found in the raw name gives the short name, so table order
        /// decides overlaps; the side marks become (G) or (D), and the rank is the bone's index in
        /// boneArmors, which keeps names unique.
        /// </summary>
        private static string NomOs(BoneArmorModel m, int rang)
        {
            string brut = m.boneName ?? "";
            string court = null;
            foreach (var p in Parties) if (brut.Contains(p[0])) { court = p[1]; break; }
            if (court == null) court = brut;
            if (brut.Contains("左")) court += " (G)"; else if (brut.Contains("右")) court += " (D)";
            return court + " #" + rang;
        }

        // Stock utile : inventaire du joueur + usines (sorties stockées).
        private static long Stock(int item)
        {
            // Adds the player's inventory count to the stored output recorded for the item in
            // every factory's production statistics; an exception stops the count and returns what
            // was summed so far.
            long n = 0;
            try
            {
                var player = GameMain.mainPlayer;
                if (player != null && player.package != null) n += player.package.GetItemCount(item);
                var stats = GameMain.data.statistics.production;
                for (int i = 0; i < GameMain.data.factoryCount; i++)
                {
                    var s = stats.factoryStatPool[i];
                    if (s == null) continue;
                    // Scanning starts at product slot 1 and stops at productCursor.
                    for (int k = 1; k < s.productCursor; k++)
                        if (s.productPool[k] != null && s.productPool[k].itemId == item)
                            n += s.productPool[k].storageCount;
                }
            }
            catch { }
            return n;
        }

        /// <summary>
        /// Index points into customArmor.boneArmors; Gain is in bone-contribution units, not hp;
        /// Cout is the item count of material m for that bone.
        /// </summary>
        internal class Etape { internal int Index; internal string Nom; internal double Gain, Cout; }

        /// <summary>
        /// Each counted bone is scored twice, as it is now and with every cube forced to material
        /// m; bones with no cubes or with a gain of 1e-4 or less drop out.
        /// </summary>
        private static List<Etape> Ordre(MechaAppearance ap, BoneArmorModel[] os, MechaMaterialSetting[] mats, int m)
        {
            var e = new List<Etape>();
            int[] matDe = MatDe(ap);
            var os_d = ap.customArmor.boneArmors;
            for (int i = 0; i < os_d.Length; i++)
            {
                if (!Compte(os_d[i], os)) continue;
                Os(os_d[i], os[os_d[i].boneId], mats, matDe, -1, out _, out double before, out _, out _);
                Os(os_d[i], os[os_d[i].boneId], mats, matDe, m, out double cubes, out double after, out _, out double cost);
                if (after - before <= 1e-4 || cubes == 0) continue;
                e.Add(new Etape { Index = i, Nom = NomOs(os[os_d[i].boneId], i), Gain = after - before, Cout = cost });
            }
            // Ranked by gain per item spent; the 1e-3 floor keeps a zero-cost step from dividing
            // by zero.
            return e.OrderByDescending(x => x.Gain / Math.Max(1e-3, x.Cout)).ToList();
        }

        /// <summary>
        /// Starts from the current sum of contributions and adds each ranked step's gain, printing
        /// the resulting hp and the running cost.
        /// </summary>
        private static string Etapes(MechaAppearance ap, BoneArmorModel[] os, MechaMaterialSetting[] mats, int m, long budget)
        {
            var e = Ordre(ap, os, mats, m);
            double somme = 0; int[] matDe = MatDe(ap);
            foreach (var x in ap.customArmor.boneArmors) if (Compte(x, os)) { Os(x, os[x.boneId], mats, matDe, -1, out _, out double a, out _, out _); somme += a; }
            var b = new StringBuilder();
            b.Append("ÉTAPES : « ").Append(ap.displayName).Append(" » os par os en ").Append(NomObjet(mats[m]))
             .Append(" (le plus rentable d'abord) ; budget ").Append(N(budget)).Append(" ").Append(NomObjet(mats[m])).Append(" (inventaire + usines, ou budget=)\n");
            b.Append("Départ : ").Append(N(Hp(ap, somme))).Append(" hp\n");
            double cout = 0; bool coupe = false;
            for (int t = 0; t < e.Count; t++)
            {
                somme += e[t].Gain; cout += e[t].Cout;
                // The marker appears once, before the first step that pushes the running cost over
                // budget; t is then the number of steps before it. Costs 100, 200 and 300 against
                // a budget of 250 mark after step 1, since 100 + 200 = 300 > 250.
                if (!coupe && cout > budget) { b.Append("--- budget atteint : ").Append(t).Append(" étapes payables (creer=").Append(m).Append("&etapes=").Append(t).Append(") ---\n"); coupe = true; }
                b.Append(t + 1).Append(". ").Append(e[t].Nom).Append(" : ").Append(N(Hp(ap, somme))).Append(" hp, coût ").Append(N(e[t].Cout))
                 .Append(" (cumul ").Append(N(cout)).Append(")\n");
            }
            if (!coupe) b.Append("--- tout est payable (").Append(e.Count).Append(" étapes) ---\n");
            b.Append("Coût = objets de l'armure nouvelle ; le matériau des os remplacés n'est pas compté (le jeu peut le rendre : à vérifier en jeu).\n");
            return b.ToString();
        }

        // Les k premières étapes améliorées, les autres os gardés tels quels ; les couleurs suivent les cubes employés.
        private static MechaAppearance CopieEtapes(MechaAppearance ap, BoneArmorModel[] os, MechaMaterialSetting[] mats, int m, int k, out string raison)
        {
            // Works on a copy, so ap is never changed; k at or below zero upgrades no bone, and a
            // k past the number of steps upgrades all of them.
            raison = null;
            var c = Copier(ap);
            if (c == null || c.customArmor == null) { raison = "copie impossible"; return null; }
            var e = Ordre(c, os, mats, m);
            var garder = new HashSet<int>(e.Take(k).Select(t => t.Index));
            var emplacements = c.customArmor.materials;
            // busy marks every slot used by some cube; aAmeliorer marks slots also used by a cube
            // on a bone that is not upgraded. Both are filled before any slot is changed.
            var busy = new bool[emplacements.Length];
            var aAmeliorer = new bool[emplacements.Length];
            for (int i = 0; i < c.customArmor.boneArmors.Length; i++)
            {
                var x = c.customArmor.boneArmors[i];
                if (x == null || x.voxels == null || x.matIds == null) continue;
                for (int t = 0; t + 1 < x.voxels.Length; t += 2)
                    if (x.voxels[t] != 0) { int em = x.matIds[x.voxels[t + 1]]; busy[em] = true; if (!garder.Contains(i)) aAmeliorer[em] = true; }
            }
            var nouveau = new Dictionary<int, int>();
            foreach (int i in garder)
            {
                var x = c.customArmor.boneArmors[i];
                for (int t = 0; t < x.matIds.Length; t++)
                {
                    int em = x.matIds[t];
                    if (em < 0 || em >= emplacements.Length || emplacements[em] == null || emplacements[em].protoId == m) continue;
                    // A slot used only by upgraded bones simply changes material in place, keeping
                    // its colours.
                    if (!aAmeliorer[em]) { emplacements[em].protoId = m; emplacements[em].itemId = mats[m].itemId; continue; }
                    // A slot shared with a bone that stays unchanged must be split: the upgraded
                    // bones get a slot with material m, chosen once per old slot and reused
                    // through nouveau.
                    if (!nouveau.TryGetValue(em, out int cible))
                    {
                        cible = -1;
                        for (int j = 0; j < emplacements.Length && cible < 0; j++)
                            if (emplacements[j] != null && emplacements[j].protoId == m && Couleurs(emplacements[j]) == Couleurs(emplacements[em])) cible = j;
                        for (int j = 0; j < emplacements.Length && cible < 0; j++)
                            if (!busy[j] && emplacements[j] != null) cible = j;
                        if (cible < 0) { raison = "les 8 emplacements (matériau + couleur) sont pris : réduire le nombre de couleurs du plan"; return null; }
                        busy[cible] = true; emplacements[cible].protoId = m; emplacements[cible].itemId = mats[m].itemId;
                        if (emplacements[em].colors != null) emplacements[cible].colors = (Color32[])emplacements[em].colors.Clone();
                        nouveau[em] = cible;
                    }
                    x.matIds[t] = cible;
                }
            }
            return c;
        }

        /// <summary>
        /// FormD splits an accented letter into a base letter and a combining mark, and the marks
        /// are dropped, so "épaule" becomes "epaule".
        /// </summary>
        private static string SansAccent(string s)
        {
            var b = new StringBuilder();
            string f = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < f.Length; i++)
            {
                char c = f[i];
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Accepts exactly 6 hex digits, with or without a leading '#'; "#FF8000" gives r 255, g
        /// 128, b 0, with alpha 255.
        /// </summary>
        private static bool Couleur(string s, out Color32 c)
        {
            c = new Color32(0, 0, 0, 255);
            s = s.TrimStart('#');
            if (s.Length != 6 || !int.TryParse(s, NumberStyles.HexNumber, null, out int v)) return false;
            c = new Color32((byte)(v >> 16), (byte)(v >> 8), (byte)v, 255);
            return true;
        }

        /// <summary>
        /// Uppercase RRGGBB values joined by spaces, alpha left out; CopieEtapes compares these
        /// strings to find slots with identical colours.
        /// </summary>
        private static string Couleurs(MechaMaterial e)
        {
            if (e == null || e.colors == null) return "";
            return string.Join(" ", e.colors.Select(k => "#" + k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2")).ToArray());
        }

        // Copie par sérialisation du jeu ; null en cas d'échec.
        internal static MechaAppearance Copier(MechaAppearance ap)
        {
            // Exporting and importing through the game's own serialiser gives an independent
            // object that can be edited without touching the source; any exception returns null.
            try
            {
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                ap.Export(w);
                w.Flush();
                ms.Position = 0;
                var copie = new MechaAppearance();
                copie.Init();
                copie.Import(new BinaryReader(ms));
                return copie;
            }
            catch { return null; }
        }
    }
}
