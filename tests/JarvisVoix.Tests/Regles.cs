// The rules the jobs rest on: settings exchanged with the game, thresholds, fixed names, replies
// made speakable, the phrase files, the settings file, announcement sentences, and what the
// recogniser hears of the grammars the program builds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Threading.Tasks;
using Xunit;

/// <summary>
/// These tests set the static Reglages values they depend on, because every test shares one process
/// and one data folder.
/// </summary>
public class Regles
{
    public Regles() { Assert.NotNull(Banc.Donnees); }

    /// <summary>
    /// The settings file in the data folder that GarderReglage and Reglages.Sauver write.
    /// </summary>
    static string Reglages8 { get { return Banc.Fichier("08 Réglages.txt"); } }

    [Fact]
    public void GarderReglage_PremiereLigneSeulementEtSauveSiChange()
    {
        Reglages.Combat = true; Reglages.Casque = false; Reglages.Reprendre = false;
        File.Delete(Reglages8);
        // Only the first line is read: "reprendre=1" on the second line is ignored, and
        // "reprendre=x" leaves Reprendre false, while combat and casque take the new values and
        // the file is written.
        Banc.Appel("GarderReglage", "REGLAGE|combat=0|casque=1|reprendre=x\nreprendre=1");
        Assert.False(Reglages.Combat);
        Assert.True(Reglages.Casque);
        Assert.False(Reglages.Reprendre);
        Assert.True(File.Exists(Reglages8));
        File.Delete(Reglages8);
        // Values equal to the current ones do not write the file again, and a reply that starts
        // with ERREUR changes nothing.
        Banc.Appel("GarderReglage", "REGLAGE|combat=0|casque=1");
        Banc.Appel("GarderReglage", "ERREUR|combat=1");
        Assert.False(File.Exists(Reglages8));
        Assert.False(Reglages.Combat);
    }

    [Fact]
    public void SeuilPour_HorsCombatEtEnCombat()
    {
        Reglages.Seuil = 0.6f;
        // With FinCombat in the past there is no combat. From a base of 0.6, flotte_proche rises
        // to 0.65, stop and appel fall to 0.47 and 0.5, and other commands keep the base.
        Banc.Poser(typeof(JarvisVoix), "FinCombat", DateTime.MinValue);
        Assert.Equal(0.65, JarvisVoix.SeuilPour("flotte_proche"), 3);
        Assert.Equal(0.47, JarvisVoix.SeuilPour("stop"), 3);
        Assert.Equal(0.5, JarvisVoix.SeuilPour("appel"), 3);
        Assert.Equal(0.6, JarvisVoix.SeuilPour("menace"), 3);
        Assert.Equal(0.6, JarvisVoix.SeuilPour("flotte_lancer"), 3);
        // With FinCombat a minute ahead, menace rises to 0.8 and flotte_lancer falls to 0.53,
        // while resume and stop keep their values from outside combat.
        Banc.Poser(typeof(JarvisVoix), "FinCombat", DateTime.Now.AddMinutes(1));
        Assert.Equal(0.8, JarvisVoix.SeuilPour("menace"), 3);
        Assert.Equal(0.53, JarvisVoix.SeuilPour("flotte_lancer"), 3);
        Assert.Equal(0.6, JarvisVoix.SeuilPour("resume"), 3);
        Assert.Equal(0.47, JarvisVoix.SeuilPour("stop"), 3);
        // Resetting FinCombat keeps later tests out of combat.
        Banc.Poser(typeof(JarvisVoix), "FinCombat", DateTime.MinValue);
    }

    [Fact]
    public void NomsFixes_IntervallesDeNombres()
    {
        // The program's own dictionary is changed in place, and the key is removed in finally so
        // other tests never see it.
        var textes = Banc.Champ<Dictionary<string, string>>(typeof(JarvisVoix), "Textes");
        textes["noms_essai"] = "1-3; 5-4; la plus dangereuse|pire; Alpha 2-3";
        try
        {
            // "1-3" expands to 1, 2 and 3, while the descending "5-4" gives nothing. Entries with
            // words are kept as written, including "Alpha 2-3" and the "|" alternative.
            Assert.Equal(new[] { "1", "2", "3", "la plus dangereuse|pire", "Alpha 2-3" }, (string[])Banc.Appel("NomsFixes", "essai"));
        }
        finally { textes.Remove("noms_essai"); }
    }

    [Fact]
    public void PourLecture_LignesGardeesEtLues()
    {
        var r = "TITRE\nPremière ligne 12 /min\n    détail\n(+ 3 autres)\n\n- Deuxième ligne ALPHA BCD\nTroisième";
        // With two lines kept, the first line TITRE, the indented detail, "(+ 3 autres)" and the
        // blank line are not read. The leading "- " is dropped, "/min" is read as "par minute" and
        // ALPHA becomes Alpha, while BCD stays. Lines are joined with ". ", and Troisième falls
        // beyond the limit.
        Assert.Equal("Première ligne 12 par minute. Deuxième ligne Alpha BCD", Banc.Appel("PourLecture", r, 2));
        Assert.Equal("Aucune partie en cours.", Banc.Appel("PourLecture", "Aucune partie en cours.", 3));
    }

