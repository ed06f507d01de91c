/*
 * Estimates and voices flight assistance from an EtatVol snapshot. Simuler steps a warp flight in
 * 0.05 s slices, braking near bodies, to get the travel time and the energy used; Estimer, Besoin,
 * TempsCoupe and Phrase build on it. Suivre is called repeatedly with fresh snapshots and keeps
 * static flags between calls, so each announcement is given once per warp, target or flight.
 * Suivre also sets the planned cut time that AvantBip and Bip read, so those are called after
 * Suivre in the same update. Carburant runs its own fuel alert cycle, and every announcement goes
 * out through the dire callback as a message number, a name and key=value parameters.
 */
using System;
using System.Globalization;

namespace JarvisDSP
{
    /// <summary>
    /// Snapshot filled by the caller, with positions relative to the mecha. Reglage scales the warp
    /// speed curve and defaults to 1, which makes the curve top out at VDistorsion.
    /// </summary>
    internal class EtatVol
    {
        public string Cible = "";
        public double Temps;
        public bool EnVol, Distorsion;
        public bool MemeSysteme;
        public string Systeme = "";
        public bool DistorsionPossible;
        public int CibleId;
        public int CibleGenre;
        // Position de la cible (par rapport au mécha) et trajectoire prévue du mécha.
        public double CX, CY, CZ, CibleRayon;
        /// <summary>
        /// Used as a direction: TempsCoupe scales it by a distance, and Suivre compares its dot
        /// products with distances.
        /// </summary>
        public double VX, VY, VZ;
        public double FX, FY, FZ;
        public double Distance, Approche;
        /// <summary>
        /// Simuler reads these in list order, so which non-Genre-0 bodies count depends on the
        /// Genre 0 body that precedes them.
        /// </summary>
        public System.Collections.Generic.List<Astre> Astres = new System.Collections.Generic.List<Astre>();
        public double Vitesse, VMaxVoile, VDistorsion, EtatDistorsion, Reglage = 1.0;
        public double Energie, Capacite, Recharge, ConsoDistorsion;
        public double CoutDepart, CoutVitesse;
        public int Distorseurs;
        /// <summary>
        /// Seconds of fuel left; Carburant treats zero or less as empty.
        /// </summary>
        public double Autonomie;
    }

    internal class Trajet
    {
        public double Temps;
        public double Recharge;
        public int Arrets;
        public bool Distorsion, ManqueDistorseurs;
    }

    /// <summary>
    /// All state is static, so one flight is tracked at a time.
    /// </summary>
    internal static class Copilote
    {
        /// <summary>
        /// Spacing in seconds between the four beeps that Bip counts down to the cut.
        /// </summary>
        private const double Rythme = 0.6;
        /// <summary>
        /// Seconds by which the planned cut is moved earlier than the simulated one.
        /// </summary>
        private const double Avance = 0.12;
        /// <summary>
        /// Seconds taken off some spoken durations.
        /// </summary>
        private const double Parole = 2.0;
        /// <summary>
        /// Beeps already consumed in the current warp; reset on warp entry.
        /// </summary>
        private static int bips;

        /// <summary>
        /// UA and AL serve as units for spoken distances and as range scales in the braking curves;
        /// AL is 60 UA.
        /// </summary>
        public const double UA = 40000.0;
        public const double AL = 2.4e6;
        /// <summary>
        /// Absolute time of the planned cut, or -1; cleared at the start of every Suivre call.
        /// </summary>
        private static double coupe = -1;
        private static string cible = "";
        private static string systemeDepart = "";
        /// <summary>
        /// Time of the last exit announcement or final beep, used to space later announcements;
        /// reset to -100 when the clock goes backward.
        /// </summary>
        private static double sortieTemps = -100;
        private static bool pointee, viseeDite, distorsion, entreeDite, sortieDite, recharge, arriveeDite, croisiereDite;
        private static double debut;
        /// <summary>
        /// Id of the body last announced as ahead, 0 when none.
        /// </summary>
        private static int rucheDite;
        private static bool basDit, videDit;
        private static double rappel;

