/*
 * Heart particles around a petted mob. Emit lazily builds one shared unit quad and a transparent
 * material, then spawns 20 hearts scattered around the origin. Tick lifts each heart, turns it to
 * face the camera, and destroys it after 0.8 s. The mesh and material are static and shared by
 * every instance until DisposeAssets. Clear removes only this instance's hearts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
    /// <summary>Minecraft heart particles that float up around a petted mob.</summary>
    internal sealed class LuckyMobHearts
    {
        private sealed class Heart
        {
            internal GameObject Object;
            internal float Age;
        }
        private readonly List<Heart> hearts = new List<Heart>();
        private static Mesh mesh;
        private static Material material;

        internal void Emit(Transform parent, Vector3 origin, int layer, float scale)
        {
            if (mesh == null)
            {
                mesh = new Mesh();
                mesh.name = "Minecraft heart quad";
                // A unit square centred on the origin in the XY plane, with UVs covering the whole
                // texture.
                mesh.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0),
                    new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0) };
                mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
                mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                // If neither shader exists, Emit throws before any heart is spawned.
                Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                if (shader == null) throw new System.InvalidOperationException(
                    "No Minecraft heart particle shader.");
                material = new Material(shader);
                material.name = "Minecraft heart particle";
                material.mainTexture = MinecraftAssets.Texture("mob_heart");
            }
            for (int i = 0; i < 20; i++)
            {
                // A wave of hearts replaces the oldest ones rather than
                // refusing to spawn once the buffer fills.
                if (hearts.Count >= 100)
                {
                    if (hearts[0].Object != null) UnityEngine.Object.Destroy(hearts[0].Object);
                    hearts.RemoveAt(0);
                }
                GameObject o = new GameObject("Minecraft friendship heart");
                o.layer = layer;
                o.transform.SetParent(parent, false);
                // Hearts scatter ±3 sideways and 0.4..1.5 upward, times scale, so at scale 1 they
                // fill a 6×6 area around the mob.
                o.transform.position = origin + new Vector3(
                    Random.Range(-3f, 3f), Random.Range(0.4f, 1.5f), Random.Range(-3f, 3f)) * scale;
                // Each heart is 0.28 of its parent's scale, times the emit scale.
                o.transform.localScale = Vector3.one * 0.28f * scale;
                o.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer r = o.AddComponent<MeshRenderer>();
                r.sharedMaterial = material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                hearts.Add(new Heart { Object = o });
            }
        }

        internal void Tick(Camera camera, float delta, float scale)
        {
            for (int i = hearts.Count - 1; i >= 0; i--)
            {
                Heart h = hearts[i];
                h.Age += delta;
                // Lifetime is a fixed 0.8 s, summed from the deltas passed to Tick.
                if (h.Object == null || h.Age >= 0.8f)
                {
                    if (h.Object != null) UnityEngine.Object.Destroy(h.Object);
                    hearts.RemoveAt(i);
                    continue;
                }
                // Hearts rise 0.6·scale per second in local space, using the scale passed to Tick.
                // At scale 1 a heart climbs 0.48 over its life.
                h.Object.transform.localPosition += Vector3.up * (delta * 0.6f * scale);
                if (camera != null) h.Object.transform.rotation = camera.transform.rotation;
            }
        }

        internal void Clear()
        {
            foreach (Heart h in hearts)
                if (h.Object != null) UnityEngine.Object.Destroy(h.Object);
            hearts.Clear();
        }

        internal static void DisposeAssets()
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            if (material != null) UnityEngine.Object.Destroy(material);
            mesh = null; material = null;
        }
    }
}
