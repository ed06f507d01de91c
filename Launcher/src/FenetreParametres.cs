/*
 * Shows the settings as checkboxes read from Reglages with their defaults, and writes them all
 * back when the window closes. Saving is tied to FormClosing, so closing with the title bar saves
 * just as OK does.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>Fenêtre des réglages.</summary>
class FenetreParametres : Form
{
    private readonly CheckBox combat, accueil, reprendre, manuel, casque, direct, majLancement;
    private readonly Label raccourciEtat;

    public FenetreParametres()
    {
        Style.Fenetre(this, Style.E("parametres"), 860, 500);

        combat = Style.Case(this, Style.E("par_combat"), 40, 20, 780, Reglages.Oui("ordres_combat", true));
        accueil = Style.Case(this, Style.E("par_accueil"), 40, 58, 780, Reglages.Oui("fenetre_demarrage", true));
        reprendre = Style.Case(this, Style.E("par_reprendre"), 40, 96, 780, Reglages.Oui("reprendre_partie", false));
        manuel = Style.Case(this, Style.E("par_manuel"), 40, 134, 780, Reglages.Oui("manuel", true));
        casque = Style.Case(this, Style.E("par_casque"), 40, 172, 780, Reglages.Oui("casque", false));
        // Explains the headset option on hover and stays up for 20 seconds.
        new ToolTip { AutoPopDelay = 20000, InitialDelay = 300 }.SetToolTip(casque, Style.E("par_casque_aide"));
        direct = Style.Case(this, Style.E("par_direct"), 40, 222, 780, Reglages.Oui("launcher_direct", false));
        var raccourcibtn = Style.Bouton(this, Style.E("par_raccourci"), 40, 262, 420, 44, Style.Bleu);
        raccourciEtat = Style.Texte(this, "", 475, 262, 345, 44,
            10.5F, FontStyle.Regular, ContentAlignment.MiddleLeft);
        raccourciEtat.ForeColor = Color.LightGreen;
        raccourcibtn.Click += delegate
        {
            // Raccourci returns null on success and a message otherwise; the message is shown in
            // orange in place of the success text.
            string echec = Lanceur.Raccourci();
            raccourciEtat.ForeColor = echec == null ? Color.LightGreen : Color.Orange;
            raccourciEtat.Text = echec ?? Style.E("par_raccourci_fait");
        };

        int y = 330;
        Height -= 100;
        var ok = Style.Bouton(this, Style.E("ok"), 660, y, 160, 44, Style.Bleu);
        ok.Click += delegate { Close(); };

        // Every way of closing the window passes through here, so there is no way to cancel.
        FormClosing += delegate { Appliquer(); };
    }

    private void Appliquer()
    {
        Reglages.Set("ordres_combat", combat.Checked);
        Reglages.Set("fenetre_demarrage", accueil.Checked);
        Reglages.Set("reprendre_partie", reprendre.Checked);
        Reglages.Set("manuel", manuel.Checked);
        Reglages.Set("casque", casque.Checked);
        Reglages.Set("launcher_direct", direct.Checked);
        // La case peut ne pas exister.
        if (majLancement != null) Reglages.Set("maj_lancement", majLancement.Checked);
        // Writes all the settings at once, which also asks the voice engine to reread the file.
        Reglages.Sauver();
    }
}
