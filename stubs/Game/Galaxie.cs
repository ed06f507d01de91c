// Stand-in for the game's universe (the host program): stars and planets with their positions, veins summary,
// the space sector (astros, dark-fog hives, space enemies and crafts) and Dyson spheres. The host fills it.
using System;
using System.Linq;
using UnityEngine;

public partial class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public int starCount { get { return stars.Length; } }

    // Numéros : étoile n -> astroId n*100, sa planète k -> n*100 + k.
    public StarData StarById(int starId) { return stars.FirstOrDefault(s => s != null && s.id == starId); }
    public PlanetData PlanetById(int planetId)
    {
        StarData s = StarById(planetId / 100);
        return s == null ? null : s.planets.FirstOrDefault(p => p != null && p.id == planetId);
    }
}

public partial class StarData
{
    public int id, index;
    public string name = "", overrideName = "";
    public string displayName { get { return string.IsNullOrEmpty(overrideName) ? name : overrideName; } }
    public int astroId { get { return id * 100; } }
    public VectorLF3 uPosition;
    public PlanetData[] planets = new PlanetData[0];
}

public enum EPlanetType { None, Vocano, Ocean, Desert, Ice, Gas }

public partial class PlanetData
{
    public int id, index;
    public string name = "", overrideName = "";
    public string displayName { get { return string.IsNullOrEmpty(overrideName) ? name : overrideName; } }
    public int astroId { get { return id; } }
    public StarData star;
    public EPlanetType type;
    public float radius = 200f;
    /// <summary>
    /// The game's realRadius is radius multiplied by the planet's scale, but this stub has no scale
    /// and returns radius as it is.
    /// </summary>
    public float realRadius { get { return radius; } }
    public VectorLF3 uPosition;
    public int waterItemId;
    public float windStrength = 1f, luminosity = 1f;
    public int[] gasItems;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public PlanetAuxData aux;
    public VeinGroup[] runtimeVeinGroups = new VeinGroup[0];
    public bool scanned, scanning;

    public PlanetData() { aux = new PlanetAuxData { planet = this }; }

    // Relevé des filons : ici immédiat, d'après les groupes de filons de l'usine quand elle existe.
    public void RunScanThread()
    {
        scanning = true;
        if (factory != null && factory.veinGroups != null) runtimeVeinGroups = factory.veinGroups.ToArray();
        scanned = true;
        scanning = false;
    }
}

public partial class PlanetAuxData
{
    public PlanetData planet;

    // Sur la grille de construction : latitude et longitude arrondies au cinquième de degré, posée sur le sol.
    public Vector3 Snap(Vector3 pos, bool onTerrain)
    {
        Maths.GetLatitudeLongitude(pos, out float lat, out float lon);
        return Maths.GetPosByLatitudeAndLongitude((float)Math.Round(lat * 5) / 5f, (float)Math.Round(lon * 5) / 5f, planet.realRadius);
    }
}

public partial struct VeinGroup
{
    public EVeinType type;
    public int count;
    public long amount;
    public Vector3 pos;
}

public partial struct AstroData
{
    public int id;
    public VectorLF3 uPos, uPosNext;
    public float uRadius;
}

public partial class SpaceSector
{
    public AstroData[] galaxyAstros = new AstroData[0];  // par astroId (étoiles et planètes)
    public AstroData[] astros = new AstroData[0];        // ruches : astroId - 1000000
    public EnemyDFHiveSystem[] dfHives = new EnemyDFHiveSystem[0];  // par index d'étoile, liste chaînée
    public EnemyData[] enemyPool = new EnemyData[1];
    public int enemyCursor = 1;
    public CraftData[] craftPool = new CraftData[1];
    public int craftCursor = 1;
    public bool isCombatMode = true;
    public CombatSpaceSystem combatSpaceSystem = new CombatSpaceSystem();

    public EnemyDFHiveSystem GetHiveByAstroId(int hiveAstroId)
    {
        foreach (EnemyDFHiveSystem premiere in dfHives)
            for (EnemyDFHiveSystem h = premiere; h != null; h = h.nextSibling)
                if (h.hiveAstroId == hiveAstroId) return h;
        return null;
    }

