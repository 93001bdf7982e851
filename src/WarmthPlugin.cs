/*
 * Gives each configured prefab a warm area by cloning a campfire-like template's Heat EffectArea
 * onto it once ZNetScene.Awake has run. Awake binds the config first and then applies the Harmony
 * patches. The postfix reads the target names and radius fraction from WarmthConfig, resolves the
 * Heat bit, picks a template, and then walks a snapshot of the registered prefabs, cloning the
 * template's heat object under each listed prefab that has no heat yet. WarmthConfig returns its
 * constants whenever Bind failed or never ran, so patching still works without a readable config
 * file. Each outcome is counted and logged, and a failure on one prefab does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Warmth
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class WarmthPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id when the patches are applied in Awake.
        /// </summary>
        public const string PluginGUID = "yourname.valheim.warmth";
        public const string PluginName = "Warmth";
        public const string PluginVersion = "1.0.4";

        /// <summary>
        /// Null until Awake assigns it; the patch code reads it, so the patches must run after
        /// Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Assigned before anything else so the catch blocks below and the postfix can log.
            Log = Logger;

            // A broken config file must not stop the mod.
            try { WarmthConfig.Bind(); }
            catch (Exception e) { Log.LogError("[Warmth] Could not load Warmth.cfg, using built-in defaults: " + e); }

            // If Bind threw above, the WarmthConfig accessors fall back to their constants, so
            // patching still goes ahead.
            try
            {
                // Applies every [HarmonyPatch] class in this assembly, which here is the
                // ZNetScene.Awake postfix.
                Harmony.CreateAndPatchAll(Assembly.GetExecutingAssembly(), PluginGUID);
                Log.LogInfo($"Warmth v{PluginVersion} loaded.");
            }
            catch (Exception e)
            {
                Log.LogError("[Warmth] Could not apply Harmony patches: " + e);
            }
        }
    }

    /// <summary>Where the item list and the heat size come from. Defaults live here so they can be tuned in one place.</summary>
    internal static class WarmthConfig
    {
        /// <summary>
        /// Also what Radius returns when the stored value is NaN, infinite or not above zero.
        /// </summary>
        internal const float DefaultRadiusMultiplier = 0.5f;
        internal const string DefaultTemplate = "fire_pit";

        /// <summary>
        /// Parsed by Split and matched against prefab names without regard to case.
        /// </summary>
        internal const string DefaultTargets =
            "piece_walltorch, piece_groundtorch, piece_groundtorch_blue, piece_groundtorch_green, " +
            "piece_groundtorch_mist, piece_groundtorch_wood, CastleKit_groundtorch, CastleKit_groundtorch_blue, " +
            "CastleKit_groundtorch_green, CastleKit_groundtorch_unlit, CastleKit_metal_groundtorch_unlit, " +
            "forge, TrophySurtling, piece_dvergr_lantern, piece_dvergr_lantern_pole, StaffFireball";

        /// <summary>
        /// These stay null if Bind never ran or threw, and each accessor below checks for that.
        /// </summary>
        static ConfigEntry<float> radius;
        static ConfigEntry<string> template;
        static ConfigEntry<string> targets;

        internal static void Bind()
        {
            ConfigFile config = new ConfigFile(Path.Combine(Paths.ConfigPath, "Warmth.cfg"), true);

            // The range limits the configured value to 0.05 through 3, and the Radius getter still
            // guards against bad values.
            radius = config.Bind(
                "General", "RadiusMultiplier", DefaultRadiusMultiplier,
                new ConfigDescription(
                    "Size of the warm area around each item, as a fraction of a real campfire's. " +
                    "0.5 = half a campfire, 1.0 = the same as a campfire. Takes effect the next time the game starts.",
                    new AcceptableValueRange<float>(0.05f, 3f)));

            template = config.Bind(
                "General", "TemplatePrefab", DefaultTemplate,
                "The prefab whose heat area is copied onto the items below. The default, fire_pit, is the vanilla campfire. " +
                "Leave this alone unless you know why you are changing it.");

            targets = config.Bind(
                "Items", "TargetPrefabs", DefaultTargets,
                "Prefab names that get a warm area, separated by commas. Delete a name to stop that item giving warmth, " +
                "or add one to give it warmth. Names are not case sensitive. " +
                "Prefab names can be found at https://valheim-modding.github.io/Jotunn/data/prefabs/prefab-list.html " +
                "Takes effect the next time the game starts.");
        }

        internal static float Radius
        {
            // For example, 0, -1 or NaN all yield 0.5, while 1.5 passes through unchanged.
            get { float m = radius == null ? DefaultRadiusMultiplier : radius.Value; return !float.IsNaN(m) && !float.IsInfinity(m) && m > 0 ? m : DefaultRadiusMultiplier; }
        }

        internal static string Template
        {
            get { return template == null ? DefaultTemplate : template.Value; }
        }

        /// <summary>
        /// Split runs on every read, so each call builds a new array.
        /// </summary>
        internal static string[] Targets { get { return Split(targets == null ? DefaultTargets : targets.Value); } }

        internal static string[] Split(string list)
        {
            // Null or empty input gives an empty array, and Apply then returns early with a
            // warning.
            if (string.IsNullOrEmpty(list)) return new string[0];
            // For example, "forge; Forge,\n torch ," yields ["forge", "torch"], because Distinct
            // ignores case and keeps the first spelling it sees.
            return list.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }

    /// <summary>
    /// Adds a copy of a campfire's heat area to every configured item, so the player gets warmth when
    /// standing near one. Every choice is logged, so a bad outcome can be traced back to a specific step.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_Patch
    {
        /// <summary>
        /// Runs after ZNetScene.Awake so m_prefabs is already filled, and the catch keeps any error
        /// from escaping into the game's Awake.
        /// </summary>
        private static void Postfix(ZNetScene __instance)
        {
            try { Apply(__instance); }
            catch (Exception e) { WarmthPlugin.Log.LogError("[Warmth] Failed while adding heat areas: " + e); }
        }

        private static void Apply(ZNetScene scene)
        {
            var log = WarmthPlugin.Log;
            List<GameObject> prefabs = scene.m_prefabs;
            log.LogInfo("[Warmth] ZNetScene.Awake fired with " + prefabs.Count + " prefabs registered.");

            string[] targets = WarmthConfig.Targets;
            float radiusMultiplier = WarmthConfig.Radius;
            log.LogInfo("[Warmth] Config: radius x" + radiusMultiplier + ", template '" + WarmthConfig.Template + "', " + targets.Length + " target prefabs.");
            // Returns before any template search when there is nothing to patch.
            if (targets.Length == 0)
            {
                log.LogWarning("[Warmth] TargetPrefabs in Warmth.cfg is empty - nothing to patch.");
                return;
            }

            int heatMask = ResolveHeatMask(log);

            GameObject template;
            EffectArea heat;
            if (!TryFindTemplate(prefabs, heatMask, log, out template, out heat))
            {
                return; // nothing matched the Heat area type, so there is nothing to clone anywhere
            }

            // wanted gives case-insensitive lookup. matched records every configured name seen at
            // least once, including ones that are skipped later.
            var wanted = new HashSet<string>(targets, StringComparer.OrdinalIgnoreCase);
            var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int patched = 0, alreadyHot = 0, failed = 0;

            // Iterate a snapshot so the loop is unaffected by changes to the live list.
            foreach (GameObject prefab in prefabs.ToList())
            {
                // Null entries in the prefab list are ignored.
                if (prefab == null || !wanted.Contains(prefab.name)) continue;
                matched.Add(prefab.name);

                // The template counts as found but is never counted as patched or as already warm.
                if (prefab == template) continue;

                // Any heat area in the hierarchy, including an earlier Warmth_HeatArea clone,
                // causes a skip, so a second Awake does not add a second clone.
                if (FindHeat(prefab, heatMask) != null)
                {
                    log.LogInfo("[Warmth] '" + prefab.name + "' already has a Heat area - skipped.");
                    alreadyHot++;
                    continue;
                }

                // Errors are caught per prefab so that one failure is counted and the loop goes
                // on.
                try
                {
                    AddHeatArea(prefab, heat, heatMask, radiusMultiplier, log);
                    patched++;
                }
                catch (Exception e)
                {
                    failed++;
                    log.LogError("[Warmth] Could not add a heat area to '" + prefab.name + "': " + e);
                }
            }

            // Only names that no prefab matched are listed, so skipped and failed prefabs are not
            // reported here.
            string[] notFound = targets.Where(k => !matched.Contains(k)).ToArray();
            if (notFound.Length > 0)
                log.LogWarning("[Warmth] These configured names were never found in ZNetScene: " + string.Join(", ", notFound));

            log.LogInfo("[Warmth] Done: " + patched + " patched, " + alreadyHot + " already warm, " + failed + " failed, " + notFound.Length + " not found.");
        }

        /// <summary>The value of EffectArea.Type.Heat, looked up by name so the code cannot drift from the enum.</summary>
        private static int ResolveHeatMask(BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                // Enum.Parse matches case-sensitively and throws when no Heat member exists;
                // Convert.ToInt32 turns the member into its underlying number.
                return Convert.ToInt32(Enum.Parse(typeof(EffectArea.Type), "Heat"));
            }
            catch (Exception e)
            {
                log.LogWarning("[Warmth] Could not look up EffectArea.Type.Heat by name (" + e.Message + "); assuming bit value 1.");
                // With this value, the masks in FindHeat test the lowest bit.
                return 1;
            }
        }

        /// <summary>The first EffectArea on the object or its children (inactive ones included) whose type contains heatMask.</summary>
        private static EffectArea FindHeat(GameObject go, int heatMask)
        {
            // Passing true includes inactive children. The bitwise test matches any area whose
            // type flags contain the heat bit, even if other bits are also set.
            return go.GetComponentsInChildren<EffectArea>(true)
                .FirstOrDefault(area => area != null && ((int)area.m_type & heatMask) != 0);
        }

        /// <summary>
        /// Finds a prefab with a Heat EffectArea: first the configured template, then the built-in names below,
        /// and finally any Fireplace prefab that has one, so a renamed campfire still yields a template.
        /// </summary>
        private static bool TryFindTemplate(List<GameObject> prefabs, int heatMask, BepInEx.Logging.ManualLogSource log,
                                            out GameObject template, out EffectArea heat)
        {
            // The configured name is tried first. Blank names are dropped, and duplicates are
            // dropped without regard to case, so the default fire_pit is checked only once.
            var names = new List<string> { WarmthConfig.Template };
            names.AddRange(BuiltInTemplateNames);

            foreach (string wanted in names.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Takes the first prefab in list order whose name matches without regard to case.
                GameObject go = prefabs.FirstOrDefault(p => p != null && string.Equals(p.name, wanted, StringComparison.OrdinalIgnoreCase));
                if (go == null) continue;

                EffectArea area = FindHeat(go, heatMask);
                if (area != null) { template = go; heat = area; log.LogInfo("[Warmth] Using '" + go.name + "' as the Heat area template (" + Describe(area) + ")."); return true; }
                log.LogWarning("[Warmth] '" + wanted + "' exists but has no Heat EffectArea; trying the next template.");
            }

            // Second pass: the first prefab in list order whose root has a Fireplace component and
            // whose hierarchy holds a heat area.
            foreach (GameObject go in prefabs)
            {
                if (go == null || go.GetComponent<Fireplace>() == null) continue;
                EffectArea area = FindHeat(go, heatMask);
                if (area == null) continue;
                template = go; heat = area;
                log.LogWarning("[Warmth] No preferred template found; falling back to '" + go.name + "' (" + Describe(area) + ").");
                return true;
            }

            log.LogWarning("[Warmth] Could not find any Fireplace prefab with a Heat EffectArea to use as a template - nothing was patched.");
            // Both out parameters must be assigned before returning false; Apply stops when they
            // are null.
            template = null; heat = null;
            return false;
        }

        /// <summary>Gives a copy of the template's heat area to the target, scaled to radiusMultiplier.</summary>
        private static void AddHeatArea(GameObject prefab, EffectArea source, int heatMask, float radiusMultiplier, BepInEx.Logging.ManualLogSource log)
        {
            // Copies only the heat area's own GameObject and its children, not the whole template
            // prefab.
            GameObject clone = UnityEngine.Object.Instantiate(source.gameObject);
            // Passing false keeps the local values, which are then reset so the clone sits at the
            // target's origin.
            clone.transform.SetParent(prefab.transform, false);
            clone.name = "Warmth_HeatArea";
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;
            // Copies the template's own local scale, so a scaled target root will still change the
            // clone's size in the world.
            clone.transform.localScale = source.transform.localScale;

            // A clone of an inactive object is also inactive, and an inactive heat object would
            // give no warmth.
            if (!clone.activeSelf)
            {
                clone.SetActive(true);
                log.LogInfo("[Warmth] Template heat object was inactive; enabled the clone on '" + prefab.name + "'.");
            }

            // Shrink the clone's own collider; fall back to scaling the transform for other collider types.
            Collider col = clone.GetComponent<Collider>();
            SphereCollider sphere = col as SphereCollider;
            CapsuleCollider capsule = col as CapsuleCollider;
            BoxCollider box = col as BoxCollider;

            // For example, a sphere with radius 10 and a multiplier of 0.5 ends up with radius 5.
            if (sphere != null) { sphere.radius *= radiusMultiplier; }
            else if (capsule != null) { capsule.radius *= radiusMultiplier; }
            else if (box != null) { box.size *= radiusMultiplier; }
            else
            {
                // Transform scaling also resizes every child of the clone.
                clone.transform.localScale *= radiusMultiplier;
                log.LogWarning("[Warmth] '" + prefab.name + "' clone has an unrecognized collider type (" + (col != null ? col.GetType().Name : "none") + "); scaled the transform instead.");
            }

            // The clone is now a child of the prefab, so this check is expected to find it.
            if (FindHeat(prefab, heatMask) == null)
                log.LogWarning("[Warmth] '" + prefab.name + "' still has no Heat area after cloning - something is off.");
            else
                log.LogInfo("[Warmth] Cloned Heat area onto '" + prefab.name + "'.");
        }

        /// <summary>
        /// Used only to build log text.
        /// </summary>
        private static string Describe(EffectArea area)
        {
            Collider col = area.GetComponent<Collider>();
            string shape = col == null ? "no collider" : col.GetType().Name;
            SphereCollider sphere = col as SphereCollider;
            if (sphere != null) shape += " r=" + sphere.radius;
            // Reports activeSelf, so an object that is active but sits under an inactive parent
            // still shows as active.
            return "type=" + area.m_type + ", " + shape + ", active=" + area.gameObject.activeSelf;
        }

        // Searched in order after the configured template.
        private static readonly string[] BuiltInTemplateNames = { "fire_pit", "fire_pit_iron", "hearth", "bonfire" };
    }
}
