/*
 * Holds one body's Genre and Id, name, X/Y/Z coordinates, radius and Vivante flag, with no
 * behaviour.
 */
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using HarmonyLib;

namespace JarvisDSP
{
    internal class Astre
    {
        public int Genre, Id;
        public string Nom = "";
        public double X, Y, Z;
        public double Rayon;
        public bool Vivante;
    }
}
