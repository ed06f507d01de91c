// Reports of the factories on the stand-in's world (production, goulots, objet, energie, stations, and the summary
// that reads them), asked over the plug-in's server; then the rules they rest on: rates per window, sorting, the max
// fallback of Entier, item-name doubles. Each test starts a new game and leaves at the main menu.
using System;
using System.Collections.Generic;
using System.Linq;
using JarvisDSP;
using Xunit;

/// <summary>
/// Each test gets a new instance, so the constructor and Dispose frame every test; Jeu.Lancer
/// returns at once after the first launch.
/// </summary>
public class RapportsTests : IDisposable
{
    /// <summary>
    /// Going to the menu first matters: Jeu.Partie only starts a game when none is running, so this
    /// discards what an earlier test changed, such as power serves or production totals.
    /// </summary>
    public RapportsTests() { Jeu.Lancer(); Jeu.Menu(); Jeu.Partie(); }

    public void Dispose() { Jeu.Menu(); }

    /// <summary>
    /// Demander lets the host make frames while it waits, so routes answered from the game's Update
    /// get their reply.
    /// </summary>
    static string R(string chemin) { return Jeu.Demander(chemin).Texte; }

    /// <summary>
    /// Keeps only entry lines, dropping the header, the "rien de…" lines and the "(+N autres)"
    /// trailer.
    /// </summary>
    static string[] Lignes(string s) { return s.Split('\n').Where(l => l.StartsWith("- ")).ToArray(); }

    [Fact]
    public void ProductionLesDeficitsDAbord()
    {
        // Deficits sort first and by size: copper at 60 before iron at 30.
        Assert.StartsWith("PRODUCTION par minute, sur 10 min\n- Minerai de cuivre : produit 0, consommé 60, DÉFICIT 60\n"
            + "- Minerai de fer : produit 180, consommé 210, DÉFICIT 30\n", R("/production"));
        // A planet filter that matches nothing still gives the header and a plain line, not an
        // error.
        Assert.Equal("PRODUCTION par minute, sur 10 min\nrien de produit ni de consommé\n", R("/production?planete=Pluton"));
    }

    [Fact]
    public void GoulotsAvecLaCause()
    {
        string s = R("/goulots");
        // Each bottleneck carries its cause: a lack of an input item, or full machines on the
        // planet where the item is made.
        Assert.StartsWith("GOULOTS (machines bloquées)\n- Lingot de cuivre : 2 machine(s) l'attendent, surtout sur Héliade I ; ses machines manquent de Minerai de cuivre\n"
            + "- Minerai de cuivre : 1 machine(s) l'attendent, surtout sur Héliade I ; ses machines sont pleines sur Héliade I : il n'arrive pas jusque-là\n", s);
        Assert.Contains("- Minerai de cuivre : 1 machine(s) pleines, rien n'emporte ce qu'elles font, surtout sur Héliade I\n", s);
        Assert.Equal("GOULOTS (machines bloquées)\naucune machine bloquée\n", R("/goulots?planete=Tyrsa"));
        // Zeroing the serve value of power network 1 on this planet makes the report count its
        // machines as without power.
        GameMain.galaxy.PlanetById(102).factory.powerSystem.networkServes[1] = 0;
        Assert.Contains("- Minerai de titane : 2 machine(s) sans courant\n", R("/goulots?planete=H%C3%A9liade%20II"));
    }

    [Fact]
    public void ObjetPlaneteParPlanete()
    {
        Assert.Equal("OBJET Lingot de cuivre\nEn tout : produit 60, consommé 45 par minute, prévu 120, stock 0\n"
            + "- Héliade I : produit 60, consommé 45, stock 0, 2 machine(s) : 1 en marche, 1 en manque, 0 pleines, 0 sans courant, 2 machine(s) l'attendent\n",
            R("/objet?nom=lingot%20de%20cuivre"));
        // An unknown name gives no trailing newline, unlike a found item.
        Assert.Equal("OBJET\nObjet introuvable : licorne", R("/objet?nom=licorne"));
    }

    [Fact]
    public void EnergieParPlanete()
    {
        Assert.Equal("ÉNERGIE\n- Héliade I : demande 10,4 MW, capacité 12 MW, servi à 100%\n"
            + "- Héliade II : demande 3,2 MW, capacité 2,8 MW, servi à 85,2%, MANQUE DE COURANT\n"
            + "- Tyrsa I : demande 2,2 MW, capacité 2,2 MW, servi à 100%\n", R("/energie"));
        Assert.Equal("ÉNERGIE\nAucune planète exploitée avec du courant ne correspond à « Pluton »\n", R("/energie?planete=Pluton"));
    }

