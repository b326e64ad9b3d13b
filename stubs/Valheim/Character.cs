// Stand-in for Valheim's characters (Character, Humanoid, Player) with plain game behaviour of its
// own: resources, the four hand slots, equipping, attacks played through the animator, melee hits,
// skills and the tombstone. Every method a patch names is kept out of inlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public VisEquipment m_visEquipment;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public float m_eitr = 100f;
    private bool m_attached;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_visEquipment = GetComponent<VisEquipment>();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    public bool IsDead() => m_health <= 0f;
    public bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public bool HaveEitr(float amount = 0f) => m_eitr >= amount;
    public bool HaveHealth(float amount = 0f) => m_health >= amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public void UseEitr(float amount) => m_eitr = Mathf.Max(0f, m_eitr - amount);
    public void UseHealth(float amount) => m_health = Mathf.Max(0f, m_health - amount);

    public bool IsAttached() => m_attached;
    public void AttachStart() => m_attached = true;
    public void AttachStop() => m_attached = false;

    /// <summary>A melee hit: health drops by the damage, and the hit is printed.</summary>
    public void Damage(Humanoid attacker, ItemDrop.ItemData weapon, Attack.AttackType attackType, float damage, float force, float stagger)
    {
        // Health drops by the raw damage. No armor, resistance or blocking is applied, unlike the
        // game, which works a hit through its hit data first.
        m_health = Mathf.Max(0f, m_health - damage);
        System.Console.WriteLine($"{name} hit by {attacker.name}'s {weapon.m_shared.m_name} ({attackType}, facing {attacker.transform.forward}): damage {damage:0.###}, force {force:0.###}, stagger {stagger:0.###}; health {m_health:0.###}");
    }
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_hiddenRightItem;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public Attack m_currentAttack;
    public bool m_currentAttackIsSecondary;
    protected Inventory m_inventory = new Inventory();
    private int m_attackChain;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_leftItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ? m_leftItem : null);

    private static bool IsTwoHanded(ItemDrop.ItemData item) =>
        item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || item?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow;

    /// <summary>
    /// A shield, torch or bow goes to the left hand, anything else to the right; the item it replaces
    /// is unequipped, and a two-handed weapon or bow clears both hands first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (IsTwoHanded(item) || IsTwoHanded(m_rightItem) || IsTwoHanded(m_leftItem))
        {
            UnequipItem(m_rightItem, false);
            UnequipItem(m_leftItem, false);
        }
        if (type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Bow)
        {
            UnequipItem(m_leftItem, false);
            UnequipItem(m_hiddenLeftItem, false);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem, false);
            UnequipItem(m_hiddenRightItem, false);
            m_rightItem = item;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false);
        UnequipItem(m_leftItem, false);
        UnequipItem(m_hiddenRightItem, false);
        UnequipItem(m_hiddenLeftItem, false);
    }

    /// <summary>Sheathes: the hand items are unequipped and kept in the hidden slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_rightItem, left = onlyRightHand ? null : m_leftItem;
        if (right == null && left == null) return;
        UnequipItem(right, false);
        UnequipItem(left, false);
        m_hiddenRightItem = right;
        if (!onlyRightHand) m_hiddenLeftItem = left;
        SetupEquipment();
    }

    /// <summary>Draws: the hidden items are equipped again, right first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = onlyRightHand ? null : m_hiddenLeftItem;
        if (right == null && left == null) return;
        m_hiddenRightItem = null;
        if (!onlyRightHand) m_hiddenLeftItem = null;
        if (right != null) EquipItem(right);
        if (left != null) EquipItem(left);
    }

    /// <summary>Hands the drawn items, and the sheathed weapons for the back, to VisEquipment.</summary>
    public void SetupEquipment()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetItems(m_rightItem?.m_shared.m_name, m_leftItem?.m_shared.m_name,
            new[] { m_hiddenRightItem, m_hiddenLeftItem }.Where(i => i != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ||
                i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)).Select(i => i.m_shared.m_name).ToArray());
    }

    /// <summary>
    /// Starts the current weapon's primary or secondary attack: refused while one runs or when a
    /// resource is short; the cost is charged and the attack's animation triggered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_currentAttack != null) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null) return false;
        Attack attack = template.Clone();
        float stamina = attack.GetAttackStamina(), eitr = attack.GetAttackEitr(), health = attack.GetAttackHealth();
        if (!HaveStamina(stamina) || !HaveEitr(eitr) || !HaveHealth(health)) return false;
        UseStamina(stamina);
        UseEitr(eitr);
        UseHealth(health);
        m_currentAttack = attack;
        m_currentAttackIsSecondary = secondaryAttack;
        attack.Start(this, m_body, m_zanim, m_visEquipment, weapon, 1f, secondaryAttack ? 0 : m_attackChain++);
        return true;
    }

    /// <summary>Reached from the Hit animation event.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    /// <summary>The attack ends once the animator has left its state.</summary>
    protected virtual void Update()
    {
        if (m_currentAttack == null || !m_currentAttack.IsDone()) return;
        m_currentAttack.Stop();
        m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Skills m_skills;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update() => base.Update();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    /// <summary>Applies a save's skill levels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(Dictionary<Skills.SkillType, float> skillLevels)
    {
        foreach (var saved in skillLevels)
        {
            Skills.Skill skill = m_skills.GetSkill(saved.Key);
            if (skill != null) skill.m_level = saved.Value;
        }
    }

    /// <summary>On death every inventory item moves into a grave.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        Container grave = new GameObject(name + "'s tombstone").AddComponent<Container>();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            m_inventory.RemoveItem(item);
            grave.GetInventory().AddItem(item);
        }
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
}
