// Stand-in for the host game's world pieces: handholds, props, lamps, levels, the recycler, the
// denizen zones, the spawners and the sound helpers (UT_AudioClipHandler, AudioManager).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

[Serializable] public class HandholdModule { }

/// A grip the player's hands can hold. Hammering drives a piton in until it is secure.
public class CL_Handhold : MonoBehaviour
{
    public bool active = true, secure, canHammer, useSharedHandholdMaterial = true;
    public float hammerProgress, hammerNeeded = 3f;
    public Renderer handholdRenderer;
    public List<HandholdModule> modules = new List<HandholdModule>();
    public UnityEvent activeEvent = new UnityEvent(), stopEvent = new UnityEvent(), hammerEvent = new UnityEvent();

    public void Initialize() { if (handholdRenderer == null) handholdRenderer = GetComponent<Renderer>(); if (active) activeEvent?.Invoke(); }

    public bool GetHolding()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null || player.hands == null) return false;
        foreach (ENT_Player.Hand hand in player.hands) if (hand != null && hand.holding == this) return true;
        return false;
    }

    public void ForceDropHands()
    {
        ENT_Player player = ENT_Player.GetPlayer();
        if (player == null || player.hands == null) return;
        foreach (ENT_Player.Hand hand in player.hands) if (hand != null && hand.holding == this) hand.DropHand(true);
        stopEvent?.Invoke();
    }

    public void HammerIn(float amount)
    {
        if (secure) return;
        hammerProgress += amount;
        hammerEvent?.Invoke();
        if (hammerProgress >= hammerNeeded) secure = true;
    }

    void OnDisable() { ForceDropHands(); }
}

/// A physical object in the world: an entity that can be pushed and broken.
public class CL_Prop : GameEntity
{
    public float breakVelocity = 15f;
    public void AddBreakingVelocity(Vector3 velocityChange)
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.velocity += velocityChange;
        if (velocityChange.magnitude >= breakVelocity) Kill("break", null);
    }
    public override void AddForceAtPosition(Vector3 force, Vector3 point, string type = "")
    {
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.AddForce(force, ForceMode.Impulse);
        else AddForce(force, type);
    }
}

/// The game's own light source: it holds its colour, range and shape (nothing is lit here).
public class CL_Lamp : MonoBehaviour
{
    public float angle, attentuation = 1f, bypassLightmap, intensity = 1f, range = 5f;
    public bool isEffector, lampActive = true, prioritizeOnEnable;
    public Color color = Color.white;
    public void SetColor(Color value) { color = value; }
    public void SetRange(float value) { range = value; }
}

/// A level section; safe areas hold no hostile spawns.
public class M_Level : MonoBehaviour
{
    public bool safeArea;
}

/// Turns items set in its box into roaches (the currency) for the run.
public class ENV_Recycler : MonoBehaviour
{
    public int recycledWorth, bonusWorth = 10;
    private float roachRecycleRatio = 0.5f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return;
        List<Item_Object> contents = new List<Item_Object>();
        foreach (Collider found in Physics.OverlapBox(transform.TransformPoint(box.center), Vector3.Scale(box.size, transform.lossyScale) * 0.5f, transform.rotation, ~0, QueryTriggerInteraction.Ignore))
        {
            Item_Object candidate = found.GetComponentInParent<Item_Object>();
            if (candidate != null && !contents.Contains(candidate)) contents.Add(candidate);
        }
        foreach (Item_Object obj in contents)
        {
            Item item = obj.itemData;
            if (item == null || item.hasBeenDestroyed || item.worth <= 0) continue;
            int value;
            if (item.HasTag("currency")) value = item.worth;
            else value = Mathf.FloorToInt(obj.itemData.worth * roachRecycleRatio);
            if (item.worth >= bonusWorth) value++;
            recycledWorth += item.worth;
            CL_GameManager.AddRoaches(value, false);
            item.Destroy(true);
        }
    }
}

/// Marks an area where denizens come in waves.
public class ENV_DenizenWaveZone : MonoBehaviour { }

/// Marks a room that locks down while its denizens live.
public class ENV_DenizenSecurityLockout : MonoBehaviour { }

/// Spawns an entity prefab at its position, on Start when spawnOnStart is set.
public class UT_SpawnEntity : MonoBehaviour
{
    public GameObject entity;
    public bool spawnOnStart = true, forceKinematicIfRigidbody;
    public Transform customParent;

    void Start() { if (spawnOnStart) Spawn(); }

    public GameObject Spawn()
    {
        if (entity == null) return null;
        GameObject made = Instantiate(entity, transform.position, transform.rotation);
        if (customParent != null) made.transform.SetParent(customParent, true);
        Rigidbody body = made.GetComponent<Rigidbody>();
        if (forceKinematicIfRigidbody && body != null) body.isKinematic = true;
        made.SetActive(true);
        return made;
    }
}

/// Spawns by an entity id from the asset manager.
public class UT_SpawnEntityByID : MonoBehaviour
{
    public string entityID;
    public bool spawnOnStart = true, forceKinematicIfRigidbody, useCustomEntityData;
    public int respawnLimit = -1;
    public Transform customParent;

    void Start() { if (spawnOnStart) Spawn(); }

    public GameObject Spawn()
    {
        GameObject prefab = CL_AssetManager.GetAssetGameObject(entityID);
        if (prefab == null) return null;
        GameObject made = Instantiate(prefab, transform.position, transform.rotation);
        if (customParent != null) made.transform.SetParent(customParent, true);
        Rigidbody body = made.GetComponent<Rigidbody>();
        if (forceKinematicIfRigidbody && body != null) body.isKinematic = true;
        made.SetActive(true);
        return made;
    }
}