    public AstroData Astre(int astroId)
    {
        if (astroId > 1000000) return astroId - 1000000 < astros.Length ? astros[astroId - 1000000] : default(AstroData);
        return astroId > 0 && astroId < galaxyAstros.Length ? galaxyAstros[astroId] : default(AstroData);
    }

    // Position d'univers d'un point donné dans le repère d'un astre (0 : déjà dans l'univers).
    public void TransformFromAstro(int astroId, out VectorLF3 upos, Vector3 lpos)
    {
        upos = astroId == 0 ? (VectorLF3)lpos : Astre(astroId).uPos + lpos;
    }
    public void TransformFromAstro(int astroId, ref VectorLF3 upos, VectorLF3 lpos)
    {
        upos = astroId == 0 ? lpos : Astre(astroId).uPos + lpos;
    }

    public int AjouterEnnemi(EnemyData e)
    {
        if (enemyCursor >= enemyPool.Length) Array.Resize(ref enemyPool, enemyCursor * 2);
        e.id = enemyCursor;
        enemyPool[enemyCursor] = e;
        return enemyCursor++;
    }
}

public partial class DysonSphere
{
    public StarData starData;
    public DysonSwarm swarm = new DysonSwarm();
    public bool isEmpty = true;
    public long energyGenCurrentTick, energyReqCurrentTick;
    public long totalConstructedCellPoint, totalCellPoint, totalConstructedStructurePoint, totalStructurePoint;
}

public partial class DysonSwarm
{
    public int sailCount;
}

public partial struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double sqrMagnitude { get { return x * x + y * y + z * z; } }
    public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static VectorLF3 operator *(VectorLF3 a, double d) { return new VectorLF3(a.x * d, a.y * d, a.z * d); }
    public static implicit operator VectorLF3(Vector3 v) { return new VectorLF3(v.x, v.y, v.z); }
    public static explicit operator Vector3(VectorLF3 v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }
}

// Repère d'une planète : y vers le pôle nord, longitude comptée de l'axe x vers l'axe z (est positif).
public static partial class Maths
{
    public static Vector3 Forward(Quaternion rot) { return rot * Vector3.forward; }

    public static void GetLatitudeLongitude(Vector3 pos, out float lat, out float lon)
    {
        Vector3 n = pos.normalized;
        lat = (float)(Math.Asin(Math.Max(-1f, Math.Min(1f, n.y))) * 180 / Math.PI);
        lon = (float)(Math.Atan2(n.z, n.x) * 180 / Math.PI);
    }

    // Degrés et minutes, avec l'hémisphère.
    public static void GetLatitudeLongitude(Vector3 pos, out int latd, out int latf, out int logd, out int logf,
        out bool north, out bool south, out bool west, out bool east)
    {
        GetLatitudeLongitude(pos, out float lat, out float lon);
        north = lat > 0; south = lat < 0; east = lon > 0; west = lon < 0;
        int la = (int)Math.Round(Math.Abs(lat) * 60), lo = (int)Math.Round(Math.Abs(lon) * 60);
        latd = la / 60; latf = la % 60; logd = lo / 60; logf = lo % 60;
    }

    public static Vector3 GetPosByLatitudeAndLongitude(float lat, float lon, float radius)
    {
        double a = lat * Math.PI / 180, o = lon * Math.PI / 180;
        return new Vector3((float)(Math.Cos(a) * Math.Cos(o)), (float)Math.Sin(a), (float)(Math.Cos(a) * Math.Sin(o))) * radius;
    }

    // Debout sur la sphère en pos, le nez vers le nord, tourné de angle degrés autour de la verticale.
    public static Quaternion SphericalRotation(Vector3 pos, float angle)
    {
        Vector3 haut = pos.normalized;
        Vector3 nord = Vector3.ProjectOnPlane(Vector3.up, haut);
        if (nord.sqrMagnitude < 1e-6f) nord = Vector3.ProjectOnPlane(Vector3.forward, haut);
        return Quaternion.AngleAxis(angle, haut) * Quaternion.LookRotation(nord.normalized, haut);
    }
}
