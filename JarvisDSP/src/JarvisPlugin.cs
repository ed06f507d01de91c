/*
 * Embeds a loopback-only HTTP server in the game so that a companion voice app can query game
 * state and give orders, and drives several per-frame watchers from Unity's Update. Requests
 * arrive on a background listener thread. Settings, announcements and history routes are answered
 * on that thread. Every other route is queued and answered on the game thread by the next Update,
 * while the listener waits up to ten seconds for it. Update also runs, in a fixed order, the
 * optional auto-resume countdown on the main menu, a one-time check of the game's options file,
 * the timed play log, hotkeys, broadcast relaying, flight and combat tracking, and the build
 * watchers. Each watcher is wrapped so that one failure turns off only that watcher.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace JarvisDSP {

    /// <summary>
    /// Restricts loading to the game's own executable; the GUID prefix declared here is the one
    /// Versions uses to pick out this mod's plugins.
    /// </summary>
    [BepInPlugin("galmetor.dsp.jarvis", "Jarvis Voice Command - Dyson Sphere Program", "1.3.0")]
    [BepInProcess("DSPGAME.exe")]
    public class JarvisPlugin : BaseUnityPlugin {

        private const float Rebours = 10f;                     // « Continuer » au bout de ce temps (voir Continuer)

        // Serveur local : quelques routes sont servies directement, les autres passent par la file,
        // lue dans Update (thread du jeu).

        private HttpListener serveur;
        /// <summary>
        /// Shared between the game thread and the listener thread, so it is volatile. OnDestroy
        /// clears it before closing the listener, which lets Ecouter tell a shutdown apart from a
        /// passing error.
        /// </summary>
        private volatile bool actif;
        /// <summary>
        /// Handoff between threads: Servir enqueues and Update dequeues, always under a lock on
        /// this queue itself. Update takes at most one request per frame, so a burst of requests is
        /// answered over several frames.
        /// </summary>
        private readonly Queue<Requete> file = new Queue<Requete>();

        /// <summary>
        /// One pending request. The listener thread fills Chemin and Args and blocks on Fini.
        /// Whichever thread computes Reponse sets Fini afterwards, so Reponse is only read once
        /// Fini is signalled.
        /// </summary>
        private class Requete {
            public string Chemin, Reponse;
            public Dictionary<string, string> Args;
            /// <summary>
            /// Manual reset: once set, it stays set, so a later WaitOne returns at once instead of
            /// missing a signal that came first.
            /// </summary>
            public readonly ManualResetEvent Fini = new ManualResetEvent(false);
            public bool Abandonnee;            // l'auditeur a renoncé (« le jeu ne répond pas ») : la lire
                                               // quand même ferait un « succès » que personne ne recevra
        }

        /// <summary>
        /// The config entries are kept as fields because Reglage and the options window both write
        /// them again after startup.
        /// </summary>
        private ConfigEntry<bool> combat;
        private ConfigEntry<bool> reprendre;
        private ConfigEntry<bool> casque;
        private ConfigEntry<bool> muet;
        private ConfigEntry<bool> parlerArret;
        private ConfigEntry<int> minutes;

        /// <summary>
        /// Reads settings, installs the hooks, and starts the listener. Each Installer call has its
        /// own try block, so a failure in one of them leaves the others and the server in place.
        /// </summary>
        private void Awake() {
            // The port is read only here, so changing it takes effect at the next game start.
            var port = Config.Bind("Serveur", "Port", 8770, "Port local (127.0.0.1 uniquement)");
            minutes = Config.Bind("Journal", "Minutes", 5, "Un relevé toutes les N minutes (0 = pas de journal)");
            // Read once into a static. Unlike combat, nothing below writes it back, so a change in
            // the file only counts after a restart.
            Rapport.RepereAutorise = Config.Bind("Navigation", "Repere", true,
                "Autoriser Jarvis à poser le repère de destination (jamais de pilotage)").Value;
            combat = Config.Bind("Combat", "Ordres", true,
                "Autoriser les ordres vocaux de combat (mode combat, flotte). Réglé aussi dans la fenêtre de la voix.");
            Rapport.CombatAutorise = combat.Value;
            var dossier = Config.Bind("Journal", "Dossier", "",
                "Dossier du journal (vide = %APPDATA%/Jarvis DSP/Historique, à côté des réglages de la voix)").Value;
            // An empty setting falls back to a folder under the user's roaming application data.
            Historique.Dossier = dossier != ""
                ? dossier
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Jarvis DSP", "Historique");
            if (Config.Bind("Voix", "Lancer", true,
                            "Lancer JarvisVoix.exe (posé à côté du mod) au démarrage du jeu").Value) {
                LancerVoix();
            }
            reprendre = Config.Bind("Partie", "Reprendre", false,
                "Au menu principal : compte à rebours de 10 s sur « Continuer », puis la dernière partie se lance. " +
                "Une touche ou un clic l'annule. Réglé aussi dans la fenêtre de la voix.");
            // Copied once, so flipping Reprendre later through Reglage or the options does not
            // start a countdown on a later visit to the menu. Update clears this flag once
            // Continuer reports it is finished.
            chargerAuDemarrage = reprendre.Value;               // le réglage initial ne compte qu'au premier menu
            casque = Config.Bind("Voix", "Casque", false,
                "Avec un casque, la voix écoute « oui » / « non » pendant qu'elle pose sa question (sans casque, " +
                "elle pourrait se répondre à elle-même). Réglé aussi dans Options > Jarvis et la fenêtre de la voix.");
            muet = Config.Bind("Voix", "ArretMuet", false,
                "À l'arrêt, la voix se tait aussi : plus aucune annonce ni bip (la touche « parler » marche toujours). " +
                "Réglé dans Options > Jarvis.");
            try { DernierePartie.Installer(); }
            catch (Exception e) { Logger.LogWarning("Reprendre : " + e.Message); }
            try { AlertesMasquees.Installer(); }
            catch (Exception e) { Logger.LogError("Alertes : " + e); }
            parlerArret = Config.Bind("Voix", "ParlerArret", true,
                "À l'arrêt, la touche « parler » (maintenir) fait quand même écouter la voix, sans dire son nom. " +
                "Réglé dans Options > Jarvis.");
            try { OptionsJarvis.Installer(Config, combat, reprendre, casque, muet, parlerArret); }
            catch (Exception e) { Logger.LogError("Options : " + e); }   // sans fenêtre, le jeu marche quand même
            // touchesActives becomes true only if the installer returns without throwing, so
            // Update never polls keys that were never installed.
            try { TouchesJarvis.Installer(); touchesActives = true; }
            catch (Exception e) { Logger.LogError("Touches : " + e); }   // sans touches, le serveur et la voix restent utiles
            // Registered before the listener starts, so the very first request can already reach
            // these routes.
            RoutesDuChantier();
            try {
                serveur = new HttpListener();
                serveur.Prefixes.Add("http://127.0.0.1:" + port.Value + "/");
                serveur.Start();
                actif = true;
                // A background thread, so it does not keep the process alive when the game exits.
                new Thread(Ecouter) { IsBackground = true, Name = "JarvisDSP" }.Start();
                Logger.LogInfo("Jarvis écoute sur http://127.0.0.1:" + port.Value + "/");
            } catch (Exception e) {
                Logger.LogError("Jarvis n'a pas pu démarrer le serveur : " + e.Message);
            }
        }

        private bool copiloteActif = true;

        // Suivi du chantier (Chantier.Suivre).
        private bool chantierActif = true;

        // Relevés du journal (Journaliser) : coupés pour la session après une erreur, sans toucher à Minutes.
        private bool journalActif = true;

        // Raccourcis clavier (TouchesJarvis).
        private bool touchesActives;

        // Lancement de la voix posée à côté du mod, dans un fil à part, si elle ne tourne pas déjà.
        private void LancerVoix() {
            // The executable is looked for in the mod's own folder, taken from this plugin's
            // location.
            string exe = Path.Combine(Path.GetDirectoryName(Info.Location), "JarvisVoix.exe");
            if (!File.Exists(exe)) return;                      // mod seul : rien à lancer
            // Logger is copied to a local so the worker thread can log without going back through
            // the plugin instance.
            var log = Logger;
            new Thread(() => {
                try {
                    // The check and the start both run off the game thread. If a process with that
                    // name is already running, nothing is started, so a restarted game does not
                    // open a second voice window.
                    if (Process.GetProcessesByName("JarvisVoix").Length > 0) return; // déjà lancée
                    var info = new ProcessStartInfo(exe);
                    info.WorkingDirectory = Path.GetDirectoryName(exe);
                    info.UseShellExecute = true;                // fenêtre propre à la voix, arrêt indépendant
                    var avant = DateTime.Now;
                    Process.Start(info);
                    log.LogInfo("Voix lancée en " + (int)(DateTime.Now - avant).TotalMilliseconds + " ms : " + exe);
                }
                catch (Exception e) { log.LogWarning("La voix n'a pas pu démarrer (antivirus ?) : " + e.Message); }
            }) { IsBackground = true, Name = "JarvisVoix" }.Start();
        }

        // /reglage : la fenêtre de la voix y pousse ses cases à l'ouverture (et quand on les change), ce qui
        // remet le mod d'accord quand les deux ont été réglés séparément.

        private string Reglage(Dictionary<string, string> a) {
            // Each key is optional. Only "1" or "oui" count as true, and any other value present
            // means false. Config.Save runs only when a value actually changes, so the voice
            // window can push all its boxes at every opening without rewriting the file. The reply
            // lists every value even when nothing was sent.
            string v;
            if (a.TryGetValue("combat", out v)) {
                // Combat also lives in a static that the order handlers read, so that static is
                // updated before the config entry.
                Rapport.CombatAutorise = v == "1" || v == "oui";
                if (combat.Value != Rapport.CombatAutorise) { combat.Value = Rapport.CombatAutorise; Config.Save(); }
            }
            if (a.TryGetValue("reprendre", out v)) {
                bool on = v == "1" || v == "oui";
                if (reprendre.Value != on) { reprendre.Value = on; Config.Save(); }
            }
            if (a.TryGetValue("casque", out v)) {
                bool on = v == "1" || v == "oui";
                if (casque.Value != on) { casque.Value = on; Config.Save(); }
            }
            if (a.TryGetValue("muet", out v)) {
                bool on = v == "1" || v == "oui";
                if (muet.Value != on) { muet.Value = on; Config.Save(); }
            }
            if (a.TryGetValue("parlerarret", out v)) {
                bool on = v == "1" || v == "oui";
                if (parlerArret.Value != on) { parlerArret.Value = on; Config.Save(); }
            }
            if (a.TryGetValue("langue", out v)) Rapport.ChoisirLangue(v);
            // Two parts: a first line of pipe-separated key=value pairs for the voice app to
            // parse, then one human-readable sentence. For example, with combat off and French
            // chosen, it starts with "REGLAGE|combat=0|" and ends with "langue=" followed by the
            // value of Rapport.Langue.
            return "REGLAGE|combat=" + (Rapport.CombatAutorise ? "1" : "0")
              + "|reprendre=" + (reprendre.Value ? "1" : "0")
              + "|casque=" + (casque.Value ? "1" : "0")
              + "|muet=" + (muet.Value ? "1" : "0")
              + "|parlerarret=" + (parlerArret.Value ? "1" : "0")
              + "|langue=" + Rapport.Langue + "\n"
              + "Ordres de combat : " + (Rapport.CombatAutorise ? "oui" : "non")
              + ", reprendre la partie : " + (reprendre.Value ? "oui" : "non")
              + ", casque : " + (casque.Value ? "oui" : "non")
              + ", muet à l'arrêt : " + (muet.Value ? "oui" : "non")
              + ", langue : " + Rapport.Langue;
        }

        /// <summary>
        /// The flag is cleared before Close so that the GetContext call Close interrupts ends the
        /// listener loop instead of retrying.
        /// </summary>
        private void OnDestroy() {
            actif = false;
            try { if (serveur != null) serveur.Close(); } catch { }
        }

        /// <summary>
        /// Serves one connection at a time. A queued request can hold this thread for up to ten
        /// seconds, and later requests wait behind it.
        /// </summary>
        private void Ecouter() {
            while (actif) {
                HttpListenerContext c;
                try { c = serveur.GetContext(); }
                catch {                               // arrêt du serveur : on s'en va doucement
                    // An exception while still active is treated as transient: pause 200 ms and
                    // accept again.
                    if (!actif) break;
                    Thread.Sleep(200);
                    continue;
                }
                // A request that failed before its answer was written still gets a 500, so its
                // client is not left waiting.
                try { Servir(c); }
                catch (Exception e) { Logger.LogWarning("Requête échouée : " + e.Message); try { c.Response.StatusCode = 500; c.Response.Close(); } catch { } }
            }
        }

        /// <summary>
        /// Filters, routes and answers one request, then records it in the history. The response is
        /// always UTF-8 plain text without a BOM, and even a refused request gets a body.
        /// </summary>
        private void Servir(HttpListenerContext c) {
            int statut = 200;
            string corps;
            var origine = c.Request.Headers["Origin"];              // requête venue d'une page web...
            var site = c.Request.Headers["Sec-Fetch-Site"];          // ...ou d'un navigateur : refusée
            // Only GET is allowed. Any Origin header, or a Sec-Fetch-Site value other than "none",
            // means a browser page sent the request, so it is refused with 403 and never reaches
            // the game. A client that sends neither header, such as the voice app or curl, gets
            // through.
            if (c.Request.HttpMethod != "GET" || origine != null || (site != null && site != "none")) {
                statut = 403;
                corps = "Refusé.";
            } else {
                var r = new Requete();
                // The path is trimmed of slashes and lowercased, so "/Etat/" and "etat" reach the
                // same route.
                r.Chemin = c.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
                r.Args = LireArgs(c.Request.Url.Query);
                // These three routes are answered right here on the listener thread, and Fini is
                // set at once, so the WaitOne below returns immediately.
                if (r.Chemin == "evolution") {             // servi hors du jeu
                    r.Reponse = Historique.Evolution(r.Args);
                    r.Fini.Set();
                } else if (r.Chemin == "annonces") {
                    r.Reponse = Annonces.Depuis(r.Args);
                    r.Fini.Set();
                } else if (r.Chemin == "reglage") {        // ses cases seulement : jamais besoin du jeu
                    r.Reponse = Reglage(r.Args);
                    r.Fini.Set();
                } else lock (file) file.Enqueue(r);
                // L'attente est bornée : le jeu peut être figé, en chargement, ou en arrière-plan.
                if (r.Fini.WaitOne(10000)) corps = r.Reponse;
                else { r.Abandonnee = true; statut = 503; corps = Rapport.T("Le jeu ne répond pas (chargement en cours, ou fenêtre en arrière-plan figée)."); }
                // Service reads, including the beacon list asked with noms=1, stay out of the
                // history. Everything else is recorded with its query string and, when the status
                // is not 200, a "CODE nnn" prefix. A user agent containing "curl" in any case is
                // tagged "outil", and anything else "voix".
                if (r.Chemin != "annonces" && r.Chemin != "reglage" && r.Chemin != "noms" &&
                    !(r.Chemin == "balises" && c.Request.QueryString["noms"] == "1")) {   // lectures de service : pas au journal
                    var qui = c.Request.UserAgent ?? "";
                    Historique.Commande(qui.IndexOf("curl", StringComparison.OrdinalIgnoreCase) >= 0 ? "outil" : "voix",
                                        "/" + r.Chemin + c.Request.Url.Query,
                                        (statut != 200 ? "CODE " + statut + " " : "") + corps);
                }
            }

            var bytes = new UTF8Encoding(false).GetBytes(corps);
            c.Response.StatusCode = statut;
            c.Response.ContentType = "text/plain; charset=utf-8";
            c.Response.ContentLength64 = bytes.Length;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }

        /// <summary>
        /// Parses a raw query string into a dictionary. Keys are lowercased. Parts with no '=' or
        /// an empty key are skipped, and a repeated key keeps its last value. '+' becomes a space
        /// before unescaping, so "%2B" still yields a literal plus. Example:
        /// "?Combat=1&amp;x&amp;=2&amp;langue=fr+ca" gives combat="1" and langue="fr ca".
        /// </summary>
        private static Dictionary<string, string> LireArgs(string q) {
            var args = new Dictionary<string, string>();
            foreach (var part in q.TrimStart('?').Split('&')) {
                int i = part.IndexOf('=');
                if (i <= 0) continue;
                args[part.Substring(0, i).ToLowerInvariant()] = Uri.UnescapeDataString(part.Substring(i + 1).Replace('+', ' '));
            }
            return args;
        }

        // Annonces du jeu (broadcasts) transmises à la voix

        private bool annoncesActives = true;
        /// <summary>
        /// -1 means the countdown has not started. Continuer sets it to the real-time clock on the
        /// first frame the menu is ready, and resets it to -1 whenever the menu stops being ready.
        /// </summary>
        private float menuVuDepuis = -1f;                     // début du compte à rebours de Continuer
        /// <summary>
        /// For each broadcast already relayed, the count it had then. A broadcast is spoken again
        /// only when its count changes.
        /// </summary>
        private readonly Dictionary<BroadcastData, int> vues = new Dictionary<BroadcastData, int>();
        /// <summary>
        /// These three times throttle the watchers to every 0.5 s, 1 s and 0.25 s of wall-clock
        /// time, whatever the frame rate.
        /// </summary>
        private DateTime prochaineLecture;
        private DateTime prochainAssaut;
        private DateTime prochainVol;

        /// <summary>
        /// Outside a game, or without a warning system, the seen map is emptied. Broadcasts still
        /// active after a load are then spoken once more.
        /// </summary>
        private void LireAnnonces() {
            if (DateTime.Now < prochaineLecture) return;
            prochaineLecture = DateTime.Now.AddSeconds(0.5);
            if (!Rapport.EnPartie() || GameMain.data.warningSystem == null ||
                GameMain.data.warningSystem.broadcasts == null) { vues.Clear(); return; }

            List<BroadcastData> l;
            // The game's list is copied under a lock on itself, so the loop and the pruning below
            // work on a stable snapshot.
            lock (GameMain.data.warningSystem.broadcasts) l = new List<BroadcastData>(GameMain.data.warningSystem.broadcasts);
            foreach (var b in l) {
                if (b == null || b.isNull) continue;
                int v;
                if (vues.TryGetValue(b, out v) && v == b.count) continue;    // déjà dite, et pas redite depuis
                // The count is recorded before the vein filter, so a vein silenced by the options
                // is not checked again until its count changes.
                vues[b] = b.count;
                string astre = Rapport.NomAstre(b.astroId);
                string lieu = "";
                if (b.vocal == EBroadcastVocal.VeinEncountered || b.vocal == EBroadcastVocal.VeinRareEncountered) {
                    VeinProto vein = LDB.veins.Select(b.context);
                    if (vein != null) lieu = vein.name;
                    // Only vein broadcasts carry a vein id in context. OptionsJarvis.TaireFilon
                    // can silence them by planet and vein, oil never; all other broadcasts are
                    // always relayed.
                    if (OptionsJarvis.TaireFilon(b.astroId, b.context, b.context == (int)EVeinType.Oil)) continue;
                }
                Annonces.Ajouter((int)b.vocal, astre, lieu);
            }
            OptionsJarvis.Suivre();
            // Drops entries for broadcasts no longer in the game's list. Keys are copied with
            // ToList first, so the dictionary is not changed while it is being enumerated.
            foreach (var b in vues.Keys.Where(k => !l.Contains(k)).ToList()) vues.Remove(b);
        }

        /// <summary>
        /// Each tracker reports its findings through the same callback into Annonces. The order
        /// matters for the last step: SuivreCombat receives the combat state computed just before
        /// it.
        /// </summary>
        private void SuivreAssauts() {
            if (DateTime.Now < prochainAssaut) return;
            prochainAssaut = DateTime.Now.AddSeconds(1);
            // Reset on every pass, so outside a game Annonces.Combat stays false rather than
            // keeping its last value.
            Annonces.Combat = false;                      // mis à jour plus bas
            if (!Rapport.EnPartie()) return;
            Rapport.SuivreAssauts((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.ContinuerAttaque((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.SuivreRetour((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.SuivreGraines((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.SuivreNettoyage((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.SuivreBalise((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Rapport.SuivreEspace((code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Annonces.Combat = Rapport.EnCombat();
            Rapport.SuivreCombat(Annonces.Combat, (code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
        }

        // Vol : annonces du copilote, trace des vols en distorsion, interception et carburant.
        private void SuivreVol() {
            if (DateTime.Now < prochainVol) return;
            prochainVol = DateTime.Now.AddSeconds(0.25);
            EtatVol v = Rapport.EnPartie() ? Rapport.LireVol() : null;
            if (v == null) return;
            Copilote.Suivre(v, (code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            NoterChasse(v);
            Rapport.SuivreInterception(v, (code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
            Copilote.Carburant(v, (code, lieu, nom) => Annonces.Ajouter(code, lieu, nom));
        }

        private bool chasse;
        private double chasseTemps;
        private DateTime chasseHeure;

        // Trace dans le .log des vols en distorsion vers une cible.
        private void NoterChasse(EtatVol e) {
            // A chase means warping with a non-empty target name.
            bool enChasse = e.Distorsion && e.Cible != "";
            if (enChasse == chasse) {
                 if (!enChasse || (e.Temps - chasseTemps < 3 &&
                     (e.CibleGenre != TypeAstre.Inconnu || Copilote.AvantBip(e.Temps) > 2)))
                     return;
            }
            // Frames per second are estimated from game time against wall-clock time. For example,
            // 2.0 units of e.Temps over 4 real seconds gives 2.0 × 60 / 4 = 30. The 0.01 floor
            // avoids dividing by zero, and "?" is printed on the first line, when no earlier
            // sample exists.
            var dt = DateTime.Now - chasseHeure;
            double imagesParSeconde = chasse ? (e.Temps - chasseTemps) * 60 / Math.Max(0.01, dt.TotalSeconds) : 0;
            // Distances and speeds are divided by 40000 for the units labelled UA. "nez" and "vol"
            // are the dot products of the target vector C with the vectors F and V, divided by the
            // distance; the distance is floored at 1, so a zero distance does not divide by zero.
            Logger.LogInfo("Vol vers " + e.Cible + " " + (enChasse ? (chasse ? "" : "DÉBUT ") : "FIN ")
                + "reste " + (e.Distance / Copilote.UA).ToString("0.00") + " UA, approche "
                + (e.Approche / Copilote.UA).ToString("0.00") + " UA/s, régime " + e.EtatDistorsion.ToString("0.00")
                + ", réglage " + e.Reglage.ToString("0.00")
                + ", nez " + ((e.CX * e.FX + e.CY * e.FY + e.CZ * e.FZ) / Math.Max(1, e.Distance)).ToString("0.000")
                + ", vol " + ((e.CX * e.VX + e.CY * e.VY + e.CZ * e.VZ) / Math.Max(1, e.Distance)).ToString("0.000")
                + ", bip dans " + Copilote.AvantBip(e.Temps).ToString("0.0")
                + " s, images/s " + (chasse ? imagesParSeconde.ToString("0") : "?"));
            // The reference point for the next comparison and rate is updated only after a line is
            // written.
            chasse = enChasse;
            chasseTemps = e.Temps;
            chasseHeure = DateTime.Now;
        }

        // Journal des parties : un relevé toutes les N minutes d'heure fixe.
        // L'écriture passe par le pool de threads pour ne pas bloquer Unity.

        private DateTime prochainControle;
        /// <summary>
        /// The last slot written and the game tick at that time. They stop the same slot from being
        /// logged twice and skip slots during which the game did not advance, such as a pause.
        /// </summary>
        private DateTime dernierCreneau;
        private bool enPartie;
        private long dernierTick;

        /// <summary>
        /// Runs at most once a second. Outside a game it clears the current game name and forgets
        /// it was in a game. On the first pass in a game it writes the versions and a "reprise"
        /// line at once. After that it writes a snapshot only within the first 59 seconds of each
        /// N-minute wall-clock slot.
        /// </summary>
        private void Journaliser() {
            var maintenant = DateTime.Now;
            if (maintenant < prochainControle) return;
            prochainControle = maintenant.AddSeconds(1);
            if (!Rapport.EnPartie()) { enPartie = false; Historique.Partie = ""; return; }
            string nom = GameMain.gameName;
            long tick = GameMain.gameTick;
            Historique.TickActuel = tick;
            // Set only when a game is entered: the galaxy seed and the star count, joined by a
            // dash.
            if (!enPartie && GameMain.data != null && GameMain.data.gameDesc != null)
                Historique.Cle = GameMain.data.gameDesc.galaxySeed + "-" + GameMain.data.gameDesc.starCount;
            Historique.Partie = nom;
            // With Minutes at 0 or below, or after an error, the name and tick above are still
            // published, but nothing is written.
            if (minutes.Value <= 0 || !journalActif) return;
            string lignes = null;
            if (!enPartie) {
                enPartie = true;
                Historique.Commande("chargement", "versions", Versions());
                dernierTick = tick;
                var d0 = new System.Text.StringBuilder();
                Historique.Ajouter(d0, "reprise", "", "", new double[0]);
                lignes = d0.ToString();
            } else {
                // Rounds the clock down to the slot. With Minutes = 5 at 14:07:30, that is 847.5
                // minutes, so 169 slots and a start of 14:05. It is 150 s past the slot start,
                // more than 59, so nothing is written. At 14:10:20 the slot is 14:10 and it is 20
                // s in, so a snapshot is taken, unless 14:10 was already written or the tick has
                // not moved.
                DateTime creneau = maintenant.Date.AddMinutes((int)(maintenant.TimeOfDay.TotalMinutes / minutes.Value) * minutes.Value);
                if ((maintenant - creneau).TotalSeconds > 59 || creneau == dernierCreneau || tick == dernierTick) return;
                dernierCreneau = creneau;
                dernierTick = tick;
                lignes = Rapport.Instantane();               // les lectures du jeu ne quittent pas le thread du jeu
            }
            // Only the file write goes to the pool. nom, maintenant, tick and lignes were all read
            // on the game thread above, and the closure takes those locals.
            ThreadPool.QueueUserWorkItem(_ => {
                try { Historique.Ecrire(nom, maintenant, tick, lignes); }
                catch (Exception e) { Logger.LogWarning("Journal : " + e.Message); }
            });
        }

        // Les versions des plugins Jarvis chargés, puis celle du jeu
        private static string Versions() {
            // Lists the plugins whose GUID starts with this mod's prefix, each as name and
            // version, sorted, then adds the game's full version last.
            var vs = new List<string>();
            foreach (var pi in Chainloader.PluginInfos) {
                if (!pi.Key.StartsWith("galmetor.dsp.jarvis")) continue;
                vs.Add(pi.Value.Metadata.Name + " " + pi.Value.Metadata.Version);
            }
            vs.Sort();
            vs.Add("jeu " + GameConfig.gameVersion.ToFullString());
            return string.Join(", ", vs.ToArray());
        }

        // Reprendre la partie : après Rebours secondes sur le menu principal, la dernière partie se lance
        // (sinon « Continuer » est cliqué par réflexion). N'importe quelle touche l'annule.

        private bool chargerAuDemarrage;
        private Text texteContinuer;
        private string texteOrigine;

        /// <summary>
        /// Drives the resume countdown, one frame per call. It returns true when nothing is left to
        /// do: already in a game, cancelled by a key, a save started, "Continue" clicked, or the
        /// click method missing. Update then stops calling it. It returns false while waiting.
        /// </summary>
        private bool Continuer() {
            if (Rapport.EnPartie()) return true;
            UIMainMenu menu = UIRoot.instance == null ? null : UIRoot.instance.uiMainMenu;
            var drapeaux = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The field is looked up by name. If it is absent, the menu is treated as unlocked.
            FieldInfo verrou = typeof(UIMainMenu).GetField("locked", drapeaux);
            bool demo = GameMain.instance != null && GameMain.instance.isMenuDemo && GameMain.isRunning;
            // Ready only while the main menu is showing over the running menu demo, is not locked,
            // and its Continue button is visible. If any of these fails, the label is restored and
            // the timer restarts from zero at the next ready frame.
            bool pret = menu != null && menu.active && demo
                && (verrou == null || !(bool)verrou.GetValue(menu))
                && menu.continueButton != null && menu.continueButton.gameObject.activeInHierarchy;
            if (!pret) {
                RemettreTexte();
                menuVuDepuis = -1f;
                return false;
            }
            // The first ready frame only starts the timer and stores the button's label text, so
            // that the countdown suffix can be removed later.
            if (menuVuDepuis < 0f) {                           // menu vu : le compte à rebours commence
                menuVuDepuis = Time.realtimeSinceStartup;
                texteContinuer = menu.continueButton.GetComponentInChildren<Text>(true);
                texteOrigine = texteContinuer == null ? null : texteContinuer.text;
                return false;
            }
            // Any key pressed on any frame of the countdown cancels it for good, because true
            // clears the pending flag.
            if (Input.anyKeyDown) {
                RemettreTexte();
                Logger.LogInfo("Reprendre la partie : annulé par le joueur");
                return true;
            }
            // With Rebours = 10 and 3.4 s elapsed, 6.6 s remain, and the label shows "(7)", since
            // CeilToInt rounds up.
            float reste = Rebours - (Time.realtimeSinceStartup - menuVuDepuis);
            if (reste > 0f) {
                if (texteContinuer != null && texteOrigine != null)
                    texteContinuer.text = texteOrigine + " (" + Mathf.CeilToInt(reste) + ")";
                return false;
            }
            RemettreTexte();
            // Prefers the save recorded by DernierePartie, then the newest save file. If that name
            // equals GameSave.LastExit, or its description cannot be read, it falls back to
            // clicking Continue.
            string partie = DernierePartie.Lire() ?? SauvegardeRecente();
            if (partie != null && partie != GameSave.LastExit) {
                GameDesc desc = GameSave.LoadGameDesc(partie);
                if (desc != null) {
                    Logger.LogInfo("Reprendre la partie : sauvegarde la plus récente « " + partie + " »");
                    DSPGame.StartGame(partie);
                    DSPGame.WillEnableSandboxTools = desc.isSandboxMode;
                    DSPGame.LoadWithGoalLevel = desc.goalLevel;
                    // The menu's lock field is set to true right after starting the load.
                    if (verrou != null) verrou.SetValue(menu, true);
                    DSPGame.RecordPlayVersion();
                    return true;
                }
            }
            // The click goes through the menu's own non-public handler, found by name with
            // reflection.
            MethodInfo clic = typeof(UIMainMenu).GetMethod("OnContinueButtonClick", drapeaux);
            if (clic == null) {
                Logger.LogWarning("Reprendre la partie : bouton introuvable dans cette version du jeu");
                return true;
            }
            Logger.LogInfo("Reprendre la partie : « Continuer » au bout du compte à rebours");
            clic.Invoke(menu, null);
            return true;
        }

        // La sauvegarde .dsv la plus récente (hors sauvegardes automatiques en erreur), sans extension
        private static string SauvegardeRecente() {
            try {
                string dossier = GameConfig.gameSaveFolder;
                if (string.IsNullOrEmpty(dossier) || !Directory.Exists(dossier)) return null;
                FileInfo recente = new DirectoryInfo(dossier).GetFiles("*.dsv")
                    .Where(x => !x.Name.StartsWith("_autosave_errored"))
                    .OrderByDescending(x => x.LastWriteTimeUtc)
                    .FirstOrDefault();
                return recente == null ? null : Path.GetFileNameWithoutExtension(recente.Name);
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Called on every path that leaves the countdown, so the "(n)" suffix never stays on the
        /// button.
        /// </summary>
        private void RemettreTexte() {
            if (texteContinuer != null && texteOrigine != null) texteContinuer.text = texteOrigine;
        }

        /// <summary>
        /// Registers the routes of the plug-in's own extensions with their help text: the two write
        /// routes of Exploiter, then the ghosts of Chantier, the mecha, the interface tree, the
        /// dismantling and the technical sheet.
        /// </summary>
        private static void RoutesDuChantier() {
            JarvisApi.AjouterRoute("exploiter", Exploiter.Faire,
                "/exploiter : exploite la planète où est Icarus, en fantômes (géothermie, fondations=1 pour faire ressortir les filons, grandes foreuses, stations, courant). Seulement sur ordre du joueur ; voix=1 = version parlée avec ses « oui »");
            JarvisApi.AjouterRoute("betonner", a => Exploiter.Betonner(a, false),
                "/betonner : bétonne toute la planète où l'on est, de la couleur choisie dans l'outil de fondations du mécha (une autre couleur repeint tout, sans coût), avec les fondations du mécha et du sable ; dit le coût puis attend le « oui » ; fin=1 arrête. ÉCRIT dans la partie : seulement sur ordre du joueur");
            JarvisApi.AjouterRoute("fantome", Chantier.Poser,
                "/fantome?objet=&lat=&lon=&angle= (foreuse : &gisement=n&rang=1) : pose le fantôme d'un bâtiment là où est Icarus ; drones retenus jusqu'au « oui » du joueur");
            JarvisApi.AjouterRoute("fantomes", Chantier.Fantomes,
                "/fantomes : les fantômes du chantier ; valider=1 (&immediat=1) au « oui », annuler=1 au « non » ; tous=1 : tous ceux de la planète");
            JarvisApi.AjouterRoute("foreuse", Chantier.Foreuse,
                "/foreuse?gisement=n&objet= : où poser une foreuse pour prendre le plus de filons du gisement");
            JarvisApi.AjouterRoute("planete", a => Planete.Decrire(Chantier.Arg(a, "nom")),
                "/planete?nom= : la planète où est Icarus (ou nom=), ses gisements numérotés, son courant, ses stations, ses foreuses, ses trous");
            JarvisApi.AjouterRoute("mecha", MechaCortex.Lire,
                "/mecha : état du mécha, os, emplacements, matériaux ; guide=1, ouvrir=1, charger=, etapes=, creer=, peindre= (l'IA n'applique jamais)");
            JarvisApi.AjouterRoute("ui", a => {
                int profondeur;
                if (!int.TryParse(Chantier.Arg(a, "profondeur"), out profondeur)) profondeur = 2;
                return Rapport.ArbreUI(Chantier.Arg(a, "chemin"), profondeur, Chantier.Arg(a, "type"),
                    Chantier.Arg(a, "fenetres") == "1", Chantier.Arg(a, "actifs") != "0", Chantier.Arg(a, "textes") == "1");
            }, "/ui : l'arbre de l'interface (fenêtre d'options) ; chemin=, profondeur=2, type=, fenetres=1, actifs=0 (aussi les éléments cachés), textes=1");
            JarvisApi.AjouterRoute("raser", a => Chantier.Arg(a, "bilan") == "1" ? Rapport.RaserBilan() : Rapport.Raser(Chantier.Arg(a, "evacuer") == "1"),
                "/raser : démonte la colonie de la planète où l'on est, après deux « oui » (evacuer=1 : puis évacue ses ressources) ; bilan=1 : le dernier démontage et ce qui reste au sol. ÉCRIT dans la partie");
            JarvisApi.AjouterRoute("fiche", a => Rapport.Fiche(Chantier.Arg(a, "quoi"), Chantier.Arg(a, "nom")),
                "/fiche?quoi=recettes|objets|batiments&nom= : la fiche technique du jeu (aussi hors partie)");
        }

        /// <summary>
        /// Makes SurveillerOptions run once per session, on the first Update.
        /// </summary>
        private bool optionsVues;

        // État du fichier d'options du jeu au démarrage, noté au journal ; copie gardée des dernières options lues.
        private void SurveillerOptions() {
            var chemin = GameConfig.gameXMLOptionPath;
            var fiNew = typeof(GameOption).GetField("newlyCreated",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
            object nf = fiNew == null ? null : (fiNew.IsStatic ? fiNew.GetValue(null) : fiNew.GetValue(DSPGame.globalOption));
            bool defaut = nf is bool && (bool)nf;
            bool existe = File.Exists(chemin);
            var etat = "Options du jeu : " + (existe
                ? new FileInfo(chemin).Length + " octets, écrit le " + File.GetLastWriteTime(chemin).ToString("dd/MM HH:mm:ss")
                : "fichier absent") + (defaut ? ", VALEURS PAR DÉFAUT (lecture ratée ?)" : ", lues");
            Logger.LogInfo(etat);
            Historique.Commande("options", "", etat);
            var dossier = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP");
            Directory.CreateDirectory(dossier);
            var sauvegarde = Path.Combine(dossier, "options.xml.bak");
            // The backup is copied only when the file exists and was not flagged as defaults, so
            // the last good copy is not overwritten with default options.
            if (existe && !defaut) File.Copy(chemin, sauvegarde, true);
        }

        /// <summary>
        /// The per-frame order: countdown, one-time options check, journal, keys, broadcasts,
        /// flight and beep, assaults, build watch, watches, concrete. A queued request is answered
        /// last, so it reads the state those steps leave.
        /// </summary>
        private void Update() {
            if (chargerAuDemarrage) {
                try { if (Continuer()) chargerAuDemarrage = false; }
                catch (Exception e) { Logger.LogError("Continuer : " + e); chargerAuDemarrage = false; }
            }
            if (!optionsVues) {                             // une fois, au premier Update
                optionsVues = true;
                try { SurveillerOptions(); }
                catch (Exception e) { Logger.LogError("Options du jeu : " + e); }
            }
            try { Journaliser(); }
            catch (Exception e) { Logger.LogError("Journal : " + e); journalActif = false; }
            try { if (touchesActives) TouchesJarvis.Suivre(); }
            catch (Exception e) { Logger.LogError("Touches : " + e); touchesActives = false; }
            try { if (annoncesActives) LireAnnonces(); }
            catch (Exception e) { Logger.LogError("Annonces : " + e); annoncesActives = false; }
            // The beep is timed on game ticks divided by 60. A return of 1 plays "bip", and any
            // other positive value plays "coupe".
            try { if (copiloteActif) { SuivreVol(); int son = Copilote.Bip(GameMain.gameTick / 60.0);
                    if (son > 0) TouchesJarvis.Dire(son == 1 ? "bip" : "coupe"); }
            } catch (Exception e) { Logger.LogError("Copilote : " + e); copiloteActif = false; }
            try { if (assautsActifs) SuivreAssauts(); }
            catch (Exception e) { Logger.LogError("Assauts : " + e); assautsActifs = false; }
            try { if (chantierActif) { string trouve = Chantier.Suivre();
                    if (trouve != null) Logger.LogInfo(trouve); } }
            catch (Exception e) { Logger.LogError("Chantier : " + e); chantierActif = false; }
            // The only step without a switch-off: a failure is logged and the step is tried again
            // next frame.
            try { Exploiter.SuivreSurveillances(); }
            catch (Exception e) { Logger.LogError("Surveillance : " + e); }   // les ordres n'en souffrent pas
            // A failure here also calls StopperBeton to halt the concrete job in progress.
            try { Exploiter.SuivreBeton(); }
            catch (Exception e) { Logger.LogError("Béton : " + e); Exploiter.StopperBeton(); }
            Requete r = null;
            lock (file) { if (file.Count > 0) r = file.Dequeue(); }
            if (r == null) return;
            // An abandoned request is not computed, because its listener has already sent a 503.
            if (!r.Abandonnee) {            // l'auditeur a baissé les bras : pas de lecture pour rien
                try {
                    var avant = Stopwatch.StartNew();
                    r.Reponse = Rapport.Repondre(r.Chemin, r.Args);
                    Logger.LogDebug("/" + r.Chemin + " en " + avant.ElapsedMilliseconds + " ms");
                } catch (Exception e) {
                    // Any exception becomes the reply text, with an "ERREUR" prefix, so the
                    // listener always gets a body.
                    r.Reponse = "ERREUR " + e;
                    Logger.LogError(e);
                }
            }
            // Always signalled, even for an abandoned or failed request, so no waiter stays
            // blocked.
            r.Fini.Set();
        }

        /// <summary>
        /// Declared here rather than with the other flags, but it works the same way: true at
        /// startup and cleared by the first exception in SuivreAssauts.
        /// </summary>
        private bool assautsActifs = true;
    }
}
