/*
 * Builds and caches the meshes, textures and materials that show the 1.2.6 batch props: whole item
 * sprites, 4-pixel shards cut from a texture, colour-cycled experience orbs, and a half-scale
 * armor stand with a Steve head, dyed leather armor and a stone pickaxe. Each builder keys its
 * result by a string in one of three static dictionaries, so a repeated request returns the shared
 * asset it built the first time. The public entry points create GameObjects under a given parent
 * that reference these shared meshes and materials. Dispose destroys the textures and materials
 * listed in owned and empties every cache, after which later calls build fresh assets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineKnuckle
{
	internal static class LuckyBatch126Assets
	{
		private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
		private static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();
		private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
		/// <summary>
		/// Textures and materials created here, kept so Dispose can destroy them.
		/// </summary>
		private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

		private static Texture2D Crop(string name, int x, int y, int size)
		{
			// The key includes the source name and the rectangle, so each region is copied once;
			// for example, orb frame 2 uses "lucky126_xp_orb:32:48:16".
			string key = name + ":" + x + ":" + y + ":" + size;
			Texture2D existing;
			if(textures.TryGetValue(key, out existing)) return existing;
			Texture2D cropped = new Texture2D(size, size, TextureFormat.RGBA32, false){
				name = key,
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Clamp
			};
			// Unity counts pixel coordinates from the bottom-left, and GetPixels needs a readable
			// source and a block that lies inside it.
			cropped.SetPixels(MinecraftAssets.Texture(name).GetPixels(x, y, size, size));
			// The copy stays readable because Surface reads its pixels again with GetPixels.
			cropped.Apply(false, false);
			textures.Add(key, cropped);
			owned.Add(cropped);
			return cropped;
		}

		/// <summary>
		/// Cached by key alone, so a later call with the same key returns the first material even
		/// if it passes a different texture, tint or overlay.
		/// </summary>
		private static Material Surface(string key, Texture2D original, Color tint, string overlay = null)
		{
			Material existing;
			if(materials.TryGetValue(key, out existing)) return existing;
			Color[] colors = original.GetPixels();
			// The overlay is read with the same index as the base, so it needs at least as many
			// pixels as the original.
			Color[] top = overlay == null ? null : MinecraftAssets.Texture(overlay).GetPixels();
			for(int i = 0; i < colors.Length; i++)
			{
				Color pixel = colors[i];
				pixel.r *= tint.r;
				pixel.g *= tint.g;
				pixel.b *= tint.b;
				if(top != null)
				{
					Color over = top[i];
					// Standard source-over blend with the overlay on top: for an overlay alpha of
					// 0.5 over an opaque pixel, alpha is 1 and each channel is half overlay and
					// half tinted base.
					float alpha = over.a + pixel.a * (1f - over.a);
					// When both pixels are fully transparent the result is Color.clear, which
					// avoids dividing by zero.
					pixel = alpha <= 0f ? Color.clear : new Color((over.r * over.a + pixel.r * pixel.a * (1f - over.a)) / alpha, (over.g * over.a + pixel.g * pixel.a * (1f - over.a)) / alpha, (over.b * over.a + pixel.b * pixel.a * (1f - over.a)) / alpha, alpha);
				}
				colors[i] = pixel;
			}
			Texture2D result = new Texture2D(original.width, original.height, TextureFormat.RGBA32, false){
				name = key,
				filterMode = FilterMode.Point,
				wrapMode = TextureWrapMode.Clamp
			};
			result.SetPixels(colors);
			// The baked texture is made non-readable after upload, since nothing here reads it
			// back.
			result.Apply(false, true);
			owned.Add(result);
			// The tint and overlay are already baked into the pixels, so the material gets only
			// the finished texture.
			existing = BlockMaterialFactory.Create(BlockMaterialFactory.Resolve(), result, Vector2.one, "Lucky 1.2.6 " + key);
			materials.Add(key, existing);
			owned.Add(existing);
			return existing;
		}

		private static Mesh SpriteMesh(string key, Texture2D texture, bool flat)
		{
			Mesh existing;
			if(meshes.TryGetValue(key, out existing)) return existing;
			// Flat meshes come from the alpha mask as a single sheet, and the others are extruded
			// 0.0625 deep. The cache key is only the name, so whichever shape is asked for first
			// under a key is the one kept.
			existing = ToolAssets.MakeMesh(flat ? PixelGeometry.Flat(ToolAssets.Mask(texture), texture.width, texture.height) : PixelGeometry.Extrude(ToolAssets.Mask(texture), texture.width, texture.height, 0.0625f), "Lucky 1.2.6 " + key, !flat);
			meshes.Add(key, existing);
			return existing;
		}

		private static GameObject ObjectWithMesh(Transform parent, string name, int layer, Mesh mesh, Material material, bool flat)
		{
			GameObject result = new GameObject(name){layer = layer};
			result.transform.SetParent(parent, false);
			result.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer renderer = result.AddComponent<MeshRenderer>();
			// Extruded meshes get the same material in two slots and flat meshes get one.
			renderer.sharedMaterials = flat ? new Material[]{material} : new Material[]{material, material};
			renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			return result;
		}

		internal static GameObject Sprite(Transform parent, string texture, int layer)
		{
			Texture2D original = MinecraftAssets.Texture(texture);
			return ObjectWithMesh(parent, texture, layer, SpriteMesh(texture, original, false), Surface(texture, original, Color.white), false);
		}

		internal static GameObject Shard(Transform parent, string texture, int fragment, int layer)
		{
			// Fragments tile 4-pixel cells four to a row; fragment 6 gives x = 8 and y = 4.
			int x = fragment % 4 * 4;
			int y = fragment / 4 * 4;
			string name = texture + " shard " + fragment;
			Texture2D cropped = Crop(texture, x, y, 4);
			return ObjectWithMesh(parent, name, layer, SpriteMesh(name, cropped, true), Surface(name, cropped, Color.white), true);
		}

		internal static GameObject Orb(Transform parent, int value, int layer)
		{
			// Values 7 and up use frame 2, values 3 to 6 use frame 1, and smaller values use frame
			// 0. Each frame is a 16-pixel cell at column frame×16, row 48.
			int frame = LuckyBatch126SceneRules.OrbFrame(value);
			string name = "xp orb " + frame;
			Texture2D original = Crop("lucky126_xp_orb", frame * 16, 48, 16);
			// The object starts with the phase 0 material; callers can swap in other phases from
			// OrbMaterial.
			return ObjectWithMesh(parent, name, layer, SpriteMesh(name, original, true), OrbMaterial(frame, 0), true);
		}

		internal static Material OrbMaterial(int frame, int phase)
		{
			// Wraps any phase, including negative ones, into 0–7; −1 becomes 7.
			phase = (phase % 8 + 8) % 8;
			// Each phase steps the angle by 45 degrees. Red follows the sine and runs from 0 to 1,
			// green stays at 1, and blue follows the sine shifted by 240 degrees and is scaled to
			// between 0 and 0.2. At phase 2, red is 1 and blue is 0.05. There are at most 24
			// frame/phase materials.
			float angle = phase * Mathf.PI / 4f;
			return Surface("xp " + frame + ":" + phase, Crop("lucky126_xp_orb", frame * 16, 48, 16), new Color((Mathf.Sin(angle) + 1f) * .5f, 1f, (Mathf.Sin(angle + 4.18879f) + 1f) * .1f, 1f));
		}

		/// <summary>
		/// Fixed splay, in degrees, for the limbs; every other part stays unrotated.
		/// </summary>
		private static Quaternion PartRotation(string name)
		{
			if(name == "left_arm") return Quaternion.Euler(-10f, 0f, 10f);
			if(name == "right_arm") return Quaternion.Euler(-15f, 0f, -10f);
			if(name == "left_leg") return Quaternion.Euler(-1f, 0f, 1f);
			if(name == "right_leg") return Quaternion.Euler(1f, 0f, -1f);
			return Quaternion.identity;
		}

		/// <summary>
		/// The mesh is keyed by texture and part name. The material key adds the dye, so each dye
		/// colour on a part gets its own baked texture. A dye of −1 means no tint.
		/// </summary>
		private static Transform Part(Transform parent, LuckyMobPart part, LuckyMobModel model, string texture, int layer, int dye = -1, string overlay = null)
		{
			Texture2D original = MinecraftAssets.Texture(texture);
			string key = texture + "/" + part.Name;
			Mesh mesh;
			if(!meshes.TryGetValue(key, out mesh))
			{
				mesh = ToolAssets.MakeMesh(LuckyMobGeometry.Build(part, model.Width, model.Height, ToolAssets.Mask(original), 0f), key, false);
				meshes.Add(key, mesh);
			}
			Material material = Surface(key + ":" + dye, original, dye < 0 ? Color.white : LuckyMobAssets.Dye(dye), overlay);
			GameObject obj = ObjectWithMesh(parent, part.Name, layer, mesh, material, true);
			float[] pose = part.Pose;
			// The pose is in model pixels. Dividing by 16 converts it to units, and Y and Z are
			// negated to match Unity axes; the stand's right_arm pose (−5, 2, 0) becomes (−0.3125,
			// −0.125, 0).
			obj.transform.localPosition = new Vector3(pose[0], -pose[1], -pose[2]) / 16f;
			// The rotation comes from the part name; any rotation values in the pose are not used.
			obj.transform.localRotation = PartRotation(part.Name);
			return obj.transform;
		}

		internal static GameObject MiniSteve(Transform parent, int layer, int chest, int legs, int feet)
		{
			GameObject root = new GameObject("Baby Steve armor stand"){layer = layer};
			root.transform.SetParent(parent, false);
			GameObject stand = new GameObject("Small original armor stand model"){layer = layer};
			stand.transform.SetParent(root.transform, false);
			// The model is drawn at half size and lifted 0.75 units inside the root.
			stand.transform.localScale = Vector3.one * .5f;
			stand.transform.localPosition = Vector3.up * .75f;
			LuckyMobModel model = LuckyBatch126ModelData.Stand();
			Transform rightArm = null;
			foreach(LuckyMobPart part in model.Root.Children)
			{
				// The base plate and hat parts of the stand are never drawn.
				if(part.Name == "base_plate" || part.Name == "hat") continue;
				Transform mounted = Part(stand.transform, part, model, "lucky126_armor_stand", layer);
				// The right arm is kept so the pickaxe can be parented to it and follow it.
				if(part.Name == "right_arm") rightArm = mounted;
			}
			// Only the head is taken from the zombie model, textured with the Steve skin.
			LuckyMobModel steve = LuckyMobVisualData.Get("zombie");
			foreach(LuckyMobPart part in steve.Root.Children)
				if(part.Name == "head") Part(stand.transform, part, steve, "lucky126_steve", layer);
			LuckyMobModel armor = LuckyBatch126ModelData.Armor();
			LuckyMobModel leggings = LuckyBatch126ModelData.Leggings();
			// In the outer leather layer, the chest dye colours the body and arms and the feet dye
			// colours the legs. The leggings layer below uses the legs dye.
			foreach(LuckyMobPart part in armor.Root.Children)
			{
				if(part.Name == "body" || part.Name == "right_arm" || part.Name == "left_arm")
					Part(stand.transform, part, armor, "lucky126_leather_1", layer, chest, "lucky126_leather_1_overlay");
				if(part.Name == "right_leg" || part.Name == "left_leg")
					Part(stand.transform, part, armor, "lucky126_leather_1", layer, feet, "lucky126_leather_1_overlay");
			}
			foreach(LuckyMobPart part in leggings.Root.Children)
				if(part.Name == "body" || part.Name == "right_leg" || part.Name == "left_leg")
					Part(stand.transform, part, leggings, "lucky126_leather_2", layer, legs, "lucky126_leather_2_overlay");
			if(rightArm != null)
			{
				GameObject pickaxe = Sprite(rightArm, "lucky126_stone_pickaxe", layer);
				Quaternion grasp = Quaternion.AngleAxis(-90f, Vector3.up) * Quaternion.AngleAxis(25f, Vector3.forward);
				pickaxe.transform.localScale = Vector3.one * .8f;
				// Subtracts the rotated, scaled offset so that the sprite point at (−0.25, −0.25)
				// lands on the hand point (0, −0.58, 0.04).
				pickaxe.transform.localPosition = new Vector3(0f, -.58f, .04f) - grasp * (new Vector3(-.25f, -.25f, 0f) * .8f);
				pickaxe.transform.localRotation = grasp;
			}
			return root;
		}

		internal static void Dispose()
		{
			// Unity's null check skips items that were already destroyed elsewhere.
			foreach(UnityEngine.Object item in owned) if(item != null) UnityEngine.Object.Destroy(item);
			owned.Clear();
			materials.Clear();
			textures.Clear();
			meshes.Clear();
		}
	}
}
