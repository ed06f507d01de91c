/*
 * Builds two settings windows that read and write a shared settings store, saving every change as
 * soon as it is made. The first window checks every 2 seconds whether the add-on profile, the
 * chosen assistant's command and the game process are present. It also asks a local HTTP endpoint
 * whether the assistant is connected, and starts the assistant in a command window inside a fixed
 * documents folder. The second window lists the installed speech voices for the current language,
 * read from the registry through VoixInstallees, which the first window owns. It keeps the two
 * voice choices different from each other and plays samples through Lanceur.Ecouter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;

// Les deux fenêtres : "Cortex" (le mentor IA) et "Voix" (les voix de Jarvis et du Cortex, avec l'essai).

// --------------------------------------------------------------------------------------------------
// Le Cortex : état du mod, de l'IA choisie et du jeu, et lancement de l'IA dans son dossier.
// --------------------------------------------------------------------------------------------------
internal class FenetreCortex : Form
{
    /// <summary>
    /// Built-in assistants. Their array order fixes the first combo-box indices, so Choisie maps an
    /// index below Toutes.Length straight into this array. Each Lancer template holds a {p}
    /// placeholder that Initier replaces with the quoted greeting.
    /// </summary>
    static readonly IA[] Toutes = new[] {
        new IA { Code = "claude", Nom = "Claude (Anthropic) — Claude Code", Commande = "claude", Page = "https://claude.com/claude-code", Lancer = "claude \"{p}\"" },
        new IA { Code = "codex",  Nom = "ChatGPT (OpenAI) — Codex",         Commande = "codex",  Page = "https://github.com/openai/codex", Lancer = "codex \"{p}\"" },
        new IA { Code = "qwen",   Nom = "Qwen (Alibaba) — Qwen Code",        Commande = "qwen",   Page = "https://github.com/QwenLM/qwen-code", Lancer = "qwen -i \"{p}\"" }
    };

    /// <summary>
    /// Code is what gets stored under ia_cortex, Commande is the executable name Trouver searches
    /// for, and Page is opened when that command is not found.
    /// </summary>
    class IA { public string Code, Nom, Commande, Page, Lancer; }

    readonly ComboBox choix;
    readonly Label mod, ia, jeu, suite;
    /// <summary>
    /// Drives the periodic Etat refresh, so the status lines change without the user doing
    /// anything.
    /// </summary>
    readonly Timer minuterie = new Timer { Interval = 2000 };
    bool attend;

    public static string DossierIA()
    {
        // Both the folder check and the working directory in Initier use this path, under the
        // user's Documents folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Dyson Sphere Program", "Jarvis IA");
    }

    public FenetreCortex()
    {
        Style.Fenetre(this, Style.E("cortex_titre"), 900, 760);
        var titre = Style.Texte(this, Style.E("cortex_titre"), 25, 15, 850, 44, 18, FontStyle.Bold, ContentAlignment.MiddleCenter);
        titre.ForeColor = Style.Orange;

        Style.Texte(this, Style.E("cortex_nom"), 40, 72, 160, 36, 13, FontStyle.Bold, ContentAlignment.MiddleLeft);
        var nom = new TextBox { Text = Reglages.Get("nom_cortex", "Cortex"), Font = new Font("Segoe UI", 13F) };
        nom.SetBounds(200, 72, 300, 36);
        // A blank name is stored as the default "Cortex", so the setting never stays empty.
        nom.Leave += delegate { string t = nom.Text.Trim(); Reglages.Set("nom_cortex", t == "" ? "Cortex" : t); Reglages.Sauver(); };
        Controls.Add(nom);
        // Closing the window without leaving the box would skip Leave, so the name is saved again
        // here, but only when it differs from the stored value.
        FormClosing += delegate { string t = nom.Text.Trim(); if (t != Reglages.Get("nom_cortex", "Cortex")) { Reglages.Set("nom_cortex", t == "" ? "Cortex" : t); Reglages.Sauver(); } };

        mod = Ligne(118);
        jeu = Ligne(152);

        Style.Texte(this, Style.E("cortex_coller"), 40, 196, 820, 56, 12.5F, FontStyle.Regular, ContentAlignment.MiddleLeft);
        var phrase = new TextBox { ReadOnly = true, Multiline = true, Text = Style.E("cortex_phrase"),
            Font = new Font("Segoe UI", 12F), BackColor = Color.FromArgb(28, 40, 52), ForeColor = Color.White };
        phrase.SetBounds(40, 256, 820, 56);
        Controls.Add(phrase);
        var copier = Style.Bouton(this, Style.E("cortex_copier_phrase"), 150, 324, 600, 72, Style.Orange);
        copier.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        copier.Click += delegate
        {
            // Clipboard access can throw when another process holds the clipboard. The button then
            // keeps its "copy" text, so the player can click again.
            try { Clipboard.SetText(phrase.Text); }
            catch (Exception) { return; }
            copier.Text = Style.E("cortex_copie");
            attend = true;
            suite.ForeColor = Style.Pale;
            suite.Font = new Font("Segoe UI", 12F);
            suite.Text = Style.E("cortex_attente_coller");
        };

        suite = Style.Texte(this, "", 40, 402, 820, 50, 12F, FontStyle.Regular, ContentAlignment.MiddleCenter);
        suite.ForeColor = Style.Pale;

        var perm = Style.Texte(this, Style.E("cortex_permission") + "\n" + Style.E("cortex_web"), 40, 456, 820, 64, 10.5F, FontStyle.Regular, ContentAlignment.MiddleLeft);
        perm.ForeColor = Style.Pale;

        var h = Style.Texte(this, Style.E("cortex_debutant"), 40, 538, 820, 34, 13F, FontStyle.Bold, ContentAlignment.MiddleLeft);
        h.ForeColor = Style.Orange;
        choix = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 12F) };
        choix.SetBounds(40, 578, 440, 34);
        Controls.Add(choix);
        // The list is filled before the handler below is attached. RemplirIA also raises the
        // remplit flag, because the handler calls it again later.
        RemplirIA();
        choix.SelectedIndexChanged += delegate
        {
            if (remplit) return;
            // The last entry is always the "another assistant" prompt. Cancelling that dialog
            // rebuilds the list, which puts the selection back on the stored choice.
            if (choix.SelectedIndex == choix.Items.Count - 1)
            {
                if (!DemanderAutre()) { RemplirIA(); return; }
            }
            else
            {
                Reglages.Set("ia_cortex", Choisie.Code);
                Reglages.Sauver();
            }
            // The rebuild shows a custom entry that was just added and reselects the stored code,
            // then the status lines are refreshed for the new command.
            RemplirIA();
            Etat();
        };
        var aide = Style.Bouton(this, Style.E("cortex_debutant_bouton"), 495, 575, 365, 40, Style.Gris);
        aide.Click += delegate { Initier(); };

        ia = Style.Texte(this, "", 40, 618, 820, 30, 11F, FontStyle.Regular, ContentAlignment.MiddleLeft);

        var ok = Style.Bouton(this, Style.E("ok"), 700, 695, 160, 44, Style.Bleu);
        ok.Click += delegate { Close(); };

        minuterie.Tick += delegate { Etat(); };
        minuterie.Start();
        FormClosed += delegate { minuterie.Stop(); };
        // Focus starts on the copy button, so pressing Enter copies the phrase.
        Shown += delegate { ActiveControl = copier; };
        Etat();
    }

    // "Une autre IA" : celle qu'on veut, avec sa commande.
    static IA Autre()
    {
        // Without a stored custom command, no custom entry exists and the list only holds the
        // built-in assistants and the prompt.
        string c = Reglages.Get("ia_cortex_commande", "");
        if (c == "") return null;
        // Commande is the text before the first space, so a stored "mytool --flag" is searched as
        // mytool but launched as mytool --flag "{p}".
        return new IA { Code = "autre", Nom = Reglages.Get("ia_cortex_nom", c), Commande = c.Split(' ')[0],
            Page = "https://jarvis-dsp.example", Lancer = c + " \"{p}\"" };
    }

    void RemplirIA()
    {
        remplit = true;
        choix.Items.Clear();
        foreach (var x in Toutes) choix.Items.Add(x.Nom);
        var perso = Autre();
        if (perso != null) choix.Items.Add(perso.Nom);
        choix.Items.Add(Style.E("cortex_ia_autre"));
        string garde = Reglages.Get("ia_cortex", "claude");
        // With three built-ins and a custom entry, the items are 0-2 built-ins, 3 custom and 4 the
        // prompt, so "autre" selects index 3. An unknown stored code, or "autre" with no custom
        // command, gives FindIndex -1, which is clamped to 0.
        choix.SelectedIndex = (garde == "autre" && perso != null) ? Toutes.Length : Math.Max(0, Array.FindIndex(Toutes, delegate (IA x) { return x.Code == garde; }));
        remplit = false;
    }

    // Vrai pendant que RemplirIA remplit le choix : le changement d'IA est alors ignoré.
    bool remplit;

    bool DemanderAutre()
    {
        using (var f = new Form())
        {
            Style.Fenetre(f, Style.E("cortex_ia_autre"), 700, 320);
            Style.Texte(f, Style.E("cortex_autre_nom"), 25, 25, 200, 34, 12F, FontStyle.Regular, ContentAlignment.MiddleLeft);
            var nom = new TextBox { Font = new Font("Segoe UI", 12F) }; nom.SetBounds(230, 25, 440, 34); f.Controls.Add(nom);
            Style.Texte(f, Style.E("cortex_autre_commande"), 25, 75, 200, 34, 12F, FontStyle.Regular, ContentAlignment.MiddleLeft);
            var cmd = new TextBox { Font = new Font("Segoe UI", 12F) }; cmd.SetBounds(230, 75, 440, 34); f.Controls.Add(cmd);
            var aide = Style.Texte(f, Style.E("cortex_autre_aide"), 25, 118, 650, 120, 10.5F, FontStyle.Regular, ContentAlignment.MiddleLeft);
            aide.ForeColor = Style.Pale;
            var ok = Style.Bouton(f, Style.E("ok"), 510, 255, 160, 44, Style.Bleu);
            ok.DialogResult = DialogResult.OK; f.AcceptButton = ok;
            // Cancelling the dialog or leaving the command blank returns false and saves nothing.
            // A blank name falls back to the command text.
            if (f.ShowDialog(this) != DialogResult.OK || cmd.Text.Trim() == "") return false;
            Reglages.Set("ia_cortex_commande", cmd.Text.Trim());
            Reglages.Set("ia_cortex_nom", nom.Text.Trim() == "" ? cmd.Text.Trim() : nom.Text.Trim());
            Reglages.Set("ia_cortex", "autre");
            Reglages.Sauver();
            return true;
        }
    }

    // Les voix installées (Speech_OneCore) dans la langue demandée, sans le préfixe "Microsoft ".
    public static List<string> VoixInstallees(string langue)
    {
        var noms = new List<string>();
        try
        {
            using (var toutes = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens"))
            {
                if (toutes != null)
                    foreach (var jeton in toutes.GetSubKeyNames())
                    {
                        // Each voice token keeps its display name and its language attributes in
                        // this subkey. Tokens without it are skipped.
                        var at = toutes.OpenSubKey(jeton + "\\Attributes");
                        try
                        {
                            if (at == null) continue;
                            string nom = at.GetValue("Name") as string, langues = at.GetValue("Language") as string;
                            if (nom == null || langues == null) continue;
                            int lid;
                            // The first ';'-separated part of Language is a hexadecimal locale ID.
                            // For example, 40C parses to 0x40C, whose culture has the two-letter
                            // code fr and so matches a language setting starting with "fr".
                            if (!int.TryParse(langues.Split(';')[0], NumberStyles.HexNumber, null, out lid)) continue;
                            // An unknown locale ID throws ArgumentException and the voice is
                            // skipped. A language setting shorter than two characters makes
                            // Substring throw ArgumentOutOfRangeException, which derives from
                            // ArgumentException, so no voice is kept.
                            try { if (!new CultureInfo(lid).TwoLetterISOLanguageName.Equals(langue.Substring(0, 2), StringComparison.OrdinalIgnoreCase)) continue; } catch (ArgumentException) { continue; }
                            // "Microsoft Paul" devient "Paul" : seul le préfixe de marque est retiré.
                            noms.Add(nom.Replace("Microsoft ", ""));
                        }
                        finally { if (at != null) at.Dispose(); }
                    }
            }
        }
        catch (Exception) { }
        // After the prefix is removed, two tokens can give the same name, so duplicates are
        // dropped before sorting alphabetically. Any registry failure returns the names gathered
        // so far.
        return noms.Distinct().OrderBy(delegate (string x) { return x; }).ToList();
    }

    IA Choisie
    {
        // Any index past the built-ins, including the custom entry, resolves to the stored custom
        // assistant, or to the first built-in when none is stored.
        get { if (choix.SelectedIndex < 0 || choix.SelectedIndex >= Toutes.Length) { var perso = Autre(); return perso ?? Toutes[0]; } return Toutes[choix.SelectedIndex]; }
    }

    Label Ligne(int y)
    {
        return Style.Texte(this, "", 40, y, 820, 34, 12.5F, FontStyle.Regular, ContentAlignment.MiddleLeft);
    }

    static void Montrer(Label l, bool bon, string oui, string non)
    {
        // Each status line shows a check mark in green or a cross in orange, with the matching
        // text.
        l.Text = (bon ? "✓  " : "✗  ") + (bon ? oui : non);
        l.ForeColor = bon ? Color.LightGreen : Color.Orange;
    }

    // --- tout le monde n'installe pas Claude Code : on cherche l'IA choisie sur cet ordinateur ---

    static string Trouver(string commande)
    {
        // Empty PATH entries are removed before two common per-user install folders are appended,
        // which are searched last.
        string[] dossiers = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        var ou = dossiers.Where(delegate (string d) { return d.Trim() != ""; }).ToList();
        // PATH ne contient pas toujours tout : on ajoute les endroits habituels.
        ou.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin"));
        ou.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm"));
        foreach (string d in ou)
        {
            // In each folder, .exe, .cmd and .bat are tried in that order, and the first existing
            // file wins. Entries with invalid path characters throw ArgumentException and are
            // skipped.
            foreach (string ext in new[] { ".exe", ".cmd", ".bat" })
            {
                try { string f = Path.Combine(d.Trim(), commande + ext); if (File.Exists(f)) return f; }
                catch (ArgumentException) { }
            }
        }
        return null;
    }

    // --- demander au Cortex lui-même où on en est : on ne peut pas lire sa fenêtre ---

    static string Demander(string chemin)
    {
        try
        {
            // The 800 ms timeout keeps the UI thread, which this timer runs on, from stalling
            // long. The null proxy sends the loopback request directly. Any failure, including no
            // listener, gives null.
            var q = WebRequest.Create("http://127.0.0.1:8770/" + chemin);
            q.Timeout = 800;
            q.Proxy = null;
            using (var rep = q.GetResponse())
            using (var lecteur = new StreamReader(rep.GetResponseStream(), Encoding.UTF8))
                return lecteur.ReadToEnd();
        }
        catch (Exception) { return null; }
    }

    void Etat()
    {
        var profil = Installation.Courant();
        // The add-on counts as present only when the current profile has a non-null Cortex value,
        // which is also shown as the version.
        Montrer(mod, profil != null && profil.Cortex != null, Style.E("cortex_etat_mod").Replace("{version}", profil == null ? "" : (profil.Cortex ?? "")), Style.E("cortex_absent_r2modman"));
        Montrer(ia, Trouver(Choisie.Commande) != null, Style.E("cortex_etat_ia").Replace("{ia}", Choisie.Nom), Style.E("cortex_etat_ia_non").Replace("{ia}", Choisie.Nom));
        // The endpoint is queried only while the game process runs. Otherwise no request is made
        // and the follow-up text keeps its last value.
        bool enJeu = Process.GetProcessesByName("DSPGAME").Length > 0;
        Montrer(jeu, enJeu, Style.E("cortex_etat_jeu"), Style.E("cortex_etat_jeu_non"));

        // Le Cortex dit lui-même s'il est branché : le texte passe au vert tout seul, le joueur ne coche rien.
        if (enJeu)
        {
            string r = Demander("branche");
            // Only a reply beginning with this marker turns the follow-up text into the large
            // green "connected" message; once shown, it is left as it is.
            if (r != null && r.StartsWith("BRANCHE|oui") && suite.Text != Style.E("cortex_branche"))
            {
                attend = false;
                suite.Text = Style.E("cortex_branche");
                suite.ForeColor = Color.LightGreen;
                suite.Font = new Font("Segoe UI", 16F, FontStyle.Bold);
            }
        }
    }

    void Initier()
    {
        IA ia = Choisie;
        // When the command is not found, the assistant's page is opened with the default handler
        // instead of launching anything.
        if (Trouver(ia.Commande) == null) { Lanceur.Ouvrir(ia.Page); return; }
        string dossier = DossierIA();
        // The launch is refused unless this instruction file is already in the folder.
        if (!File.Exists(Path.Combine(dossier, "CLAUDE.md")))
        {
            MessageBox.Show(this, Style.E("cortex_etat_dossier_non"), Style.E("cortex_titre"));
            return;
        }
        // cmd.exe /k keeps the console open after the assistant exits, and the greeting is
        // inserted into the quoted {p} of the template.
        var psi = new ProcessStartInfo("cmd.exe", "/k " + ia.Lancer.Replace("{p}", Style.E("cortex_bonjour")));
        psi.WorkingDirectory = dossier;
        // EnvironmentVariables and this working directory only take effect for a process started
        // without the shell.
        psi.UseShellExecute = false;
        // cette IA refuse d'être lancée « depuis » une autre IA : on lui retire les variables héritées qui le signalent.
        foreach (string k in psi.EnvironmentVariables.Keys.Cast<string>().ToList())
            if (k.StartsWith("CLAUDE_CODE", StringComparison.OrdinalIgnoreCase) || k.Equals("CLAUDECODE", StringComparison.OrdinalIgnoreCase))
                psi.EnvironmentVariables.Remove(k);
        // Once the process has started, the follow-up text switches to the waiting message, which
        // the periodic Etat check replaces when the endpoint reports a connection.
        Process.Start(psi);
        attend = true;
        suite.ForeColor = Style.Pale;
        suite.Text = Style.E("cortex_attente");
    }
}

// --------------------------------------------------------------------------------------------------
// Les voix : celle de Jarvis, celle du Cortex, et l'effet radio. Réglage enregistré tout de suite.
// --------------------------------------------------------------------------------------------------
internal class FenetreVoix : Form
{
    readonly ComboBox jarvis, cortex;
    readonly CheckBox radio;
    /// <summary>
    /// Read once when the window is created, with the stored language (default fr), so voices
    /// installed later only appear after reopening.
    /// </summary>
    readonly List<string> toutes = FenetreCortex.VoixInstallees(Reglages.Get("langue", "fr"));

    public FenetreVoix()
    {
        Style.Fenetre(this, Style.E("voix_titre"), 900, 470);
        Style.Texte(this, Style.E("voix_titre"), 25, 15, 850, 44, 18, FontStyle.Bold, ContentAlignment.MiddleCenter);

        var lj = Style.Texte(this, Reglages.Get("nom", "Jarvis"), 40, 80, 160, 36, 14, FontStyle.Bold, ContentAlignment.MiddleLeft);
        lj.ForeColor = Color.LightSkyBlue;
        jarvis = Liste(200, 80, 300);
        foreach (string t in toutes) jarvis.Items.Add(t);
        // When the stored voice is not in the list, SelectedItem leaves the index at -1, and the
        // next line falls back to the first voice.
        jarvis.SelectedItem = Reglages.Get("voix", toutes.FirstOrDefault() ?? "");
        if (jarvis.SelectedIndex < 0 && jarvis.Items.Count > 0) jarvis.SelectedIndex = 0;
        radio = Style.Case(this, Style.E("voix_radio"), 515, 81, 200, Reglages.Get("effet", "radio") == "radio");
        var el = Style.Bouton(this, Style.E("cortex_ecouter"), 730, 78, 130, 40, Style.Gris);
        el.Click += delegate { Lanceur.Ecouter(Jarvis, Style.E("voix_exemple_jarvis").Replace("{nom}", Reglages.Get("nom", "Jarvis")), radio.Checked); };

        var lc = Style.Texte(this, Reglages.Get("nom_cortex", "Cortex"), 40, 140, 160, 36, 14, FontStyle.Bold, ContentAlignment.MiddleLeft);
        lc.ForeColor = Style.Orange;
        cortex = Liste(200, 140, 500);
        RemplirCortex();
        var ec = Style.Bouton(this, Style.E("cortex_ecouter"), 730, 138, 130, 40, Style.Gris);
        // Every occurrence of "Cortex" in the sample text is replaced with the chosen name. The
        // second voice is always played without the radio effect.
        ec.Click += delegate { Lanceur.Ecouter(Cortex, Style.E("cortex_exemple").Replace("Cortex", Reglages.Get("nom_cortex", "Cortex")), false); };

        var installation = Installation.Courant();
        // The second voice cannot be chosen or heard when there is no installation profile or it
        // has no Cortex value.
        if (installation == null || installation.Cortex == null) { cortex.Enabled = false; ec.Enabled = false; }

        var regle = Style.Texte(this, Style.E("voix_regle"), 40, 192, 820, 50, 11F, FontStyle.Regular, ContentAlignment.MiddleLeft);
        regle.ForeColor = Style.Pale;

        // These handlers are attached only after the initial selections, so setting up the window
        // saves nothing.
        jarvis.SelectedIndexChanged += delegate
        {
            Reglages.Set("voix", Jarvis);
            if (Reglages.Get("voix_cortex", "") == Jarvis) Reglages.Set("voix_cortex", ""); // pas la même personne deux fois
            Reglages.Sauver();
            // The second list is rebuilt without the new first voice, and its stored choice has
            // just been cleared if the two were equal.
            RemplirCortex();
        };
        radio.CheckedChanged += delegate { Reglages.Set("effet", radio.Checked ? "radio" : "normal"); Reglages.Sauver(); };
        // Index 0 is the automatic entry and is stored as an empty value. Any other index stores
        // that voice's name.
        cortex.SelectedIndexChanged += delegate { Reglages.Set("voix_cortex", cortex.SelectedIndex <= 0 ? "" : (string)cortex.SelectedItem); Reglages.Sauver(); };

        Style.Texte(this, Style.E("voix_plus_titre"), 40, 260, 820, 34, 14, FontStyle.Bold, ContentAlignment.MiddleLeft);
        var plus = Style.Texte(this, Style.E("voix_plus_aide"), 40, 296, 600, 70, 11F, FontStyle.Regular, ContentAlignment.MiddleLeft);
        plus.ForeColor = Style.Pale;
        var p = Style.Bouton(this, Style.E("cortex_plus_voix"), 660, 306, 200, 50, Style.Gris);
        // Opens the system speech settings through the ms-settings URI. Failures are ignored.
        p.Click += delegate { try { Process.Start("ms-settings:speech"); } catch (Exception) { } };

        var ok = Style.Bouton(this, Style.E("ok"), 700, 405, 160, 44, Style.Bleu);
        ok.Click += delegate { Close(); };
    }

    string Jarvis { get { return jarvis.SelectedItem as string ?? ""; } }
    /// <summary>
    /// With no explicit choice, the second voice is the first one that differs from the first voice
    /// and does not start with "Hortense". If there is none, it is any other voice, and with a
    /// single voice installed it is that same voice.
    /// </summary>
    string Cortex { get { if (cortex.SelectedIndex > 0) return (string)cortex.SelectedItem; return toutes.FirstOrDefault(delegate (string x) { return x != Jarvis && !x.StartsWith("Hortense"); }) ?? toutes.FirstOrDefault(delegate (string x) { return x != Jarvis; }) ?? Jarvis; } }

    ComboBox Liste(int x, int y, int l)
    {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 13F) };
        c.SetBounds(x, y, l, 36);
        Controls.Add(c);
        return c;
    }

    void RemplirCortex()
    {
        string voulu = Reglages.Get("voix_cortex", "");
        cortex.Items.Clear();
        // Index 0 is always the automatic entry, so the installed voices start at index 1.
        cortex.Items.Add(Style.E("cortex_voix_auto"));
        foreach (string t in toutes) if (t != Jarvis) cortex.Items.Add(t);
        // A stored voice that is missing, or that is now the first voice, gives IndexOf -1, which
        // is clamped to the automatic entry.
        cortex.SelectedIndex = Math.Max(0, cortex.Items.IndexOf(voulu));
    }
}
