/*
 * Builds the main panel: one button per embedded language, then play, configure, settings and help
 * buttons, and a status area describing the installed profile. Choosing another language saves it,
 * tells the voice module and has Lanceur.Rouvrir rebuild the window, because each caption is read
 * from Textes only once, in the constructor. Play closes the panel only when Lanceur.Jouer reports
 * true.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Speech.Recognition;
using System.Windows.Forms;

// Le panneau de commande quand on lance le fichier exe.
internal class FenetreLauncher : Form
{
    private readonly Button installer;
    private readonly Label etat, nouvelle;

    public FenetreLauncher()
    {
        Style.Fenetre(this, Style.E("titre"), 900, 690);

        // Language buttons share 850 pixels with 15-pixel gaps and are at most 260 wide; with 4
        // languages each is (850-45)/4 = 201, and with 3 the width is capped at 260.
        int nb = Math.Max(1, Textes.Toutes.Count), l = Math.Min(260, (850 - (nb - 1) * 15) / nb);
        // Centres the row in the 900-pixel window: 3 buttons of 260 plus two gaps take 810, so x
        // starts at 45.
        int x = (900 - (nb * l + (nb - 1) * 15)) / 2;
        foreach (Textes.Langue g in Textes.Toutes)
        {   // Le drapeau n'existe pas sur Windows : le nom de la langue dans sa propre langue.
            Textes.Langue g0 = g;
            // The current language is shown in blue and the others in grey.
            var b = Style.Bouton(this, g.Nom, x, 25, l, 80, g == Textes.Choisie ? Style.Bleu : Style.Gris);
            b.Font = new Font("Segoe UI", 22, FontStyle.Bold);
            b.Click += (s, a) => Langue(g0);
            x += l + 15;
        }
        var jouer = Style.Bouton(this, Style.E("jouer"), 150, 135, 600, 90, Style.Vert);
        jouer.Font = new Font("Segoe UI", 24, FontStyle.Bold);
        jouer.Click += (s, a) => { if (Lanceur.Jouer(this)) Close(); };
        Style.Bouton(this, Style.E("configurer"), 150, 245, 600, 64, Style.Bleu)
            .Click += (s, a) => Lanceur.Configurer(this);
        // The settings dialog is modal and disposed once closed; closing it is what saves the
        // preferences.
        Style.Bouton(this, Style.E("parametres"), 150, 325, 600, 64, Style.Gris)
            .Click += (s, a) => { using (var p = new FenetreParametres()) p.ShowDialog(this); };
        int y = 405;
        Height -= 80;

        Style.Bouton(this, Style.E("mode_emploi"), 150, y, 600, 64, Style.Gris)
            .Click += (s, a) => { using (var h = new FenetreAide()) h.ShowDialog(this); };

        etat = Style.Texte(this, "", 25, y + 80, 850, 60, 12, FontStyle.Regular, ContentAlignment.MiddleCenter);
        etat.ForeColor = Style.Pale;
        nouvelle = Style.Texte(this, "", 25, y + 140, 850, 40, 12, FontStyle.Bold, ContentAlignment.MiddleCenter);
        nouvelle.ForeColor = Color.LightGreen;

        Etat();
        ActiveControl = jouer;
    }

    private void Etat()
    {
        // Le launcher ne sait pas quelle version est la plus récente : il raconte
        // ce qui est là, sans dire ce qu'il faudrait ajouter à l'avenir.
        Installation.Profil p = Installation.Courant();
        // Counts as installed only when a profile exists and its Jarvis field is set.
        bool la = p != null && p.Jarvis != null;
        if (installer != null)
        {
            installer.Text = Style.E(la ? "mettre_a_jour" : "installer");
            installer.BackColor = la ? Style.Gris : Style.Vert;
        }
        // The first line of the status text gives the launcher version; the second gives the
        // profile name with its versions, or the not-installed text.
        string t = Style.E("version").Replace("{version}", "1.2.0") + "\n";
        t += la ? Style.E("installe").Replace("{profil}", p.Nom)
            .Replace("{version}", p.Jarvis + (p.Cortex != null ? " + Cortex " + p.Cortex : ""))
            : Style.E("pas_installe");
        etat.Text = t;
    }

    // Le panneau se reconstruit dans la nouvelle langue.
    private void Langue(Textes.Langue g)
    {
        // Clicking the language already chosen does nothing.
        if (g == Textes.Choisie) return;
        string culture = g.Culture ?? g.Code;
        // Recognizer cultures are compared by name ignoring case, so fr-fr matches fr-FR; when
        // none matches, the player is warned but the language still changes.
        if (!SpeechRecognitionEngine.InstalledRecognizers()
            .Any(r => r.Culture.Name.Equals(culture, StringComparison.OrdinalIgnoreCase)))
        {
            Textes.Langue avant = Textes.Choisie;   // le message dans LA langue demandée
            Textes.Choisie = g;
            MessageBox.Show(this, Style.E("langue_absente").Replace("{langue}", g.Nom + " (" + culture + ")"),
                Style.E("titre"));
            Textes.Choisie = avant;
        }
        // Sauver sends relire to the voice module before the langue message goes out, and only
        // then is the panel rebuilt in the new language.
        Reglages.Set("langue", g.Code);
        Reglages.Sauver();
        Lanceur.DireALaVoix("langue " + g.Code);
        Lanceur.Rouvrir(this);
    }
}