        /// <summary>
        /// Clamps to the range 0..1.
        /// </summary>
        private static double Borne(double x) { return x < 0 ? 0 : x > 1 ? 1 : x; }

        /// <summary>
        /// Top warp speed, used for any distance left after Simuler's step limit. With Reglage 1,
        /// douceur is 1001 - 1 = 1000 and the result is VDistorsion, never below 1.
        /// </summary>
        private static double Pleine(EtatVol e)
        {
            double douceur = Math.Pow(1001, e.Reglage) - 1;
            return Math.Max(1.0, e.VDistorsion * douceur / 1000);
        }

        // Durée de la distorsion jusqu'à la cible, et l'énergie qu'elle consomme.
        public static double Simuler(EtatVol e, out double energie)
        {
            double dx = e.CX, dy = e.CY, dz = e.CZ;
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // Collé à la cible : on repart de la distance connue.
            if (d < 1)
            {
                dx = d = e.Distance + e.CibleRayon;
                dy = dz = 0;
            }
            // Nothing left to fly: zero time and zero energy.
            if (d < 1) { energie = 0; return 0; }
            double cx = dx / d, cy = dy / d, cz = dz / d;
            // Starts from the current warp level when already warping, otherwise from zero.
            double t = 0, avance = 0, regime = e.Distorsion ? e.EtatDistorsion : 0;
            energie = 0;
            // At most 12000 slices of 0.05 s, i.e. 600 s of fine stepping.
            for (int etape = 0; etape < 12000; etape++)
            {
                double frein = 0;
                // Straight run available before coming within 1.8e6 of the target point; any Genre
                // 0 body ahead shortens it.
                double arret = d - avance - 1.8e6;
                bool dense = false, gene = false;
                foreach (Astre a in e.Astres)
                {
                    // Body position relative to the point reached along the line.
                    double rx = a.X - cx * avance, ry = a.Y - cy * avance, rz = a.Z - cz * avance;
                    // Other genres are skipped unless the last Genre 0 body examined in this slice
                    // is within 1.8e6.
                    if (a.Genre != 0 && !dense) continue;
                    double r = Math.Max(1, Math.Sqrt(rx * rx + ry * ry + rz * rz));
                    double face = (rx * cx + ry * cy + rz * cz) / r;
                    double pente;
                    if (a.Genre == 0)
                    {
                        // dense reflects only the latest Genre 0 body. gene records whether any
                        // body was close in this slice, and a close body blocks the long jump.
                        dense = r < 1.8e6;
                        gene |= dense;
                        if (face > 0) arret = Math.Min(arret, r - 1.8e6);
                        if (!dense) continue;
                        // Brake fraction for this body, clamped to 0..1. It fades to zero as the
                        // body falls behind, once face drops to -0.7 or lower.
                        pente = Math.Pow(Borne(1 - (r - 80000) / AL), 2.0) * 0.36 * Borne(face + 0.7);
                    }
                    else if (a.Genre == 1)
                        pente = Math.Pow(Borne(1 - (r - a.Rayon - 3000) / 160000.0), 2.5) * 0.68 * Borne(face + 2);
                    else
                        pente = Math.Pow(Borne(1 - (r - 7500) / UA), 2.5) * 0.68 * Borne(face + 0.5);
                    // Only the strongest brake counts. For example, a Genre 0 body 80000 straight
                    // ahead gives 0.36, so the warp level is multiplied by 0.64.
                    if (pente > frein) frein = pente;
                }
                // Exponential curve: level 0 gives 1001^0 - 1 = 0, and level 1 with Reglage 1
                // gives 1000. The speed therefore runs from the ship speed up to VDistorsion plus
                // the ship speed.
                double douceur = Math.Pow(1001, regime * (1 - frein) * e.Reglage) - 1;
                double vitesse = e.VDistorsion * douceur / 1000 + Math.Max(1, e.Vitesse);
                // Stopping distance from the target depends on its genre. For Genre 1 it is the
                // radius plus 500 + 0.1 v, with the margin capped at 4000.
                double objectif = e.CibleGenre == 1 ? e.CibleRayon + Math.Min(500 + 0.1 * vitesse, 4000)
                                : e.CibleGenre == 2 ? 47500 : 80000;
                // Ruche : l'arrêt dépend du régime de distorsion au moment de couper.
                if (e.CibleGenre == TypeAstre.Inconnu)
                {
                    objectif = Arret(e, regime * (1 - frein));
                    // Less than one slice to go: the flight finishes with a fractional slice.
                    if (d - avance - objectif < vitesse * 0.05) return t + Math.Max(0, d - avance - objectif) / vitesse;
                    // The long jump has to stop one slice short of the stopping point.
                    arret = Math.Min(arret, d - avance - objectif - vitesse * 0.05);
                }
                // Stopping distance reached.
                if (d - avance <= objectif) return t;
                // At full level, with no close body and more than one slice of clear line, the
                // whole clear run is covered in one jump at constant speed. The brake is zero here
                // because no body was dense.
                if (regime >= 1 && !gene && arret > vitesse * 0.05)
                {
                    // Tout ce qui reste en ligne droite se fait en un seul pas.
                    t += arret / vitesse;
                    energie += e.ConsoDistorsion * arret / vitesse;
                    // The extra 1 moves past the end of the clear run, so the following slices
                    // step finely.
                    avance += arret + 1;
                }
                else
                {
                    avance += vitesse * 0.05;
                    t += 0.05;
                    energie += e.ConsoDistorsion * regime * (1 - frein) * 0.05;
                    // Warp level rises 0.0167 per slice, taking about 60 slices (3 s) from 0 to
                    // full.
                    regime = Math.Min(1, regime + 0.0167);
                }
            }
            // Distance still left after the step limit is covered at Pleine speed.
            return t + Math.Max(0, d - avance) / Pleine(e);
        }

