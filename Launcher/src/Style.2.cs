/*
 * Gives every window the same dark, fixed-size dialog look and places its controls at absolute
 * pixel positions. Each helper creates a control, adds it to the given parent and returns it, so
 * the caller can change its font or attach a Click handler. E only forwards to Textes.E, so window
 * code can use one short prefix.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

// L'habillage commun, pour que les fenêtres se ressemblent.
internal static class Style
{
    public static readonly Color Fond = Color.FromArgb(18, 28, 38);
    public static readonly Color Bleu = Color.FromArgb(40, 120, 200);
    public static readonly Color Gris = Color.FromArgb(60, 72, 84);
    public static readonly Color Vert = Color.FromArgb(44, 138, 99);
    public static readonly Color Pale = Color.FromArgb(170, 185, 200);

    public static string E(string k) => Textes.E(k);

    public static void Fenetre(Form f, string titre, int largeur, int hauteur)
    {
        f.Text = titre;
        f.Font = new Font("Segoe UI", 13);
        f.ClientSize = new Size(largeur, hauteur);
        f.StartPosition = FormStartPosition.CenterScreen;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.BackColor = Fond;
        f.ForeColor = Color.White;
        // The icon is taken from the executable; any failure keeps the default icon and the window
        // still opens.
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch (Exception) { }
    }

    /// <summary>
    /// Buttons taller than 50 pixels get a 16-point bold font and smaller ones a 12-point font;
    /// callers may replace it afterwards, as the launcher does for its big buttons.
    /// </summary>
    public static Button Bouton(Control dans, string t, int x, int y, int l, int h, Color c)
    {
        var b = new Button { Bounds = new Rectangle(x, y, l, h), Text = t, BackColor = c,
            FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", h > 50 ? 16 : 12, FontStyle.Bold) };
        dans.Controls.Add(b);
        return b;
    }

    public static Label Texte(Control dans, string t, int x, int y, int l, int h,
        float taille, FontStyle s, ContentAlignment a)
    {
        var lab = new Label { Bounds = new Rectangle(x, y, l, h), Text = t,
            Font = new Font("Segoe UI", taille, s), TextAlign = a };
        dans.Controls.Add(lab);
        return lab;
    }

    public static CheckBox Case(Control dans, string t, int x, int y, int l, bool coche)
    {
        var c = new CheckBox { Bounds = new Rectangle(x, y, l, 34), Text = t, Checked = coche };
        dans.Controls.Add(c);
        return c;
    }

    public static LinkLabel Lien(Control dans, string t, int x, int y, int l, string url)
    {
        var lien = new LinkLabel { Bounds = new Rectangle(x, y, l, 30), Text = t,
            LinkColor = Color.LightSkyBlue, Font = new Font("Segoe UI", 11) };
        // Process.Start with a URL hands it to the shell, which opens the default browser.
        lien.LinkClicked += (s, e) => Process.Start(url);
        dans.Controls.Add(lien);
        return lien;
    }

    // Pour les captures : montre la fenêtre et la photographie.
    public static void Photo(Form f, string fichier)
    {
        f.Show();
        // DoEvents lets the newly shown window paint before DrawToBitmap copies it; because the
        // outer window size is used, the border and title bar are included.
        Application.DoEvents();
        using (var img = new Bitmap(f.Width, f.Height))
        {
            f.DrawToBitmap(img, new Rectangle(0, 0, f.Width, f.Height));
            img.Save(fichier);
        }
    }
}
