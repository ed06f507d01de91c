/*
 * Shows one check box per preference, each starting from its saved value or the default given
 * here, plus a button that creates a shortcut through Lanceur.Raccourci. Nothing is written while
 * boxes are ticked. Every way of closing the window, OK or the title-bar close, runs Appliquer
 * through FormClosing, which sets every key and saves once.
 */
using System.Drawing;
using System.Windows.Forms;

// Les préférences que le launcher sait changer.
internal class FenetreParametres : Form
{
    private readonly CheckBox combat, casque, accueil, reprendre, manuel, direct, majLancement;
    private readonly Label raccourciEtat;

    public FenetreParametres()
    {
        Style.Fenetre(this, Style.E("parametres"), 860, 500);
        // The second argument of Oui is the default used when the key is absent or empty in the
        // settings file.
        combat = Style.Case(this, Style.E("par_combat"), 40, 20, 780, Reglages.Oui("ordres_combat", true));
        accueil = Style.Case(this, Style.E("par_accueil"), 40, 58, 780, Reglages.Oui("fenetre_demarrage", true));
        reprendre = Style.Case(this, Style.E("par_reprendre"), 40, 96, 780, Reglages.Oui("reprendre_partie", false));
        manuel = Style.Case(this, Style.E("par_manuel"), 40, 134, 780, Reglages.Oui("manuel", true));
        casque = Style.Case(this, Style.E("par_casque"), 40, 172, 780, Reglages.Oui("casque", false));
        // The tooltip stays up for 20 seconds, so the longer explanation can be read.
        new ToolTip { AutoPopDelay = 20000, InitialDelay = 300 }.SetToolTip(casque, Style.E("par_casque_aide"));
        direct = Style.Case(this, Style.E("par_direct"), 40, 222, 780, Reglages.Oui("launcher_direct", false));
        var raccourci = Style.Bouton(this, Style.E("par_raccourci"), 40, 262, 420, 44, Style.Bleu);
        raccourciEtat = Style.Texte(this, "", 475, 262, 345, 44, 10.5f, FontStyle.Regular, ContentAlignment.MiddleLeft);
        raccourciEtat.ForeColor = Color.LightGreen;
        raccourci.Click += (s, a) =>
        {   // Un échec, c'est la raison affichée à côté du bouton.
            // Raccourci returns null on success, shown in green with the done text; otherwise it
            // returns a message, shown in orange.
            string loupe = Lanceur.Raccourci();
            raccourciEtat.ForeColor = loupe == null ? Color.LightGreen : Color.Orange;
            raccourciEtat.Text = loupe ?? Style.E("par_raccourci_fait");
        };
        int y = 330;
        this.Height -= 100;
        {
            var ok = Style.Bouton(this, Style.E("ok"), 660, y, 160, 44, Style.Bleu);
            ok.Click += (s, a) => Close();
        }
        // Fermer = enregistrer.
        FormClosing += (s, a) => Appliquer();
    }

    private void Appliquer()
    {
        Reglages.Set("ordres_combat", combat.Checked);
        Reglages.Set("fenetre_demarrage", accueil.Checked);
        Reglages.Set("reprendre_partie", reprendre.Checked);
        Reglages.Set("manuel", manuel.Checked);
        Reglages.Set("casque", casque.Checked);
        Reglages.Set("launcher_direct", direct.Checked);
        if (majLancement != null) Reglages.Set("maj_lancement", majLancement.Checked);
        // A single Sauver writes the file and tells the voice module to reload after all keys are
        // set.
        Reglages.Sauver();
    }
}