/// Spawns one of its entries by id, or a random one.
public class UT_SPT_Spawner : MonoBehaviour
{
    [Serializable] public class Entry { public string id; public GameObject prefab; }
    public List<Entry> entries = new List<Entry>();
    public bool spawnOnStart = true;
    public UnityEvent OnSpawnEvent = new UnityEvent();

    void Start() { if (spawnOnStart) Spawn(); }

    public void Spawn() { Spawn(null); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string id)
    {
        Entry chosen = null;
        foreach (Entry entry in entries) if (entry != null && entry.id == id) chosen = entry;
        if (chosen == null && entries.Count > 0) chosen = entries[UnityEngine.Random.Range(0, entries.Count)];
        if (chosen == null || chosen.prefab == null) return;
        GameObject made = Instantiate<GameObject>(chosen.prefab, transform.position, transform.rotation);
        made.SetActive(true);
        OnSpawnEvent?.Invoke();
    }
}

/// Plays named sound sets through the object's AudioSource.
public class UT_AudioClipHandler : MonoBehaviour
{
    [Serializable]
    public class AudioSet
    {
        public string name;
        public List<AudioClip> clips = new List<AudioClip>();
        public float minVolume = 1f, maxVolume = 1f, minPitch = 1f, maxPitch = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlaySound(AudioSource source)
        {
            if (source == null || clips == null || clips.Count == 0) return;
            source.pitch = UnityEngine.Random.Range(minPitch, maxPitch);
            source.PlayOneShot(clips[UnityEngine.Random.Range(0, clips.Count)], UnityEngine.Random.Range(minVolume, maxVolume));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayAtPoint(Vector3 position)
        {
            if (clips == null || clips.Count == 0) return;
            AudioManager.PlaySound(clips[UnityEngine.Random.Range(0, clips.Count)], position, UnityEngine.Random.Range(minVolume, maxVolume),
                UnityEngine.Random.Range(minPitch, maxPitch), 1f, false, 0f, null, name);
        }
    }

    [Serializable]
    public class AudioGroup
    {
        public string name;
        public List<AudioSet> audioSets = new List<AudioSet>();
    }

    public List<AudioGroup> groups = new List<AudioGroup>();

    /// "group" plays a random set of the group, "group:set" a named one.
    public void PlaySound(string id)
    {
        string[] parts = id.Split(':');
        foreach (AudioGroup group in groups)
        {
            if (group.name != parts[0] || group.audioSets.Count == 0) continue;
            AudioSet chosen = group.audioSets[UnityEngine.Random.Range(0, group.audioSets.Count)];
            if (parts.Length > 1) chosen = group.audioSets.Find(set => set.name == parts[1]);
            if (chosen == null) return;
            AudioSource source = GetComponent<AudioSource>();
            if (source != null) chosen.PlaySound(source); else chosen.PlayAtPoint(transform.position);
            return;
        }
    }
}

/// Plays one-off sounds on pooled sources and holds the mixer groups and the music: the game's
/// soundtrack loops on the music group of its mixer.
public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    /// The sources that play the game's music; one-off sounds play on the pool.
    internal static List<AudioSource> auds = new List<AudioSource>();
    static List<AudioSource> pool = new List<AudioSource>();
    public AudioMixerGroup soundtrackMixer, gameMixer, UIMixer;
    public List<AudioSource> music = new List<AudioSource>();

    void Awake()
    {
        instance = this;
        AudioMixer mixer = new AudioMixer { name = "Master" };
        soundtrackMixer = new AudioMixerGroup { name = "Music", audioMixer = mixer };
        gameMixer = new AudioMixerGroup { name = "Game", audioMixer = mixer };
        UIMixer = new AudioMixerGroup { name = "UI", audioMixer = mixer };
        AudioSource soundtrack = new GameObject("Soundtrack").AddComponent<AudioSource>();
        soundtrack.transform.SetParent(transform, false);
        soundtrack.clip = AudioClip.Create("Soundtrack", 44100, 1, 44100, false);
        soundtrack.outputAudioMixerGroup = soundtrackMixer; soundtrack.loop = true;
        soundtrack.Play();
        music.Add(soundtrack);
        auds = new List<AudioSource> { soundtrack };
    }

    public static AudioSource PlaySound(AudioClip clip, Vector3 position, float volume, float pitch, float spatial, bool loop, float delay,
        Transform parent, string group)
    {
        if (clip == null || instance == null) return null;
        pool.RemoveAll(source => source == null);
        AudioSource free = pool.Find(source => !source.isPlaying && !source.loop);
        if (free == null)
        {
            free = new GameObject("Sound").AddComponent<AudioSource>();
            free.transform.SetParent(instance.transform, false);
            pool.Add(free);
        }
        if (parent != null) free.transform.SetParent(parent, false);
        free.transform.position = position;
        free.clip = clip; free.volume = volume; free.pitch = pitch; free.spatialBlend = spatial; free.loop = loop;
        free.outputAudioMixerGroup = instance.gameMixer;
        if (delay > 0f) instance.StartCoroutine(PlayLater(free, delay)); else free.Play();
        return free;
    }

    static System.Collections.IEnumerator PlayLater(AudioSource source, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (source != null) source.Play();
    }
}
