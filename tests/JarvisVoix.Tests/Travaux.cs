// One test per job of the voice program, each through the program's own entry.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// Each test drives the program through its Main, called here through Banc or started as a separate
/// mono process, and checks the files, requests, sounds and settings it leaves behind.
/// </summary>
public class Travaux
{
    public Travaux() { Assert.NotNull(Banc.Donnees); }

    [Fact]
    public void Manuel_ToutesLesLangues()
    {
        Assert.Equal(0, Banc.Main("--manuel"));
        var page = File.ReadAllText(Banc.Fichier("11 Manuel.html"));
        // One page holds a section for each language, with each language's own command phrases.
        Assert.Contains("<section lang=fr", page);
        Assert.Contains("<section lang=en", page);
        Assert.Contains("fais le point", page);
        Assert.Contains("give me a summary", page);
    }

    [Fact]
    public void Image_DeLaFenetreDeReglage()
    {
        var png = Banc.Fichier("reglage.png");
        // Draws the settings window into a PNG without showing it on screen, and the pixel at
        // (150, 450) must carry the blue of the Start button.
        Assert.Equal(0, Banc.Main("--image", png));
        // Le bouton « Démarrer » (bleu) est dessiné à sa place.
        using (var b = new Bitmap(png))
            Assert.Equal(Color.FromArgb(40, 120, 200).ToArgb(), b.GetPixel(150, 450).ToArgb());
    }

    [Fact]
    public void Reglage_EssaiDuMicroRegleLeSeuil()
    {
        // The threshold is reset first, so the result does not depend on what earlier tests left.
        Reglages.Seuil = 0.6f;
        // La 5e phrase est dite avec deux mots de trop : comprise à 0,60, d'où un seuil de 0,58.
        var dites = new[] { "Jarvis", "Jarvis, fais le point", "Jarvis, état de l'énergie", "Jarvis, parle-moi de Circuit imprimé", "Jarvis, tais-toi donc maintenant" };
        using (var f = new FenetreReglage())
        {
            f.Show();
            Banc.Champ<CheckBox>(f, "auto").Checked = false;
            Banc.Champ<Button>(f, "demarrer").PerformClick();
            var etat = Banc.Champ<Label>(f, "etat");
            string fait = "";
            var fin = DateTime.Now.AddSeconds(60);
            // Form events are pumped by hand because the form lives on this thread; the loop acts
            // only when the status text changes, and it stops once fini is true or after 60
            // seconds.
            while (!Banc.Champ<bool>(f, "fini") && DateTime.Now < fin)
            {
                Application.DoEvents();
                Thread.Sleep(20);
                var e = etat.Text;
                if (e == fait) continue;
                if (e.Contains(JarvisVoix.T("reg_clique"))) Banc.Champ<Button>(f, "suivant").PerformClick();
                else if (e.Contains(JarvisVoix.T("reg_parle"))) Banc.Dire(dites[(int.Parse(e.Split(' ')[0]) - 1) % 5]);
                else continue;
                fait = e;
            }
            Assert.Equal("10 / 10", Banc.Champ<Label>(f, "phrase").Text);
        }
        Assert.Equal(0.58f, Reglages.Seuil);
        Assert.Contains("seuil = 0.58", File.ReadAllText(Banc.Fichier("08 Réglages.txt")));
    }

    [Fact]
    public void Test_ScoreParVoix()
    {
        Assert.Equal(0, Banc.Main("--test"));
        var rapport = File.ReadAllText(Banc.Fichier("JarvisVoix-test.txt"));
        foreach (var voix in Parleur.Voix("fr"))
        {
            var m = Regex.Match(rapport, Regex.Escape(voix) + @" : (\d+)/(\d+) phrases reconnues, 0 faux");
            Assert.True(m.Success, rapport);
            // Integer check for more than 90 percent: 19/20 gives 190 > 180 and passes, while
            // 18/20 gives 180 and fails. The pattern also requires "0 faux".
            Assert.True(int.Parse(m.Groups[1].Value) * 10 > int.Parse(m.Groups[2].Value) * 9, rapport);
        }
    }

