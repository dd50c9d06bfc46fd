// Stand-in for the game's smelter and its parts (Smelter, Windmill, Switch, EffectList). A loaded
// smelter runs UpdateSmelter once a game second, which records the time of the update; Spawn drops
// the product on the ground. Smelting itself is the game's and is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EffectList
{
    // Effects are only seen, so nothing is made.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot) { return new GameObject[0]; }
}

public class Switch : MonoBehaviour
{
    public Func<string> m_onHover;

    public string GetHoverText() { return m_onHover == null ? "" : m_onHover(); }
}

// Its power stands for the wind, which the host's part sets.
public class Windmill : MonoBehaviour
{
    public float m_power = 1f;

    public float GetPowerOutput() { return m_power; }
}

public class Smelter : MonoBehaviour
{
    public string m_name = "Smelter";
    public ZNetView m_nview;
    public Switch m_addWoodSwitch;
    public Switch m_emptyOreSwitch;
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public int m_fuelPerProduct = 2;
    public float m_secPerProduct = 30f;
    public bool m_requiresRoof;
    public Windmill m_windmill;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public EffectList m_produceEffects = new EffectList();
    public bool m_haveRoof = true;
    public bool m_blockedSmoke;
    private float m_nextUpdate;

    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_addWoodSwitch.m_onHover = OnHoverAddFuel;
        m_emptyOreSwitch.m_onHover = OnHoverEmptyOre;
        m_nextUpdate = Time.time + 1f;
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + 1f;
        UpdateSmelter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSmelter()
    {
        if (!m_nview.IsOwner()) return;
        m_nview.GetZDO().Set(ZDOVars.s_startTime, ZNet.instance.GetTime().Ticks);
    }

    /// <summary>
    /// Makes a bare GameObject holding a copy of the product's item data, unlike the game, which
    /// instantiates the product prefab.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(string ore, int stack)
    {
        ItemConversion conversion = m_conversion.Find(c => c.m_from.gameObject.name == ore);
        if (conversion == null) return;
        m_produceEffects.Create(transform.position, transform.rotation);
        GameObject product = new GameObject(conversion.m_to.gameObject.name);
        product.transform.position = transform.position + Vector3.up;
        ItemDrop drop = product.AddComponent<ItemDrop>();
        drop.m_itemData = conversion.m_to.m_itemData.Clone();
        drop.m_itemData.m_stack = stack;
        drop.m_itemData.m_dropPrefab = conversion.m_to.gameObject;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
    {
        // Hover texts are fixed English here, unlike the game, which builds them from localization
        // tokens.
        return m_name + " (" + m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) + "/" + m_maxOre + ")\n[<color=yellow><b>E</b></color>] Add ore";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        return m_name + " fuel (" + m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f).ToString("0.#") + "/" + m_maxFuel + ")\n[<color=yellow><b>E</b></color>] Add " + m_fuelItem.gameObject.name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverEmptyOre()
    {
        return m_name + "\n[<color=yellow><b>E</b></color>] Empty";
    }
}
