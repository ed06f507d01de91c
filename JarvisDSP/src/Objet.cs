/*
 * Plain data holder for one item: recipe rates set once, then live counters and per-level
 * breakdowns. All fields are public and mutable, and nothing here resets them, so the counts and
 * dictionaries keep their values until other code clears them.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JarvisDSP
{
    internal class Objet
    {
        // Statique / recette
        public int Id;
        public string Nom;
        public double RefProd; // prod d'1 assembleur au prix de reference
        public double RefCons; // conso d'1 assembleur au prix de reference
        /// <summary>
        /// Both arrays start with three zeroed slots, one per level index 0 to 2.
        /// </summary>
        public double[] Prod = new double[3]; // debit de sortie d'1 recette, par niveau (0..2)
        public double[] Cons = new double[3]; // debit d'entree d'1 recette, par niveau
        // Etat courant
        public long Stock; // demande insatisfaite POSITIVE = deficit (pb D)
        public long Import;
        public long Export;
        public int Total;       // instances existantes
        public int Marche;
        public int Manque;
        public int Plein;
        public int SansCourant;
        public int Attendu;     // nb qui devraient etre actifs d'apres la production globale
        // Decomposition precise pour les tooltips (UI)
        public Dictionary<string, int> AttenduSur = new Dictionary<string, int>(); // niveau -> attendu
        public Dictionary<string, int> PleinSur = new Dictionary<string, int>();    // niveau -> nb a plein
        public Dictionary<int, int> ManqueDe = new Dictionary<int, int>();          // item -> nb qui manquent de cet item
    }
}