        /// <summary>
        /// Distance covered while the warp level winds down from regimeRéel in 0.0667 steps (about
        /// 15 from full). Each step adds the speed at that level divided by 60. This is the
        /// stopping distance for CibleGenre 3.
        /// </summary>
        private static double Arret(EtatVol e, double regimeRéel)
        {
            double recul = 0;
            for (double regime = regimeRéel; regime > 0; regime -= 0.0667)
                recul += e.VDistorsion * (Math.Pow(1001, regime * e.Reglage) - 1) / 1000 / 60;
            return recul;
        }

        // Temps de distorsion jusqu'à un point placé devant, sur la trajectoire du mécha.
        private static double TempsCoupe(EtatVol e, double devant)
        {
            // The target fields are swapped for a point devant along V and restored afterwards, so
            // the caller's snapshot keeps its values.
            double cx = e.CX, cy = e.CY, cz = e.CZ, d = e.Distance;
            // Kept at 1 or more, so the aimed point never sits on the mecha.
            double echelle = Math.Max(1, devant);
            e.CX = e.VX * echelle;
            e.CY = e.VY * echelle;
            e.CZ = e.VZ * echelle;
            e.Distance = echelle;
            double t = Simuler(e, out double _);
            e.CX = cx;
            e.CY = cy;
            e.CZ = cz;
            e.Distance = d;
            return t;
        }

        // Secondes avant la coupure prévue, -1 sinon.
        public static double AvantBip(double temps)
        {
            // Valid only after Suivre in the same update, because Suivre clears coupe first.
            return coupe < 0 ? -1 : coupe - temps;
        }

        // Bips avant la coupure : 1 pour un bip, 2 pour le dernier, 0 sinon.
        public static int Bip(double temps)
        {
            while (coupe >= 0 && bips < 4)
            {
                // Beep number bips is due at coupe - (3 - bips) × 0.6, so the four beeps fall at
                // coupe - 1.8, -1.2, -0.6 and at coupe itself.
                double avant = temps - (coupe - (4 - 1 - bips) * Rythme);
                if (avant < 0) return 0;
                bips++;
                // The last beep also stamps sortieTemps, so the following announcements are spaced
                // from it.
                if (bips == 4) { sortieTemps = temps; return 2; }
                // A beep missed by 0.2 s or more is dropped and the next one is checked. For
                // example, a call at coupe - 1.1 with no beep used drops the first (0.7 s late),
                // then returns 1 for the second (0.1 s late).
                if (avant < 0.2) return 1;
            }
            return 0;
        }

