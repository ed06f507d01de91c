/*
 * Holds one item's figures in a building snapshot: reference rates, stock, import and export,
 * counts of machines by state, three-slot production and consumption arrays, and per-name or
 * per-id tallies of expected, full and missing.
 */
using System.Collections.Generic;

namespace JarvisDSP
{
    // Un objet (minerai, plaque, composant) au moment d'un relevé du chantier.
    class Objet
    {
        public int Id;
        public string Nom;
        public double RefProd;
        public double RefCons;
        public long Stock;
        public long Import;
        public long Export;
        public int Total;
        public int Marche;
        public int Manque;
        public int Plein;
        public int SansCourant;
        public double[] Prod = new double[3];
        public double[] Cons = new double[3];
        public int Attendu;
        public Dictionary<string, int> AttenduSur = new Dictionary<string, int>();
        public Dictionary<string, int> PleinSur = new Dictionary<string, int>();
        public Dictionary<int, int> ManqueDe = new Dictionary<int, int>();
    }
}
