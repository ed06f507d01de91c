/*
 * Runs a tray-resident voice assistant for the game. Main either runs a standalone mode
 * (synthesized-voice recognition test, wave-file replay, spoken sample, manual, window image,
 * settings window)
 * or, guarded by a named mutex, enters Veiller. Veiller builds the recognizer, the tray menu and a
 * 3-second timer that polls the local HTTP server for settings, item names, places and beacon
 * names, loading each as grammars. Recognized phrases pass through Entendu, which filters them by
 * wake word, listening window and confidence, then asks the server on a pool thread and speaks the
 * reply. Two background threads run beside the UI thread: LireTouches takes UDP hotkey orders, and
 * LireAnnonces polls, ranks and speaks announcements. The shared statics attentif, parTouche,
 * question and relance coordinate the listening window across all three threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Speech.Recognition;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

static class JarvisVoix
{
    /// <summary>
    /// Base address of the game plugin's HTTP server; every path passed to Demander is appended to
    /// it.
    /// </summary>
    const string Adresse = "http://127.0.0.1:8770";

    /// <summary>
    /// Current recognizer, or null while paused, during a microphone test, or after a failed start.
    /// ArreterOreille nulls it before disposing, so handlers and the timer that check it stop
    /// acting.
    /// </summary>
    static SpeechRecognitionEngine oreille;
    static NotifyIcon icone;
    /// <summary>
    /// Set once item-name grammars are in the current recognizer; DemarrerOreille clears it so a
    /// new recognizer reloads them.
    /// </summary>
    static bool objetsCharges;
    static bool fermeture;
    /// <summary>
    /// Earliest time the timer may ask for beacon names again; ChargerBalises moves it 30 s ahead
    /// before sending the request, so a failed request also waits.
    /// </summary>
    static DateTime prochainesBalises;
    /// <summary>
    /// UI synchronization context captured in Veiller; background threads Post to it for anything
    /// that touches menus or windows.
    /// </summary>
    static SynchronizationContext principal;
    static Action ouvrirReglages;
    static Action ouvrirConfigurer;
    /// <summary>
    /// True once the server has answered /reglage; the "relire" hotkey clears it so the timer sends
    /// the settings again.
    /// </summary>
    static bool reglageEnvoye;
    static bool essaiMicro;
    /// <summary>
    /// When set, the next /reglage request also pushes the local combat, reprendre and casque
    /// values instead of only reading them.
    /// </summary>
    static bool reglageChange;
    /// <summary>
    /// Whether the talk hotkey is held down; while it is, Attendre opens a 30 s window instead of
    /// the requested length.
    /// </summary>
    static volatile bool tenu;
    /// <summary>
    /// Whether the current listening window came from the hotkey; Entendu then uses a threshold 0.2
    /// below Seuil, and Suites allows flotte_proche.
    /// </summary>
    static bool parTouche;
    /// <summary>
    /// Time the talk key went down; a release within 0.5 s keeps 8 s of listening, a longer hold
    /// keeps 3 s.
    /// </summary>
    static DateTime appui;
    /// <summary>
    /// Generation counter for volume previews: only the last preview of a burst is spoken.
    /// </summary>
    static int essaiVolume;
    /// <summary>
    /// End of the 2.5 s after a spoken standby confirmation; before then, results outside a hotkey
    /// window are dropped if they are appel or below Seuil.
    /// </summary>
    static DateTime sourd;
    /// <summary>
    /// True from DireAnnonce until that announcement's speech ends, unless a newer announcement
    /// took over; annonceUrgente tells whether it was urgent, so only a non-urgent one can be cut
    /// by an urgent one.
    /// </summary>
    static volatile bool annonceParle;
    static volatile bool annonceUrgente;
    /// <summary>
    /// Numbers announcements so that an older one finishing does not clear annonceParle for a newer
    /// one.
    /// </summary>
    static int numeroAnnonce;
    /// <summary>
    /// Set while a question is pending; Suites then enables only the oui, non and stop follow-ups.
    /// </summary>
    static volatile bool question;
    /// <summary>
    /// Set by Ecouter after cancelling recognition; the RecognizeCompleted handler restarts
    /// recognition and clears it, and Ecouter polls it to know the restart happened.
    /// </summary>
    static volatile bool relance;
    static volatile bool enVeille;
    /// <summary>
    /// True when the last command's path did not match the action pattern in Entendu; a wake-worded
    /// "annuler" then only silences the reply instead of sending a cancel.
    /// </summary>
    static bool derniereInfo;

    /// <summary>
    /// Executable folder; holds donnees.txt and the optional launcher.
    /// </summary>
    public static readonly string Dossier = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Returns the data folder: the trimmed path stored in donnees.txt beside the executable, or a
    /// fixed folder under ApplicationData when that file is missing, empty or unreadable through an
    /// IOException. The folder is created if absent.
    /// </summary>
    static string DossierDonnees()
    {
        var dos = "";
        try
        {
            var fichier = Path.Combine(Dossier, "donnees.txt");
            if (File.Exists(fichier))
                dos = File.ReadAllText(fichier, Encoding.UTF8).Trim();
        }
        catch (IOException) { }

        if (dos == "")
            dos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                               "Jarvis DSP");
        Directory.CreateDirectory(dos);
        return dos;
    }
    /// <summary>
    /// Static initializers run in declaration order, so Dossier is set before this call, and
    /// Donnees is set before the language load below, which can write to the log.
    /// </summary>
    public static readonly string Donnees = DossierDonnees();

    /// <summary>
    /// The language is read once, during type initialization; the four fields below alias its
    /// parts, so switching language needs the process restart done in ChangerLangue.
    /// </summary>
    static readonly Phrases Choisies = LireLangue();
    static readonly Dictionary<string, Commande> Commandes = Choisies.Commandes;
    static readonly List<KeyValuePair<Regex, string>> Lecture = Choisies.Lecture;
    static readonly Dictionary<string, string> Textes = Choisies.Textes;
    public static readonly string Langue = Choisies.Langue;

    /// <summary>
    /// Save identifier taken from the announcement header; written by LireAnnonces and read by the
    /// timer, hence volatile. A change triggers a place reload and drops held announcements.
    /// </summary>
    static volatile string partie = "";
    /// <summary>
    /// The value of partie for which place grammars are loaded; a mismatch makes the timer call
    /// ChargerLieux.
    /// </summary>
    static string lieuxDe = "";
    static readonly List<Grammar> lieux = new List<Grammar>();
    /// <summary>
    /// Last raw beacon reply; an identical reply skips the reload.
    /// </summary>
    static string balisesDe = "";
    static readonly List<Grammar> balises = new List<Grammar>();
    static readonly Random hasard = new Random();
    /// <summary>
    /// Every grammar built without the wake word; Suites switches them on and off together.
    /// NouvelleOreille clears it because these grammars belong to the previous engine.
    /// </summary>
    static readonly HashSet<Grammar> suites = new HashSet<Grammar>();
    /// <summary>
    /// End of the current listening window; MinValue means closed. Wake-word-less phrases and
    /// announcements wait on it.
    /// </summary>
    static DateTime attentif = DateTime.MinValue;
    /// <summary>
    /// Command keys whose threshold SeuilPour raises by 0.2 during combat.
    /// </summary>
    static readonly string[] floues = { "menace", "sphere", "filon", "minerais", "energie", "recherche", "goulots" };
    /// <summary>
    /// Combat lasts until this time; LireAnnonces pushes it 15 s ahead whenever the header's combat
    /// flag is "1".
    /// </summary>
    static DateTime FinCombat = DateTime.MinValue;

    /// <summary>
    /// Loads the settings and falls back to "fr" when no file exists for the saved language code,
    /// then saves that choice only if something later calls Reglages.Sauver.
    /// </summary>
    static Phrases LireLangue()
    {
        Reglages.Charger();
        if (!File.Exists(Phrases.Fichier(Reglages.Langue)))
            Reglages.Langue = "fr";
        return new Phrases(Phrases.Fichier(Reglages.Langue));
    }

    // Langue choisie en direct au lecteur : relance tout, icône cachée d'abord
    // pour qu'elle ne reste pas figée pendant le démarrage de l'autre exemplaire
    public static void ChangerLangue(Phrases p)
    {
        // Saves the new language, the pronounced name and a voice, then relaunches with
        // "--relance"; the new process waits up to 8 s on the mutex while this one exits.
        Reglages.Langue = p.Code;
        string prononce;
        // The pronounced name follows the language only while the written name is "Jarvis"; a
        // custom name keeps its pronunciation.
        if (Reglages.Nom == "Jarvis" && p.Textes.TryGetValue("prononce", out prononce))
            Reglages.Prononce = prononce;
        // Picks the first installed voice for the new language, or an empty name when there is
        // none.
        Reglages.Voix = Parleur.Voix(p.Langue).FirstOrDefault() ?? "";
        Reglages.Sauver();
        if (icone != null) icone.Visible = false;
        Process.Start(Application.ExecutablePath, "--relance");
        Environment.Exit(0);
    }

    /// <summary>
    /// Path of the launcher beside the executable, or null when it is absent.
    /// </summary>
    static string Launcher()
    {
        var chemin = Path.Combine(Dossier, "Jarvis Launcher.exe");
        return File.Exists(chemin) ? chemin : null;
    }

    /// <summary>
    /// Test, replay, listen, manual and image modes return before the mutex, so they can run next to
    /// a live instance. The mutex is created owned; seul is false when another process already
    /// holds it.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        var mode = args.Length > 0 ? args[0] : "";
        if (mode == "--test") return Test();
        if (mode == "--manuel") { Manuel.Ecrire(); return 0; }
        if (mode == "--rejouer") return Rejouer();
        // Écouter du launcher : TEXTE dit avec VOIX, effet radio sur demande, puis fin.
        if (mode == "--ecouter")
        {
            Reglages.Voix = args[1];
            Reglages.Radio = args.Length > 3 && args[3] == "radio";
            Parleur.DireEtAttendre(args[2]);
            return 0;
        }
        if (mode == "--image")
        {
            using (var f = new FenetreReglage())
                f.Photo(args[1]);
            return 0;
        }

        bool seul;
        bool relancee = args.Contains("--relance");
        using (var verrou = new Mutex(true, "JarvisVoixDSP", out seul))
        {
            if (!seul && relancee)
            {
                // A relaunch waits up to 8 s for the exiting instance to release the mutex; an
                // abandoned mutex counts as acquired.
                try { seul = verrou.WaitOne(8000); }
                catch (AbandonedMutexException) { seul = true; }
            }
            if (!seul)
            {
                if (mode == "--reglage" || mode == "--configurer")
                    MessageBox.Show(Ecrit("deja"), Reglages.Nom);
                return 0;
            }
            if (mode == "--reglage" || mode == "--configurer")
            {
                Application.Run(new FenetreReglage());
                return 0;
            }
            // A relaunched instance only runs while the game process exists and never opens the
            // welcome window.
            if (relancee)
                return Process.GetProcessesByName("DSPGAME").Length > 0 ? Veiller(false) : 0;
            Reglages.Charger();
            // A marker written less than 3 minutes ago means the launcher started us, so the
            // welcome window is skipped even when Accueil is on.
            var marque = Path.Combine(Donnees, "Lancé par le launcher.txt");
            bool parLauncher = File.Exists(marque) &&
                               DateTime.Now - File.GetLastWriteTime(marque) < TimeSpan.FromMinutes(3);
            return Veiller(Reglages.Accueil && !parLauncher);
        }
    }

    /// <summary>
    /// The WinForms context is installed first so that principal, captured later, posts to this
    /// thread. When the microphone cannot start, it returns 1 before any tray icon exists.
    /// </summary>
    static int Veiller(bool fenetreAuDebut)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        if (!DemarrerOreille()) return 1;

        icone = new NotifyIcon();
        icone.Icon = SystemIcons.Information;
        icone.Text = Reglages.Nom;
        var menu = new ContextMenuStrip();

        var mPause = new ToolStripMenuItem(Ecrit("menu_pause")) { CheckOnClick = true };
        // Checking pauses and disposes the recognizer; unchecking restarts it unless a microphone
        // test holds the device.
        mPause.CheckedChanged += (s, e) =>
        {
            if (mPause.Checked)
            {
                ArreterOreille();
                Annoncer("micro_coupe");
                return;
            }
            if (!essaiMicro && DemarrerOreille()) Annoncer("micro_ouvert");
        };
        menu.Items.Add(mPause);

        var mReglage = new ToolStripMenuItem(Ecrit("menu_reglage"));
        // The settings window's microphone test needs the device, so the recognizer is stopped.
        // EssaiFini is marshalled through principal and restarts only when not paused, not closing
        // and no recognizer exists yet.
        FenetreReglage.EssaiCommence = () =>
        {
            essaiMicro = true;
            ArreterOreille();
        };
        FenetreReglage.EssaiFini = () => principal.Post(_ =>
        {
            essaiMicro = false;
            if (!mPause.Checked && !fermeture && oreille == null) DemarrerOreille();
        }, null);
        // Disabling the menu item guards against opening a second modal dialog; the tooltip is
        // refreshed because the name may have changed.
        ouvrirConfigurer = () =>
        {
            if (!mReglage.Enabled) return;
            mReglage.Enabled = false;
            using (var f = new FenetreReglage())
            {
                f.TopMost = true;
                f.ShowDialog();
            }
            icone.Text = Reglages.Nom;
            mReglage.Enabled = true;
        };
        // Reads the game's current settings and saves them first, so the launcher or dialog shows
        // them; the external launcher is preferred when present.
        ouvrirReglages = () =>
        {
            LireReglageDuJeu();
            Reglages.Sauver();
            var lanceur = Launcher();
            if (lanceur != null)
            {
                Process.Start(lanceur, "--fenetre");
                return;
            }
            ouvrirConfigurer();
        };
        mReglage.Click += (s, e) => ouvrirReglages();
        menu.Items.Add(mReglage);

        var mAnnonces = new ToolStripMenuItem(Ecrit("menu_annonces")) { CheckOnClick = true };
        mAnnonces.Checked = Reglages.Annonces;
        mAnnonces.CheckedChanged += (s, e) =>
        {
            Reglages.Annonces = mAnnonces.Checked;
            Reglages.Sauver();
        };
        menu.Items.Add(mAnnonces);

        var mManuel = new ToolStripMenuItem(Ecrit("menu_manuel_auto")) { CheckOnClick = true };
        mManuel.Checked = Reglages.Manuel;
        mManuel.CheckedChanged += (s, e) =>
        {
            Reglages.Manuel = mManuel.Checked;
            Reglages.Sauver();
        };
        menu.Items.Add(Ecrit("menu_manuel"), null, (s, e) => Manuel.Ouvrir());
        menu.Items.Add(mManuel);
        menu.Items.Add(Ecrit("menu_quitter"), null, (s, e) => Fermer());
        icone.ContextMenuStrip = menu;
        icone.Visible = true;

        var debut = DateTime.Now;
        bool jeuVu = false;
        // Every 3 s: exits once the game has been seen and is gone, or when it was never seen
        // within 5 minutes; otherwise, with a live recognizer, it does the settings handshake and
        // the grammar loads.
        var minuterie = new System.Windows.Forms.Timer();
        minuterie.Interval = 3000;
        minuterie.Tick += (s, e) =>
        {
            bool jeu = Process.GetProcessesByName("DSPGAME").Length > 0;
            if (jeu) jeuVu = true;
            if (!jeu && (jeuVu || DateTime.Now - debut > TimeSpan.FromMinutes(5)))
            {
                minuterie.Stop();
                Fermer();
                return;
            }
            if (jeu && oreille != null)
            {
                // Example: with reglageChange set, language fr, Combat on, Reprendre off and
                // Casque on, the path is "/reglage?langue=fr&combat=1&reprendre=0&casque=1". A
                // null reply leaves both flags so the next tick retries.
                if (!reglageEnvoye)
                {
                    var r = Demander("/reglage?langue=" + Reglages.Langue + (reglageChange
                        ? "&combat=" + (Reglages.Combat ? "1" : "0")
                          + "&reprendre=" + (Reglages.Reprendre ? "1" : "0")
                          + "&casque=" + (Reglages.Casque ? "1" : "0")
                        : ""), 1500);
                    if (r != null)
                    {
                        reglageEnvoye = true;
                        reglageChange = false;
                        GarderReglage(r);
                    }
                }
                // Items load once per recognizer, places only when the save changes, and beacons
                // at most every 30 s; places and beacons need a known save.
                if (!objetsCharges) ChargerObjets();
                if (partie != "" && partie != lieuxDe) ChargerLieux();
                if (partie != "" && DateTime.Now > prochainesBalises) ChargerBalises();
            }
        };
        minuterie.Start();

        // Captured before the hotkey thread starts, because that thread posts to it at once.
        principal = SynchronizationContext.Current;
        new Thread(LireTouches) { IsBackground = true }.Start(mPause);
        if (Reglages.Manuel) Manuel.Ouvrir();
        Journal("Démarré, seuil " + Reglages.Seuil);
        Annoncer("en_ligne");
        new Thread(LireAnnonces) { IsBackground = true }.Start();
        // Posted so the window opens after the message loop has started.
        if (fenetreAuDebut) principal.Post(_ => ouvrirReglages(), null);
        Application.Run();
        return 0;
    }

    /// <summary>
    /// Reads only the first line of a "REGLAGE|..." reply, split on '|'. Only exact "combat=",
    /// "reprendre=" and "casque=" fields with 0 or 1 count; others are ignored. Example
    /// "REGLAGE|combat=1|casque=0" sets two values and saves only if one differed.
    /// </summary>
    static void GarderReglage(string r)
    {
        if (!r.StartsWith("REGLAGE|")) return;
        bool change = false;
        foreach (var champ in r.Split('\n')[0].Split('|'))
        {
            if (champ == "combat=1" || champ == "combat=0")
            {
                var v = champ.EndsWith("1");
                change |= v != Reglages.Combat;
                Reglages.Combat = v;
            }
            if (champ == "reprendre=1" || champ == "reprendre=0")
            {
                var v = champ.EndsWith("1");
                change |= v != Reglages.Reprendre;
                Reglages.Reprendre = v;
            }
            if (champ == "casque=1" || champ == "casque=0")
            {
                var v = champ.EndsWith("1");
                change |= v != Reglages.Casque;
                Reglages.Casque = v;
            }
        }
        if (change) Reglages.Sauver();
    }

    /// <summary>
    /// A failed request leaves the local settings untouched.
    /// </summary>
    static void LireReglageDuJeu()
    {
        var r = Demander("/reglage", 1500);
        if (r != null) GarderReglage(r);
    }

    /// <summary>
    /// Listens on loopback UDP port 8771 for ASCII orders. Beeps, volume, casque, muet and
    /// parlerarret are handled on this thread; every other order is posted to the UI thread. A
    /// receive error skips one datagram; any other failure, such as binding the port, ends the
    /// thread after logging.
    /// </summary>
    static void LireTouches(object menuPause)
    {
        try
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8771)))
            {
                while (!fermeture)
                {
                    IPEndPoint de = null;
                    string ordre;
                    try { ordre = Encoding.ASCII.GetString(udp.Receive(ref de)); }
                    catch (SocketException) { continue; }

                    // Short beep for "bip", long beep for "coupe"; "volume N" previews a volume,
                    // and "casque 1" or "casque 0" sets and saves the headset flag, as "muet" and
                    // "parlerarret" do for theirs.
                    if (ordre == "bip") Bip(900, 80, 1);
                    else if (ordre == "coupe")
                    {
                        Journal("Bip long : couper");
                        Bip(1500, 400, 1);
                    }
                    else if (ordre.StartsWith("volume ")) EssaiVolume(ordre.Substring(7));
                    else if (ordre == "casque 1" || ordre == "casque 0")
                    {
                        Reglages.Casque = ordre.EndsWith("1");
                        Reglages.Sauver();
                    }
                    else if (ordre == "muet 1" || ordre == "muet 0")
                    {
                        Reglages.ArretMuet = ordre.EndsWith("1");
                        Reglages.Sauver();
                    }
                    else if (ordre == "parlerarret 1" || ordre == "parlerarret 0")
                    {
                        Reglages.ParlerArret = ordre.EndsWith("1");
                        Reglages.Sauver();
                    }
                    else principal.Post(_ => Touche(ordre, (ToolStripMenuItem)menuPause), null);
                }
            }
        }
        catch (Exception e) { Journal("Touches : " + e.Message); }
    }

    static void EssaiVolume(string valeur)
    {
        int v;
        // Non-numeric values are ignored; others are clamped, so "volume 150" sets 100.
        if (!int.TryParse(valeur, out v)) return;
        Parleur.Volume = v = Math.Max(0, Math.Min(100, v));
        // Each call takes a new generation and cuts current speech; after 400 ms only the latest
        // generation speaks, and a volume of 0 stays silent.
        int n = Interlocked.Increment(ref essaiVolume);
        Parleur.Taire();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            Thread.Sleep(400);
            if (n == essaiVolume && !fermeture && v > 0)
                Parleur.Dire(Oral("dit_volume").Replace("{n}", v.ToString()));
        });
    }

    /// <summary>
    /// Runs on the UI thread. Settings, configuration, reload and language orders work even while
    /// paused or during a microphone test; the rest are ignored while closing or testing.
    /// </summary>
    static void Touche(string ordre, ToolStripMenuItem mPause)
    {
        if (ordre == "reglages")
        {
            if (!fermeture) ouvrirReglages();
            return;
        }
        if (ordre == "configurer")
        {
            if (!fermeture) ouvrirConfigurer();
            return;
        }
        if (ordre == "relire")
        {
            Reglages.Charger();
            reglageChange = true;
            reglageEnvoye = false;
            if (icone != null) icone.Text = Reglages.Nom;
            return;
        }
        // Switches language only when the code differs from the one in use and its phrase file
        // exists; ChangerLangue then ends this process.
        if (ordre.StartsWith("langue "))
        {
            var code = ordre.Substring(7).Trim();
            if (code != Choisies.Code && File.Exists(Phrases.Fichier(code)) && !fermeture)
                ChangerLangue(new Phrases(Phrases.Fichier(code)));
            return;
        }
        if (fermeture || essaiMicro) return;
        // Key released: if the window is still open, a tap under 0.5 s leaves 8 s to speak, a
        // longer hold leaves 3 s.
        if (ordre == "fini")
        {
            tenu = false;
            if (DateTime.Now < attentif)
                attentif = DateTime.Now.AddSeconds(DateTime.Now - appui < TimeSpan.FromSeconds(0.5) ? 8 : 3);
            return;
        }
        // While paused, any order except "arret" unchecks Pause, whose handler restarts the
        // recognizer.
        if (oreille == null)
        {
            if (ordre != "arret") mPause.Checked = false;
            return;
        }
        if (ordre != "parle")
        {
            Journal("Touche : " + ordre);
            // "arret" enters standby, "bascule" toggles it, any other order leaves it; && binds
            // tighter than ||.
            Veille(ordre == "arret" || ordre == "bascule" && !enVeille);
            Journal(enVeille ? "À l'arrêt" : "En marche");
            return;
        }
        Journal("Touche : parler");
        question = false;
        tenu = true;
        appui = DateTime.Now;
        // The engine is captured before the check, so a later pause does not swap it mid-call.
        var o = oreille;
        bool occupee = Parleur.Parle || o.AudioState == AudioState.Speech;
        Parleur.Taire();
        // When speech is playing or the engine is mid-utterance, recognition is cancelled and
        // restarted through Ecouter on a pool thread, since Ecouter sleeps while waiting.
        if (occupee)
        {
            ThreadPool.QueueUserWorkItem(_ => Ecouter(o, 8, true));
            return;
        }
        Attendre(8, true);
    }

    /// <summary>
    /// Opens the listening window: 30 s while the talk key is held, otherwise the given seconds;
    /// enables follow-ups and beeps high.
    /// </summary>
    static void Attendre(int secondes, bool touche)
    {
        parTouche = touche;
        attentif = DateTime.Now.AddSeconds(touche && tenu ? 30 : secondes);
        Suites(true);
        Bip(1200, 80, 1);
    }

    /// <summary>
    /// Closes the window, disables follow-ups, speaks the confirmation and ignores low-confidence
    /// and bare wake-word results for 2.5 s.
    /// </summary>
    static void Veille(bool oui)
    {
        Parleur.Taire();
        enVeille = oui;
        attentif = DateTime.MinValue;
        Suites(false);
        sourd = DateTime.Now.AddSeconds(2.5);
        Parleur.Dire(Oral(oui ? "dit_arret" : "dit_marche"));
    }

    /// <summary>
    /// Shows the "_aide" text for the key in a balloon and speaks the key's oral text.
    /// </summary>
    static void Annoncer(string cle)
    {
        icone.ShowBalloonTip(8000, Reglages.Nom, Ecrit(cle + "_aide"), ToolTipIcon.Info);
        Parleur.Dire(Oral(cle));
    }

    /// <summary>
    /// Builds a recognizer for the language. The bare wake-word grammar is named appel. Each fixed
    /// command gets a wake-word form, enabled, and a bare form, disabled and kept in suites.
    /// Commands needing a name only get grammars here when a "noms_" list exists; items, places and
    /// beacons are loaded later from the server.
    /// </summary>
    public static SpeechRecognitionEngine NouvelleOreille()
    {
        lock (suites) suites.Clear();
        var oreille = new SpeechRecognitionEngine(new CultureInfo(Langue));
        // A phrase ends after 600 ms of silence, or 1200 ms when the recognizer's match is still
        // ambiguous.
        oreille.EndSilenceTimeout = TimeSpan.FromMilliseconds(600);
        oreille.EndSilenceTimeoutAmbiguous = TimeSpan.FromMilliseconds(1200);

        oreille.LoadGrammar(Grammaire("appel", null, true));
        foreach (var c in Commandes.Values.Where(x => !ACompleter(x)))
        {
            oreille.LoadGrammar(Grammaire(c.Cle,
                new GrammarBuilder(new Choices(c.Phrases)),
                reveil: true));
            oreille.LoadGrammar(Grammaire(c.Cle,
                new GrammarBuilder(new Choices(c.Phrases)),
                reveil: false));
        }
        foreach (var c in Commandes.Values.Where(x => ACompleter(x) && Textes.ContainsKey("noms_" + x.Cle)))
        {
            oreille.LoadGrammar(GrammaireNoms(c.Cle, NomsFixes(c.Cle), true));
            oreille.LoadGrammar(GrammaireNoms(c.Cle, NomsFixes(c.Cle), false));
        }
        return oreille;
    }

    /// <summary>
    /// A path ending in "=" expects the recognized name appended as its value.
    /// </summary>
    static bool ACompleter(Commande c)
    {
        return c.Chemin.EndsWith("=");
    }

    /// <summary>
    /// Expands "a-b" entries into every integer from a to b; "1-3" gives 1, 2, 3, and a reversed
    /// range gives nothing. Other entries, "|value" included, are kept as written.
    /// </summary>
    static string[] NomsFixes(string cle)
    {
        var noms = new List<string>();
        foreach (var n in Liste("noms_" + cle))
        {
            var m = Regex.Match(n, @"^(\d+)-(\d+)$");
            if (!m.Success)
                noms.Add(n);
            else
                for (int i = int.Parse(m.Groups[1].Value); i <= int.Parse(m.Groups[2].Value); i++)
                    noms.Add(i.ToString());
        }
        return noms.ToArray();
    }

    /// <summary>
    /// The grammar's name is the command key that Entendu uses. The wake-word form starts with a
    /// wake word and is enabled; the bare form starts disabled and is added to suites. With no
    /// suite, the result is the bare wake word.
    /// </summary>
    static Grammar Grammaire(string cle, GrammarBuilder suite, bool reveil)
    {
        var gb = new GrammarBuilder();
        gb.Culture = new CultureInfo(Langue);
        if (suite != null) suite.Culture = gb.Culture;
        if (reveil) gb.Append(new Choices(Reveils()));
        if (suite != null) gb.Append(suite);
        var g = new Grammar(gb);
        g.Name = cle;
        g.Enabled = reveil;
        if (!reveil) lock (suites) suites.Add(g);
        return g;
    }

    /// <summary>
    /// Entries are "spoken|value" or plain. Parenthesised parts are removed from the spoken form,
    /// then Lecture rewrites apply; an entry whose spoken form repeats an earlier one is skipped.
    /// The "nom" semantic carries the value, or the whole plain entry with its parentheses.
    /// </summary>
    public static Grammar GrammaireNoms(string cle, IEnumerable<string> noms, bool reveil)
    {
        var choix = new Choices();
        var dejaDits = new HashSet<string>();
        foreach (var n in noms)
        {
            int barre = n.IndexOf('|');
            var dit = Dit(Regex.Replace(barre < 0 ? n : n.Substring(0, barre), @"\s*\(.*?\)", ""));
            if (dit != "" && dejaDits.Add(dit))
                choix.Add(new SemanticResultValue(dit, barre < 0 ? n : n.Substring(barre + 1)).ToGrammarBuilder());
        }
        var suite = new GrammarBuilder();
        suite.Append(new Choices(Commandes[cle].Phrases));
        suite.Append(new SemanticResultKey("nom", choix.ToGrammarBuilder()));
        return Grammaire(cle, suite, reveil);
    }

    /// <summary>
    /// With Seuil 0.6: flotte_proche 0.65, stop 0.47 and appel 0.5 always. Outside combat every
    /// other key uses 0.6; during combat flotte keys use 0.53 and keys listed in floues use 0.8.
    /// </summary>
    public static float SeuilPour(string cle)
    {
        return Reglages.Seuil
             - (cle == "flotte_proche" ? -0.05f
              : cle == "stop"          ? 0.13f
              : cle == "appel"         ? 0.1f
              : DateTime.Now >= FinCombat       ? 0f
              : cle.StartsWith("flotte")        ? 0.07f
              : Array.IndexOf(floues, cle) >= 0 ? -0.2f
              : 0f);
    }

    /// <summary>
    /// Applies every Lecture rewrite in order, each seeing the previous output, then trims.
    /// </summary>
    static string Dit(string nom)
    {
        foreach (var r in Lecture)
            nom = r.Key.Replace(nom, r.Value);
        return nom.Trim();
    }

    /// <summary>
    /// Adds fixed test item and place lists, the places with their short forms, so the tests do not
    /// depend on the game; input is set per test.
    /// </summary>
    static SpeechRecognitionEngine OreilleDeTest()
    {
        var o = NouvelleOreille();
        o.UpdateRecognizerSetting("AdaptationOn", 0);
        foreach (var cle in Liste("commandes_objets"))
            o.LoadGrammar(GrammaireNoms(cle, Liste("test_objets"), true));
        o.LoadGrammar(GrammaireNoms("itineraire", AvecCourts(Liste("test_lieux").ToList(),
            Liste("test_lieux").ToList()), true));
        return o;
    }

    /// <summary>
    /// Overwrites the report on each run; AutoFlush keeps lines already written if the run stops.
    /// </summary>
    static StreamWriter Sortie()
    {
        return new StreamWriter(Path.Combine(Donnees, "JarvisVoix-test.txt"), false,
                                new UTF8Encoding(true)) { AutoFlush = true };
    }

    /// <summary>
    /// For each installed voice of the language, synthesizes the name, a comma and each command
    /// phrase, plus a sample argument, then counts a hit when the grammar, the threshold and, for
    /// itineraire, the place all match. FinCombat stays at MinValue here, so the outside-combat
    /// thresholds apply. Decoy phrases that pass count as false triggers.
    /// </summary>
    static int Test()
    {
        using (var sortie = Sortie())
        using (var o = OreilleDeTest())
        {
            foreach (var voix in Parleur.Voix(Langue))
            {
                int reconnues = 0, essais = 0, faux = 0;
                foreach (var c in Commandes.Values)
                {
                    // Itineraire also gets one "> place" entry per test place; those are said with
                    // its first phrase and the place's spoken form.
                    var phrases = c.Phrases.Concat(c.Cle == "itineraire"
                        ? Liste("test_lieux").Select(x => "> " + x)
                        : new string[0]);
                    foreach (var k in phrases)
                    {
                        var lieu = k.StartsWith("> ") ? k.Substring(2) : T("test_lieu");
                        // Commands with fixed names use the eighth name, or the last one when
                        // fewer: with 5 names, index 4, taking its spoken part before '|'.
                        var dite = Reglages.Nom + ", " + (k.StartsWith("> ") ? c.Phrases[0] : k)
                            + (Liste("commandes_objets").Contains(c.Cle) ? " " + T("test_objet")
                             : c.Cle == "itineraire" ? " " + Dit(lieu)
                             : ACompleter(c) ? " " + NomsFixes(c.Cle)[Math.Min(7, NomsFixes(c.Cle).Length - 1)].Split('|')[0]
                             : "");
                        var r = Reconnaitre(o, dite, voix);
                        essais++;
                        if (r != null && r.Grammar.Name == c.Cle && r.Confidence >= SeuilPour(c.Cle) &&
                            (c.Cle != "itineraire" || (string)r.Semantics["nom"].Value == lieu))
                        {
                            reconnues++;
                            continue;
                        }
                        sortie.WriteLine("RATÉ  " + dite + " -> " + Decrire(r));
                    }
                }
                foreach (var leurre in Liste("test_leurres"))
                {
                    var r = Reconnaitre(o, leurre, voix);
                    if (r != null && r.Confidence >= SeuilPour(r.Grammar.Name))
                    {
                        faux++;
                        sortie.WriteLine("FAUX  " + leurre + " -> " + Decrire(r));
                    }
                }
                sortie.WriteLine(voix + " : " + reconnues + "/" + essais + " phrases reconnues, "
                               + faux + " faux déclenchement(s)");
            }
        }
        return 0;
    }

    static int Rejouer()
    {
        using (var sortie = Sortie())
        using (var o = OreilleDeTest())
        {
            foreach (var fichier in Directory.GetFiles(Path.Combine(Donnees, "voix-test"), "*.wav").OrderBy(x => x))
            {
                // Each wave file in voix-test, sorted by path, is recognized once and reported by
                // file name.
                o.SetInputToWaveFile(fichier);
                sortie.WriteLine(Path.GetFileNameWithoutExtension(fichier) + " -> " + Decrire(o.Recognize()));
                o.SetInputToNull();
            }
        }
        return 0;
    }

    /// <summary>
    /// Audio length in seconds with one decimal, or empty when the result has no audio.
    /// </summary>
    static string Duree(RecognitionResult r)
    {
        if (r.Audio == null) return "";
        return " (" + r.Audio.Duration.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s)";
    }

    static string Decrire(RecognitionResult r)
    {
        if (r == null) return "rien";
        return r.Grammar.Name + " « " + r.Text + " » " + r.Confidence.ToString("0.00") + Duree(r);
    }

    /// <summary>
    /// Synthesizes the phrase with the given voice into wave bytes and recognizes them
    /// synchronously; input is detached before the stream is disposed.
    /// </summary>
    static RecognitionResult Reconnaitre(SpeechRecognitionEngine o, string phrase, string voix)
    {
        using (var flux = new MemoryStream(Parleur.Synthese(phrase, voix, false)))
        {
            o.SetInputToWaveStream(flux);
            var r = o.Recognize();
            o.SetInputToNull();
            return r;
        }
    }

    /// <summary>
    /// One queued announcement; Quand is its queueing time, used when pruning the DeVol group.
    /// </summary>
    class AnnonceDite { public string Texte; public int Code; public DateTime Quand; }

    class Client : WebClient
    {
        public int Delai;

        protected override WebRequest GetWebRequest(Uri adresse)
        {
            var r = base.GetWebRequest(adresse);
            // Delai, in milliseconds, becomes the request timeout.
            r.Timeout = Delai;
            return r;
        }
    }

    /// <summary>
    /// Returns null on any WebException, such as a timeout, refused connection or HTTP error;
    /// callers read null as no game answer. A null proxy sends loopback requests directly.
    /// </summary>
    static string Demander(string chemin, int delai)
    {
        try
        {
            using (var c = new Client())
            {
                c.Delai = delai;
                c.Proxy = null;
                c.Encoding = Encoding.UTF8;
                return c.DownloadString(Adresse + chemin);
            }
        }
        catch (WebException) { return null; }
    }

    /// <summary>
    /// Turns a reply into speech: drops blank lines, lines indented by four spaces and lines
    /// starting "(+", removes the first line when more remain, keeps the first lignes, strips
    /// leading dashes, joins with ". " and applies Lecture.
    /// </summary>
    static string PourLecture(string r, int lignes)
    {
        var l = r.Split('\n').Select(x => x.TrimEnd())
                 .Where(x => x != "" && !x.StartsWith("    ") && !x.StartsWith("(+")).ToList();
        if (l.Count > 1) l.RemoveAt(0);
        var texte = string.Join(". ", l.Take(lignes).Select(x => x.TrimStart('-', ' ')).ToArray());
        foreach (var p in Lecture)
            texte = p.Key.Replace(texte, p.Value);
        // All-caps words of 3+ letters containing a vowel (Y included) are recapitalized, so
        // "ALPHA" becomes "Alpha" while "BCD" stays spelled.
        return Regex.Replace(texte, @"\b\p{Lu}{3,}\b", m =>
            !Regex.IsMatch(m.Value, "[AEIOUYÀÂÉÈÊÎÔÙÛ]")
                ? m.Value
                : m.Value.Substring(0, 1) + m.Value.Substring(1).ToLowerInvariant());
    }

    public static void Journal(string s)
    {
        try
        {
            var fichier = Path.Combine(Donnees, "JarvisVoix.log");
            // The log restarts once it passes 200000 bytes; write failures are ignored because
            // many threads log.
            if (File.Exists(fichier) && new FileInfo(fichier).Length > 200000)
                File.Delete(fichier);
            File.AppendAllText(fichier, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n", Encoding.UTF8);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Codes in this fixed set form one group in LireAnnonces: only the newest queued one survives,
    /// and only for 3 s.
    /// </summary>
    static bool DeVol(AnnonceDite a)
    {
        return a.Code == 110 || (a.Code >= 112 && a.Code <= 115) || (a.Code >= 119 && a.Code <= 121) ||
               a.Code == 124 || a.Code == 125 || a.Code == 173 || a.Code == 174;
    }

    static void Fermer()
    {
        // Runs once; later calls return. The goodbye is spoken to the end before the icon is
        // hidden and the process exits.
        if (fermeture) return;
        fermeture = true;
        ArreterOreille();
        Journal("Micro coupé, fermeture");
        icone.ShowBalloonTip(8000, Reglages.Nom, Ecrit("hors_ligne_aide"), ToolTipIcon.Info);
        Parleur.DireEtAttendre(Oral("hors_ligne"));
        icone.Visible = false;
        Environment.Exit(0);
    }

    // Un appareil indisponible (casque débranché, pilote qui refuse) ne plante pas
    static bool DemarrerOreille()
    {
        try
        {
            // A new recognizer has none of the dynamic grammars, so these resets make the timer
            // reload items, places and beacons.
            objetsCharges = false;
            lieuxDe = "";
            lieux.Clear();
            balisesDe = "";
            balises.Clear();

            oreille = NouvelleOreille();
            oreille.UpdateRecognizerSetting("AdaptationOn", 0);
            oreille.SetInputToDefaultAudioDevice();
            oreille.SpeechRecognized += Entendu;
            // Touche tenue sans phrase comprise : un signal, comme les autres bips
            oreille.SpeechRecognitionRejected += (s, e) => {
                // A rejected phrase during a hotkey window, with nothing being spoken, gives two
                // low beeps.
                if (parTouche && DateTime.Now <= attentif && !Parleur.Parle) Bip(330, 110, 2);
            };
            // Both flags start clear for the new engine, so standby ends and any pending restart
            // is dropped.
            relance = false;
            enVeille = false;
            // Only a cancellation requested by Ecouter restarts recognition; clearing relance
            // tells Ecouter the restart happened.
            oreille.RecognizeCompleted += (s, a) => {
                if (!relance || fermeture || s != oreille) return;   // ancienne oreille, ou autre fil
                oreille.RecognizeAsync(RecognizeMode.Multiple);
                relance = false;
            };
            oreille.RecognizeAsync(RecognizeMode.Multiple);
            return true;
        }
        catch (Exception e)
        {
            // An engine created before the failure is released.
            if (oreille != null) oreille.Dispose();
            oreille = null;
            Journal("ERREUR " + e.Message);
            MessageBox.Show(Ecrit("sans_micro") + "\n\n" + e.Message, Reglages.Nom);
            return false;
        }
    }

    static void ArreterOreille()
    {
        if (oreille == null) return;
        var o = oreille;
        // The field is cleared before cancelling, so the completion handler and Entendu see no
        // current engine.
        oreille = null;
        o.RecognizeAsyncCancel();
        o.Dispose();
    }

    // Tous les textes sortent du fichier de la langue
    public static string T(string k)      { string v; return Textes.TryGetValue(k, out v) ? v : k; }
    /// <summary>
    /// Ecrit inserts the written name, Oral the pronounced name.
    /// </summary>
    public static string Ecrit(string k)  { return T(k).Replace("{nom}", Reglages.Nom); }
    public static string Oral(string k)   { return T(k).Replace("{nom}", Reglages.Prononce); }
    /// <summary>
    /// Splits on ';', trims and drops empty items; a missing key returns the key itself as the only
    /// item.
    /// </summary>
    public static string[] Liste(string k){ return T(k).Split(';').Select(x => x.Trim()).Where(x => x != "").ToArray(); }

    static string[] Reveils()
    {
        // The name "Jarvis" uses the language's wake-word list; any other name is its own single
        // wake word.
        return Reglages.Nom == "Jarvis" ? Liste("reveil")
                                        : new[] { Reglages.Nom };
    }

    static bool Interpelle(string texte)
    {
        // Case-insensitive prefix match of the recognized text against each wake word.
        return Reveils().Any(x => texte.StartsWith(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds short spoken forms. A name qualifies when its first word has 2+ letters and its second
    /// has a digit followed later by '-' or a letter followed by two digits; the short form is the
    /// first word, plus a trailing Roman numeral when there are 3+ words. "Alpha 3-7" gives
    /// "Alpha|Alpha 3-7".
    /// </summary>
    static List<string> AvecCourts(List<string> noms, List<string> tous)
    {
        Func<string, string> court = n => {
            var g = n.TrimStart('*');
            var f = g.Split(' ');
            if (f.Length < 2 || !Regex.IsMatch(f[0], @"^\p{L}{2,}$") ||
                !Regex.IsMatch(f[1], @"\d.*-|\p{L}\d{2}")) return "";
            return f[0] + (f.Length > 2 && Regex.IsMatch(f[f.Length - 1], @"^[IVX]+$")
                           ? " " + f[f.Length - 1] : "");
        };
        var r = new List<string>(noms);
        foreach (var n in noms)
        {
            var c = court(n);
            // A short form shared by several names, or equal to a full name, is skipped as
            // ambiguous.
            if (c == "" || tous.Count(x => court(x) == c || x.TrimStart('*') == c) > 1) continue;
            r.Add(c + "|" + n);
            var e = c.Split(' ')[0];
            // An all-caps first word of up to 4 characters is also added spelled out, "A B C",
            // and, with a 26-entry lettres_dites list, as letter names.
            if (e.Length <= 4 && e == e.ToUpperInvariant())
            {
                r.Add(string.Join(" ", e.Select(x => x.ToString())) + c.Substring(e.Length) + "|" + n);
                var dites = Liste("lettres_dites");
                if (dites.Length == 26 && e.All(x => x >= 'A' && x <= 'Z'))
                    r.Add(string.Join(" ", e.Select(x => dites[x - 'A'])) + c.Substring(e.Length) + "|" + n);
            }
        }
        return r;
    }

    /// <summary>
    /// The save id is captured first, because partie can change during the request. lieuxDe is set
    /// once a valid reply arrives, so an exception afterwards does not trigger a reload on every
    /// tick.
    /// </summary>
    static void ChargerLieux()
    {
        var pour = partie;
        var r = Demander("/lieux", 1500);
        if (r == null || !r.StartsWith("LIEUX")) return;
        lieuxDe = pour;
        try
        {
            foreach (var l in lieux)
            {
                lock (suites) suites.Remove(l);
                oreille.UnloadGrammar(l);
            }
            lieux.Clear();
            var noms = r.Split('\n').Skip(1).Select(x => x.Trim())
                        .Where(x => x != "").ToList();
            // "**" marks the player's places, "*" known ones, no prefix the rest; they load with
            // weights 1, 0.7 and 0.3 so the recognizer favours the first.
            var joueur  = AvecCourts(noms.Where(x => x.StartsWith("**")).Select(x => x.Substring(2)).ToList(), noms);
            var connues = AvecCourts(noms.Where(x => x[0] == '*' && !x.StartsWith("**")).Select(x => x.Substring(1)).ToList(), noms);
            var ecrites = AvecCourts(noms.Where(x => x[0] != '*').ToList(), noms);
            ChargerLieux("itineraire", joueur, 1);
            ChargerLieux("itineraire", connues, 0.7f);
            ChargerLieux("itineraire", ecrites, 0.3f);
            Journal(noms.Count + " planètes et étoiles chargées, dont "
                  + noms.Count(x => x[0] == '*') + " connues");

            r = Demander("/touches", 1500);
            if (r == null || !r.StartsWith("TOUCHES")) return;
            // Each key line is "value|spoken|..." with at least three fields and a non-empty
            // second one; it becomes "spoken|value". These grammars also go into lieux, so the
            // next reload removes them.
            var cles = r.Split('\n').Skip(1).Select(x => x.Trim().Split('|'))
                        .Where(x => x.Length > 2 && x[1] != "")
                        .Select(x => x[1] + "|" + x[0]).ToList();
            ChargerLieux("touche", cles, 1);
            Journal(cles.Count + " touches chargées");
        }
        catch (Exception e) { Journal("Lieux : " + e.Message); }
    }

    /// <summary>
    /// objetsCharges is set before loading, so a failure is not retried until the next recognizer.
    /// Item grammars load asynchronously and are not tracked for unloading.
    /// </summary>
    static void ChargerObjets()
    {
        var r = Demander("/noms", 1500);
        if (r == null || !r.StartsWith("NOMS")) return;
        objetsCharges = true;
        try
        {
            var noms = r.Split('\n').Skip(1).Select(x => x.Trim()).Where(x => x != "").ToList();
            // Each "alias|target" nickname whose target matches an item case-insensitively is put
            // first, using the item's exact case. Reversing first keeps the list order after
            // repeated inserts at index 0.
            foreach (var s in Liste("surnoms_objets").Reverse())
            {
                var m = s.Substring(s.IndexOf('|') + 1).Trim();
                var exact = noms.FirstOrDefault(x => string.Equals(x, m, StringComparison.OrdinalIgnoreCase));
                if (exact != null) noms.Insert(0, s.Substring(0, s.IndexOf('|') + 1) + exact);
            }
            foreach (var cle in Liste("commandes_objets"))
            {
                oreille.LoadGrammarAsync(GrammaireNoms(cle, noms, true));
                oreille.LoadGrammarAsync(GrammaireNoms(cle, noms, false));
            }
            Journal(noms.Count + " objets chargés");
        }
        catch (Exception e) { Journal("Objets : " + e.Message); }
    }

    // Listes séparées chacune avec son poids
    static void ChargerLieux(string cle, List<string> noms, float poids,
                             List<Grammar> dans = null)
    {
        // An empty list loads nothing; otherwise a wake-word and a bare grammar with the same
        // weight, recorded in dans or, by default, lieux.
        if (noms.Count == 0) return;
        foreach (bool reveil in new[] { true, false })
        {
            var g = GrammaireNoms(cle, noms, reveil);
            g.Weight = poids;
            oreille.LoadGrammar(g);
            (dans ?? lieux).Add(g);
        }
    }

    /// <summary>
    /// Throttled to one request per 30 s; an unchanged reply is skipped. Old beacon grammars are
    /// removed before each key in commandes_balises gets the new names.
    /// </summary>
    static void ChargerBalises()
    {
        prochainesBalises = DateTime.Now.AddSeconds(30);
        var r = Demander("/balises?noms=1", 1500);
        if (r == null || !r.StartsWith("BALISES") || r == balisesDe) return;
        balisesDe = r;
        try
        {
            foreach (var b in balises) { lock (suites) suites.Remove(b); oreille.UnloadGrammar(b); }
            balises.Clear();
            var noms = r.Split('\n').Skip(1).Select(x => x.Trim())
                         .Where(x => x != "").ToList();
            foreach (var cle in Liste("commandes_balises"))
                ChargerLieux(cle, noms, 1, balises);
            Journal(noms.Count + " noms de balises chargés");
        }
        catch (Exception e) { Journal("Balises : " + e.Message); }
    }

    static void Suites(bool actives)
    {
        // A grammar is on only when actives is true, flotte_proche only in a hotkey window, and,
        // while a question is pending, only oui, non and stop. The set is locked, as the UI timer
        // reloads places and beacons while a pool thread may open a window.
        lock (suites)
            foreach (var s in suites)
                s.Enabled = actives && (parTouche || s.Name != "flotte_proche")
                         && (!question || s.Name == "oui" || s.Name == "non" || s.Name == "stop");
    }

    /// <summary>
    /// Beeps on a pool thread, since Console.Beep blocks for each duration.
    /// </summary>
    static void Bip(int hz, int ms, int fois)
    {
        ThreadPool.QueueUserWorkItem(_ =>
        {
            for (int i = 0; i < fois; i++) Console.Beep(hz, ms);
        });
    }

    /// <summary>
    /// Runs on the engine's event thread. Filters in order: wake word or open window, standby, the
    /// 2.5 s quiet period, then the threshold; afterwards it handles local commands or sends the
    /// request.
    /// </summary>
    static void Entendu(object s, SpeechRecognizedEventArgs e)
    {
        if (oreille == null) return;
        var cle = e.Result.Grammar.Name;

        // A phrase without a wake word outside a window also closes the follow-ups.
        if (!Interpelle(e.Result.Text) && DateTime.Now > attentif) { Suites(false); return; }

        Journal(e.Result.Confidence.ToString("0.00", CultureInfo.InvariantCulture)
                + " " + e.Result.Text + Duree(e.Result));
        // In standby, only fin_veille or a phrase inside an open window gets through.
        if (enVeille && cle != "fin_veille" && DateTime.Now > attentif) return;
        var tenue = parTouche && DateTime.Now <= attentif;
        if (!tenue && DateTime.Now < sourd && (cle == "appel" || e.Result.Confidence < Reglages.Seuil)) return;

        // A hotkey window lowers the threshold: Seuil 0.6 gives 0.4. Fleet commands without a wake
        // word outside a hotkey window use plain Seuil, without the combat reduction.
        var seuil = tenue ? Reglages.Seuil - 0.2f : SeuilPour(cle);
        if (!tenue && cle.StartsWith("flotte") && !Interpelle(e.Result.Text)) seuil = Reglages.Seuil;
        if (e.Result.Confidence < seuil)
        {
            // A near miss gives two low beeps when it is in a hotkey window or within 0.2 of
            // Seuil, and nothing is being spoken.
            if ((tenue || e.Result.Confidence >= Reglages.Seuil - 0.2f) && !Parleur.Parle)
                Bip(330, 110, 2);
            return;
        }

        if (cle == "stop") { Parleur.Taire(); return; }
        if (cle == "veille" || cle == "fin_veille")
        {
            Veille(cle == "veille");
            return;
        }
        // A wake-worded "annuler" during an informational reply only silences it; after an action
        // it is sent like any command.
        if (cle == "annuler" && Parleur.Parle && derniereInfo && Interpelle(e.Result.Text))
        {
            Parleur.Taire();
            return;
        }

        // With casque on, a yes or no to a pending question may interrupt speech without a wake
        // word.
        var repond = question && Reglages.Casque && (cle == "oui" || cle == "non");
        if (Parleur.Parle)
        {
            // Otherwise speech is interrupted only by a hotkey-window or wake-worded phrase, and
            // the bare wake word needs Seuil + 0.1.
            if (!repond && !((tenue || Interpelle(e.Result.Text)) &&
                (cle != "appel" || e.Result.Confidence >= Reglages.Seuil + 0.1f))) return;
            Parleur.Taire();
        }
        question = false;

        if (cle == "manuel") { attentif = DateTime.MinValue; Suites(false); Manuel.Ouvrir(); return; }
        if (cle == "reglages") { attentif = DateTime.MinValue; Suites(false);
            if (ouvrirReglages != null) principal.Post(_ => ouvrirReglages(), null); return; }
        // The wake word alone opens an 8 s window, keeping the hotkey state of the current one.
        if (cle == "appel")    { Attendre(8, tenue); return; }

        attentif = DateTime.MinValue;
        Suites(false);
        var c = Commandes[cle];
        var chemin = c.Chemin;
        // Paths matching this pattern are actions; every other path counts as information for the
        // "annuler" rule.
        derniereInfo = !Regex.IsMatch(chemin,
            @"^/(itineraire\?|graines\?cap|oui|annuler|combat\?ordre=(mode|quitter|lancer|attaquer|rappeler|rentrer|evasion))");
        // The recognized name's value is URL-escaped and appended: "Alpha II" becomes
        // "Alpha%20II".
        if (ACompleter(c)) chemin += Uri.EscapeDataString((string)e.Result.Semantics["nom"].Value);
        // le jeu lit et répond en quelques dixièmes de seconde ; le délai attend
        // au cas où il ne répond pas, sans bloquer la reconnaissance vocale
        ThreadPool.QueueUserWorkItem(_ =>
        {
            var r = Demander(chemin, 12000);
            // A null reply speaks pas_de_reponse; otherwise the command's line limit applies.
            var a = r == null ? Oral("pas_de_reponse") : PourLecture(r, c.Lignes);
            if (Reglages.Reponses) Journal("Réponse : " + a);
            // Follow-ups for a question open before speaking, so an answer can interrupt; Question
            // then restarts listening when the speech call returns true.
            OuvrirQuestion(a);
            if (Parleur.DireEtAttendre(a)) Question(a);
        });
    }

    /// <summary>
    /// Polls /annonces every 250 ms, passing the last id seen. The header is
    /// "ANNONCES|id|combat|volume|save", split into at most 5 parts. Volume, save and combat are
    /// kept up to date even with announcements off; lines are then read but dropped, while the id
    /// still advances.
    /// </summary>
    static void LireAnnonces()
    {
        int dernier = -1;
        var urgentes = new HashSet<string>(Liste("annonces_urgentes"));
        var aDire = new List<AnnonceDite>();
        var gardees = new List<string>();
        DateTime fenBasse = DateTime.MinValue;
        var secondaires = new HashSet<string>(Liste("annonces_secondaires"));
        var dernieres = new Dictionary<string, DateTime>();
        while (!fermeture)
        {
            Thread.Sleep(250);
            var r = Demander("/annonces" + (dernier >= 0 ? "?depuis=" + dernier : ""), 3000);
            if (r == null || !r.StartsWith("ANNONCES|")) continue;
            var l = r.Split('\n');
            var tete = l[0].Split(new[] { '|' }, 5);
            dernier = int.Parse(tete[1]);
            if (tete.Length > 4)
            {
                int v;
                if (int.TryParse(tete[3], out v)) Parleur.Volume = Math.Max(0, Math.Min(100, v));
                // A new save drops announcements held back during combat.
                if (partie != tete[4]) gardees.Clear();
                partie = tete[4];
                if (tete[2] == "1") FinCombat = DateTime.Now.AddSeconds(15);
            }
            bool combat = DateTime.Now < FinCombat;
            if (Reglages.Annonces)
            {
                int devant = 0;
                foreach (var li in l.Skip(1).Where(x => x != ""))
                {
                    // Phrase d'une extension (code 186) : dite telle quelle, avec la voix de Cortex.
                    if (li.Split('|')[1] == "186") { var dit = li.Split(new[] { '|' }, 4)[3]; ThreadPool.QueueUserWorkItem(_ => Parleur.DireEtAttendre(dit, true)); continue; }
                    var texte = PhraseAnnonce(li);
                    if (texte == null) continue;
                    var code = li.Split('|')[1];
                    // "Urgent" here means code 100 or more; a separate list, urgentes, decides
                    // which codes may interrupt.
                    bool urgente = int.Parse(code) >= 100;
                    DateTime quand;
                    // The same non-urgent text is not repeated within 2 minutes.
                    if (!urgente && dernieres.TryGetValue(texte, out quand) &&
                        DateTime.Now - quand < TimeSpan.FromMinutes(2)) continue;
                    dernieres[texte] = DateTime.Now;
                    Journal("Annonce : " + texte);
                    // During combat, codes in the secondary list are held once each, and fenBasse
                    // records when the first was held.
                    if (combat && secondaires.Contains(code))
                    {
                        if (gardees.Count == 0) fenBasse = DateTime.Now;
                        if (!gardees.Contains(texte)) gardees.Add(texte);
                        continue;
                    }
                    var d = new AnnonceDite { Texte = texte, Code = int.Parse(code), Quand = DateTime.Now };
                    // Urgent lines go to the front in arrival order: devant counts them within
                    // this poll.
                    if (urgente) aDire.Insert(Math.Min(devant++, aDire.Count), d); else aDire.Add(d);
                }
                // Held texts are spoken together, up to 6, once nothing is queued or speaking and
                // no window is open, and either combat has ended or 10 minutes have passed since
                // the first was held.
                if (gardees.Count > 0 && aDire.Count == 0 && !annonceParle && !Parleur.Parle && DateTime.Now >= attentif &&
                    (!combat || DateTime.Now - fenBasse > TimeSpan.FromMinutes(10)))
                {
                    DireAnnonce(T("annonces_gardees") + " " + EnTexte(gardees, 6), false);
                    gardees.Clear();
                    continue;
                }
                // Keeps only the newest entry of the DeVol group, and only while it is under 3 s
                // old; with two such entries queued 1 s apart, the older one is removed.
                aDire.RemoveAll(x => DeVol(x) && (DateTime.Now - x.Quand > TimeSpan.FromSeconds(3) ||
                    aDire.Any(y => DeVol(y) && y.Quand > x.Quand)));
                if (aDire.Count == 0) continue;
                var vue = aDire.FirstOrDefault(x => urgentes.Contains(x.Code.ToString()));
                // An interrupting code cuts a non-urgent announcement; ordinary speech is cut only
                // for code 123, else the entry waits for the next poll.
                if (vue != null && (!annonceParle || !annonceUrgente))
                {
                    if (Parleur.Parle && !annonceParle && vue.Code != 123) continue;
                    if (Parleur.Parle || annonceParle) Parleur.Taire();
                    aDire.Remove(vue);
                    DireAnnonce(vue.Texte, true);
                    continue;
                }
                // When idle, up to 3 queued texts are spoken together, followed by a count of the
                // rest.
                if (!Parleur.Parle && !annonceParle && DateTime.Now >= attentif)
                {
                    DireAnnonce(EnTexte(aDire.Select(x => x.Texte).ToList(), 3), false);
                    aDire.Clear();
                }
            }
        }
    }

    /// <summary>
    /// Joins the first maximum texts with spaces and appends the "others" template with the
    /// remaining count: 5 texts with a maximum of 3 adds {n} = 2.
    /// </summary>
    static string EnTexte(List<string> l, int maximum)
    {
        return string.Join(" ", l.Take(maximum).ToArray()) +
               (l.Count > maximum ? " " + T("annonces_autres").Replace("{n}", (l.Count - maximum).ToString()) : "");
    }

    static void DireAnnonce(string texte, bool urgente)
    {
        // Numbers the announcement and sets the flags on the polling thread before speech starts
        // on a pool thread.
        var numero = ++numeroAnnonce;
        annonceParle = true;
        annonceUrgente = urgente;
        ThreadPool.QueueUserWorkItem(_ =>
        {
            OuvrirQuestion(texte);
            var fini = Parleur.DireEtAttendre(texte);
            if (numero == numeroAnnonce) annonceParle = false;
            // A question is followed up only when speech returned true and standby is off.
            if (fini && !enVeille) Question(texte);
        });
    }

    /// <summary>
    /// Follow-up for spoken text ending in a question mark: restarts recognition with a 10 s window
    /// that is not treated as a hotkey window.
    /// </summary>
    static void Question(string texte)
    {
        var o = oreille;
        if (!EstQuestion(texte)) return;
        question = true;
        Ecouter(o, 10, false);
    }

    static bool EstQuestion(string t)
    {
        t = t.TrimEnd();
        // Accepts both the ASCII and the full-width question mark.
        return t.EndsWith("?") || t.EndsWith("？");
    }

    static void OuvrirQuestion(string texte)
    {
        // Only with casque on: opens a 60 s non-hotkey window for the question's follow-ups before
        // the text is spoken.
        if (!Reglages.Casque || !EstQuestion(texte)) return;
        question = true;
        parTouche = false;
        attentif = DateTime.Now.AddSeconds(60);
        Suites(true);
    }

    static void Ecouter(SpeechRecognitionEngine o, int secondes, bool touche)
    {
        // A restart already pending, a missing engine or closing makes this a no-op.
        if (o == null || fermeture || relance) return;
        relance = true;
        try { o.RecognizeAsyncCancel(); } catch (Exception) { relance = false; return; }
        // Waits up to 25 × 20 ms = 500 ms for the completion handler to restart recognition before
        // opening the window.
        for (int i = 0; i < 25 && relance; i++) Thread.Sleep(20);
        Attendre(secondes, touche);
    }

    /// <summary>
    /// Fields are [?, code, place, names or values]; fewer than 4 fields, or no "annonce_" template
    /// for the code, gives null. Variants are separated by ";;" and one is chosen at random.
    /// </summary>
    static string PhraseAnnonce(string ligne)
    {
        var champs = ligne.Split('|');
        string modele;
        if (champs.Length < 4 || !Textes.TryGetValue("annonce_" + champs[1], out modele)) return null;
        var variantes = modele.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries);
        var formes = variantes[hasard.Next(variantes.Length)].Split('|');
        // Each variant is "with place|without place"; the second form is used when the place is
        // empty. The place goes through Dit.
        var texte = (champs[2] == "" && formes.Length > 1 ? formes[1] : formes[0]).Trim()
                    .Replace("{lieu}", Dit(champs[2]));
        // Codes under 100 and the listed ones fill {nom} from field 3, or with annonce_minerai
        // when it is empty.
        if (int.Parse(champs[1]) < 100 ||
            new[] { "150", "155", "156", "169", "172", "170", "180", "181" }.Contains(champs[1]))
            return texte.Replace("{nom}", champs[3] == "" ? T("annonce_minerai") : champs[3]);
        // Other codes take "key=value" pairs: keys starting arrets, vaisseaux, nombre or distance
        // are inserted raw, the rest are read as seconds; "t=125" fills {t} with DureeDite(125).
        foreach (var valeur in champs[3].Split(','))
        {
            int egal = valeur.IndexOf('=');
            if (egal > 0)
                texte = texte.Replace("{" + valeur.Substring(0, egal) + "}",
                    valeur.StartsWith("arrets") || valeur.StartsWith("vaisseaux") || valeur.StartsWith("nombre") || valeur.StartsWith("distance")
                        ? valeur.Substring(egal + 1)
                        : DureeDite(double.Parse(valeur.Substring(egal + 1), CultureInfo.InvariantCulture)));
        }
        return texte;
    }

    /// <summary>
    /// Under 90 s speaks seconds, under 5400 s whole minutes, otherwise hours with one decimal: 45
    /// gives 45 s, 125 gives 2 min, 5400 gives 1.5 h.
    /// </summary>
    static string DureeDite(double s)
    {
        if (s < 90) return Math.Round(s) + " " + T("duree_s");
        if (s < 5400) return Math.Round(s / 60) + " " + T("duree_min");
        return Math.Round(s / 3600, 1) + " " + T("duree_h");
    }
}
