/*
 * When arena mode lands on a Company level, this swaps that level's indoor settings for one
 * Factory flow with enemies and scrap. It also points the scene's DunGen runtime at a new root 200
 * units below the origin. Harmony prefixes on host and peer generation run Prepare and then the
 * scene setup. After generation, and once a second from StartOfRound.Update, Seal disables every
 * EntranceTeleport and hides its visuals, recording an undo action for each change. Restore
 * replays those actions in reverse, writes back the saved level and generator settings, and
 * destroys the objects it created.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TheFinalQuota
{
    /// <summary>
    /// Company uses the native Factory interior, but that Factory has a real exit
    /// door from which players would normally rejoin the main vanilla moon.
    /// Temporarily retain Factory spawns while making that native door inert
    /// until the players return or depart Company.
    /// </summary>
    public static class CompanyExpedition
    {
        /// <summary>
        /// Snapshot of the level fields Prepare overwrites, taken before any change, so Restore can
        /// write back a null hazard array as null.
        /// </summary>
        private sealed class LevelState
        {
            public SelectableLevel Level;
            public bool Spawn;
            public float Size;
            public IntWithRarity[] Flows;
            public IndoorMapHazard[] Hazards;
        }
        /// <summary>
        /// Snapshot of the runtime dungeon's two roots, start flag and tile pooling, taken before
        /// retargeting; Runtime records which component to write them back to.
        /// </summary>
        private sealed class GeneratorState
        {
            public DunGen.RuntimeDungeon Runtime;
            public GameObject RuntimeRoot;
            public GameObject GeneratorRoot;
            public bool GenerateOnStart;
            public bool Pooling;
        }

        /// <summary>
        /// Non-null only while a Company level's settings are overridden; the generation prefixes
        /// and Maintain treat it as the flag that overrides are in force.
        /// </summary>
        private static LevelState original;
        private static GeneratorState originalGenerator;
        private static readonly List<GameObject> Created = new List<GameObject>();
        /// <summary>
        /// Each entry restores one prior enabled or interactable value; Restore runs them newest
        /// first, so a renderer hidden twice (once as a door child, again under a matching parent)
        /// ends on its first recorded value.
        /// </summary>
        private static readonly List<System.Action> UndoSeals = new List<System.Action>();
        /// <summary>
        /// Instance IDs already handled, so the repeated Seal calls neither hide anything twice nor
        /// record duplicate undo actions.
        /// </summary>
        private static readonly HashSet<int> Sealed = new HashSet<int>();
        private static readonly FieldInfo RetryCount =
            AccessTools.Field(typeof(DunGen.DungeonGenerator), "retryCount");

        /// <summary>
        /// Reads the round's current level, not the level being loaded, and is false when there is
        /// no StartOfRound or no level.
        /// </summary>
        public static bool Active
        {
            get
            {
                var level = StartOfRound.Instance != null ? StartOfRound.Instance.currentLevel : null;
                return Arena.IsMode && level != null &&
                       CompanyPolicy.IsCompany(level.levelID, level.PlanetName);
            }
        }

        /// <summary>
        /// First priority puts the overrides in place before other prefixes and the method body
        /// read the level or generator.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.LoadNewLevel))]
        static class HostGeneration
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(SelectableLevel newLevel)
            {
                Prepare(newLevel);
                if (original != null) EnsureSceneInfrastructure(newLevel);
            }
        }

        /// <summary>
        /// Peers only receive an index; a missing level list or an out-of-range index returns
        /// without touching any state.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewLevelClientRpc))]
        static class PeerGeneration
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(int levelID)
            {
                var round = StartOfRound.Instance;
                if (round == null || round.levels == null || levelID < 0 || levelID >= round.levels.Length) return;
                var level = round.levels[levelID];
                Prepare(level);
                if (original != null) EnsureSceneInfrastructure(level);
            }
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.GenerateNewFloor))]
        static class GenerationDiagnostics
        {
            static void Postfix(RoundManager __instance)
            {
                if (!Active || __instance.dungeonGenerator == null) return;
                LogGeneration(__instance);
            }
        }

        /// <summary>
        /// Seal runs after FinishGeneratingLevel and again before SetLevelObjectVariables; the
        /// Sealed set makes the second call skip doors already handled.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
        static class GenerationCompleted
        {
            static void Postfix() => Seal();
        }

        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SetLevelObjectVariables))]
        static class NativeInteriorSetup
        {
            static void Prefix() => Seal();
        }

        /// <summary>
        /// Returning false cancels the vanilla method on Company, so only two steps run: outside AI
        /// nodes are collected and bakedNavMesh is marked true.
        /// </summary>
        [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnOutsideHazards))]
        static class PreserveCompanyExterior
        {
            static bool Prefix(RoundManager __instance)
            {
                if (!Active) return true;
                __instance.GetOutsideAINodes(true);
                __instance.bakedNavMesh = true;
                return false;
            }
        }

        /// <summary>
        /// Restore runs when the ship becomes ready to land, when the route changes, and when
        /// StartOfRound is destroyed; it also works when nothing was overridden.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
        static class ReturnToOrbit
        {
            static void Postfix() => Restore();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ChangeLevel))]
        static class RouteChanged
        {
            static void Prefix() => Restore();
        }

        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnDestroy))]
        static class SessionEnded
        {
            static void Prefix() => Restore();
        }

        /// <summary>
        /// The body runs at most once per real-time second. If the level is no longer Company, it
        /// restores at once. While a dungeon is generating it logs at most every five seconds.
        /// After generation completes it re-seals, catching any EntranceTeleport that appeared
        /// after the earlier Seal calls.
        /// </summary>
        [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Update))]
        static class Maintain
        {
            static void Postfix()
            {
                if (original == null) return;
                if (!Active) { Restore(); return; }
                if (Time.realtimeSinceStartup < nextSeal) return;
                nextSeal = Time.realtimeSinceStartup + 1f;
                var round = RoundManager.Instance;
                if (round != null && round.dungeonIsGenerating && Time.realtimeSinceStartup >= nextGenerationLog)
                    LogGeneration(round);
                if (round != null && round.dungeonCompletedGenerating && !round.dungeonIsGenerating)
                    Seal();
            }
        }

        /// <summary>
        /// Starts at 0, so the first poll after an override runs immediately.
        /// </summary>
        private static float nextSeal;
        private static float nextGenerationLog;

        /// <summary>
        /// Non-arena, null or non-Company input restores everything. Switching to a different
        /// Company level restores the old one first. The snapshot is taken only once per level, so
        /// a second call never saves the forced values as originals. It then forces spawning on, a
        /// single IntWithRarity(0, 100) flow, size multiplier 1, and an empty hazard array in place
        /// of null.
        /// </summary>
        public static void Prepare(SelectableLevel level)
        {
            if (!Arena.IsMode || level == null || !CompanyPolicy.IsCompany(level.levelID, level.PlanetName))
            {
                Restore();
                return;
            }
            if (original != null && original.Level != level) Restore();
            if (original == null)
                original = new LevelState { Level = level, Spawn = level.spawnEnemiesAndScrap, Size = level.factorySizeMultiplier,
                    Flows = level.dungeonFlowTypes, Hazards = level.indoorMapHazards };
            level.spawnEnemiesAndScrap = true;
            level.dungeonFlowTypes = new[] { new IntWithRarity(0, 100) };
            level.factorySizeMultiplier = 1f;
            if (level.indoorMapHazards == null) level.indoorMapHazards = new IndoorMapHazard[0];
        }

        /// <summary>
        /// A new GameObject lands in the active scene, so it is moved into the gameplay scene;
        /// registering it in Created lets Restore destroy it.
        /// </summary>
        private static GameObject CreateInScene(string name, Scene scene)
        {
            var created = new GameObject(name);
            SceneManager.MoveGameObjectToScene(created, scene);
            Created.Add(created);
            return created;
        }

        /// <summary>
        /// Throws if the level's scene is not loaded, and the exception leaves the generation
        /// prefix. A MapPropsContainer-tagged object or a RuntimeDungeon is added only when none
        /// exists anywhere. On the first call per override it snapshots the runtime and cancels any
        /// running generation. It also stops generation on start, disables tile pooling, and gives
        /// the runtime and its generator a fresh root.
        /// </summary>
        private static void EnsureSceneInfrastructure(SelectableLevel level)
        {
            if (original == null) return;
            var gameplayScene = SceneManager.GetSceneByName(level.sceneName);
            if (!gameplayScene.IsValid() || !gameplayScene.isLoaded)
                throw new System.InvalidOperationException("Company scene is not loaded before Factory generation.");
            if (GameObject.FindGameObjectWithTag("MapPropsContainer") == null)
            {
                var container = CreateInScene("TFQ Company indoor map props", gameplayScene);
                container.tag = "MapPropsContainer";
            }
            var runtime = Object.FindObjectOfType<DunGen.RuntimeDungeon>();
            if (runtime == null)
            {
                runtime = CreateInScene("TFQ Company Factory generator", gameplayScene)
                    .AddComponent<DunGen.RuntimeDungeon>();
            }
            // A second generation call for the same override keeps the first snapshot and the root
            // already created.
            if (originalGenerator != null) return;
            originalGenerator = new GeneratorState
            {
                Runtime = runtime, RuntimeRoot = runtime.Root,
                GeneratorRoot = runtime.Generator.Root,
                GenerateOnStart = runtime.GenerateOnStart,
                Pooling = runtime.Generator.AllowTilePooling
            };
            if (runtime.Generator.IsGenerating) runtime.Generator.Cancel();
            runtime.GenerateOnStart = false;
            runtime.Root = CreateInScene("TFQ Company Factory", gameplayScene);
            // The native Factory flow uses an absolute cell lattice. The completed
            // Company exterior occupies roughly y=+1 to -5, so land beyond its AABB.
            runtime.Root.transform.position = new Vector3(0f, -200f, 0f);
            runtime.Generator.Root = runtime.Root;
            runtime.Generator.AllowTilePooling = false;
            Plugin.Log.LogInfo($"TFQ Company: prepared Factory generator {runtime.name} root={runtime.Root.transform.position} size={level.factorySizeMultiplier}");
        }

        /// <summary>
        /// Returns the entrancePoint of the first EntranceTeleport, inactive ones included, that is
        /// not a building entrance, has entranceId 0 and has an entrancePoint. With no match it
        /// returns false and Vector3.zero.
        /// </summary>
        public static bool TryGetInteriorAnchor(out Vector3 position)
        {
            var doors = Object.FindObjectsOfType<EntranceTeleport>(true);
            foreach (var door in doors)
            {
                if (door.isEntranceToBuilding || door.entranceId != 0 || door.entrancePoint == null) continue;
                position = door.entrancePoint.position;
                return true;
            }
            position = Vector3.zero;
            return false;
        }

        /// <summary>
        /// Disables every renderer and every trigger collider under root, inactive children
        /// included, and records each prior state. Non-trigger colliders stay enabled, so the
        /// hidden geometry still collides.
        /// </summary>
        private static void HideRenderers(GameObject root)
        {
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                bool enabled = renderer.enabled;
                UndoSeals.Add(delegate { if (renderer != null) renderer.enabled = enabled; });
                renderer.enabled = false;
            }
            foreach (var collider in root.GetComponentsInChildren<Collider>(true))
                if (collider.isTrigger)
                {
                    bool enabled = collider.enabled;
                    UndoSeals.Add(delegate { if (collider != null) collider.enabled = enabled; });
                    collider.enabled = false;
                }
        }

        /// <summary>
        /// Does nothing unless Active. For each new door it disables the component and its child
        /// InteractTriggers, turning off both interactable and enabled. It then hides the door, its
        /// animator object and matching ancestors, and finally hides the InsideEntranceDoor-tagged
        /// object once.
        /// </summary>
        public static void Seal()
        {
            if (!Active) return;
            foreach (var door in Object.FindObjectsOfType<EntranceTeleport>(true))
            {
                if (!Sealed.Add(door.GetInstanceID())) continue;
                bool enabled = door.enabled;
                UndoSeals.Add(delegate { if (door != null) door.enabled = enabled; });
                door.enabled = false;
                foreach (var trigger in door.GetComponentsInChildren<InteractTrigger>(true))
                {
                    bool interactable = trigger.interactable;
                    bool triggerEnabled = trigger.enabled;
                    UndoSeals.Add(delegate
                    {
                        if (trigger != null) { trigger.interactable = interactable; trigger.enabled = triggerEnabled; }
                    });
                    trigger.interactable = false;
                    trigger.enabled = false;
                }
                HideRenderers(door.gameObject);
                if (door.thisEntranceAnimator != null) HideRenderers(door.thisEntranceAnimator.gameObject);
                var owner = door.transform.parent;
                // Checks parent and grandparent only; a parent named Fire Exit becomes fireexit
                // and matches, so that whole parent is hidden.
                for (int i = 0; owner != null && i < 2; i++, owner = owner.parent)
                {
                    var name = owner.name.Replace(" ", "").ToLowerInvariant();
                    if (name.Contains("entrancedoor") || name.Contains("fireexit"))
                        HideRenderers(owner.gameObject);
                }
                Plugin.Log.LogInfo($"TFQ Company: sealed native entrance marker {door.name} id={door.entranceId}");
            }
            var exit = GameObject.FindGameObjectWithTag("InsideEntranceDoor");
            if (exit != null && Sealed.Add(exit.GetInstanceID())) HideRenderers(exit);
        }

        /// <summary>
        /// With nothing overridden, it only clears empty collections. A RuntimeDungeon this class
        /// created gets its saved settings back and is then destroyed with its GameObject.
        /// </summary>
        public static void Restore()
        {
            for (int i = UndoSeals.Count - 1; i >= 0; i--) UndoSeals[i]();
            UndoSeals.Clear();
            Sealed.Clear();
            if (original != null && original.Level != null)
            {
                original.Level.spawnEnemiesAndScrap = original.Spawn;
                original.Level.factorySizeMultiplier = original.Size;
                original.Level.dungeonFlowTypes = original.Flows;
                original.Level.indoorMapHazards = original.Hazards;
            }
            original = null;
            if (originalGenerator != null && originalGenerator.Runtime != null)
            {
                var runtime = originalGenerator.Runtime;
                if (runtime.Generator.IsGenerating) runtime.Generator.Cancel();
                runtime.Root = originalGenerator.RuntimeRoot;
                runtime.Generator.Root = originalGenerator.GeneratorRoot;
                runtime.GenerateOnStart = originalGenerator.GenerateOnStart;
                runtime.Generator.AllowTilePooling = originalGenerator.Pooling;
            }
            originalGenerator = null;
            foreach (var item in Created) if (item != null) Object.Destroy(item);
            Created.Clear();
        }

        /// <summary>
        /// Also moves the next Maintain log five seconds out; if the reflected retryCount field is
        /// null, retries prints empty.
        /// </summary>
        private static void LogGeneration(RoundManager round)
        {
            var runtime = round.dungeonGenerator;
            if (runtime == null) return;
            var generator = runtime.Generator;
            nextGenerationLog = Time.realtimeSinceStartup + 5f;
            Plugin.Log.LogInfo($"TFQ Company generation: size={round.currentLevel.factorySizeMultiplier} length={generator.LengthMultiplier} status={generator.Status} generating={generator.IsGenerating} retries={RetryCount?.GetValue(generator)} root={(generator.Root == null ? "null" : generator.Root.transform.position.ToString())}");
        }
    }
}
