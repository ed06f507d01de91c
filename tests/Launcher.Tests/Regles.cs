// Les règles sur lesquelles reposent les travaux : réglages, versions et profil, jeu, textes.
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class Regles : Bac
{
    [Fact]
    public void Reglages_garde_commentaires_et_clefs_inconnues()
    {
        // The settings file mixes a comment line, a value padded with spaces, an empty value, a
        // line with no key and a capitalised "Oui". Every one of these lines must survive a save
        // unchanged.
        string fichier = Ecrire(Path.Combine(Lanceur.Donnees, "08 Réglages.txt"), "# nom = Commentaire\nautre = 1\n nom = Ana \nvide =\n=x\nmuet = Oui\n");
        // Reading trims the spaces around the value, so " nom = Ana " gives "Ana".
        Assert.Equal("Ana", Reglages.Get("nom", "Jarvis"));
        // An empty value counts as absent, so "vide =" returns the default "d".
        Assert.Equal("d", Reglages.Get("vide", "d"));
        // The test expects "Oui" with a capital letter to read as false, even though the default
        // passed in is true.
        Assert.False(Reglages.Oui("muet", true));
        Reglages.Set("nom", "Bob");
        Reglages.Set("casque", true);
        Reglages.Sauver();
        // Saving rewrites the "nom" line where it stands and keeps the other lines as they were
        // read. The new key is appended at the end, and the boolean true is written as "oui".
        Assert.Equal(new[] { "# nom = Commentaire", "autre = 1", "nom = Bob", "vide =", "=x", "muet = Oui", "casque = oui" }, File.ReadAllLines(fichier));
        Assert.True(Reglages.Oui("casque", false));
    }

    [Fact]
    public void Versions_du_manifeste_ou_de_l_assemblage_et_profil_courant()
    {
        string a = Profil("A", null);
        Ecrire(Path.Combine(a, "BepInEx", "plugins", "JarvisDSP.dll"), "sans version");
        string b = Profil("B", null);
        // This plugin sits one folder deeper than in profile A, and its bytes must still yield
        // version 1.2.5.
        Ecrire(Path.Combine(b, "BepInEx", "plugins", "x", "JarvisDSP.dll"), "\u0001\u0000\u0013galmetor.dsp.jarvis\u0006Jarvis\u00051.2.5\u0000");
        Profil("C", null);
        Profil("D", "1.3.0", "1.1.0");
        // A folder with no BepInEx, placed beside the profiles, must not appear in the list.
        Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(b), "E-sans-BepInEx"));
        var p = Installation.Profils();
        Assert.Equal(new[] { "A", "B", "C", "D" }, p.Select(x => x.Nom));
        // A gives "?" because its plugin exists but shows no version. C gives null because it has
        // no plugin at all.
        Assert.Equal(new[] { "?", "1.2.5", null, "1.3.0" }, p.Select(x => x.Jarvis));
        Assert.Equal("1.1.0", p[3].Cortex);
        Assert.Equal("D   (Jarvis 1.3.0 + Cortex 1.1.0)", p[3].ToString());
        // The test expects A, the first profile, as the current one.
        Assert.Equal("A", Installation.Courant().Nom);
    }

    [Fact]
    public void DossierJeu_suit_les_bibliotheques_et_le_manifeste()
    {
        // A Steam path that leads to a missing folder makes DossierJeu return null.
        Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", Path.Combine(Monde, "rien"));
        Assert.Null(Lanceur.DossierJeu());
        string jeu = Steam();
        // Backslashes are turned into slashes because the returned path may use either separator.
        Assert.Equal(jeu, Lanceur.DossierJeu().Replace('\\', '/'));
        File.Delete(Path.Combine(jeu, "DSPGAME.exe"));
        // Without DSPGAME.exe the folder no longer counts as the game, even though it still
        // exists.
        Assert.Null(Lanceur.DossierJeu());
        // The second install built by Steam(false) is then the one found.
        Assert.Equal(Steam(false), Lanceur.DossierJeu().Replace('\\', '/'));
    }

    [Fact]
    public void Textes_lit_les_ressources_et_retombe_sur_le_francais_puis_la_clef()
    {
        // The languages are listed in the order en, fr.
        Assert.Equal(new[] { "en", "fr" }, Textes.Toutes.Select(l => l.Code));
        var fr = Textes.Toutes[1];
        Assert.Equal(new[] { "fr-FR", "Français" }, new[] { fr.Culture, fr.Nom });
        Assert.StartsWith("Jarvis s'installe", fr.Aide);
        Assert.StartsWith("Cortex est un mentor", fr.AideCortex);
        Ecrire(Path.Combine(Lanceur.Donnees, "08 Réglages.txt"), "nom = Ana\n");
        // This key is added to the French table only, and it holds the {nom} placeholder.
        fr.T["seul_fr"] = "Salut {nom}";
        Textes.Choisir("en");
        try
        {
            Assert.Equal("Play", Textes.E("jouer"));
            // English lacks the key, so the French text is used, and {nom} is filled from the
            // settings file written above.
            Assert.Equal("Salut Ana", Textes.E("seul_fr"));
            // A key missing from every language comes back unchanged.
            Assert.Equal("inconnue", Textes.E("inconnue"));
        }
        finally { fr.T.Remove("seul_fr"); }
        // An unknown language code leaves French as the chosen language.
        Textes.Choisir("xx");
        Assert.Same(fr, Textes.Choisie);
    }
}