    [Fact]
    public void StationsLesCasesAnormalesDAbord()
    {
        // With max=2, two slots are shown and the third is counted in "(+1 autres)"; the full slot
        // comes before the demand slot.
        Assert.Equal("STATIONS\n- Héliade II, station 1 : Minerai de titane 10k/10k, local offre, interstellaire offre, offert, PLEIN\n"
            + "- Héliade I, station 1 : Minerai de titane 1200/5000, local demande, interstellaire demande\n(+1 autres)\n", R("/stations?objet=titane&max=2"));
        // Planet and item filters combine, leaving exactly one slot.
        Assert.Equal("- Héliade I, station 2 : Engrenage 800/2000, offre", Lignes(R("/stations?planete=H%C3%A9liade%20I&objet=engrenage")).Single());
        Assert.Equal("STATIONS\nAucune case de station ne correspond\n", R("/stations?planete=Pluton"));
    }

    // The summary reads the power only where it lacks, and the station alerts.
    [Fact]
    public void ResumeCourantQuiManqueEtAlertesDesStations()
    {
        Assert.Contains("ÉNERGIE\n- Héliade II : demande 3,2 MW, capacité 2,8 MW, servi à 85,2%, MANQUE DE COURANT\nSTATIONS\n"
            + "- Héliade I, station 1 : Lingot de cuivre demandé, VIDE\n- Héliade II, station 1 : Minerai de titane offert, PLEIN\nRECHERCHE\n", R("/resume"));
    }

    // The window's totals (total[1..3] made, total[8..10] used) over its minutes; an unknown window is 10 minutes.
    [Fact]
    public void LesDebitsSuiventLaFenetre()
    {
        ProductStat p = GameMain.statistics.production.factoryStatPool[GameMain.galaxy.PlanetById(102).factory.index].Stat(1106);
        // Window 1 reads total[1] and total[8] over 1 minute (30 and 5); window 10 reads total[2]
        // and total[9] over 10 (100 / 10 = 10).
        p.total[1] = 30; p.total[2] = 100; p.total[3] = 1200; p.total[8] = 5; p.total[9] = 0; p.total[10] = 0;
        var a = new Dictionary<string, string> { { "planete", "Héliade II" } };
        string Ligne(string duree) { a["duree"] = duree; return Lignes(Rapport.Repondre("production", a)).Single(l => l.Contains("Lingot de titane")); }
        Assert.Equal("- Lingot de titane : produit 30, consommé 5, stock 300", Ligne("1"));
        Assert.Equal("- Lingot de titane : produit 10, consommé 0, stock 300", Ligne("10"));
        // Window 60 reads total[3] over 60 minutes: 1200 / 60 = 20.
        Assert.Equal("- Lingot de titane : produit 20, consommé 0, stock 300", Ligne("60"));
        // 5 is not a known window, so the 10-minute totals apply again: 10.
        Assert.Equal("- Lingot de titane : produit 10, consommé 0, stock 300", Ligne("5"));
    }

    [Fact]
    public void TriParDeficitVolumeOuNom()
    {
        // The item name sits between the "- " prefix and the first " :".
        string Trois(string tri) { return string.Join(", ", Lignes(R("/production?tri=" + tri)).Take(3).Select(l => l.Substring(2, l.IndexOf(" :") - 2)).ToArray()); }
        Assert.Equal("Minerai de cuivre, Minerai de fer, Bobine magnétique", Trois("deficit"));
        Assert.Equal("Minerai de fer, Lingot de fer, Minerai de titane", Trois("volume"));
        Assert.Equal("Aimant, Bobine magnétique, Circuit imprimé", Trois("nom"));
    }

    [Fact]
    public void MaxNulNegatifOuIlliblePrendLeDefaut()
    {
        int n = Lignes(R("/production")).Length;
        // Zero, a negative number and non-numeric text all fall back to the default, so the line
        // count matches the request without max.
        foreach (string max in new[] { "0", "-3", "abc" }) Assert.Equal(n, Lignes(R("/production?max=" + max)).Length);
        string un = R("/production?max=1");
        Assert.Single(Lignes(un));
        // The lines cut by max are counted in the trailer: n - 1 when one line is kept.
        Assert.EndsWith("(+" + (n - 1) + " autres)\n", un);
    }

    [Fact]
    public void UnNomPartageDitBrutOuTransforme()
    {
        string noms = R("/noms");
        // Two items share the name Cristal, so both are listed with a qualifier and the bare name
        // never appears.
        Assert.Contains("\nCristal (brut)\n", noms);
        Assert.Contains("\nCristal (transformé)\n", noms);
        Assert.DoesNotContain("\nCristal\n", noms);
        // The bare name is ambiguous, so no report is given; the qualified name in the next
        // request picks a single item.
        Assert.Equal("OBJET\nPlusieurs objets : Cristal (brut), Cristal (transformé)", R("/objet?nom=cristal"));
        Assert.Equal("OBJET Cristal (transformé)\nNi produit, ni consommé, ni stocké nulle part\n", R("/objet?nom=cristal%20(transform%C3%A9)"));
    }
}
