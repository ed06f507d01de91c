// Une épreuve par travail du launcher, par le code que le programme lui-même appelle.
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class Travaux : Bac
{
    /// <summary>
    /// Reads the raw file so the exact text written to disk can be compared.
    /// </summary>
    static string Reglages_() { return File.ReadAllText(Path.Combine(Lanceur.Donnees, "08 Réglages.txt")); }

    [Fact]
    public void Accueil_montre_l_etat_et_une_touche_par_langue()
    {
        Profil("Jarvis", "1.3.0", "1.1.0");
        using (var f = new FenetreLauncher())
        {
            // The header label puts the launcher version on one line and the profile with its mod
            // versions on the next.
            Assert.Contains(f.Controls.OfType<Label>(), l => l.Text == "Launcher 1.3.0\nProfil « Jarvis » : Jarvis 1.3.0 + Cortex 1.1.0");
            // Language buttons are picked out by a text equal to a language name.
            var langues = f.Controls.OfType<Button>().Where(b => Textes.Toutes.Any(l => l.Nom == b.Text)).ToList();
            Assert.Equal(new[] { "English", "Français" }, langues.Select(b => b.Text));
            // The French button is drawn blue, which marks it as the chosen language.
            Assert.Equal(Style.Bleu, langues[1].BackColor);
        }
    }

    [Fact]
    public void Jouer_copie_le_chargeur_absent_et_lance_Steam()
    {
        string profil = Profil("Jarvis", "1.3.0");
        // The profile holds both the loader proxy and its own config, while the game folder
        // already has a config.
        Ecrire(Path.Combine(profil, "winhttp.dll"), "proxy");
        Ecrire(Path.Combine(profil, "doorstop_config.ini"), "profil");
        string jeu = Steam();
        Ecrire(Path.Combine(jeu, "doorstop_config.ini"), "jeu");
        // Jouer copies only the file missing from the game. The game's existing
        // doorstop_config.ini keeps its content "jeu".
        Assert.True(Lanceur.Jouer(null));
        Assert.Equal("proxy", File.ReadAllText(Path.Combine(jeu, "winhttp.dll")));
        Assert.Equal("jeu", File.ReadAllText(Path.Combine(jeu, "doorstop_config.ini")));
        Assert.True(File.Exists(Path.Combine(Lanceur.Donnees, "Lancé par le launcher.txt")));
        string lance = Path.Combine(jeu, "lance.txt");
        // The game starts asynchronously, so the test waits up to 100 × 100 ms = 10 s for the fake
        // game to write its command line.
        for (int i = 0; i < 100 && !File.Exists(lance); i++) System.Threading.Thread.Sleep(100);
        // The command line must point doorstop at the preloader inside the chosen profile.
        Assert.Equal("DSPGAME.exe --doorstop-enable true --doorstop-target " + profil + "/BepInEx/core/BepInEx.Preloader.dll", File.ReadAllText(lance).Replace('\\', '/'));
    }

    [Fact]
    public void Configurer_previent_la_voix_qui_tourne()
    {
        // Un processus que les autres voient sous le nom JarvisVoix.
        string voix = Path.Combine(Monde, "JarvisVoix");
        // A copy of sleep named JarvisVoix makes a process with that name show up in the process
        // list.
        Process.Start("cp", "/bin/sleep \"" + voix + "\"").WaitForExit();
        using (var p = Process.Start(new ProcessStartInfo(voix, "30") { UseShellExecute = false }))
            try
            {
                // Sous Mono, l'enfant garde un moment le nom de Mono avant son exec.
                for (int i = 0; i < 50 && Process.GetProcessesByName("JarvisVoix").Length == 0; i++) System.Threading.Thread.Sleep(100);
                // With that process running, the test expects the message "configurer|" to be
                // sent.
                Assert.Equal("configurer|", Entendu(() => Lanceur.Configurer(null)));
            }
            finally { p.Kill(); }
    }

    [Fact]
    public void Parametres_enregistre_les_six_reglages_et_previent_la_voix()
    {
        // Closing the window saves the settings and sends "relire|".
        Assert.Equal("relire|", Entendu(() =>
        {
            using (var f = new FenetreParametres())
            {
                f.Show();
                // Only the direct-launch box is changed. The other five keys must still be written
                // with their default values.
                f.Controls.OfType<CheckBox>().First(c => c.Text == Style.E("par_direct")).Checked = true;
                f.Close();
            }
        }));
        // Line endings are normalised so the comparison holds whether the file uses CRLF or LF.
        Assert.Equal("ordres_combat = oui\nfenetre_demarrage = oui\nreprendre_partie = non\nmanuel = oui\ncasque = non\nlauncher_direct = oui\n",
            Reglages_().Replace("\r\n", "\n"));
    }

    [Fact]
    public void Mode_d_emploi_suit_l_onglet_et_la_langue_du_guide()
    {
        using (var f = new FenetreAide())
        {
            f.Show();
            var texte = f.Controls.OfType<TextBox>().Single();
            // The window opens on the Jarvis tab with the French guide.
            Assert.StartsWith("Jarvis s'installe", texte.Text);
            f.Controls.OfType<Button>().First(b => b.Text == "Cortex").PerformClick();
            // Choosing English while on the Cortex tab must switch the text to the English Cortex
            // guide.
            f.Controls.OfType<ComboBox>().Single().SelectedIndex = Textes.Guides.FindIndex(l => l.Code == "en");
            Assert.StartsWith("Cortex is a mentor", texte.Text);
            string ouvert = Path.Combine(Monde, "ouvert.txt");
            // A fake xdg-open writes its arguments to a file, so the page that gets opened can be
            // checked.
            Programme("xdg-open", "printf %s \"$*\" > \"" + ouvert + "\"");
            f.Controls.OfType<Button>().First(b => b.Text == Style.E("aide_versions")).PerformClick();
            // Opening happens in another process, so the test polls for up to 5 s.
            for (int i = 0; i < 50 && !File.Exists(ouvert); i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(Installation.PageVersions, File.ReadAllText(ouvert));
        }
    }

    [Fact]
    public void Voix_liste_les_voix_du_registre_et_retient_le_choix()
    {
        // Each entry is "name|code", and the code is stored in the registry with the suffix ";0".
        foreach (var v in new[] { "Microsoft Paul|40C", "Microsoft Hortense|40C", "Microsoft Zira|409" })
            using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Speech_OneCore\Voices\Tokens\" + v.Split('|')[0] + @"\Attributes"))
            {
                k.SetValue("Name", v.Split('|')[0]);
                k.SetValue("Language", v.Split('|')[1] + ";0");
            }
        using (var f = new FenetreVoix())
        {
            var jarvis = f.Controls.OfType<ComboBox>().First();
            // Only the two 40C voices are listed, sorted by name and without the "Microsoft "
            // prefix.
            Assert.Equal(new[] { "Hortense", "Paul" }, jarvis.Items.Cast<string>());
            jarvis.SelectedIndex = 1;
        }
        // The choice is already saved once the window is disposed, with no explicit save.
        Assert.Equal("Paul", Reglages.Get("voix", ""));
    }

    [Fact]
    public void Cortex_montre_l_etat_copie_la_phrase_et_retient_l_IA()
    {
        Profil("Jarvis", "1.3.0", "1.1.0");
        // A program named codex.cmd is created so that Cortex can detect that AI.
        Programme("codex.cmd", "");
        using (var f = new FenetreCortex())
        {
            f.Show();
            // Each state line starts with ✓ when the condition is met and ✗ when it is not.
            Assert.Contains("✓  " + Style.E("cortex_etat_mod").Replace("{version}", "1.1.0"), f.Controls.OfType<Label>().Select(l => l.Text));
            Assert.Contains("✗  " + Style.E("cortex_etat_jeu_non"), f.Controls.OfType<Label>().Select(l => l.Text));
            // Index 1 selects Codex, and the AI state line must then show ✓.
            f.Controls.OfType<ComboBox>().Single().SelectedIndex = 1;
            Assert.Contains("✓  " + Style.E("cortex_etat_ia").Replace("{ia}", "ChatGPT (OpenAI) — Codex"), f.Controls.OfType<Label>().Select(l => l.Text));
            var copier = f.Controls.OfType<Button>().First(b => b.Text == Style.E("cortex_copier_phrase"));
            copier.PerformClick();
            // After copying, the button text changes to confirm the copy.
            Assert.Equal(Style.E("cortex_copie"), copier.Text);
        }
        // The chosen AI is stored under the short code "codex".
        Assert.Equal("codex", Reglages.Get("ia_cortex", ""));
    }

    [Fact]
    public void Image_rend_la_fenetre_demandee_dans_la_langue_demandee()
    {
        string png = Path.Combine(Monde, "p.png");
        // Main is private and static, so it is called by reflection with the arguments that render
        // the settings window in English to a PNG.
        typeof(Lanceur).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--image", png, "parametres", "en" } });
        Assert.Equal("en", Textes.Choisie.Code);
        // GuideDemande is cleared after the Main call.
        Textes.GuideDemande = "";
        using (var b = new Bitmap(png))
        {
            // Le bouton OK (660, 330 dans la fenêtre de 860 x 400) est bien dessiné.
            int bord = (b.Width - 860) / 2, haut = b.Height - 400 - bord;
            // The image also contains the window frame, taken as equal on the left, right and
            // bottom. For example, a width of 876 gives bord = 8. The 8-pixel offset lands inside
            // the OK button rather than on its edge.
            Assert.Equal(Style.Bleu.ToArgb(), b.GetPixel(660 + bord + 8, 330 + haut + 8).ToArgb());
        }
    }
}