        // Temps, recharge et arrêts d'un trajet : à vitesse maximale, ou en distorsion.
        public static Trajet Estimer(EtatVol e)
        {
            var t = new Trajet();
            // Warp is assumed when already warping, or when the target is in another system and
            // warp is possible.
            t.Distorsion = e.Distorsion || (!e.MemeSysteme && e.DistorsionPossible);
            if (!t.Distorsion)
            {
                double vit = Math.Max(1, e.VMaxVoile);
                // Energy needed to go from the current speed up to twice the top sail speed.
                double manque = Math.Max(0, 2 * vit - e.Vitesse) * e.CoutVitesse;
                // A recharge time is given only when stored energy falls short, and the need is
                // capped at the capacity.
                if (manque > e.Energie && e.Recharge > 0) t.Recharge = (Math.Min(manque, e.Capacite) - e.Energie) / e.Recharge;
                t.Temps = e.Distance / vit;
                return t;
            }
            double energie;
            t.Temps = Simuler(e, out energie);
            // Energy missing at the end: warp energy, minus what recharges during the flight, plus
            // the departure cost unless already warping, minus stored energy.
            double déficit = energie - e.Recharge * t.Temps + (e.Distorsion ? 0 : e.CoutDepart) - e.Energie;
            if (déficit > 0)
            {
                double parArrêt = e.Capacite - e.CoutDepart;
                // No energy is gained per stop, so Arrets = -1 marks the trip impossible and
                // ManqueDistorseurs stays false.
                if (parArrêt <= 0 || e.Recharge <= 0) { t.Arrets = -1; return t; }
                // Example: a deficit of 250 with capacity 120 and departure cost 20 gives 100 per
                // stop, so ceil(2.5) = 3 stops and (250 + 3 × 20) / Recharge seconds of recharge.
                t.Arrets = (int)Math.Ceiling(déficit / parArrêt);
                t.Recharge = (déficit + t.Arrets * e.CoutDepart) / e.Recharge;
            }
            // Each stop uses one Distorseur, plus one for the first departure when not already
            // warping.
            t.ManqueDistorseurs = t.Arrets + (e.Distorsion ? 0 : 1) > e.Distorseurs;
            return t;
        }

        // Énergie à avoir avant de partir, plafonnée sous la capacité.
        private static double Besoin(EtatVol e)
        {
            double energie;
            double temps = Simuler(e, out energie);
            // The need is the departure cost plus the net warp energy. For example, with capacity
            // 100 a need of 120 is returned as 98.
            return Math.Min(e.CoutDepart + Math.Max(0, energie - e.Recharge * temps), e.Capacite * 0.98);
        }

        // Ruche vivante proche de l'axe du mécha, plus près que la cible.
        public static Astre RucheSurTrajet(EtatVol e)
        {
            // The axis is the unit vector toward the target, and bd is the distance along it.
            double bx = e.CX, by = e.CY, bz = e.CZ, bd = Math.Sqrt(bx * bx + by * by + bz * bz);
            if (bd < 1)
            {
                bx = e.VX; by = e.VY; bz = e.VZ;
                bd = Math.Sqrt(bx * bx + by * by + bz * bz);
                // With the target at the mecha's position, the axis falls back to the direction of
                // travel over one AL. There is no axis at all when that vector is shorter than
                // 0.01.
                if (bd < 0.01) return null;
                bx /= bd; by /= bd; bz /= bd;
                bd = AL;
            }
            else { bx /= bd; by /= bd; bz /= bd; }
            Astre ruche = null;
            // The body nearest the axis within 50000 wins; the result is null when none is that
            // close.
            double écart = 50000;
            foreach (Astre a in e.Astres)
            {
                // Only live Genre 2 bodies other than the target are candidates.
                if (a.Genre != 2 || !a.Vivante || a.Id == e.CibleId) continue;
                double s = a.X * bx + a.Y * by + a.Z * bz;
                // Skips bodies behind the mecha.
                if (s <= 0) continue;
                // Clamping at bd measures bodies beyond the target from the target point instead
                // of from the axis.
                s = Math.Min(s, bd);
                double rx = a.X - bx * s, ry = a.Y - by * s, rz = a.Z - bz * s;
                double d = Math.Sqrt(rx * rx + ry * ry + rz * rz);
                if (d < écart) { écart = d; ruche = a; }
            }
            return ruche;
        }

