// Stand-in for the rest of Valheim that QuaroZa touches: equipment visuals, animation sync, the
// network view, weapon trails, the Hit animation event, localization, the start menu, the camera
// and the console, each with plain behaviour of its own. There is no network: a view is valid and
// owned unless the host says otherwise.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    public Transform m_leftHand;
    public Transform m_backMelee;
    public GameObject m_rightItemInstance;
    public GameObject m_leftItemInstance;
    private readonly List<GameObject> m_backItemInstances = new List<GameObject>();
    private string m_rightItem;
    private string m_leftItem;
    private string[] m_backItems = new string[0];

    private void Awake()
    {
        m_rightHand = Joint("RightHand");
        m_leftHand = Joint("LeftHand");
        m_backMelee = Joint("BackMelee");
    }

    private Transform Joint(string jointName)
    {
        Transform joint = new GameObject(jointName).transform;
        joint.parent = transform;
        return joint;
    }

    public void SetItems(string rightItem, string leftItem, string[] backItems)
    {
        m_rightItem = rightItem;
        m_leftItem = leftItem;
        m_backItems = backItems;
        UpdateVisuals();
    }

    /// <summary>Rebuilds the item instances: drawn items in the hands, sheathed weapons on the back.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        Destroy(m_rightItemInstance);
        Destroy(m_leftItemInstance);
        m_backItemInstances.ForEach(Destroy);
        m_backItemInstances.Clear();
        m_rightItemInstance = m_rightItem == null ? null : AttachItem(m_rightItem, m_rightHand, true, false);
        m_leftItemInstance = m_leftItem == null ? null : AttachItem(m_leftItem, m_leftHand, true, false);
        foreach (string backItem in m_backItems)
            m_backItemInstances.Add(AttachItem(backItem, m_backMelee, false, true));
    }

    /// <summary>The item's new GameObject under the joint, with a weapon trail on a child.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject AttachItem(string itemName, Transform joint, bool enableEquipEffects, bool backAttach)
    {
        var item = new GameObject(itemName);
        item.transform.parent = joint;
        var trail = new GameObject("trail");
        trail.transform.parent = item.transform;
        trail.AddComponent<MeleeWeaponTrail>();
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponTrails(bool enabled)
    {
        if (m_rightItemInstance == null) return;
        foreach (MeleeWeaponTrail trail in m_rightItemInstance.GetComponentsInChildren<MeleeWeaponTrail>(true))
            trail.Emit = enabled;
    }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
}

public class ZNetView : MonoBehaviour
{
    public bool m_valid = true;
    public bool m_owner = true;

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner;
}

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake() => m_animator = GetComponentInChildren<Animator>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }

    /// <summary>What a peer runs when another peer's trigger arrives.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTrigger(long sender, string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}

/// <summary>Sits on the animator's GameObject and hands the Hit event to the character.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private void Hit()
    {
        Humanoid character = GetComponentInParent<Humanoid>();
        if (character != null) character.OnAttackTrigger();
    }
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    /// <summary>The game's language tables: CSV text, a header row of language names, then one key a row.</summary>
    public List<string> m_languageFiles = new List<string>();

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    public void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Replaces each $key with its word; unknown keys stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? string.Empty, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_language = language;
        foreach (string file in m_languageFiles)
            LoadCSV(file, language);
    }

    /// <summary>Adds the words of the language's column, or of English where the language has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(string file, string language)
    {
        string[][] rows = file.Split('\n').Select(line => line.Trim().Split(',')).ToArray();
        int column = System.Array.IndexOf(rows[0], language);
        if (column < 1) column = System.Array.IndexOf(rows[0], "English");
        if (column < 1) return false;
        foreach (string[] row in rows.Skip(1))
            if (row.Length > column && row[column].Length > 0) AddWord(row[0], row[column]);
        return true;
    }
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui() => Debug.Log("Start menu built (" + Localization.instance.GetSelectedLanguage() + ").");
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake() => instance = this;
}

public class Console : MonoBehaviour
{
    public static Console instance;

    private void Awake() => instance = this;

    public void Print(string text) => System.Console.WriteLine(text);
}
