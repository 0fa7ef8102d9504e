// Stand-in for the game: item stats (damage, armour, block power, durability per quality) that the shared library reads.

public partial class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public DamageTypes Plus(DamageTypes per, float levels) => new DamageTypes
        {
            m_damage = m_damage + per.m_damage * levels, m_blunt = m_blunt + per.m_blunt * levels,
            m_slash = m_slash + per.m_slash * levels, m_pierce = m_pierce + per.m_pierce * levels,
            m_fire = m_fire + per.m_fire * levels, m_frost = m_frost + per.m_frost * levels,
            m_lightning = m_lightning + per.m_lightning * levels, m_poison = m_poison + per.m_poison * levels,
            m_spirit = m_spirit + per.m_spirit * levels,
        };
    }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        // Each quality level above 1 adds the per-level amount.
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + UnityEngine.Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        /// <summary>
        /// This and GetArmor ignore worldLevel in this stub, while the game uses the world level to
        /// raise the result.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel) => m_shared.m_damages.Plus(m_shared.m_damagesPerLevel, UnityEngine.Mathf.Max(0, quality - 1));
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + UnityEngine.Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + UnityEngine.Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        public partial class SharedData
        {
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
        }
    }
}
