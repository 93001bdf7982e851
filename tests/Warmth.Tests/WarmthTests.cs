using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using UnityEngine;
using Warmth;
using Xunit;

// The config and the patch are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Warmth.Tests
{
    /// <summary>Each test loads the plug-in and awakes scenes the way the host does, and reads the log.</summary>
    public class WarmthTests : IDisposable
    {
        /// <summary>
        /// A new folder per test keeps one test's written Warmth.cfg from being read by the next.
        /// </summary>
        private readonly string configDir = Path.Combine(Path.GetTempPath(), "warmth-" + Guid.NewGuid());
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        public WarmthTests()
        {
            // xUnit builds a new instance for each test, so every test starts with an empty log.
            Console.SetOut(log);
        }

        /// <summary>Undoes what a restart of the game undoes: the patch and the config read by Bind.</summary>
        public void Dispose()
        {
            Console.SetOut(console);
            // Removes only the patches owned by the plug-in's id, so the next Load can patch Awake
            // again without stacking a second postfix.
            new Harmony(WarmthPlugin.PluginGUID).UnpatchAll(WarmthPlugin.PluginGUID);
            // Const fields are literals and cannot be set, so they are filtered out. Nulling the
            // rest makes the next Load bind the config again instead of reusing values.
            foreach (FieldInfo field in typeof(WarmthPlugin).Assembly.GetType("Warmth.WarmthConfig")
                .GetFields(BindingFlags.NonPublic | BindingFlags.Static).Where(f => !f.IsLiteral))
                field.SetValue(null, null);
            // Recursive, because the folder holds the Warmth.cfg that the plug-in wrote.
            Directory.Delete(configDir, true);
        }

        private void Load(string cfg = null)
        {
            Directory.CreateDirectory(configDir);
            // Written before the plug-in loads so that ConfigFile reads it. With no text, the
            // plug-in writes its defaults instead.
            if (cfg != null) File.WriteAllText(Path.Combine(configDir, "Warmth.cfg"), cfg);
            GameHost.LoadPlugin(configDir);
        }

        /// <summary>
        /// Single throws when the name is missing or repeated, which also fails the test.
        /// </summary>
        private static GameObject Named(List<GameObject> prefabs, string name)
        {
            return prefabs.Single(p => p.name == name);
        }

        [Fact]
        public void LoadPatchesSceneAwakeAndWritesConfig()
        {
            Load();

            MethodInfo awake = typeof(ZNetScene).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            // The postfix's owner is the Harmony instance id, which is the plug-in's GUID.
            Assert.Contains(WarmthPlugin.PluginGUID, Harmony.GetPatchInfo(awake).Postfixes.Select(p => p.owner));
            Assert.Contains("Warmth v1.0.4 loaded.", log.ToString());
            string cfg = File.ReadAllText(Path.Combine(configDir, "Warmth.cfg"));
            Assert.Contains("RadiusMultiplier = 0.5", cfg);
            Assert.Contains("TemplatePrefab = fire_pit", cfg);
        }

        [Fact]
        public void EditedConfigActsOnScene()
        {
            // Three names split by ';' and ',' are logged as 2 target prefabs. The forge is warmed
            // from the hearth's radius 8 × 2 = 16.
            Load("[General]\nRadiusMultiplier = 2\nTemplatePrefab = hearth\n[Items]\nTargetPrefabs = Forge; forge, piece_walltorch\n");
            List<GameObject> prefabs = GameHost.StockPrefabs();
            GameHost.AwakeScene(prefabs);

            Assert.Contains("Config: radius x2, template 'hearth', 2 target prefabs.", log.ToString());
            Assert.Equal("forge: Warmth_HeatArea (Heat, sphere radius 16)", GameHost.Describe(Named(prefabs, "forge")));
            Assert.Equal("TrophySurtling: no heat area", GameHost.Describe(Named(prefabs, "TrophySurtling")));
        }

        /// <summary>
        /// The radius 10 is clamped to 3. An empty list stops the patching. For "abc",
        /// Convert.ChangeType throws, and the log shows that every value falls back to its default,
        /// so TemplatePrefab = hearth is ignored too.
        /// </summary>
        [Theory]
        [InlineData("[General]\nRadiusMultiplier = 10", "radius x3,")]
        [InlineData("[Items]\nTargetPrefabs =", "TargetPrefabs in Warmth.cfg is empty - nothing to patch.")]
        [InlineData("[General]\nRadiusMultiplier = abc\nTemplatePrefab = hearth", "Could not load Warmth.cfg, using built-in defaults", "radius x0.5, template 'fire_pit'")]
        public void ConfigValuesAreClampedOrFallBack(string cfg, params string[] expected)
        {
            Load(cfg);
            // The plug-in acts only when a ZNetScene awakes, not at load.
            GameHost.AwakeScene(GameHost.StockPrefabs());

            foreach (string line in expected) Assert.Contains(line, log.ToString());
        }

        [Fact]
        public void DefaultConfigWarmsListedStockPrefabs()
        {
            Load();
            List<GameObject> prefabs = GameHost.StockPrefabs();
            GameHost.AwakeScene(prefabs);

            Assert.Contains("Using 'fire_pit' as the Heat area template", log.ToString());
            // With the default multiplier of 0.5, each of the four warmed targets gets fire_pit's
            // radius 5 × 0.5 = 2.5. The chest is not a target and stays cold.
            Assert.Contains("Done: 4 patched, 0 already warm, 0 failed, 12 not found.", log.ToString());
            Assert.Equal(new[]
            {
                "fire_pit: HeatArea (Heat, sphere radius 5)",
                "hearth: HeatArea (Heat, sphere radius 8)",
                "bonfire: HeatArea (Heat, sphere radius 12)",
                "piece_walltorch: Warmth_HeatArea (Heat, sphere radius 2.5)",
                "piece_groundtorch: Warmth_HeatArea (Heat, sphere radius 2.5)",
                "forge: Warmth_HeatArea (Heat, sphere radius 2.5)",
                "TrophySurtling: Warmth_HeatArea (Heat, sphere radius 2.5)",
                "piece_chest_wood: no heat area",
            }, prefabs.Select(GameHost.Describe));
        }

        [Fact]
        public void TemplateFallsBackToBuiltInNamesThenAnyFireplace()
        {
            Load("[General]\nTemplatePrefab = my_fire\n[Items]\nTargetPrefabs = forge\n");

            // my_fire has no heat area, so the search moves on and finds bonfire: 12 × 0.5 = 6.
            var builtIn = new List<GameObject> { new GameObject("my_fire"), GameHost.Fire("bonfire", 12f), new GameObject("forge") };
            GameHost.AwakeScene(builtIn);
            Assert.Contains("'my_fire' exists but has no Heat EffectArea; trying the next template.", log.ToString());
            Assert.Equal("forge: Warmth_HeatArea (Heat, sphere radius 6)", GameHost.Describe(Named(builtIn, "forge")));

            // camp has none of the preferred names, but it is a Fireplace with heat, so it is
            // used: 4 × 0.5 = 2.
            var anyFireplace = new List<GameObject> { GameHost.Fire("camp", 4f), new GameObject("forge") };
            GameHost.AwakeScene(anyFireplace);
            Assert.Contains("No preferred template found; falling back to 'camp'", log.ToString());
            Assert.Equal("forge: Warmth_HeatArea (Heat, sphere radius 2)", GameHost.Describe(Named(anyFireplace, "forge")));

            // With no usable template, the forge gets no area at all.
            var none = new List<GameObject> { new GameObject("forge") };
            GameHost.AwakeScene(none);
            Assert.Contains("Could not find any Fireplace prefab with a Heat EffectArea", log.ToString());
            Assert.Equal("forge: no heat area", GameHost.Describe(none[0]));
        }

        [Fact]
        public void WarmPrefabsAreSkippedAndSecondAwakeAddsNoCopy()
        {
            Load();
            // forge already carries its own radius 3 area, so it counts as already warm and is
            // left as it is.
            var prefabs = new List<GameObject> { GameHost.Fire("fire_pit", 5f), GameHost.Fire("forge", 3f), new GameObject("piece_walltorch") };

            GameHost.AwakeScene(prefabs);
            Assert.Contains("'forge' already has a Heat area - skipped.", log.ToString());
            Assert.Contains("Done: 1 patched, 1 already warm", log.ToString());

            // A new ZNetScene runs the postfix again on the same objects. The torch warmed the
            // first time now counts as warm, so it still has just one area.
            GameHost.AwakeScene(prefabs);
            Assert.Contains("Done: 0 patched, 2 already warm", log.ToString());
            Assert.Equal("forge: HeatArea (Heat, sphere radius 3)", GameHost.Describe(prefabs[1]));
            Assert.Equal("piece_walltorch: Warmth_HeatArea (Heat, sphere radius 2.5)", GameHost.Describe(prefabs[2]));
        }

        [Theory]
        [InlineData("capsule", "2")]
        [InlineData("box", "(1, 2, 3)")]
        [InlineData("none", "(0.5, 0.5, 0.5)")]
        public void OtherCollidersAreScaledAndInactiveHeatIsEnabled(string collider, string expected)
        {
            Load();
            var template = new GameObject("fire_pit");
            var heat = new GameObject("HeatArea");
            heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            if (collider == "capsule") heat.AddComponent<CapsuleCollider>().radius = 4f;
            if (collider == "box") heat.AddComponent<BoxCollider>().size = new Vector3(2f, 4f, 6f);
            heat.transform.SetParent(template.transform, false);
            // The template's heat child is inactive. The clone must still end up active while the
            // template stays inactive.
            heat.SetActive(false);
            var forge = new GameObject("forge");

            GameHost.AwakeScene(new List<GameObject> { template, forge });

            // includeInactive finds the area even if the clone were inactive. Single asserts that
            // exactly one was added.
            GameObject clone = forge.GetComponentsInChildren<EffectArea>(true).Single().gameObject;
            Assert.True(clone.activeSelf);
            Assert.False(heat.activeSelf);
            // Each shape is scaled by 0.5: capsule radius 4 gives 2, box (2,4,6) gives (1,2,3),
            // and with no collider the clone's local scale (1,1,1) gives (0.5,0.5,0.5). Invariant
            // formatting keeps "2" independent of the machine's culture.
            string actual = collider == "capsule" ? clone.GetComponent<CapsuleCollider>().radius.ToString(CultureInfo.InvariantCulture)
                : collider == "box" ? clone.GetComponent<BoxCollider>().size.ToString() : clone.transform.localScale.ToString();
            Assert.Equal(expected, actual);
        }
    }
}
