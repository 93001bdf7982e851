/*
 * Stand-in for the game's types that the plug-in uses: the scene that registers the prefabs, the
 * area effect component and the fireplace marker. The game itself is the host in Host/.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Holds the game's prefabs; the plug-in's postfix runs after its Awake.</summary>
public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    /// <summary>The game registers the prefabs here; the stand-in only gives the postfix its target.</summary>
    private void Awake()
    {
    }
}

/// <summary>An area around an object with effects such as heat.</summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1
    }

    public Type m_type;
}

/// <summary>Marks a prefab as a fireplace.</summary>
public class Fireplace : MonoBehaviour
{
}
