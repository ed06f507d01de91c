/*
 * Shows the chosen language's help section in a read-only scrolling box. Two buttons open web
 * pages in the default browser, and an OK button closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// Le mode d'emploi complet, dans la langue choisie.
internal class FenetreAide : Form
{
    public FenetreAide()
    {
        Style.Fenetre(this, Style.E("mode_emploi"), 900, 720);
        var texte = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Bounds = new Rectangle(25, 20, 850, 600),
            BackColor = Color.FromArgb(28, 40, 52),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 12),
            Text = Textes.Choisie.Aide   // le LF nu fait des carrés : des CRLF
        };
        // Turning every CRLF into LF first and then every LF into CRLF gives uniform Windows line
        // ends without doubling the CR of lines that already had one.
        texte.Text = texte.Text.Replace("\r\n", "\n").Replace("\n", "\r\n");
        Controls.Add(texte);

        // Both link buttons hand their address to the shell and leave the dialog open.
        Style.Bouton(this, Style.E("aide_r2modman"), 25, 640, 300, 50, Style.Gris)
            .Click += (s, a) => Process.Start("https://thunderstore.io/c/dyson-sphere-program/p/ebkr/r2modman/");
        Style.Bouton(this, Style.E("aide_versions"), 340, 640, 300, 50, Style.Gris)
            .Click += (s, a) => Process.Start("https://releases.example/jarvis-dsp/releases");
        var ok = Style.Bouton(this, Style.E("ok"), 715, 640, 160, 50, Style.Bleu);
        ok.Click += (s, a) => Close();
        // À l'ouverture, aucun texte sélectionné et le focus sur le bouton OK.
        Shown += (s, a) => { texte.SelectionStart = 0; texte.SelectionLength = 0; ok.Focus(); };
    }
}
