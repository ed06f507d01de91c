/*
 * Runs a voice-assistant bridge inside the game: Awake reads the settings, installs the options
 * and keys, registers two routes, optionally starts the companion voice process and opens an HTTP
 * listener on 127.0.0.1. A background thread accepts requests one at a time. It answers settings,
 * announcements and history reads itself, and queues every other request for Update, which handles
 * at most one per frame on the game thread and signals the waiting listener. Each frame Update
 * also runs throttled pollers for alerts, attacks, flight, building and concrete, writes periodic
 * snapshots off-thread, and can run a countdown on the main menu that presses "Continue".
 */
using BepInEx;
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;

namespace JarvisDSP
{
    [BepInPlugin("galmetor.dsp.jarvis", "Jarvis Voice Command - Dyson Sphere Program", "1.2.0")]
    [BepInProcess("DSPGAME.exe")]
    public class JarvisPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var port = Config.Bind("Serveur", "Port", 8770, "Port local (127.0.0.1 uniquement)");
            minutes = Config.Bind("Journal", "Minutes", 5, "Un relevé toutes les N minutes (0 = pas de journal)");
            // The value is copied once at startup, so a later edit of this entry does not reach
            // Rapport.RepereAutorise.
            Rapport.RepereAutorise = Config.Bind("Navigation", "Repere", true, "Autoriser Jarvis à poser le repère de destination (jamais de pilotage)").Value;
            // The entry is kept rather than just read, so Reglage can write the choice from the
            // voice window back into the config file.
            combat = Config.Bind("Combat", "Ordres", true, "Autoriser les ordres vocaux de combat (mode combat, flotte). Réglé aussi dans la fenêtre de la voix.");
            Rapport.CombatAutorise = combat.Value;
            var dossier = Config.Bind("Journal", "Dossier", "", "Dossier du journal (vide = %APPDATA%/Jarvis DSP/Historique, à côté des réglages de la voix)").Value;
            // An empty setting falls back to a "Jarvis DSP/Historique" folder under the user's
            // application data.
            Historique.Dossier = dossier != "" ? dossier : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jarvis DSP", "Historique");
            if (Config.Bind("Voix", "Lancer", true, "Lancer JarvisVoix.exe (posé à côté du mod) au démarrage du jeu").Value)
                LancerVoix();
            reprendre = Config.Bind("Partie", "Reprendre", false, "Au menu principal : compte à rebours de 10 s sur « Continuer », puis la dernière partie se lance. Une touche ou un clic l'annule. Réglé aussi dans la fenêtre de la voix.");
            // Update watches this copy, not the entry, and clears it once the countdown ends, so a
            // resume happens at most once per game launch.
            chargerAuDemarrage = reprendre.Value;
            casque = Config.Bind("Voix", "Casque", false, "Avec un casque, la voix écoute « oui » / « non » pendant qu'elle pose sa question (sans casque, elle pourrait se répondre à elle-même). Réglé aussi dans Options > Jarvis et la fenêtre de la voix.");
            try { OptionsJarvis.Installer(Config, combat, reprendre, casque); }
            catch (Exception e) { Logger.LogError("Options : " + e); }
            // touchesActives only becomes true when Installer returns, so Update never polls keys
            // that failed to install.
            try { TouchesJarvis.Installer(); touchesActives = true; }
            catch (Exception e) { Logger.LogError("Touches : " + e); }
            RoutesDuChantier();

