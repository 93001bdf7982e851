/*
 * Stand-in for the BepInEx mod loader and the game, doing their part and no more: the loader adds
 * the plug-in class to an active object so that its Awake runs; the game builds a stock set of
 * prefabs, awakes a ZNetScene holding them, and lists the heat areas that each prefab then has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public static class GameHost
    {
        public static void Main()
        {
            LoadPlugin(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
            List<GameObject> prefabs = StockPrefabs();
            AwakeScene(prefabs);
            foreach (GameObject prefab in prefabs) Console.WriteLine(Describe(prefab));
        }

        /// <summary>The loader's part: adds the class marked [BepInPlugin] to a new active object.</summary>
        public static void LoadPlugin(string configPath)
        {
            Paths.ConfigPath = configPath;
            Type plugin = Assembly.Load("Warmth").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(plugin);
        }

        /// <summary>The game's part: a ZNetScene added to an inactive object, filled, then activated so its Awake runs.</summary>
        public static void AwakeScene(List<GameObject> prefabs)
        {
            var go = new GameObject("_NetScene");
            go.SetActive(false);
            go.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            go.SetActive(true);
        }

        public static List<GameObject> StockPrefabs()
        {
            var prefabs = new List<GameObject> { Fire("fire_pit", 5f), Fire("hearth", 8f), Fire("bonfire", 12f) };
            prefabs.AddRange(new[] { "piece_walltorch", "piece_groundtorch", "forge", "TrophySurtling", "piece_chest_wood" }.Select(n => new GameObject(n)));
            return prefabs;
        }

        /// <summary>A prefab with a Fireplace and a child holding a Heat area with a sphere of the given radius.</summary>
        public static GameObject Fire(string name, float radius)
        {
            var fire = new GameObject(name);
            fire.AddComponent<Fireplace>();
            var heat = new GameObject("HeatArea");
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            heat.AddComponent<SphereCollider>().radius = radius;
            heat.transform.SetParent(fire.transform, false);
            return fire;
        }

        /// <summary>The prefab's name and each heat area under it with its sphere's radius.</summary>
        public static string Describe(GameObject prefab)
        {
            IEnumerable<string> areas = prefab.GetComponentsInChildren<EffectArea>(true).Select(a =>
                a.gameObject.name + " (" + a.m_type + ", sphere radius " + a.GetComponent<SphereCollider>()?.radius + ")");
            return prefab.name + ": " + (areas.Any() ? string.Join(", ", areas) : "no heat area");
        }
    }
}
