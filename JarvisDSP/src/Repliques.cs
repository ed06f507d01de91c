/*
 * Follows threats over successive updates and handles the added voice keys. Assaut tracks the
 * distance of an approaching attack, smooths its closing speed and announces a countdown at fixed
 * tiers. Interception tracks a pursuer's distance, speed and facing to announce range, flight and
 * retreat. TouchesJarvis patches the game's key list and remapping UI through Harmony, reads the
 * keys every frame, and sends each push-to-talk edge or on/off press as a short ASCII word over
 * local UDP.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace JarvisDSP
{
    /// <summary>
    /// One instance per attack: Suivre receives each new distance sample and Finir is called at the
    /// end.
    /// </summary>
    internal class Assaut
    {
        /// <summary>
        /// derniereDistance is -1 until the first sample.
        /// </summary>
        private double debut, derniereDistance = -1, dernierTemps;
        /// <summary>
        /// vitesse is the smoothed closing speed, positive while approaching.
        /// </summary>
        private double vitesse, mini = double.MaxValue;
        /// <summary>
        /// palier is the next tier to say; stables counts consecutive samples within 2 % of the
        /// smoothed speed.
        /// </summary>
        private int palier, stables;
        private bool annonce, arrivee;
        public string Lieu = "";

        private const double Arrivee = 3000;
        /// <summary>
        /// Seconds before reaching Arrivee, largest first.
        /// </summary>
        private static readonly double[] Paliers = { 120, 60, 30, 10 };

        public void Suivre(double temps, double distance, int vaisseaux, Action<int, string, string> dire)
        {
            // A sample at the same or an earlier time is ignored; the first sample only starts the
            // clock.
            if (derniereDistance >= 0 && temps > dernierTemps)
            {
                double sur = (derniereDistance - distance) / (temps - dernierTemps);
                stables = vitesse > 0 && Math.Abs(sur - vitesse) < 0.02 * vitesse ? stables + 1 : 0;
                // Smoothing keeps 70 % of the old speed and takes 30 % of the new one, seeded by
                // the first measurement.
                vitesse = vitesse == 0 ? sur : vitesse * 0.7 + sur * 0.3;
            }
            else if (derniereDistance < 0)
                debut = temps;
            else
                return;
            derniereDistance = distance;
            dernierTemps = temps;
            mini = Math.Min(mini, distance);
            // Nothing more is said after arrival.
            if (arrivee) return;
            if (distance < Arrivee)
            {
                arrivee = true;
                dire(142, Lieu, "");
                return;
            }
            // Assez observé, et approche assez rapide pour parler.
            if (temps - debut < 4 || vitesse < 20) return;
            // Seconds until within Arrivee at the smoothed speed.
            double reste = (distance - Arrivee) / vitesse;
            if (!annonce)
            {
                // Une vitesse encore hésitante n'est pas assez pour commencer.
                if (stables < 5 && reste > Paliers[0]) return;
                // Tiers at or above 80 % of the remaining time are skipped. For example, with 70 s
                // left, 120 and 60 (≥ 56) are skipped and the next tier is 30.
                annonce = true;
                while (palier < Paliers.Length && Paliers[palier] >= reste * 0.8) palier++;
                dire(140, Lieu, "vaisseaux=" + vaisseaux + ",temps=" + Secondes(reste));
            }
            else
            {
                // Plusieurs paliers franchis d'un coup : seul le dernier est dit.
                if (palier >= Paliers.Length || reste > Paliers[palier]) return;
                while (palier + 1 < Paliers.Length && Paliers[palier + 1] >= reste) palier++;
                // For example, while waiting on 30 with 8 s left, the tier moves to 10 and 10 is
                // said.
                dire(141, Lieu, "temps=" + Secondes(Paliers[palier]));
                palier++;
            }
        }

        public void Finir(Action<int, string, string> dire)
        {
            // Closes only an attack that was announced; the message depends on whether it arrived.
            if (annonce || arrivee) dire(arrivee ? 144 : 143, Lieu, "");
        }

        private static string Secondes(double s) { return Math.Round(Math.Max(1, s)).ToString(CultureInfo.InvariantCulture); }
    }

    // Mécha poursuivi : une annonce à portée, une quand il fuit, une quand il se replie.
    internal class Interception
    {
        public const double Portee = 3000;
        private bool approche, portee;
        /// <summary>
        /// dos is when it started facing away (-1 if not); derniere is the time of the last range
        /// or retreat message.
        /// </summary>
        private double dos = -1, derniere = -100;
        /// <summary>
        /// fuite is when flight began (-1 when not fleeing); fuiteDite is the time of the last
        /// flight message.
        /// </summary>
        private double fuite = -1, fuiteDite = -100;

        public void Suivre(double temps, double distance, double vitesse, double devant, bool distorsion, Action<int, string, string> dire)
        {
            // A clock that goes backward clears the spacing times.
            if (temps < derniere) derniere = -100;
            if (temps < fuiteDite) fuiteDite = -100;
            if (vitesse > 100) approche = true;        // il est venu jusqu'à nous
            // Range is rearmed only beyond 9000, so hovering around 3000 is announced once.
            if (distance > 9000) portee = false;       // repli franc
            // In warp the flags above still update, but nothing is said.
            if (distorsion) return;
            if (!portee && distance < Portee)
            {
                portee = true;
                approche = false;
                derniere = temps;
                dire(161, "", "");
                return;
            }
            // Flight needs a speed under -50, devant of at least 0.5 and a distance beyond Portee.
            // It is announced after 4 s of this, and 25 s after the previous one.
            if (vitesse > -50 || devant < 0.5 || distance < Portee) fuite = -1;
            else if (fuite < 0 || temps < fuite) fuite = temps;
            else if (temps - fuite > 4 && temps - fuiteDite > 25) { fuiteDite = temps; dire(171, "", ""); }
            // Depuis quand il nous tourne le dos.
            if (devant > -0.2) dos = -1;
            else if (dos < 0 || temps < dos) dos = temps;
            // Repli : il s'était approché, il s'éloigne dos tourné depuis une seconde, hors de
            // portée, sans annonce récente.
            if (approche && vitesse < -50 && dos >= 0 && temps - dos >= 1 && distance > Portee && temps - derniere > 10)
            {
                approche = false;
                derniere = temps;
                dire(162, "", "");
            }
        }
    }

    // Touches réglables : parler tant qu'elle est tenue, allumer ou couper la voix.
    internal static class TouchesJarvis
    {
        private const int PortVoix = 8771;  // UDP local vers la voix

        /// <summary>
        /// Contiguous ids, so the 250..252 checks identify the added keys; they also index
        /// VFInput.override_keys.
        /// </summary>
        private const int Parler = 250, Marche = 251, Arret = 252;
        private const int SourisPrecedent = 326, SourisSuivant = 327, Groupe = 6144;

        // Touches ajoutées, boutons latéraux de la souris par défaut.
        private static readonly BuiltinKey[] touches =
        {
            new BuiltinKey("JarvisParler", Parler, SourisPrecedent, 8, default(ECombineKeyAction), false, true, Groupe),
            new BuiltinKey("JarvisMarche", Marche, SourisSuivant, 8, default(ECombineKeyAction), false, true, Groupe),
            new BuiltinKey("JarvisArret", Arret, SourisSuivant, 8, default(ECombineKeyAction), false, true, Groupe),
        };

        /// <summary>
        /// Added keys get fixed names; the others use the game's translated KEY token.
        /// </summary>
        public static string Nom(BuiltinKey k)
        {
            if (k.id == Parler) return Rapport.T("Jarvis : parler (maintenir)");
            if (k.id == Marche) return Rapport.T("Jarvis : marche");
            if (k.id == Arret) return Rapport.T("Jarvis : arrêt");
            return Localization.Translate("KEY" + k.name).Trim();
        }

        // Couleur des touches ajoutées, pour les repérer d'un coup.
        public static readonly Color Orange = new Color(1f, 0.62f, 0.2f);

        public static void Installer()
        {
            // Patches this class's Harmony methods, then adds the keys at once in case the key
            // tokens were already built.
            new Harmony("galmetor.dsp.jarvis").CreateClassProcessor(typeof(TouchesJarvis)).Patch();
            Ajouter();
        }

        // Ajoutées à la liste des touches avant la création des tokens de langue.
        [HarmonyPatch(typeof(DSPGame), "InitBuiltinKeyStringTokens"), HarmonyPrefix]
        private static void Ajouter()
        {
            KeyConfig c = DSPGame.key;
            if (c == null) return;
            // The keys are added only if none of these ids is present, so repeated calls don't
            // duplicate them.
            if (!c.builtinKeys.Any(k => k.id >= Parler && k.id <= Arret))
                c.builtinKeys = c.builtinKeys.Concat(touches).ToArray();
        }

        // Les entrées du remappage sont renommées et colorées à leur création.
        [HarmonyPatch(typeof(UIKeyEntry), "SetEntry"), HarmonyPostfix]
        private static void NommerCreation(UIKeyEntry __instance, BuiltinKey ___builtinKey)
        {
            Nommer(__instance, ___builtinKey);
        }

        // Et de nouveau au changement de langue.
        [HarmonyPatch(typeof(UIKeyEntry), "RefreshTranslate"), HarmonyPostfix]
        private static void NommerLangue(UIKeyEntry __instance, BuiltinKey ___builtinKey)
        {
            Nommer(__instance, ___builtinKey);
        }

        private static void Nommer(UIKeyEntry ligne, BuiltinKey k)
        {
            // The game's own keys keep their text and colour.
            if (k.id < Parler || k.id > Arret) return;
            ligne.functionText.text = Nom(k);
            ligne.functionText.color = Orange;
        }

        public static string NomTouche(int i) { return Nom(touches[i]); }

        public static string TexteTouche(int i)
        {
            CombineKey k = Reglee(i);
            // An unset key shows a dash.
            return k.IsNull() ? "—" : k.ToString();
        }

        private static System.Net.Sockets.UdpClient envoi;
        /// <summary>
        /// The last push-to-talk state that was sent.
        /// </summary>
        private static bool parle;

        // Lit les touches à chaque image : front de parler, pressions de marche et d'arrêt.
        public static void Suivre()
        {
            CombineKey k0 = Reglee(0), k1 = Reglee(1), k2 = Reglee(2);
            // Counts only while the window has focus. Once talking, a press during text input
            // still counts, so the hold isn't cut.
            bool maintenue = UnityEngine.Application.isFocused && k0.GetKey() && (parle || !Ignoree(k0));
            // Only edges are sent: parle on press, fini on release or loss of focus.
            if (maintenue != parle)
            {
                parle = maintenue;
                Dire(parle ? "parle" : "fini");
            }
            bool marche = k1.GetKeyDown() && !Ignoree(k1);
            bool arret = k2.GetKeyDown() && !Ignoree(k2);
            // Marche and arret share the same default button, so one press triggers both and sends
            // bascule.
            if (marche || arret) Dire(marche && arret ? "bascule" : marche ? "marche" : "arret");
        }

        // Touche réelle : celle du fichier overrides ou, à défaut, le raccourci par défaut.
        private static CombineKey Reglee(int i)
        {
            CombineKey[] ors = VFInput.override_keys;
            // Uses the override for this id when the array exists and that entry is set.
            return ors == null || ors[touches[i].id].IsNull() ? touches[i].key : ors[touches[i].id];
        }

        // Touche du clavier pendant une saisie de texte : ignorée.
        private static bool Ignoree(CombineKey touche)
        {
            // Key codes below Mouse0 are keyboard keys, so mouse buttons still work during text
            // input.
            return VFInput.inputing && touche.keyCode < (int)KeyCode.Mouse0;
        }

        // Ordre envoyé à la voix par UDP local.
        public static void Dire(string ordre)
        {
            // Created on first use and kept afterwards.
            if (envoi == null) envoi = new UdpClient(AddressFamily.InterNetwork);
            byte[] b = Encoding.ASCII.GetBytes(ordre);
            // A single ASCII datagram to the loopback port; no reply is awaited.
            try { envoi.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, PortVoix)); }
            catch (SocketException) { }  // voix absente : ordre perdu
        }
    }
}
