/*
 * Builds the help window: a read-only text box whose content comes from one of the Textes.Guides
 * entries, chosen in a language list, and two tab-like buttons that switch between the main help
 * and the Cortex help. A single local lambda, montrer, holds the only state (surCortex), so a
 * language change redisplays whichever tab is on screen. Two more buttons open external pages in
 * the default browser, and OK closes the form.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// La page d'aide du Jarvis / de Cortex.
internal class FenetreAide : Form {
    public FenetreAide() {
        Style.Fenetre(this, Style.E("mode_emploi"), 900, 720);

        var texte = new TextBox {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.FromArgb(28, 40, 52), ForeColor = Color.White,
            Font = new Font("Segoe UI", 12),
        };
        texte.SetBounds(25, 80, 850, 540);
        Controls.Add(texte);

        var jarvis = Style.Bouton(this, "Jarvis", 25, 15, 200, 50, Style.Bleu);
        var cortex = Style.Bouton(this, "Cortex", 240, 15, 200, 50, Style.Gris);
        var langue = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Segoe UI", 13),
        };
        langue.SetBounds(625, 22, 250, 36);
        foreach (var l in Textes.Guides) langue.Items.Add(l.Nom);
        // La langue demandée, sinon celle de Windows, sinon la langue choisie.
        string windows = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var choix = Textes.Guides.FirstOrDefault(x => x.Code == Textes.GuideDemande)
            ?? Textes.Guides.FirstOrDefault(x => x.Code == windows && !Textes.Toutes.Contains(x));
        // If the fallback guide is not in the list, IndexOf gives -1 and Math.Max turns it into 0,
        // the first guide.
        langue.SelectedIndex = Math.Max(0, Textes.Guides.IndexOf(choix ?? Textes.Choisie));
        Controls.Add(langue);

        bool surCortex = false;
        Action<bool> montrer = (bool aCortex) => {
            surCortex = aCortex;
            // Math.Max guards against the -1 index of an empty selection.
            var l = Textes.Guides[Math.Max(0, langue.SelectedIndex)];
            // Line endings are first collapsed to \n and then widened to \r\n, because a multiline
            // TextBox only breaks lines on \r\n. For example, "a\r\nb" becomes "a\nb" and then
            // "a\r\nb", so existing pairs are not doubled.
            texte.Text = (aCortex ? l.AideCortex : l.Aide).Replace("\r\n", "\n").Replace("\n", "\r\n");
            jarvis.BackColor = aCortex ? Style.Gris : Style.Bleu;
            cortex.BackColor = aCortex ? Style.Orange : Style.Gris;
            // Le texte arrive sélectionné à l'ouverture : on le désélectionne.
            texte.SelectionStart = 0;
            texte.SelectionLength = 0;
        };
        jarvis.Click += (s, x) => montrer(false);
        cortex.Click += (s, x) => montrer(true);
        // Re-renders with the stored tab, so switching language keeps Jarvis or Cortex on screen.
        langue.SelectedIndexChanged += (s, x) => montrer(surCortex);
        montrer(false);

        var modman = Style.Bouton(this, Style.E("aide_r2modman"), 25, 640, 300, 50, Style.Gris);
        modman.Click += (s, x) =>
            Lanceur.Ouvrir("https://thunderstore.io/c/dyson-sphere-program/p/ebkr/r2modman/");
        var versions = Style.Bouton(this, Style.E("aide_versions"), 340, 640, 300, 50, Style.Gris);
        versions.Click += (s, x) => Lanceur.Ouvrir(Installation.PageVersions);
        var ok = Style.Bouton(this, Style.E("ok"), 715, 640, 160, 50, Style.Bleu);
        ok.Click += (s, x) => Close();
        Shown += (s, x) => {
            // Le texte arrive sélectionné : on le désélectionne.
            texte.SelectionStart = 0;
            texte.SelectionLength = 0;
            // Gives the OK button the focus instead of the text box.
            ok.Focus();
        };
    }
}
