// Stand-in for the game's world: biomes by position (Ashlands far south, Deep North far north), a
// flat ground under a sea at a fixed level, rain, and square heightmaps whose paint texture's alpha
// is the lava value. A terrain modifier's painted cells, where set, take the texture's place.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldGenerator
{
  public static WorldGenerator instance;
  public const float AshlandsBelowZ = -6000f, DeepNorthAboveZ = 6000f;
  public WorldGenerator() { instance = this; }

  public static bool IsAshlands(float x, float z) => z < AshlandsBelowZ;

  public Heightmap.Biome GetBiome(Vector3 p) =>
    IsAshlands(p.x, p.z) ? Heightmap.Biome.AshLands
    : p.z > DeepNorthAboveZ ? Heightmap.Biome.DeepNorth
    : Heightmap.Biome.Meadows;
}

public class ZoneSystem
{
  public static ZoneSystem instance;
  public float m_waterLevel = 30f, m_groundHeight = 30f;
  public ZoneSystem() { instance = this; }
  public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public enum LiquidType { Water }

public static class Floating
{
  public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) =>
    ZoneSystem.instance != null && type == LiquidType.Water ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public static class EnvMan
{
  public static bool s_raining;
  public static bool IsWet() => s_raining;
}

public class ClutterSystem
{
  public static ClutterSystem instance;
  public void ResetGrass(Vector3 center, float radius) { }
}

// a square of m_width x m_scale metres centred on its position, with a vertex at both edges
public class Heightmap : MonoBehaviour
{
  public enum Biome { None, Meadows, AshLands, DeepNorth }

  private static readonly List<Heightmap> s_heightmaps = new();
  public int m_width = 64;
  public float m_scale = 1f;
  public Texture2D m_paintMask;
  private TerrainComp m_terrainComp;

  private void Awake()
  {
    m_paintMask = new Texture2D(m_width + 1, m_width + 1);
    s_heightmaps.Add(this);
  }

  public static Heightmap FindHeightmap(Vector3 p) => s_heightmaps.Find(h => h.Reaches(p, 0f));

  public static void FindHeightmap(Vector3 p, float radius, List<Heightmap> heightmaps) =>
    heightmaps.AddRange(s_heightmaps.FindAll(h => h.Reaches(p, radius)));

  private bool Reaches(Vector3 p, float margin)
  {
    float half = m_width * m_scale / 2f + margin;
    Vector3 c = transform.position;
    return Mathf.Abs(p.x - c.x) <= half && Mathf.Abs(p.z - c.z) <= half;
  }

  public Biome GetBiome(Vector3 p) => WorldGenerator.instance.GetBiome(p);

  public void WorldToVertexMask(Vector3 p, out int x, out int y)
  {
    int half = (m_width + 1) / 2;
    x = Mathf.RoundToInt((p.x - transform.position.x) / m_scale) + half;
    y = Mathf.RoundToInt((p.z - transform.position.z) / m_scale) + half;
  }

  public float GetVegetationMask(Vector3 p)
  {
    WorldToVertexMask(p, out int x, out int y);
    x = System.Math.Clamp(x, 0, m_width);
    y = System.Math.Clamp(y, 0, m_width);
    int i = y * (m_width + 1) + x;
    return m_terrainComp != null && m_terrainComp.m_modifiedPaint[i]
      ? m_terrainComp.m_paintMask[i].a
      : m_paintMask.GetPixel(x, y).a;
  }

  public TerrainComp GetAndCreateTerrainCompiler()
  {
    if (m_terrainComp != null) return m_terrainComp;
    var go = new GameObject("_TerrainCompiler");
    go.transform.position = transform.position;
    go.AddComponent<ZNetView>();
    m_terrainComp = go.AddComponent<TerrainComp>();
    m_terrainComp.Init(m_width);
    return m_terrainComp;
  }

  // the game rebuilds the mesh here; nothing to rebuild
  public void Poke(bool delayed, bool clutter) { }
}

// the terrain edits of one heightmap; Save counts what the game would send to the network
public class TerrainComp : MonoBehaviour
{
  public int m_pitch, m_saves;
  public Color[] m_paintMask;
  public bool[] m_modifiedPaint;
  public bool m_initialized;

  public void Init(int width)
  {
    m_pitch = width + 1;
    m_paintMask = new Color[m_pitch * m_pitch];
    m_modifiedPaint = new bool[m_pitch * m_pitch];
    m_initialized = true;
  }

  private void Save(bool force) => m_saves++;
}

public class CinderSpawner : MonoBehaviour
{
  // embers only in the Ashlands
  [MethodImpl(MethodImplOptions.NoInlining)]
  public static bool CanSpawnCinder(Transform transform, ref Heightmap.Biome biome)
  {
    biome = WorldGenerator.instance.GetBiome(transform.position);
    return biome == Heightmap.Biome.AshLands;
  }
}