    [Fact]
    public void Rejouer_LesOndesEnregistrees()
    {
        var dossier = Banc.Fichier("voix-test");
        Directory.CreateDirectory(dossier);
        // The file name holds the command the wave should be heard as.
        File.WriteAllBytes(Path.Combine(dossier, "1 resume.wav"), Parleur.Synthese("Jarvis, fais le point", "", false));
        // Une onde sans phrase : un enregistrement ordinaire, entendu comme rien.
        var silence = new MemoryStream();
        var w = new BinaryWriter(silence);
        // A standard 44-byte PCM header: the RIFF size is 36 plus the data, mono at 16000 Hz with
        // 16 bits, so the byte rate is 32000 and the block size is 2.
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + 800); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
        // 800 zero bytes make 400 samples, 25 ms of silence.
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(800); w.Write(new byte[800]);
        File.WriteAllBytes(Path.Combine(dossier, "2 bruit.wav"), silence.ToArray());
        Assert.Equal(0, Banc.Main("--rejouer"));
        var rapport = File.ReadAllText(Banc.Fichier("JarvisVoix-test.txt"));
        // The confidence may be printed with either decimal separator, depending on the culture.
        Assert.Matches(@"1 resume -> resume « Jarvis fais le point » 1[.,]00 \(\d", rapport);
        Assert.Contains("2 bruit -> rien", rapport);
    }

    [Fact]
    public void Veille_CommandeDiteEtFinAvecLeJeu()
    {
        Banc.Jeu();
        // The game's replies are scripted by path, and any other path gets a 404.
        Banc.Repondre = c =>
            c.StartsWith("/reglage") ? "REGLAGE|combat=1|reprendre=0|casque=0|muet=0|parlerarret=1|langue=fr\nOrdres de combat : oui"
            : c == "/noms" ? "NOMS\nCircuit imprimé\nLingot de fer"
            : c.StartsWith("/annonces") ? "ANNONCES|0|0|100|Partie 6\n"
            : c == "/lieux" ? "LIEUX\n**Terre Neuve\nProxima"
            : c == "/touches" ? "TOUCHES\n12|ouvrir la carte|M"
            : c.StartsWith("/balises") ? "BALISES\nDépôt nord"
            : c.StartsWith("/objet") ? "OBJET\nCircuit imprimé : 120 par minute, stock 300."
            : null;
        // Sans manuel au démarrage : pas de navigateur lancé par le test.
        Reglages.Manuel = false;
        // Saved to the file so the child process reads it at start.
        Reglages.Sauver();
        var tmp = Directory.CreateDirectory(Banc.Fichier("tmp6")).FullName;
        var jeu = Path.Combine(tmp, "DSPGAME");
        // /bin/sleep copied under the name DSPGAME gives the program a running game process to
        // watch for 120 seconds.
        File.Copy("/bin/sleep", jeu, true);
        var partie = Process.Start(jeu, "120");
        var i = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JarvisVoix.exe") + "\"")
        { UseShellExecute = false, RedirectStandardInput = true };
        // Mono takes its temp path from TMPDIR, so the child writes its waves into tmp, where
        // Ecouter looks; it still shares this data folder and log through donnees.txt.
        i.EnvironmentVariables["TMPDIR"] = tmp;
        using (var voix = Process.Start(i))
            try
            {
                Assert.True(Banc.Attendre(() => Banc.Journal().Contains("objets chargés"), 20), Banc.Journal());
                Assert.True(Banc.Demande("/reglage?langue=fr"));
                // Ecouter is started before the phrase is sent, so the answer's wave is not in its
                // first listing.
                var dites = Task.Run(() => Banc.Ecouter(tmp, d => d.Any(x => x.Contains("120")), 20));
                // The child reads its standard input as heard speech.
                voix.StandardInput.WriteLine("Jarvis, parle-moi de Circuit imprimé");
                voix.StandardInput.Flush();
                Assert.Contains("Circuit imprimé : 120 par minute, stock 300.", dites.Result);
                // The name is sent in UTF-8 percent-encoding, so é becomes %C3%A9.
                Assert.True(Banc.Demande("/objet?nom=Circuit%20imprim%C3%A9"));
                // Killing the game process must make the voice close by itself, with exit code 0
                // and a log line.
                partie.Kill();
                Assert.True(voix.WaitForExit(20000));
                Assert.Equal(0, voix.ExitCode);
                Assert.Contains("Micro coupé, fermeture", Banc.Journal());
            }
            finally
            {
                // Whatever is still running is killed, so a failed assertion leaves no process
                // behind.
                if (!partie.HasExited) partie.Kill();
                if (!voix.HasExited) voix.Kill();
            }
    }

    [Fact]
    public void Annonces_UrgenteDAbordVolLaPlusRecenteSecondairesApresLeCombat()
    {
        Banc.Jeu();
        Reglages.Annonces = true;
        var lignes = new string[0];
        int combat = 1;
        // Only lines numbered above depuis are returned. A request without depuis counts
        // everything as already seen, so the first poll reads nothing old. The header gives the
        // line count, the combat flag, the volume and the game name.
        Banc.Repondre = c =>
        {
            if (!c.StartsWith("/annonces")) return null;
            var m = Regex.Match(c, @"depuis=(\d+)");
            int depuis = m.Success ? int.Parse(m.Groups[1].Value) : lignes.Length;
            return "ANNONCES|" + lignes.Length + "|" + combat + "|100|Partie 7\n"
                 + string.Join("\n", lignes.Where(l => int.Parse(l.Split('|')[0]) > depuis).ToArray());
        };
        // Cleared so the wait below sees only this test's requests.
        lock (Banc.Demandes) Banc.Demandes.Clear();
        // LireAnnonces runs in this process and loops until fermeture is set.
        var annonces = new Thread(() => Banc.Appel("LireAnnonces")) { IsBackground = true };
        annonces.Start();
        Assert.True(Banc.Attendre(() => Banc.Demande("/annonces"), 5));
        // This in-process program writes its waves to the system temp folder, and listening stops
        // at the sentence that starts with "Pendant".
        var dites = Task.Run(() => Banc.Ecouter(Path.GetTempPath(), d => d.Any(x => x.StartsWith("Pendant")), 25));
        // All three arrive at once: the attack (140) must be spoken first, and the ore (20) and
        // the message (187) are held while combat lasts.
        lignes = new[] { "1|20|Terre Neuve|Fer", "2|140|Terre Neuve|vaisseaux=12,temps=95", "3|187|Sirius|distance=3 années-lumière" };
        // Deux annonces de vol pendant que l'urgente parle : seule la plus récente peut être dite.
        Thread.Sleep(1000);
        lignes = lignes.Concat(new[] { "4|110|Proxima|temps=30" }).ToArray();
        Thread.Sleep(1000);
        lignes = lignes.Concat(new[] { "5|125|Véga|temps=20" }).ToArray();
        Thread.Sleep(5000);
        // Combat ends in the game's reply.
        combat = 0;
        Thread.Sleep(1000);
        // Clearing FinCombat ends the combat period kept by the program, so the held announcements
        // can be read without waiting it out.
        Banc.Poser(typeof(JarvisVoix), "FinCombat", DateTime.MinValue);
        var l = dites.Result;
        // Le fil des annonces s'arrête : il remettrait sinon le volume du jeu (100) sous les tests suivants.
        Banc.Poser(typeof(JarvisVoix), "fermeture", true);
        // fermeture is set back to false only after the thread has ended, so later tests can run
        // the program again.
        Assert.True(annonces.Join(10000));
        Banc.Poser(typeof(JarvisVoix), "fermeture", false);
        Assert.Equal("Attaque sur Terre Neuve : 12 vaisseaux, arrivée dans 2 minutes.", l.First());
        Assert.Equal("Pendant le combat : Filon de Fer découvert sur Terre Neuve. Message détecté : Sirius, à 3 années-lumière.", l.Last());
        // Proxima, the older of the two flight announcements, must never be spoken.
        Assert.DoesNotContain(l, x => x.Contains("Proxima"));
    }

    [Fact]
    public void Touches_OrdresUdp()
    {
        // A plain SynchronizationContext has no message loop, so work posted to it runs on the
        // thread pool.
        Banc.Poser(typeof(JarvisVoix), "principal", new SynchronizationContext());
        Assert.True((bool)Banc.Appel("DemarrerOreille"));
        try
        {
            new Thread(o => Banc.Appel("LireTouches", o)) { IsBackground = true }.Start(new ToolStripMenuItem());
            // The starting values are the opposite of what the orders below set, so each change
            // can be seen.
            Reglages.Casque = Reglages.ArretMuet = false;
            Reglages.ParlerArret = true;
            using (var u = new UdpClient())
            {
                Action<string> envoyer = o => { var b = Encoding.ASCII.GetBytes(o); u.Send(b, b.Length, "127.0.0.1", 8771); };
                // LireTouches ouvre son port sur son propre fil : « casque 1 » part jusqu'à ce qu'il soit entendu.
                Assert.True(Banc.Attendre(() => { envoyer("casque 1"); return Reglages.Casque; }, 5));
                // muet 1 sets ArretMuet, parlerarret 0 clears ParlerArret, volume 30 sets the
                // voice volume, and arret puts the program in standby.
                foreach (var o in new[] { "muet 1", "parlerarret 0", "volume 30", "arret" }) envoyer(o);
            }
            Assert.True(Banc.Attendre(() => Banc.Champ<bool>(typeof(JarvisVoix), "enVeille"), 5));
            Assert.True(Reglages.Casque && Reglages.ArretMuet && !Reglages.ParlerArret);
            Assert.Equal(30, Parleur.Volume);
            // The changed settings are saved with oui/non values.
            var f = File.ReadAllText(Banc.Fichier("08 Réglages.txt"));
            Assert.Contains("arret_muet = oui", f);
            Assert.Contains("parler_arret = non", f);
        }
        finally { Banc.Appel("ArreterOreille"); Parleur.Volume = 100; }
    }

    [Fact]
    public void Langue_LeLauncherEnregistrePuisLaVoixSeRelanceDansLaLangue()
    {
        // Le port 8771 du test des touches (Touches_OrdresUdp) est rendu : la voix lancée ici l'écoute.
        Banc.Poser(typeof(JarvisVoix), "fermeture", true);
        // The datagram wakes the LireTouches thread left by Touches_OrdresUdp, which is blocked on
        // its receive, so it sees fermeture and gives port 8771 back; the 500 ms wait gives it
        // time to do so.
        using (var u = new UdpClient()) u.Send(Encoding.ASCII.GetBytes("bip"), 3, "127.0.0.1", 8771);
        Thread.Sleep(500);
        Banc.Poser(typeof(JarvisVoix), "fermeture", false);
        Banc.Jeu();
        Banc.Repondre = c => c.StartsWith("/reglage") ? "REGLAGE|combat=1|reprendre=0|casque=0|muet=0|parlerarret=1|langue=fr" : null;
        Reglages.Manuel = false;
        Reglages.Langue = "fr";
        Reglages.Sauver();
        lock (Banc.Demandes) Banc.Demandes.Clear();
        // The log already holds some fermeture lines; the count lets finally wait for exactly one
        // more.
        int fins = Regex.Matches(Banc.Journal(), "fermeture").Count;
        var tmp = Directory.CreateDirectory(Banc.Fichier("tmp8")).FullName;
        File.Copy("/bin/sleep", Path.Combine(tmp, "DSPGAME"), true);
        var partie = Process.Start(Path.Combine(tmp, "DSPGAME"), "120");
        var i = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JarvisVoix.exe") + "\"")
        { UseShellExecute = false, RedirectStandardInput = true };
        i.EnvironmentVariables["TMPDIR"] = tmp;
        using (var voix = Process.Start(i))
            try
            {
                // The child has started in French.
                Assert.True(Banc.Attendre(() => Banc.Demande("/reglage?langue=fr"), 20), Banc.Journal());
                // Ce que fait la touche « English » du launcher : la langue enregistrée (« relire »), puis « langue en ».
                Reglages.Langue = "en";
                Reglages.Sauver();
                using (var u = new UdpClient())
                    foreach (var o in new[] { "relire", "langue en" }) u.Send(Encoding.ASCII.GetBytes(o), o.Length, "127.0.0.1", 8771);
                // The first process must exit within 15 seconds, and a new one must then ask for
                // settings in English.
                Assert.True(voix.WaitForExit(15000));
                Assert.True(Banc.Attendre(() => Banc.Demande("/reglage?langue=en"), 20), Banc.Journal());
            }
            finally
            {
                partie.Kill();
                if (!voix.HasExited) voix.Kill();
                // Waits up to 10 seconds for one more fermeture in the log, so the next process
                // has ended before the saved language goes back to French.
                Banc.Attendre(() => Regex.Matches(Banc.Journal(), "fermeture").Count > fins, 10);
                Reglages.Langue = "fr";
                Reglages.Sauver();
            }
    }

    [Fact]
    public void Ecouter_DitLeTexteAvecLaVoixEtLaRadio()
    {
        // At full volume the saved wave can match a fresh Synthese byte for byte.
        Parleur.Volume = 100;
        var voix = Parleur.Voix("fr").Last();
        Assert.Equal(0, Banc.Main("--ecouter", voix, "Bonjour, je suis là.", "radio"));
        var onde = new DirectoryInfo(Path.GetTempPath()).GetFiles("jarvis-voix*.wav").Select(x => File.ReadAllBytes(x.FullName))
            .First(x => Banc.Phrase(x) == "Bonjour, je suis là.");
        // The "radio" argument matches the true flag of Synthese.
        Assert.Equal(Parleur.Synthese("Bonjour, je suis là.", voix, true), onde);
    }

    [Fact]
    public void Relance_AttendLaFinDeLAutre()
    {
        var pris = new ManualResetEvent(false);
        new Thread(() =>
        {
            // pris is set only once the named mutex is held, so --relance always finds it taken,
            // and it is released after 1.5 seconds.
            using (var m = new Mutex(true, "JarvisVoixDSP")) { pris.Set(); Thread.Sleep(1500); m.ReleaseMutex(); }
        }).Start();
        pris.WaitOne();
        var debut = DateTime.Now;
        Assert.Equal(0, Banc.Main("--relance"));
        // Main had to wait for the mutex; 1.2 seconds leaves room for timing below the 1.5 seconds
        // it was held.
        Assert.True(DateTime.Now - debut > TimeSpan.FromSeconds(1.2));
    }
}