            try
            {
                // If Start throws, for example because the port is taken, actif stays false and no
                // listener thread exists; the queue then simply stays empty.
                serveur = new HttpListener();
                serveur.Prefixes.Add("http://127.0.0.1:" + port.Value + "/");
                serveur.Start();
                actif = true;
                // actif is set before the thread starts, because Ecouter leaves its loop as soon
                // as it reads false.
                new Thread(Ecouter) { IsBackground = true, Name = "JarvisDSP" }.Start();
                Logger.LogInfo("Jarvis écoute sur http://127.0.0.1:" + port.Value + "/");
            }
            catch (Exception e)
            {
                Logger.LogError("Jarvis n'a pas pu démarrer le serveur : " + e.Message);
            }
        }

        // La voix (JarvisVoix.exe, à côté du mod) est lancée si elle ne tourne pas déjà.
        void LancerVoix()
        {
            // The executable is looked for in the same folder as the plugin assembly; if it is
            // missing, nothing is started and nothing is logged.
            var dossier = Path.GetDirectoryName(Info.Location);
            var exe = Path.Combine(dossier, "JarvisVoix.exe");
            if (!File.Exists(exe)) return;
            // Logger is captured in a local so the background thread can log.
            var log = Logger;
            // The process lookup and start run on a background thread, so Awake returns without
            // waiting for them.
            new Thread(() =>
            {
                try
                {
                    // Any running process named JarvisVoix counts as already started, so a second
                    // copy is never launched.
                    if (Process.GetProcessesByName("JarvisVoix").Length > 0) return;
                    var info = new ProcessStartInfo(exe);
                    info.WorkingDirectory = Path.GetDirectoryName(exe);
                    info.UseShellExecute = true;
                    var debut = DateTime.Now;
                    Process.Start(info);
                    log.LogInfo("Voix lancée en " + (int)(DateTime.Now - debut).TotalMilliseconds + " ms : " + exe);
                }
                catch (Exception e) { log.LogWarning("La voix n'a pas pu démarrer (antivirus ?) : " + e.Message); }
            })
            { IsBackground = true, Name = "JarvisVoix" }.Start();
        }

        /// <summary>
        /// Registers two named routes with their help text; the second one passes false as the
        /// extra argument of Exploiter.Betonner.
        /// </summary>
        static void RoutesDuChantier()
        {
            JarvisApi.AjouterRoute("exploiter", Exploiter.Faire,
                "/exploiter : exploite la planète où est Icarus, en fantômes (géothermie, fondations=1 pour faire ressortir les filons, grandes foreuses, stations, courant). Seulement sur ordre du joueur ; voix=1 = version parlée avec ses « oui »");
            JarvisApi.AjouterRoute("betonner", a => Exploiter.Betonner(a, false),
                "/betonner : bétonne toute la planète où l'on est, de la couleur choisie dans l'outil de fondations du mécha (une autre couleur repeint tout, sans coût), avec les fondations du mécha et du sable ; dit le coût puis attend le « oui » ; fin=1 arrête. ÉCRIT dans la partie : seulement sur ordre du joueur");
        }

        HttpListener serveur;
        /// <summary>
        /// Volatile because OnDestroy writes it on the game thread while the listener thread reads
        /// it in its loop.
        /// </summary>
        volatile bool actif;
        /// <summary>
        /// These flags start true and are cleared when their step throws in Update, so a failing
        /// step is skipped for the rest of the session instead of logging every frame.
        /// </summary>
        bool annoncesActives = true;
        bool assautsActifs = true;
        bool touchesActives;
        bool copiloteActif = true;
        bool chantierActif = true;
        bool journalActif = true;
        static Func<Dictionary<string, string>, string> et;
        ConfigEntry<bool> combat;
        ConfigEntry<bool> reprendre;
        ConfigEntry<bool> casque;
        ConfigEntry<int> minutes;
        DateTime prochainControle;
        DateTime dernierCreneau;
        /// <summary>
        /// True from the first in-game second of a session; cleared when the game is left, which
        /// makes Journaliser redo its start-of-session work.
        /// </summary>
        bool enPartie;
        long dernierTick;
        /// <summary>
        /// Maps each broadcast to the count it had when last handled, so an unchanged broadcast is
        /// not announced twice.
        /// </summary>
        readonly Dictionary<BroadcastData, int> vues = new Dictionary<BroadcastData, int>();
        DateTime prochaineLecture;
        DateTime prochainAssaut;
        DateTime prochainVol;
        /// <summary>
        /// Whether the last flight log line was written during warp; chasseTemps is the game time
        /// and chasseHeure the clock time of that line.
        /// </summary>
        bool chasse;
        double chasseTemps;
        DateTime chasseHeure;
        bool chargerAuDemarrage;
        /// <summary>
        /// A negative value means the main menu has not yet been seen ready for the countdown.
        /// </summary>
        float menuVuDepuis = -1f;
        const float Rebours = 10f;
        UnityEngine.UI.Text texteContinuer;
        string texteOrigine;

        void LireAnnonces()
        {
            // Polls at most twice a second.
            if (DateTime.Now < prochaineLecture) return;
            prochaineLecture = DateTime.Now.AddSeconds(0.5);
            if (!Rapport.EnPartie() || GameMain.data.warningSystem == null || GameMain.data.warningSystem.broadcasts == null)
            {
                // Out of a game the memory is dropped, so broadcasts still present after reloading
                // are announced again.
                vues.Clear();
                return;
            }
            List<BroadcastData> recues;
            // The game's list is copied under its own lock so the loop below reads a stable
            // snapshot.
            lock (GameMain.data.warningSystem.broadcasts)
                recues = new List<BroadcastData>(GameMain.data.warningSystem.broadcasts);
            foreach (var b in recues)
            {
                if (b == null || b.isNull) continue;
                // A broadcast counts as seen only if its stored count still matches; for example a
                // stored 1 that has become 2 is announced again.
                var vue = vues.TryGetValue(b, out int c) && c == b.count;
                if (vue) continue;
                vues[b] = b.count;
                var astre = Rapport.NomAstre(b.astroId);
                var cible = "";
                if (b.vocal == EBroadcastVocal.LowResource || b.vocal == EBroadcastVocal.VeinExhausted)
                {
                    var gisement = LDB.veins.Select(b.context);
                    if (gisement != null) cible = gisement.name;
                    // The count has already been recorded above, so a silenced vein alert stays
                    // silent until its count changes.
                    if (OptionsJarvis.TaireFilon(b.astroId, b.context, b.vocal == EBroadcastVocal.VeinExhausted))
                        continue;
                }
                Annonces.Ajouter((int)b.vocal, astre, cible);
            }
            OptionsJarvis.Suivre();
            // Entries that left the game's list are pruned; ToList is needed because the
            // dictionary cannot be changed while it is being enumerated.
            foreach (var b in vues.Keys.Where(k => !recues.Contains(k)).ToList())
                vues.Remove(b);
        }

        void SuivreAssauts()
        {
            if (DateTime.Now < prochainAssaut) return;
            // Attacks are polled once per second.
            prochainAssaut = DateTime.Now.AddSeconds(1);
            // Combat is reset before the in-game test, so outside a game it always reads false.
            Annonces.Combat = false;
            if (!Rapport.EnPartie()) return;
            Rapport.SuivreAssauts(Annonces.Ajouter);
            Rapport.ContinuerAttaque(Annonces.Ajouter);
            Rapport.SuivreRetour(Annonces.Ajouter);
            Rapport.SuivreGraines(Annonces.Ajouter);
            Rapport.SuivreNettoyage(Annonces.Ajouter);
            Rapport.SuivreBalise(Annonces.Ajouter);
            // Combat is computed after the other followers have run and is then passed to
            // SuivreCombat.
            Annonces.Combat = Rapport.EnCombat();
            Rapport.SuivreCombat(Annonces.Combat, Annonces.Ajouter);
        }

        void SuivreVol()
        {
            if (DateTime.Now < prochainVol) return;
            // Flight is polled four times a second; LireVol returning null skips everything.
            prochainVol = DateTime.Now.AddSeconds(0.25);
            var e = Rapport.EnPartie() ? Rapport.LireVol() : null;
            if (e == null) return;
            Copilote.Suivre(e, Annonces.Ajouter);
            NoterChasse(e);
            Rapport.SuivreInterception(e, Annonces.Ajouter);
            Copilote.Carburant(e, Annonces.Ajouter);
        }

        // Le journal du vol en distorsion : début, fin et un relevé toutes les 3 s.
        void NoterChasse(EtatVol e)
        {
            // Warp means distortion is on and a target name is set.
            var enVol = e.Distorsion && e.Cible != "";
            // Logs when warp starts or ends, then every 3 s of game time during warp, and on every
            // poll while the target kind is 3 and the beep is at most 2 s away; for example a line
            // at Temps 10.0 is followed at 13.0, not at 12.5.
            if (enVol == chasse && (!enVol || (e.Temps - chasseTemps) < 3 && !(e.CibleGenre == 3 && Copilote.AvantBip(e.Temps) <= 2))) return;
            var maintenant = DateTime.Now;
            double t = (maintenant - chasseHeure).TotalSeconds;
            // Distance is floored at 1 so the two dot products below, C·F and C·V divided by
            // distance, never divide by zero.
            double d = Math.Max(1, e.Distance);
            // Distances are divided by 40000 to print UA. Frames per second come from game seconds
            // times 60 over clock seconds; 3 game seconds in 3 clock seconds gives 60. It prints
            // "?" on the first line of a warp.
            Logger.LogInfo("Vol vers " + e.Cible
                + " " + (enVol ? (chasse ? "" : "DÉBUT ") : "FIN ")
                + "reste " + (e.Distance / 40000).ToString("0.00") + " UA"
                + ", approche " + (e.Approche / 40000).ToString("0.00") + " UA/s"
                + ", régime " + e.EtatDistorsion.ToString("0.00")
                + ", réglage " + e.Reglage.ToString("0.00")
                + ", nez " + (((e.CX * e.FX) + (e.CY * e.FY) + (e.CZ * e.FZ)) / d).ToString("0.000")
                + ", vol " + (((e.CX * e.VX) + (e.CY * e.VY) + (e.CZ * e.VZ)) / d).ToString("0.000")
                + ", bip dans " + Copilote.AvantBip(e.Temps).ToString("0.0") + " s"
                + ", images/s " + (chasse ? ((e.Temps - chasseTemps) * 60 / Math.Max(0.01, t)).ToString("0") : "?"));
            chasse = enVol;
            chasseTemps = e.Temps;
            chasseHeure = maintenant;
        }

        void Journaliser()
        {
            DateTime maintenant = DateTime.Now;
            // Runs at most once per second.
            if (maintenant < prochainControle) return;
            prochainControle = maintenant.AddSeconds(1);
            if (!Rapport.EnPartie())
            {
                enPartie = false;
                Historique.Partie = "";
                return;
            }
            var partie = GameMain.gameName;
            var tick = GameMain.gameTick;
            Historique.TickActuel = tick;
            // The key is built only on the first in-game second, from the galaxy seed and star
            // count.
            if (!enPartie && GameMain.data != null && GameMain.data.gameDesc != null)
                Historique.Cle = GameMain.data.gameDesc.galaxySeed + "-" + GameMain.data.gameDesc.starCount;
            Historique.Partie = partie;
            // With minutes at 0 or less, or after an error, the current game and tick are still
            // published, but nothing is written.
            if (minutes.Value <= 0 || !journalActif) return;
            string lignes = null;
            if (!enPartie)
            {
                // The first in-game second of a session logs the plugin and game versions and
                // writes a "reprise" line instead of a snapshot.
                enPartie = true;
                Historique.Commande("chargement", "versions", Versions());
                dernierTick = tick;
                var reprise = new StringBuilder();
                Historique.Ajouter(reprise, "reprise", "", "", new double[0]);
                lignes = reprise.ToString();
            }
            else
            {
                // Start of the current N-minute slot since midnight: with N=5 at 14:37:20, 877.33
                // minutes gives 175 whole slots, so the slot starts at 14:35:00.
                DateTime creneau = maintenant.Date.AddMinutes((int)(maintenant.TimeOfDay.TotalMinutes / minutes.Value) * minutes.Value);
                // Writes only in the first 59 s of a slot, once per slot, and only if the game
                // tick moved; at 14:35:12 it writes, at 14:37:20 it waits, and a paused game skips
                // the slot.
                if ((maintenant - creneau).TotalSeconds > 59 || creneau == dernierCreneau || tick == dernierTick) return;
                dernierCreneau = creneau;
                dernierTick = tick;
                lignes = Rapport.Instantane();
            }
            // The file is written on the thread pool. It uses only locals captured here, so the
            // game thread can change the fields meanwhile.
            ThreadPool.QueueUserWorkItem(p =>
            {
                try { Historique.Ecrire(partie, maintenant, tick, lignes); }
                catch (Exception e) { Logger.LogWarning("Journal : " + e.Message); }
            });
        }

        static string Versions()
        {
            var liste = new List<string>();
            // Keeps only loaded plugins whose GUID starts with the Jarvis prefix, sorted by name,
            // with the game version appended last.
            foreach (var mod in BepInEx.Bootstrap.Chainloader.PluginInfos)
                if (mod.Key.StartsWith("galmetor.dsp.jarvis"))
                    liste.Add(mod.Value.Metadata.Name + " " + mod.Value.Metadata.Version);
            liste.Sort();
            liste.Add("jeu " + GameConfig.gameVersion.ToFullString());
            return string.Join(", ", liste.ToArray());
        }

        // « Reprendre la partie » : compte à rebours sur le bouton « Continuer » du menu
        // principal, puis OnContinueButtonClick. Une touche l'annule.
        bool Continuer()
        {
            // Already in a game ends the countdown for good.
            if (Rapport.EnPartie()) return true;
            var menu = UIRoot.instance == null ? null : UIRoot.instance.uiMainMenu;
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // The private "locked" field is read by reflection; if it does not exist, the menu is
            // treated as unlocked.
            var f = typeof(UIMainMenu).GetField("locked", flags);
            bool visible = GameMain.instance != null && GameMain.instance.isMenuDemo && GameMain.isRunning;
            bool pret = menu != null && menu.active && visible && (f == null || !(bool)f.GetValue(menu))
                && menu.continueButton != null && menu.continueButton.gameObject.activeInHierarchy;
            // Whenever the menu stops being ready, the button text is restored and the timer
            // reset, so the full 10 s start again.
            if (!pret)
            {
                RemettreTexte();
                menuVuDepuis = -1;
                return false;
            }
            // The first ready frame only records the start time and the button's original text;
            // counting starts on the next frame.
            if (menuVuDepuis < 0)
            {
                menuVuDepuis = Time.realtimeSinceStartup;
                texteContinuer = menu.continueButton.GetComponentInChildren<UnityEngine.UI.Text>(true);
                texteOrigine = texteContinuer == null ? null : texteContinuer.text;
                return false;
            }
            // Input.anyKeyDown also covers mouse buttons, so a click cancels too; returning true
            // stops Update from calling this again.
            if (Input.anyKeyDown)
            {
                RemettreTexte();
                Logger.LogInfo("Reprendre la partie : annulé par le joueur");
                return true;
            }
            // Seen at 100.0 s and now at 103.4 s leaves 6.6 s, shown as "(7)" after the original
            // text.
            float reste = Rebours - (Time.realtimeSinceStartup - menuVuDepuis);
            if (reste > 0)
            {
                if (texteContinuer != null && texteOrigine != null)
                    texteContinuer.text = texteOrigine + " (" + Mathf.CeilToInt(reste) + ")";
                return false;
            }
            RemettreTexte();
            // OnContinueButtonClick is called by reflection; if it is not found, a warning is
            // logged and the countdown gives up.
            var m = typeof(UIMainMenu).GetMethod("OnContinueButtonClick", flags);
            if (m == null) { Logger.LogWarning("Reprendre la partie : bouton introuvable dans cette version du jeu"); return true; }
            Logger.LogInfo("Reprendre la partie : « Continuer » au bout du compte à rebours");
            m.Invoke(menu, null);
            return true;
        }

        void RemettreTexte()
        {
            if (texteContinuer != null && texteOrigine != null)
                texteContinuer.text = texteOrigine;
        }

        void OnDestroy()
        {
            // actif is cleared before Close so the listener thread, whose GetContext then throws,
            // leaves its loop instead of retrying.
            actif = false;
            try { if (serveur != null) serveur.Close(); } catch { }
        }

        /// <summary>
        /// Serves one request at a time. A GetContext failure while still active waits 200 ms and
        /// retries; a failed request is only logged.
        /// </summary>
        void Ecouter()
        {
            while (actif)
            {
                HttpListenerContext c;
                try { c = serveur.GetContext(); }
                catch { if (!actif) break; Thread.Sleep(200); continue; }
                // A request that failed before its answer was written still gets a 500.
                try { Servir(c); }
                catch (Exception e) { Logger.LogWarning("Requête échouée : " + e.Message); try { c.Response.StatusCode = 500; c.Response.Close(); } catch { } }
            }
        }

        void Servir(HttpListenerContext c)
        {
            int code = 200;
            string reponse;
            // Une page ouverte dans un navigateur ne doit pas pouvoir interroger le jeu.
            string depuis = c.Request.Headers["Sec-Fetch-Site"];
            // The voice app and curl send neither Origin nor a Sec-Fetch-Site other than "none",
            // while browser-initiated fetches do; any method but GET is refused too.
            if (c.Request.HttpMethod != "GET" || c.Request.Headers["Origin"] != null || (depuis != null && depuis != "none"))
            {
                code = 403;
                reponse = "Refusé.";
            }
            else
            {
                var requete = new Requete();
                // "/Noms/" becomes "noms".
                requete.Chemin = c.Request.Url.AbsolutePath.Trim('/').ToLowerInvariant();
                requete.Args = LireArgs(c.Request.Url.Query);
                // Les autres passent par la file, traitée sur le thread du jeu.
                if (requete.Chemin == "evolution") { requete.Reponse = Historique.Evolution(requete.Args); requete.Fini.Set(); }
                else if (requete.Chemin == "annonces") { requete.Reponse = Annonces.Depuis(requete.Args); requete.Fini.Set(); }
                else if (requete.Chemin == "reglage") { requete.Reponse = Reglage(requete.Args); requete.Fini.Set(); }
                else lock (file) file.Enqueue(requete);
                // Waits up to 10 s for Update. On timeout the request is marked abandoned so
                // Update skips computing it, and the client gets 503.
                if (requete.Fini.WaitOne(10000))
                    reponse = requete.Reponse;
                else
                {
                    requete.Abandonnee = true;
                    code = 503;
                    reponse = Rapport.T("Le jeu ne répond pas (chargement en cours, ou fenêtre en arrière-plan figée).");
                }
                // Ni les lectures répétées : elles tourneraient toutes les quelques secondes dans le journal.
                if (requete.Chemin != "annonces" && requete.Chemin != "reglage" && requete.Chemin != "noms"
                    && !(requete.Chemin == "balises" && c.Request.QueryString["noms"] == "1"))
                {
                    var ua = c.Request.UserAgent ?? "";
                    // A user agent containing "curl" is logged as "outil", anything else as
                    // "voix"; a non-200 code is prefixed to the logged reply.
                    Historique.Commande(ua.IndexOf("curl", StringComparison.OrdinalIgnoreCase) >= 0 ? "outil" : "voix",
                        "/" + requete.Chemin + c.Request.Url.Query, (code != 200 ? "CODE " + code + " " : "") + reponse);
                }
            }
            // UTF-8 without a byte-order mark; the length is set in bytes, not characters.
            var octets = new UTF8Encoding(false).GetBytes(reponse);
            c.Response.StatusCode = code;
            c.Response.ContentType = "text/plain; charset=utf-8";
            c.Response.ContentLength64 = octets.Length;
            c.Response.OutputStream.Write(octets, 0, octets.Length);
            c.Response.Close();
        }

        /// <summary>
        /// "?x=1&amp;Nom=a+b%21" gives x="1" and nom="a b!". Keys are lowercased, pairs without "="
        /// or with an empty key are dropped, and a repeated key keeps its last value. "+" becomes a
        /// space before unescaping, so "%2B" still yields "+". An empty query gives an empty
        /// dictionary.
        /// </summary>
        static Dictionary<string, string> LireArgs(string q)
        {
            var a = new Dictionary<string, string>();
            foreach (var s in q.TrimStart('?').Split('&'))
            {
                int i = s.IndexOf('=');
                if (i > 0) a[s.Substring(0, i).ToLowerInvariant()] = Uri.UnescapeDataString(s.Substring(i + 1).Replace('+', ' '));
            }
            return a;
        }

        // Le réglage des ordres de combat et de la reprise de partie vient de la fenêtre
        // de la voix. Écrit dans le fichier de config comme le casque.
        string Reglage(Dictionary<string, string> a)
        {
            // Runs on the listener thread. Each key is optional, only "1" or "oui" mean true and
            // any other value means false, and the file is saved only when a value actually
            // changes.
            string v;
            if (a.TryGetValue("combat", out v))
            {
                Rapport.CombatAutorise = v == "1" || v == "oui";
                if (combat.Value != Rapport.CombatAutorise) { combat.Value = Rapport.CombatAutorise; Config.Save(); }
            }
            if (a.TryGetValue("reprendre", out v))
            {
                bool nouveau = v == "1" || v == "oui";
                // Only the config entry changes here, not chargerAuDemarrage, so the new choice
                // takes effect at the next game launch.
                if (reprendre.Value != nouveau) { reprendre.Value = nouveau; Config.Save(); }
            }
            if (a.TryGetValue("casque", out v))
            {
                bool nouveau = v == "1" || v == "oui";
                if (casque.Value != nouveau) { casque.Value = nouveau; Config.Save(); }
            }
            if (a.TryGetValue("langue", out v)) Rapport.ChoisirLangue(v);
            // The first line is pipe-separated for the voice app; the second repeats the same
            // state as a readable sentence.
            return "REGLAGE|combat=" + (Rapport.CombatAutorise ? "1" : "0") + "|reprendre=" + (reprendre.Value ? "1" : "0") + "|casque=" + (casque.Value ? "1" : "0") + "|langue=" + Rapport.Langue
                + "\nOrdres de combat : " + (Rapport.CombatAutorise ? "oui" : "non")
                + ", reprendre la partie : " + (reprendre.Value ? "oui" : "non")
                + ", casque : " + (casque.Value ? "oui" : "non")
                + ", langue : " + Rapport.Langue;
        }

        void Update()
        {
            // Continuer : tout seul au menu principal, arrêté une fois lancé ou annulé.
            if (chargerAuDemarrage)
            {
                // An exception also ends the countdown, so it is never retried every frame.
                try { if (Continuer()) chargerAuDemarrage = false; }
                catch (Exception e) { Logger.LogError("Continuer : " + e); chargerAuDemarrage = false; }
            }
            try { Journaliser(); }
            catch (Exception e) { Logger.LogError("Journal : " + e); journalActif = false; }
            try { if (touchesActives) TouchesJarvis.Suivre(); }
            catch (Exception e) { Logger.LogError("Touches : " + e); touchesActives = false; }
            try { if (annoncesActives) LireAnnonces(); }
            catch (Exception e) { Logger.LogError("Annonces : " + e); annoncesActives = false; }
            try
            {
                if (copiloteActif)
                {
                    SuivreVol();
                    // Copilote.Bip gets game seconds, 60 ticks each; 1 says "bip", any other
                    // positive value says "coupe".
                    var b = Copilote.Bip(GameMain.gameTick / 60.0);
                    if (b > 0) TouchesJarvis.Dire(b == 1 ? "bip" : "coupe");
                }
            }
            catch (Exception e) { Logger.LogError("Copilote : " + e); copiloteActif = false; }
            try { if (assautsActifs) SuivreAssauts(); }
            catch (Exception e) { Logger.LogError("Assauts : " + e); assautsActifs = false; }
            try { if (chantierActif) { var rendu = Chantier.Suivre(); if (rendu != null) Logger.LogInfo(rendu); } }
            catch (Exception e) { Logger.LogError("Chantier : " + e); chantierActif = false; }
            try { Exploiter.SuivreBeton(); }
            catch (Exception e) { Logger.LogError("Béton : " + e); Exploiter.StopperBeton(); }

            // At most one queued request is handled per frame, after all pollers have run.
            Requete r = null;
            lock (file)
                if (file.Count > 0) r = file.Dequeue();
            if (r == null) return;
            if (!r.Abandonnee)
            {
                try { var w = Stopwatch.StartNew(); r.Reponse = Rapport.Repondre(r.Chemin, r.Args); Logger.LogDebug("/" + r.Chemin + " en " + w.ElapsedMilliseconds + " ms"); }
                catch (Exception e) { r.Reponse = "ERREUR " + e; Logger.LogError(e); }
            }
            // Fini is set even for abandoned requests, so nothing is left waiting on it.
            r.Fini.Set();
        }

        /// <summary>
        /// Shared by the listener thread and the game thread, and only ever touched under its own
        /// lock.
        /// </summary>
        readonly Queue<Requete> file = new Queue<Requete>();

        class Requete
        {
            public string Chemin;
            public Dictionary<string, string> Args;
            public string Reponse;
            /// <summary>
            /// Set by the listener thread after its wait times out, and read by Update before
            /// computing.
            /// </summary>
            public bool Abandonnee;
            /// <summary>
            /// Signaled once Reponse holds the final text; the listener reads Reponse only after
            /// this wait succeeds.
            /// </summary>
            public readonly ManualResetEvent Fini = new ManualResetEvent(false);
        }
    }
}
