/*
 * Holds the shared colours and small builders that each create a control, size and style it, add
 * it to the given container and return it, so callers can adjust it or attach events. Fenetre
 * gives every window the same fixed, centered, dark dialog look, and E forwards to Textes.E.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Apparence commune des fenêtres du lanceur.</summary>
static class Style
{
    public static readonly Color Fond = Color.FromArgb(18, 28, 38);
    public static readonly Color Bleu = Color.FromArgb(40, 120, 200);
    public static readonly Color Gris = Color.FromArgb(60, 72, 84);
    public static readonly Color Vert = Color.FromArgb(44, 138, 99);
    public static readonly Color Pale = Color.FromArgb(170, 185, 200);
    public static readonly Color Violet = Color.FromArgb(112, 84, 170);
    public static readonly Color Orange = Color.FromArgb(217, 119, 87);

    /// <summary>
    /// Short alias so window code can write Style.E(...).
    /// </summary>
    public static string E(string k) { return Textes.E(k); }

    public static void Fenetre(Form f, string titre, int largeur, int hauteur)
    {
        f.Text = titre;
        f.Font = new Font("Segoe UI", 13F);
        f.ClientSize = new Size(largeur, hauteur);
        f.StartPosition = FormStartPosition.CenterScreen;
        f.FormBorderStyle = FormBorderStyle.FixedDialog;
        f.MaximizeBox = false;
        f.MinimizeBox = false;
        f.BackColor = Fond;
        f.ForeColor = Color.White;
        // If the icon cannot be extracted, the error is swallowed and the form keeps its default
        // icon.
        try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
    }

    public static Button Bouton(Control dans, string t, int x, int y, int l, int h, Color c)
    {
        var b = new Button();
        b.SetBounds(x, y, l, h);
        b.Text = t;
        b.BackColor = c;
        b.FlatStyle = FlatStyle.Flat;
        // Tall buttons get a larger font: a button 64 or 80 pixels high gets 16 pt, one 44 pixels
        // high gets 12 pt.
        b.Font = new Font("Segoe UI", h > 50 ? 16F : 12F, FontStyle.Bold);
        dans.Controls.Add(b);
        return b;
    }

    public static Label Texte(Control dans, string t, int x, int y, int l, int h, float taille, FontStyle s, ContentAlignment a)
    {
        var lbl = new Label();
        lbl.SetBounds(x, y, l, h);
        lbl.Text = t;
        lbl.Font = new Font("Segoe UI", taille, s);
        lbl.TextAlign = a;
        dans.Controls.Add(lbl);
        return lbl;
    }

    public static CheckBox Case(Control dans, string t, int x, int y, int l, bool coche)
    {
        var c = new CheckBox();
        // The height is fixed at 34 pixels; callers choose only position and width.
        c.SetBounds(x, y, l, 34);
        c.Text = t;
        c.Checked = coche;
        dans.Controls.Add(c);
        return c;
    }

    public static LinkLabel Lien(Control dans, string t, int x, int y, int l, string url)
    {
        var lien = new LinkLabel();
        lien.SetBounds(x, y, l, 30);
        lien.Text = t;
        lien.LinkColor = Color.LightSkyBlue;
        lien.Font = new Font("Segoe UI", 11F);
        // The URL is passed to Process.Start, which in .NET Framework opens it through the shell,
        // usually in the default browser.
        lien.LinkClicked += delegate { System.Diagnostics.Process.Start(url); };
        dans.Controls.Add(lien);
        return lien;
    }

    /// <summary>
    /// Enregistre une fenêtre du lanceur en image PNG.
    /// </summary>
    public static void Photo(Form f, string fichier)
    {
        // The window is shown and pending messages are processed so its controls are painted
        // before the capture; it stays open afterwards.
        f.Show();
        Application.DoEvents();
        using (var image = new Bitmap(f.Width, f.Height))
        {
            // Captures the whole window, border and title bar included, because Width and Height
            // are the outer size.
            f.DrawToBitmap(image, new Rectangle(0, 0, f.Width, f.Height));
            // Mono ne dessine que la fenêtre elle-même : on ajoute ses contrôles, à leur place.
            int bord = (f.Width - f.ClientSize.Width) / 2, haut = f.Height - f.ClientSize.Height - bord;
            if (Type.GetType("Mono.Runtime") != null)
                foreach (Control c in f.Controls) c.DrawToBitmap(image, new Rectangle(c.Left + bord, c.Top + haut, c.Width, c.Height));
            image.Save(fichier);
        }
    }
}
