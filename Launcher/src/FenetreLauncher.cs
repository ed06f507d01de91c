/*
 * Builds the home window: a row of language buttons, then the Play, Configure, Cortex, Voice,
 * Settings and Help buttons, and a status area that Etat fills from the detected installation.
 * Play closes the window only when Lanceur.Jouer reports success, and the other buttons open modal
 * dialogs. Picking another language saves it, notifies the voice engine and reopens the launcher,
 * so the whole window is rebuilt in the new language rather than relabelled.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Speech.Recognition;
using System.Windows.Forms;

/// <summary>Fenêtre d'accueil du lanceur.</summary>
class FenetreLauncher : Form
{
    private readonly Button installer;
    private readonly Label etat;
    private readonly Label nouvelle;

    public FenetreLauncher()
    {
        Style.Fenetre(this, Style.E("titre"), 900, 850);

        // Un bouton par langue, en tête de fenêtre.
        int n = Math.Max(1, Textes.Toutes.Count);
        // Beaucoup de langues : resserrer colonnes et texte pour qu'elles tiennent toutes.
        int ecart = n > 4 ? 10 : 15;
        // Each button is at most 260 pixels wide and the row is centered in the 900 pixel window.
        // For example, 3 languages give buttons 260 wide starting at x 45, and 6 languages give
        // buttons 133 wide starting at x 26.
        int l = Math.Min(260, (850 - (n - 1) * ecart) / n);
        int x = (900 - (n * l + (n - 1) * ecart)) / 2;
        float taille = 22F;
        // Lowers the font one point at a time, from 22 down to no less than 11, until every
        // language name fits within the button width minus 14 pixels; all buttons share the
        // result.
        while (taille > 11F && Textes.Toutes.Any(z => { using (var f = new Font("Segoe UI", taille, FontStyle.Bold))
            return TextRenderer.MeasureText(z.Nom, f).Width > l - 14; }))
            taille--;
        foreach (var s in Textes.Toutes)
        {
            // The current language is found by reference and shown in blue.
            var b = Style.Bouton(this, s.Nom, x, 25, l, 80, ReferenceEquals(s, Textes.Choisie) ? Style.Bleu : Style.Gris);
            b.Font = new Font("Segoe UI", taille, FontStyle.Bold);
            b.Click += delegate { Langue(s); };
            x += l + ecart;
        }
        var jouer = Style.Bouton(this, Style.E("jouer"), 150, 135, 600, 90, Style.Vert);
        jouer.Font = new Font("Segoe UI", 24F, FontStyle.Bold);
        jouer.Click += delegate { if (Lanceur.Jouer(this)) Close(); };

        var modifier = Style.Bouton(this, Style.E("configurer"), 150, 245, 600, 64, Style.Bleu);
        modifier.Click += delegate { Lanceur.Configurer(this); };

        var profil = Installation.Courant();
        // The colour shows whether Cortex was present when the window was built; the click checks
        // the installation again before opening the window.
        bool aCortex = profil != null && profil.Cortex != null;
        var bCortex = Style.Bouton(this, Style.E("cortex"), 150, 325, 600, 64, aCortex ? Style.Orange : Style.Gris);
        bCortex.Click += delegate
        {
            var p = Installation.Courant();
            if (p == null || p.Cortex == null)
            {
                MessageBox.Show(this, Style.E("cortex_absent_r2modman"), Style.E("titre"));
                return;
            }
            using (var f = new FenetreCortex()) f.ShowDialog(this);
        };

        var voix = Style.Bouton(this, Style.E("voix_bouton"), 150, 405, 600, 64, Style.Violet);
        voix.Click += delegate { using (var f = new FenetreVoix()) f.ShowDialog(this); };

        var params_ = Style.Bouton(this, Style.E("parametres"), 150, 485, 600, 64, Style.Gris);
        params_.Click += delegate { using (var f = new FenetreParametres()) f.ShowDialog(this); };

        int y = 565;
        Height -= 80;
        var aide = Style.Bouton(this, Style.E("mode_emploi"), 150, y, 600, 64, Style.Gris);
        aide.Click += delegate { using (var f = new FenetreAide()) f.ShowDialog(this); };

        etat = Style.Texte(this, "", 25, y + 80, 850, 60, 12F, FontStyle.Regular, ContentAlignment.MiddleCenter);
        etat.ForeColor = Style.Pale;
        nouvelle = Style.Texte(this, "", 25, y + 140, 850, 40, 12F, FontStyle.Bold, ContentAlignment.MiddleCenter);
        nouvelle.ForeColor = Color.LightGreen;

        Etat();
        ActiveControl = jouer;
    }

    private void Etat()
    {
        var p = Installation.Courant();
        // The game counts as installed only when a profile exists and reports a Jarvis version.
        bool installe = p != null && p.Jarvis != null;

        if (installer != null)
        {
            installer.Text = Style.E(installe ? "mettre_a_jour" : "installer");
            installer.BackColor = installe ? Style.Gris : Style.Vert;
        }

        // Builds two lines: the launcher version, then either the profile name with its Jarvis
        // version (plus the Cortex version when present) or the not-installed text.
        string texte = Style.E("version").Replace("{version}", VersionJarvis.Voix) + "\n";
        texte += installe
            ? Style.E("installe").Replace("{profil}", p.Nom)
                .Replace("{version}", p.Jarvis + (p.Cortex != null ? " + Cortex " + p.Cortex : ""))
            : Style.E("pas_installe");
        etat.Text = texte;
    }

    /// <summary>Change la langue et relance le lanceur — tout dans la langue choisie.</summary>
    private void Langue(Textes.Langue l)
    {
        // Clicking the current language does nothing, so the launcher is not reopened.
        if (ReferenceEquals(l, Textes.Choisie)) return;
        // Sans reconnaissance vocale dans cette langue, le lanceur ne prendra ses
        // ordres ni là ni ailleurs : on prévient tout de suite, dans la langue visée.
        string culture = l.Culture ?? l.Code;
        bool prise = System.Linq.Enumerable.Any(SpeechRecognitionEngine.InstalledRecognizers(),
            r => r.Culture.Name.Equals(culture, StringComparison.OrdinalIgnoreCase));
        if (!prise)
        {
            // Choisie is swapped only while the message box is open, so the warning is shown in
            // the target language, and it is restored before saving.
            var avant = Textes.Choisie;
            Textes.Choisie = l;
            MessageBox.Show(this, Style.E("langue_absente").Replace("{langue}", l.Nom + " (" + culture + ")"), Style.E("titre"));
            Textes.Choisie = avant;
        }
        // The language is saved even without a recognizer; the warning only informs the user.
        Reglages.Set("langue", l.Code);
        Reglages.Sauver();
        // Passes e.g. "langue en" so the voice side follows the same code.
        Lanceur.DireALaVoix("langue " + l.Code);
        Lanceur.Rouvrir(this);
    }
}