        /// <summary>
        /// Whole seconds, at least 1, formatted independently of the culture.
        /// </summary>
        private static string Secondes(double s) { return Math.Round(Math.Max(1, s)).ToString(CultureInfo.InvariantCulture); }

        // Annonces de vol : entrée et sortie de distorsion, recharge, arrivée.
        public static void Suivre(EtatVol e, Action<int, string, string> dire)
        {
            if (e.Temps < sortieTemps) sortieTemps = -100;  // nouveau vol
            // Stays -1 unless a Genre 3 target is aimed at during warp further down.
            coupe = -1;
            if (!e.EnVol) { croisiereDite = arriveeDite = recharge = distorsion = false; return; }
            // A new target allows the arrival and cruise messages again.
            if (e.Cible != cible) { cible = e.Cible; arriveeDite = croisiereDite = false; }
            // Ruche droit devant : dite une fois, redite seulement après s'en être éloigné.
            foreach (Astre r in e.Astres)
            {
                if (r.Genre != 2) continue;
                double dr = Math.Sqrt(r.X * r.X + r.Y * r.Y + r.Z * r.Z);
                // The body is forgotten beyond 150000, so it can be announced again.
                if (r.Id == rucheDite && dr > 150000) rucheDite = 0;
                // Ahead means the dot product with V exceeds 0.3 × distance, which is within about
                // 72° of a unit V.
                if (r.Vivante && r.Id != rucheDite && r.Id != e.CibleId && dr < 70000
                    && r.X * e.VX + r.Y * e.VY + r.Z * e.VZ > 0.3 * dr)
                {
                    rucheDite = r.Id;
                    dire(123, r.Nom, "");
                }
            }
            if (e.Distorsion)
            {
                if (!distorsion)
                {
                    // Warp entry: records the start time and starting system, and resets the
                    // per-warp flags and beep count.
                    distorsion = true; debut = e.Temps; systemeDepart = e.Systeme;
                    recharge = entreeDite = sortieDite = false;
                    bips = 0; pointee = viseeDite = false;
                }
                // Ruche visée : la coupure est prévue pour les bips.
                if (e.CibleGenre == TypeAstre.Inconnu)
                {
                    double devant = e.CX * e.VX + e.CY * e.VY + e.CZ * e.VZ;
                    // Latches once the target's projection on V exceeds 95 % of its distance, and
                    // stays set for the rest of this warp.
                    pointee |= devant > 0.95 * e.Distance;
                    if (pointee)
                    {
                        double ttc = TempsCoupe(e, devant);
                        // Planned cut is now plus the simulated time to the aimed point, moved
                        // Avance earlier.
                        coupe = e.Temps + ttc - Avance;
                        // Needs 4 to 10 s before the cut and a lateral offset above 120000
                        // (1.44e10 is its square).
                        if (!viseeDite && ttc > 4 && ttc < 10 && e.Distance * e.Distance - devant * devant > 1.44e10)
                        {
                            viseeDite = true;
                            dire(174, "", "");
                        }
                    }
                }
                double depuis = e.Temps - debut;
                // Given once per warp, 1 s after entry.
                if (!entreeDite && depuis >= 1)
                {
                    entreeDite = true;
                    // Without a target there is no estimate.
                    Trajet t = cible == "" ? null : Estimer(e);
                    if (t == null) dire(112, "", "");
                    else if (t.Arrets < 0) dire(118, cible, "temps=" + Secondes(t.Temps));
                    else if (t.Arrets > 0) dire(111, cible, "temps=" + Secondes(t.Temps) + ",arrets=" + t.Arrets + ",recharge=" + Secondes(t.Recharge));
                    else if (e.CibleGenre == TypeAstre.Inconnu)
                    {
                        if (t.Temps > 8) dire(173, cible, "temps=" + Secondes(t.Temps - Parole));
                    }
                    else if (!e.MemeSysteme) dire(110, cible, "temps=" + Secondes(t.Temps));
                    else if (t.Temps > 8) dire(125, cible, "temps=" + Secondes(t.Temps - Parole));
                    // The hazard on the route follows whatever entry message was chosen.
                    Astre ruche = RucheSurTrajet(e);
                    if (ruche != null) dire(122, ruche.Nom, "");
                }
                // Starts 3 s into the warp, or at once within the same system, and is checked on
                // every call until one of its messages fires.
                if (entreeDite && !sortieDite && (depuis >= 3 || e.MemeSysteme))
                {
                    // L'annonce de sortie est liée à la coupure, pas à une seconde fixe.
                    double plus = 0, conso = e.ConsoDistorsion - e.Recharge;
                    bool sansMesure = e.MemeSysteme && e.CibleGenre == 1 && systemeDepart == e.Systeme;
                    // 1e9 means no estimate: no target, a Genre 3 target (left to the beeps), no
                    // approach, or a Genre 1 target in the starting system.
                    double sortie = cible == "" || e.CibleGenre == TypeAstre.Inconnu || e.Approche <= 0 || sansMesure ? 1e9
                                    : Simuler(e, out plus);
                    // Announced when fewer than 7 s remain, with Parole taken off.
                    if (sortie < 7)
                    {
                        sortieDite = true; sortieTemps = e.Temps;
                        dire(e.CibleGenre == 1 ? 113 : 119, cible, "temps=" + Secondes(sortie - Parole));
                    }
                    else if (conso > 0 && e.Energie / conso < 8)
                    {
                        // Otherwise announced when stored energy lasts under 8 s at the net drain.
                        sortieDite = true; sortieTemps = e.Temps;
                        dire(114, cible, "");
                    }
                }
            }
            else
            {
                if (distorsion)
                {
                    // Warp exit, handled once.
                    distorsion = false;
                    arriveeDite = croisiereDite = false;
                    // The need is computed only for a target in another system reachable by warp;
                    // otherwise it is 0 and no recharge is announced.
                    double besoin = cible != "" && !e.MemeSysteme && e.DistorsionPossible ? Besoin(e) : 0;
                    if (besoin > e.Energie && e.Recharge > 0)
                    {
                        recharge = true;
                        // Wait is the missing energy divided by the recharge rate.
                        dire(116, cible, "recharge=" + Secondes((besoin - e.Energie) / e.Recharge));
                    }
                    else if (e.CibleGenre != TypeAstre.Inconnu)
                    {
                        // A changed or unknown system is announced by name.
                        if (e.Systeme == "" || e.Systeme != systemeDepart) dire(115, e.Systeme, "");
                        // Sortie non annoncée : on redit où l'on est, pas trop près d'une annonce.
                        else if (!sortieDite && e.Temps - sortieTemps > 10)
                        {
                            // Restamped so later announcements keep their spacing.
                            sortieTemps = e.Temps;
                            dire(124, "", "");
                        }
                    }
                }
                // The recharge watch ends when the target is cleared or lies in the same system.
                if (recharge && (cible == "" || e.MemeSysteme)) recharge = false;
                // Runs a full Besoin simulation on every call while the watch is on; the ready
                // message fires once.
                if (recharge && e.Energie >= Besoin(e)) { recharge = false; dire(117, cible, ""); }
                // Arrival and cruise need a target and an approach speed of at least 20.
                if (cible == "" || e.Approche < 20) return;
                double eta = e.Distance / e.Approche;
                if (!arriveeDite && eta < 12)
                {
                    // Marked as said even when muted for coming within 6 s of an exit
                    // announcement.
                    arriveeDite = true;
                    // Pas de double annonce juste après celle de sortie.
                    if (e.Temps - sortieTemps > 6) dire(120, cible, "");
                }
                else if (!arriveeDite && !croisiereDite && e.CibleGenre != TypeAstre.Inconnu && e.MemeSysteme && eta > 30
                         && e.Vitesse > 0.9 * e.VMaxVoile)
                {
                    // Given once, in the same system, more than 30 s out, above 90 % of top sail
                    // speed, and never for Genre 3.
                    croisiereDite = true;
                    dire(121, cible, "temps=" + Secondes(eta));
                }
            }
        }

