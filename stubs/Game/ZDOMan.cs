// Stand-in for the game's ZDOMan (the game can't be had here): the world's store of every networked object's ZDO,
// loaded near a player or not.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(1L, ++m_nextUid)) { m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    public List<ZDO> GetZDOs() => new List<ZDO>(m_objectsByID.Values);

    // The game goes through the world a few sectors a call; the stand-in's store is one pass, done at once.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_prefab == hash) zdos.Add(zdo);
        index = m_objectsByID.Count;
        return true;
    }
}
