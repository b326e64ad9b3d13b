// Stand-in for Valheim's items, inventories and attacks, with plain game behaviour of its own: an
// attack triggers its animation and, on its trigger, hits every other live character with the
// weapon's damage, force and stagger times the attack's multipliers.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, OneHandedWeapon, TwoHandedWeapon, Bow, Shield, Torch, Tool }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public Attack m_attack;
            public Attack m_secondaryAttack;
            public PieceTable m_buildPieces;
            public float m_damage;
            public float m_attackForce;
            public float m_stagger;
        }

        public SharedData m_shared = new SharedData();
        public bool m_equipped;
        public GameObject m_dropPrefab;
    }
}

public class PieceTable : MonoBehaviour
{
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public void RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical }

    public AttackType m_attackType;
    public string m_attackAnimation = string.Empty;
    public int m_attackChainLevels;
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_attackDrawPercentage;
    public Humanoid m_character;
    public Rigidbody m_body;
    public VisEquipment m_visEquipment;
    public ItemDrop.ItemData m_weapon;
    private string m_trigger;

    public Attack Clone() => (Attack)MemberwiseClone();
    public float GetAttackStamina() => m_attackStamina;
    public float GetAttackEitr() => m_attackEitr;
    public float GetAttackHealth() => m_attackHealth;

    /// <summary>A chain of primary attacks plays its animation's steps in turn: name0, name1, ...</summary>
    public void Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, VisEquipment visEquipment, ItemDrop.ItemData weapon, float attackDrawPercentage, int chainLevel)
    {
        m_character = character;
        m_body = body;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        m_trigger = m_attackChainLevels > 1 ? m_attackAnimation + chainLevel % m_attackChainLevels : m_attackAnimation;
        if (m_visEquipment != null) m_visEquipment.SetWeaponTrails(true);
        if (zanim != null) zanim.SetTrigger(m_trigger);
    }

    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        ItemDrop.ItemData.SharedData shared = m_weapon.m_shared;
        // Every live character other than the attacker is hit, however far away, with no reach,
        // angle or line-of-sight test. In the game, a melee attack only hits what lies within its
        // reach.
        foreach (Character target in Character.GetAllCharacters().ToArray())
            if (target != m_character && !target.IsDead())
                target.Damage(m_character, m_weapon, m_attackType, shared.m_damage * m_damageMultiplier,
                    shared.m_attackForce * m_forceMultiplier, shared.m_stagger * m_staggerMultiplier);
    }

    public bool IsDone() => m_character == null || m_character.m_animator == null ||
        !m_character.m_animator.GetCurrentAnimatorStateInfo(0).IsName(m_trigger);

    public void Stop()
    {
        if (m_visEquipment != null) m_visEquipment.SetWeaponTrails(false);
    }
}