        // Autonomie rendue par le jeu : alerte, puis rappels.
        public static void Carburant(EtatVol e, Action<int, string, string> dire)
        {
            // rappel is the time of the next empty reminder. A clock more than 100 s earlier than
            // the last alert resets it to 0.
            if (e.Temps < rappel - 700) rappel = 0;  // nouvelle alerte après le vol ou la coupe
            if (e.Autonomie <= 0)
            {
                // Empty: a first alert, then one every 600 s. basDit is also set so the low alert
                // stays silent until Autonomie climbs above 4 minutes.
                if (!videDit || e.Temps >= rappel) { videDit = basDit = true; rappel = e.Temps + 600; dire(130, "", ""); }
                return;
            }
            videDit = false;
            // Hysteresis: the low alert fires once under 120 s and is rearmed only above 240 s.
            if (e.Autonomie > 4 * 60) { basDit = false; return; }
            if (e.Autonomie < 2 * 60 && !basDit) { basDit = true; dire(131, "", "temps=" + Secondes(e.Autonomie)); }
        }

        // Phrase décrivant le trajet jusqu'à la cible.
        public static string Phrase(EtatVol e)
        {
            // Distances from 240000 (0.1 AL) are converted with AL, shorter ones with UA.
            string loin = e.Distance >= 240000 ? Rapport.T("{0} années-lumière", Rapport.N(e.Distance / AL))
                                               : Rapport.T("{0} unités astronomiques", Rapport.N(e.Distance / UA));
            Trajet t = Estimer(e);
            string s = e.Cible + ", " + loin + ". ";
            Astre ruche = RucheSurTrajet(e);
            string avis = ruche == null ? "" : Rapport.T(". Attention, {0} est sur la route. Fais un détour", ruche.Nom);
            // Déjà lancé vers la cible à bonne vitesse : l'approche donne le temps.
            double temps = !t.Distorsion && e.Approche > e.VMaxVoile * 0.5 ? e.Distance / e.Approche : t.Temps;
            // Impossible trip: only the distance, the impossibility and any hazard are given.
            if (t.Arrets < 0) return s + Rapport.T("Distorsion impossible jusque là : pas assez d'énergie ni de recharge. Mets du combustible dans le mécha") + avis;
            s += t.Distorsion ? Rapport.T("Environ {0} en distorsion", Duree(temps)) : Rapport.T("Environ {0} à vitesse maximale", Duree(temps));
            // Without stops, a recharge of 5 s or less goes unmentioned.
            if (t.Arrets > 0) s += t.Arrets > 1 ? Rapport.T(", {0} arrêts et {1} de recharge", t.Arrets, Duree(t.Recharge))
                                                : Rapport.T(", {0} arrêt et {1} de recharge", t.Arrets, Duree(t.Recharge));
            else if (t.Recharge > 5) s += Rapport.T(", mais il faut {0} de recharge pour l'atteindre", Duree(t.Recharge));
            // The needed count is the stops, plus one departure when not already warping.
            if (t.ManqueDistorseurs) s += Rapport.T(". Attention, pas assez de propulseurs de distorsion : {0} pour {1}", e.Distorseurs, t.Arrets + (e.Distorsion ? 0 : 1));
            if (!t.Distorsion && !e.MemeSysteme) s += Rapport.T(". Sans distorsion, c'est très long");
            return s + avis;
        }

        /// <summary>
        /// Under 90 s gives whole seconds (at least 1), from 5400 s (1.5 h) gives hours, otherwise
        /// rounded minutes; for example 300 s gives 5 minutes.
        /// </summary>
        private static string Duree(double s)
        {
            if (s < 90) return Rapport.T("{0} secondes", Math.Round(Math.Max(1, s)));
            if (s >= 5400) return Rapport.T("{0} heures", Rapport.N(s / 3600));
            return Rapport.T("{0} minutes", Math.Round(s / 60));
        }
    }
}
