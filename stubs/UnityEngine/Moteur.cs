// Stand-in for the engine's (Unity's) clock, input, application and log: static values that the host loop sets
// each frame (Time, Input) and a log on the standard error.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6 }

    public static class Time
    {
        public static float realtimeSinceStartup;
        public static int frameCount;
    }

    // Touches tenues et touches enfoncées à cette image (l'hôte vide « enfoncees » à chaque image).
    public static class Input
    {
        public static readonly HashSet<KeyCode> tenues = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> enfoncees = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool anyKeyDown { get { return enfoncees.Count > 0; } }
        public static bool GetKey(KeyCode k) { return tenues.Contains(k); }
        public static bool GetKeyDown(KeyCode k) { return enfoncees.Contains(k); }
        public static bool GetMouseButtonDown(int bouton) { return enfoncees.Contains(KeyCode.Mouse0 + bouton); }
    }

    public static class Application
    {
        public static bool isFocused = true;
        public static string dataPath = AppDomain.CurrentDomain.BaseDirectory;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.Error.WriteLine(message); }
        public static void LogWarning(object message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.Error.WriteLine("Error: " + message); }
    }

    public static class RectTransformUtility
    {
        // Rectangle posé en coordonnées d'écran : anchoredPosition au coin bas gauche, sizeDelta pour taille.
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 p = rect.anchoredPosition, s = rect.sizeDelta;
            return screenPoint.x >= p.x && screenPoint.x <= p.x + s.x && screenPoint.y >= p.y && screenPoint.y <= p.y + s.y;
        }
    }
}
