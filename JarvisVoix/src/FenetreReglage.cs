/*
 * A settings dialog that edits the companion's name, voice and radio option, saves them through
 * Reglages, and runs a spoken microphone test. Lancer builds the list of trials, opens a
 * recognizer, and hands it to a background thread running Derouler. For each trial, that thread
 * waits for a countdown or a click on suivant, beeps, and calls Entendre for one recognition. It
 * routes every screen change through Ecran. Volatile flags carry pause, pacing, closing and
 * progress between the UI thread and that thread. When the loop ends, Bilan runs on the UI thread,
 * shows the score and may rewrite the confidence threshold.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Speech.Recognition;
using System.Threading;
using System.Windows.Forms;

class FenetreReglage : Form
{
    static readonly Color Bleu = Color.FromArgb(40, 120, 200), Gris = Color.FromArgb(60, 72, 84), Vert = Color.FromArgb(44, 138, 99);
    TextBox nom; ComboBox voix; CheckBox radio, auto; Label etat, phrase, resultat, legende;
    ProgressBar niveau; Button ecouter, demarrer, suivant, pause;
    /// <summary>
    /// Auto-reset, so one click releases one manual wait; Derouler resets it before each wait so
    /// earlier clicks are not counted.
    /// </summary>
    AutoResetEvent clicSuivant = new AutoResetEvent(false);
    /// <summary>
    /// Volatile because the UI thread writes these flags while the test thread polls them.
    /// </summary>
    volatile bool ferme, enPause, automatique = true, enCours, fini;
    List<Essai> essais = new List<Essai>();
    /// <summary>
    /// Raised when a test starts and ends; the empty delegates let them be invoked without a null
    /// check.
    /// </summary>
    public static Action EssaiCommence = delegate { }, EssaiFini = delegate { };

    static string E(string k) { return JarvisVoix.Ecrit(k); }

    public FenetreReglage()
    {
        Text = E("acc_configurer"); Font = new Font("Segoe UI", 13); ClientSize = new Size(900, 620);
        StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false;
        BackColor = Color.FromArgb(18, 28, 38); ForeColor = Color.White;

        Etiquette(E("reg_nom"), 25, 24, 58);
        nom = new TextBox(); nom.SetBounds(85, 20, 120, 34); nom.Text = Reglages.Nom;
        Etiquette(E("reg_voix"), 222, 24, 55);
        voix = new ComboBox(); voix.SetBounds(278, 20, 135, 34); voix.DropDownStyle = ComboBoxStyle.DropDownList;
        foreach (string v in Parleur.Voix(JarvisVoix.Langue)) voix.Items.Add(v);
        // If the saved voice is not offered, the first voice is chosen; with no voices the box
        // stays empty and Appliquer keeps the saved voice.
        voix.SelectedItem = Reglages.Voix; if (voix.SelectedIndex < 0 && voix.Items.Count > 0) voix.SelectedIndex = 0;
        radio = new CheckBox(); radio.SetBounds(430, 20, 140, 34); radio.Text = E("reg_radio"); radio.Checked = Reglages.Radio;
        ecouter = new Button(); Bouton(ecouter, E("reg_ecouter"), 580, 14, 130, 44, Gris);
        ecouter.Click += delegate { Appliquer(); Parleur.Dire(JarvisVoix.Oral("en_ligne")); };

        etat = new Label(); Zone(etat, 75, 55, 17, FontStyle.Regular);
        phrase = new Label(); Zone(phrase, 135, 170, 17, FontStyle.Regular);
        resultat = new Label(); Zone(resultat, 310, 50, 18, FontStyle.Bold);
        niveau = new ProgressBar(); niveau.SetBounds(200, 372, 500, 22); niveau.Style = ProgressBarStyle.Continuous;
        legende = new Label(); Zone(legende, 396, 30, 11, FontStyle.Regular); legende.Text = E("reg_niveau");

        etat.Text = E("reg_intro");
        phrase.Text = E("reg_explique");

        demarrer = new Button(); Bouton(demarrer, E("reg_demarrer"), 140, 440, 300, 70, Bleu);
        suivant = new Button(); Bouton(suivant, E("reg_suivant"), 460, 440, 300, 70, Bleu);
        pause = new Button(); Bouton(pause, E("reg_pause"), 460, 525, 300, 70, Gris);
        auto = new CheckBox { Appearance = Appearance.Button, FlatStyle = FlatStyle.Flat, TextAlign = ContentAlignment.MiddleCenter };
        auto.SetBounds(140, 525, 300, 70);
        auto.Font = new Font("Segoe UI", 15, FontStyle.Bold);
        auto.FlatAppearance.CheckedBackColor = Vert;
        auto.CheckedChanged += delegate { automatique = auto.Checked; auto.Text = E(auto.Checked ? "reg_auto_oui" : "reg_auto_non"); auto.BackColor = auto.Checked ? Vert : Gris; Boutons(); };
        // Set after the handler is attached, so the change from the default unchecked state fires
        // it and gives the toggle its first text and colour.
        auto.Checked = true;

        // Releases the manual wait during a test; once a test has finished, the same button closes
        // the window.
        suivant.Click += delegate { if (enCours) clicSuivant.Set(); else if (fini) Close(); };
        pause.Click += delegate { enPause = !enPause; Boutons(); };
        demarrer.Click += delegate { Lancer(); };
        Controls.AddRange(new Control[] { nom, voix, radio, niveau, auto });
        // ferme is set first, so the test thread stops at its next check and Ecran stops invoking
        // on the closing form.
        FormClosing += delegate { ferme = true; Appliquer(); };
        Boutons();
        ActiveControl = demarrer;
    }

    void Etiquette(string t, int x, int y, int l)
    {
        var e = new Label(); e.Text = t; e.SetBounds(x, y, l, 30); Controls.Add(e);
    }

    void Zone(Label l, int y, int h, float taille, FontStyle s)
    {
        l.SetBounds(25, y, 850, h); l.Font = new Font("Segoe UI", taille, s); l.TextAlign = ContentAlignment.MiddleCenter; Controls.Add(l);
    }

    void Bouton(Button b, string t, int x, int y, int l, int h, Color c)
    {
        b.SetBounds(x, y, l, h); b.Text = t; b.BackColor = c; b.FlatStyle = FlatStyle.Flat;
        b.Font = new Font("Segoe UI", h > 50 ? 15 : 12, FontStyle.Bold); Controls.Add(b);
    }

    void Boutons()
    {
        // Recomputes all button states from the flags; it must be called on the UI thread after
        // any flag change, and it locks the settings fields during a test.
        demarrer.Enabled = nom.Enabled = voix.Enabled = radio.Enabled = ecouter.Enabled = !enCours;
        demarrer.BackColor = enCours ? Gris : Bleu;
        // During a test, suivant works only in manual mode and not paused; otherwise it works only
        // after a finished test.
        suivant.Enabled = enCours ? (!automatique && !enPause) : fini;
        suivant.BackColor = !suivant.Enabled ? Gris : (enCours ? Bleu : Vert);
        pause.Enabled = enCours; pause.Text = E(enPause ? "reg_reprendre" : "reg_pause");
        pause.BackColor = enPause ? Color.FromArgb(190, 110, 30) : Gris;
    }

    void Appliquer()
    {
        string n = nom.Text.Trim();
        // An empty or unchanged name leaves Nom and Prononce untouched; the name "Jarvis" takes
        // its pronunciation from the "prononce" text, other names are spoken as written.
        if (n != "" && n != Reglages.Nom)
        {
            Reglages.Nom = n;
            Reglages.Prononce = n == "Jarvis" ? JarvisVoix.T("prononce") : n;
        }
        if (voix.SelectedItem != null) Reglages.Voix = (string)voix.SelectedItem;
        Reglages.Radio = radio.Checked;
        Reglages.Sauver();
    }

    public void Photo(string fichier)
    {
        // Show and DoEvents let the form lay out and paint before the whole window, border
        // included, is drawn into a bitmap of Width by Height.
        Show(); Application.DoEvents();
        // Mono's Form.DrawToBitmap paints only the form's own surface, so each control is drawn
        // over it at its place.
        using (Bitmap b = new Bitmap(Width, Height)) { DrawToBitmap(b, new Rectangle(0, 0, Width, Height)); foreach (Control c in Controls) c.DrawToBitmap(b, c.Bounds); b.Save(fichier); }
    }

    // Messages depuis le thread du micro.
    void Ecran(Action a)
    {
        // Invoke blocks the test thread until the UI runs the action; the catch also covers a
        // disposed form, since ObjectDisposedException derives from InvalidOperationException.
        try { if (!ferme) Invoke(a); } catch (InvalidOperationException) { }
    }

    void Etat(string t, Color c)
    {
        Ecran(delegate { etat.ForeColor = c; etat.Text = t; });
    }

    void Lancer()
    {
        Parleur.Taire(); Appliquer();
        // A rerun repeats only the failed trials, while essais keeps them all, so Bilan still
        // counts the full set: with 5 phrases there are 10 trials, and if 3 failed, 3 are redone
        // and the score stays out of 10.
        List<Essai> liste = essais.Where(x => !x.Compris).ToList();
        if (liste.Count == 0)
        {
            essais = new List<Essai>();
            for (int tour = 0; tour < 2; tour++)
                foreach (string l in JarvisVoix.Liste("reg_phrases"))
                {
                    Essai s = new Essai();
                    // Each entry is split at its first colon into the key and the shown phrase.
                    s.Cle = l.Substring(0, l.IndexOf(':')).Trim(); s.Phrase = l.Substring(l.IndexOf(':') + 1).Trim();
                    essais.Add(s);
                }
            liste = essais.ToList();
        }
        // If setup fails, EssaiFini is raised before the message so the two hooks stay paired.
        EssaiCommence(); SpeechRecognitionEngine ear;
        try
        {
            ear = JarvisVoix.NouvelleOreille();
            ear.LoadGrammar(JarvisVoix.GrammaireNoms("objet", JarvisVoix.Liste("test_objets"), true));
            // With no speech for 8 seconds a single recognition ends with no result, which is
            // scored 0.
            ear.InitialSilenceTimeout = TimeSpan.FromSeconds(8); ear.SetInputToDefaultAudioDevice();
        }
        catch (Exception e) { EssaiFini(); MessageBox.Show(E("sans_micro") + "\n\n" + e.Message, Reglages.Nom); return; }
        ear.AudioLevelUpdated += delegate (object s, AudioLevelUpdatedEventArgs a) { if (!ferme) niveau.Value = Math.Min(100, a.AudioLevel); };
        enCours = true; enPause = false; suivant.Text = E("reg_suivant");
        resultat.Text = "";
        phrase.Font = new Font("Segoe UI", 30, FontStyle.Bold); Boutons();
        // The test loop runs off the UI thread so its waits never freeze the window; whether
        // Derouler ends or throws, the recognizer is cancelled and disposed, Bilan runs on the UI
        // thread, and EssaiFini is raised.
        new Thread(delegate ()
        {
            try { Derouler(ear, liste); }
            catch (Exception e) { JarvisVoix.Journal("Réglage : " + e.Message); }
            ear.RecognizeAsyncCancel(); ear.Dispose(); Ecran(Bilan); EssaiFini();
        }) { IsBackground = true }.Start();
    }

    bool Patienter(int ms)
    {
        // Sleeps in 50 ms steps, so 900 ms is 18 steps, and returns false as soon as a pause or
        // close interrupts.
        for (int total = 0; total < ms && !enPause && !ferme; total += 50) Thread.Sleep(50);
        return !enPause && !ferme;
    }

    void Derouler(SpeechRecognitionEngine e, List<Essai> liste)
    {
        // i advances only after a completed recognition; a pause, cancelled wait or interrupted
        // listen repeats the same trial.
        for (int i = 0; i < liste.Count && !ferme; )
        {
            Essai x = liste[i];
            string ligne = (i + 1) + " / " + liste.Count + "   ";
            if (enPause)
            {
                Etat(ligne + E("reg_en_pause"), Color.Orange);
                while (enPause && !ferme) Thread.Sleep(100);
                continue;
            }
            // A trial keyed "appel" shows only the name; every other trial shows the name followed
            // by its phrase.
            Ecran(delegate
            {
                resultat.Text = "";
                niveau.Value = 0;
                // Le nom d'abord, la phrase ensuite.
                phrase.Text = x.Cle == "appel" ? Reglages.Nom : Reglages.Nom + ", " + x.Phrase;
            });
            bool pret = true;
            // The countdown shows 3, 2, 1 for 900 ms each; a pause makes pret false, so the loop
            // restarts and enters the pause branch.
            if (automatique)
                for (int t = 3; t > 0 && pret; t--, pret = Patienter(900))
                    Etat(ligne + E("reg_prepare") + " " + t, Color.White);
            else
            {
                Etat(ligne + E("reg_clique"), Color.White);
                clicSuivant.Reset(); pret = false;
                while (!pret && !automatique && !enPause && !ferme) pret = clicSuivant.WaitOne(100);
            }
            if (!pret) continue;
            Console.Beep(880, 150);
            Etat(ligne + E("reg_parle"), Color.LightGreen);
            RecognitionResult r;
            // False means the listen was paused or the window closed, so the trial is redone
            // without a score.
            if (!Entendre(e, out r)) continue;
            x.Note = r == null ? 0 : r.Confidence;
            // A confident match on a different phrase still fails, because the recognized
            // grammar's name must equal the trial key.
            x.Compris = r != null && r.Grammar.Name == x.Cle && r.Confidence >= JarvisVoix.SeuilPour(x.Cle);
            JarvisVoix.Journal("Réglage " + x.Cle + " " + x.Note.ToString("0.00", CultureInfo.InvariantCulture) + (x.Compris ? " compris" : " à refaire"));
            Ecran(delegate
            {
                resultat.ForeColor = x.Compris ? Color.LightGreen : Color.Orange;
                resultat.Text = x.Compris ? E("reg_compris") + " (" + (x.Note * 100).ToString("0") + " %)" : E("reg_refaire");
            });
            // Leaves 1.4 s to read the result; its return value is ignored because the loop checks
            // for a pause at the top.
            i++; Patienter(1400);
        }
    }

    bool Entendre(SpeechRecognitionEngine e, out RecognitionResult entendu)
    {
        RecognitionResult r = null; ManualResetEvent termine = new ManualResetEvent(false);
        EventHandler<RecognizeCompletedEventArgs> fin = delegate (object s, RecognizeCompletedEventArgs a) { r = a.Result; termine.Set(); };
        // The handler is removed after each call so repeated calls do not stack handlers on the
        // shared engine.
        e.RecognizeCompleted += fin; e.RecognizeAsync(RecognizeMode.Single);
        bool saute = false;
        // A pause cancels the listen once, then still waits for completion; closing leaves at
        // once.
        while (!termine.WaitOne(100) && !ferme) if (enPause && !saute) { saute = true; e.RecognizeAsyncCancel(); }
        e.RecognizeCompleted -= fin; entendu = r; return !saute && !ferme;
    }

    void Bilan()
    {
        enCours = false; enPause = false;
        int bons = essais.Count(x => x.Compris);
        // The threshold changes only when at least three quarters were understood: 8 of 10 gives
        // 32 >= 30.
        if (bons * 4 >= essais.Count * 3)
        {
            // The lowest understood confidence minus 0.05, kept between 0.58 and 0.65: 0.75 gives
            // 0.65, 0.60 gives 0.58.
            Reglages.Seuil = Math.Max(0.58f, Math.Min(0.65f, essais.Where(x => x.Compris).Min(x => x.Note) - 0.05f));
            Reglages.Sauver();
        }
        bool parfait = bons == essais.Count;
        // Setting fini turns suivant into a close button through its click handler and Boutons.
        fini = true; suivant.Text = E("reg_jouer"); etat.ForeColor = Color.White;
        etat.Text = E("reg_termine") + " " + E("reg_fermer");
        phrase.Text = bons + " / " + essais.Count;
        resultat.ForeColor = parfait ? Color.LightGreen : Color.Orange;
        resultat.Text = E(parfait ? "reg_parfait" : "reg_rates");
        demarrer.Text = E("reg_recommencer"); niveau.Value = 0; Boutons();
        Parleur.Dire(E("reg_termine") + " " + bons + " " + JarvisVoix.T("reg_sur") + " " + essais.Count + ". " + E("reg_fermer"));
    }

    /// <summary>
    /// One trial; the same instances sit in essais and in the rerun list, so results set by
    /// Derouler are seen by Bilan.
    /// </summary>
    class Essai
    {
        public string Cle, Phrase;
        public float Note;
        public bool Compris;
    }
}