    [Fact]
    public void Phrases_SectionsEtFormats()
    {
        var f = Path.Combine(Banc.Fichier("Langues"), "qc", "Phrases.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllLines(f, new[] {
            "# commentaire", "[reglages]", "langue = fr-CA", "[textes]", "a = 1", "a = 2 = deux",
            "[lecture]", "[ab]+ => [c]", "[manuel]", "theme = T", "x = 1", "x = 2",
            "[commandes]", "c = a/b | 3 | x; ; y" });
        // The code comes from the folder name "qc". The full language name "Français" comes from
        // the fr-CA setting.
        var p = new Phrases(f);
        Assert.Equal("qc", p.Code);
        Assert.Equal("fr-CA", p.Langue);
        Assert.Equal("Français", p.Nom);
        // A repeated key keeps its last value, and only the first "=" separates the key from the
        // value.
        Assert.Equal("2 = deux", p.Textes["a"]);
        // The Lecture key is a Regex: on "xaby", [ab]+ matches "ab", which is replaced by the
        // literal "[c]", giving "x[c]y".
        Assert.Equal("x[c]y", p.Lecture.Single().Key.Replace("xaby", p.Lecture.Single().Value));
        // Manuel keeps every pair in file order, including a repeated key.
        Assert.Equal(new[] { "theme=T", "x=1", "x=2" }, p.Manuel.Select(m => m.Key + "=" + m.Value));
        var c = p.Commandes["c"];
        Assert.Equal("a/b", c.Chemin);
        Assert.Equal(3, c.Lignes);
        // "a/b | 3 | x; ; y" gives the path, the number of lines, and the phrases split on ";"
        // with the empty one dropped.
        Assert.Equal(new[] { "x", "y" }, c.Phrases);
    }

    [Fact]
    public void Reglages_ChargerPuisSauverGardeLesClesInconnues()
    {
        Reglages.Nom = "Jarvis";
        File.WriteAllLines(Reglages8, new[] { "# vieux commentaire", "nom = ", "voix = ", "seuil = 0.7", "cle_inconnue = 42", "casque = oui" });
        Reglages.Charger();
        // An empty name keeps the current "Jarvis", while an empty voice is taken as "". "oui"
        // reads as true.
        Assert.Equal("Jarvis", Reglages.Nom);
        Assert.Equal("", Reglages.Voix);
        Assert.Equal(0.7f, Reglages.Seuil);
        Assert.True(Reglages.Casque);
        Reglages.Sauver();
        var l = File.ReadAllLines(Reglages8);
        // Sauver keeps keys it does not know, writes the threshold with two decimals and drops old
        // comment lines.
        Assert.Single(l, "cle_inconnue = 42");
        Assert.Single(l, "voix = ");
        Assert.Single(l, "seuil = 0.70");
        Assert.DoesNotContain("# vieux commentaire", l);
        // The threshold goes back to the 0.6 that other tests expect.
        Reglages.Seuil = 0.6f;
    }

    [Fact]
    public void PhraseAnnonce_LieuNomValeursEtDurees()
    {
        Assert.Equal("Filon de minerai découvert.", Banc.Appel("PhraseAnnonce", "1|20||"));
        Assert.Equal("Carburant bas : 45 secondes d'autonomie.", Banc.Appel("PhraseAnnonce", "2|131||temps=45"));
        // Durations are spoken in minutes: temps=125 gives "2 minutes", and arrets and recharge
        // add the stops.
        Assert.Equal("Vers Proxima : 2 minutes, avec 2 arrêts de 30 secondes pour recharger.",
                     Banc.Appel("PhraseAnnonce", "3|111|Proxima|temps=125,arrets=2,recharge=30"));
        // An unknown code gives null, and so does a line with only three fields.
        Assert.Null(Banc.Appel("PhraseAnnonce", "4|999||"));
        Assert.Null(Banc.Appel("PhraseAnnonce", "5|20|Proxima"));
    }

    [Fact]
    public void Oreille_ReveilNomsEtSuites()
    {
        using (var o = JarvisVoix.NouvelleOreille())
        {
            var lieux = new List<string> { "Sirius 3-2", "Proxima" };
            // AvecCourts adds short forms, so "Sirius" alone is recognised and brings back the
            // full name "Sirius 3-2" as the nom value.
            o.LoadGrammar(JarvisVoix.GrammaireNoms("itineraire", (List<string>)Banc.Appel("AvecCourts", lieux, lieux), true));
            Func<string, RecognitionResult> entendre = phrase =>
            {
                // The phrase is synthesised to wave bytes and fed to the recogniser, so no
                // microphone is needed.
                using (var flux = new MemoryStream(Parleur.Synthese(phrase, "", false)))
                {
                    o.SetInputToWaveStream(flux);
                    return o.Recognize();
                }
            };
            var r = entendre("Jarvis, cap sur Sirius");
            Assert.Equal("itineraire", r.Grammar.Name);
            Assert.Equal("Sirius 3-2", r.Semantics["nom"].Value);
            // Sans le nom, la phrase n'est prise que dans une fenêtre d'écoute.
            r = entendre("fais le point");
            Assert.True(r == null || r.Grammar.Name != "resume" || r.Confidence < JarvisVoix.SeuilPour("resume"));
            // Suites(true) opens the listening window, and Suites(false) closes it again so later
            // tests start without one.
            Banc.Appel("Suites", true);
            r = entendre("fais le point");
            Banc.Appel("Suites", false);
            Assert.Equal("resume", r.Grammar.Name);
            Assert.True(r.Confidence >= JarvisVoix.SeuilPour("resume"));
            // Un fil rouvre la fenêtre d'écoute pendant que le minuteur recharge des lieux.
            var fenetre = Task.Run(() => { for (int i = 0; i < 300; i++) Banc.Appel("Suites", false); });
            for (int i = 0; i < 300; i++) JarvisVoix.GrammaireNoms("itineraire", lieux, false);
            fenetre.Wait();
        }
    }
}
