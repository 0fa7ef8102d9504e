// Stand-in for the game: the game session, localization, helpers, weather and status effects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_durabilityRate = 1f;
    public static float m_resourceRate = 1f;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // Stackable drops scale with the world's resource rate.
    public int ScaleDrops(ItemDrop.ItemData item, int amount) =>
        item.m_shared.m_maxStackSize > 1 ? Mathf.Max(1, Mathf.RoundToInt(amount * m_resourceRate)) : amount;
}

// Translates "$token" words it knows; every other text passes through unchanged.
public partial class Localization
{
    public static Localization instance = new Localization();
    public static event Action OnLanguageChange;
    public string m_language = "English";
    public Dictionary<string, string> m_words = new Dictionary<string, string>();

    public string GetSelectedLanguage() => m_language;
    public void AddWord(string key, string value) { m_words[key] = value; }

    public void SetLanguage(string language)
    {
        m_language = language;
        OnLanguageChange?.Invoke();
    }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || m_words.Count == 0) return text;
        return Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject == null ? "" : GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Camera GetMainCamera() => Camera.main;

    // True when the transform is the ancestor itself or lies under it.
    public static bool IsAncestor(Transform item, Transform ancestor)
    {
        for (Transform t = item; t != null; t = t.parent)
            if (t == ancestor) return true;
        return false;
    }
}

// Day, night and weather as the host sets them.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public static bool s_night;
    public static bool s_wet;

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsNight() => s_night;
    public static bool IsWet() => s_wet;
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_time;

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
}

// Warm and sheltered: after m_delay seconds the character counts as rested.
public partial class SE_Cozy : StatusEffect
{
    public float m_delay = 10f;
    public bool m_rested;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_time >= m_delay) m_rested = true;
    }
}
