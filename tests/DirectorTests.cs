/*
 * Drives the enemy director across moons: indoor and outdoor openings, the spawn guard, and
 * per-species changes. Place spawns an enemy on the network without going through the director, so
 * tests can see whether the director removes or adapts it. Kinds lists the spawned species in
 * order, for comparison with an expected opening. Most tests advance frames and then assert on
 * RoundManager.SpawnedEnemies, player health, Arena kill counts or MoonPolicy numbers.
 */
using System.Linq;
using TheFinalQuota;
using UnityEngine;
using Xunit;

namespace TheFinalQuota.Tests;

public class DirectorTests
{
    /// <summary>
    /// Every interior position shares StandInWorld.InteriorDepth as its height, so callers give
    /// only x and z.
    /// </summary>
    static Vector3 In(float x, float z) => new(x, StandInWorld.InteriorDepth, z);

    /// <summary>An enemy that gets onto the network without the director, as a mod or native code could.</summary>
    static T Place<T>(StandInWorld world, Vector3 at, float yaw = 0f, EnemyType type = null) where T : EnemyAI
    {
        // Defaults to the world's enemy type named after the class. A copied type can be passed
        // instead, so name-based rules can be checked.
        type ??= world.EnemyType(typeof(T).Name);
        var ai = Object.Instantiate(type.enemyPrefab, at, Quaternion.Euler(0f, yaw, 0f)).GetComponent<T>();
        ai.enemyType = type;
        // The enemy is spawned and added to SpawnedEnemies by hand, then given one frame, so the
        // director sees and reacts to it.
        ai.NetworkObject.Spawn(true);
        world.RoundManager.SpawnedEnemies.Add(ai);
        world.Frames(1);
        return ai;
    }

    /// <summary>
    /// The null filter drops destroyed enemies, which compare equal to null in Unity.
    /// </summary>
    static string[] Kinds(StandInWorld world) =>
        world.RoundManager.SpawnedEnemies.Where(e => e != null).Select(e => e.GetType().Name).ToArray();

    [Theory]
    [InlineData("Experimentation", "NutcrackerEnemyAI")]
    [InlineData("Vow", "CadaverGrowthAI NutcrackerEnemyAI")]
    [InlineData("Titan", "CadaverGrowthAI NutcrackerEnemyAI")]
    public void IndoorDirectorOpensWithPrioritySpeciesThenRollsWithinCaps(string moon, string opening)
    {
        var world = Host.World(moon, true);
        Assert.True(Director.Ready);
        world.EnterBuilding();
        Assert.True(Arena.Instance.Running);
        var expected = opening.Split(' ');
        // Waits up to 600 frames until at least as many enemies exist as the opening names, then
        // requires exactly those species in order.
        Assert.True(world.RunUntil(() => Kinds(world).Length >= expected.Length, 600));
        Assert.Equal(expected, Kinds(world));
        // Each pass runs 60 frames and counts as one second. Living enemies must stay between 1
        // and IndoorCap for that second, and Threat must stay within 1..8.
        for (int second = 0; second < 110; second++)
        {
            world.Frames(60);
            Assert.InRange(world.RoundManager.SpawnedEnemies.Count(e => !e.isEnemyDead), 1, WorldPolicy.IndoorCap(second));
            Assert.InRange(Director.Threat, 1, 8);
        }
        // After the opening the director must have rolled at least one species that was not in it.
        Assert.True(Kinds(world).Distinct().Count() > expected.Length, string.Join(",", Kinds(world)));
        Assert.All(world.RoundManager.SpawnedEnemies, e => Assert.True(!e.isOutside && e.transform.position.y < -90f));
    }

    [Fact] // spawn guard, ghosts and excluded species
    public void StraySpawnsAreRefusedAndGhostsOrExcludedSpeciesRemoved()
    {
        var world = Host.World("Experimentation", true);
        // Spawn requests that bypass the director are refused, both by type and by index, and
        // nothing is added.
        Assert.False(world.RoundManager.SpawnEnemyGameObject(In(0, 35), 0f, -1, world.EnemyType("CrawlerAI")).TryGet(out _));
        Assert.False(world.RoundManager.SpawnEnemyGameObject(In(0, 35), 0f, 0).TryGet(out _));
        Assert.Empty(world.RoundManager.SpawnedEnemies);

        // A crawler type renamed "Little girl" is removed like the excluded species, while the
        // crawler with its own type survives.
        var girlName = Object.Instantiate(world.EnemyType("CrawlerAI"));
        girlName.enemyName = "Little girl";
        EnemyAI[] removed = { Place<DressGirlAI>(world, In(0, 35)), Place<TestEnemy>(world, In(0, 50)), Place<CrawlerAI>(world, In(6, 50), 0f, girlName) };
        var kept = Place<CrawlerAI>(world, In(-6, 50));
        world.Frames(2);
        Assert.All(removed, e => Assert.True(e == null || !e.NetworkObject.IsSpawned));
        Assert.True(kept.NetworkObject.IsSpawned);
    }

    [Theory]
    [InlineData("Experimentation", "MouthDogAI ForestGiantAI MouthDogAI ForestGiantAI SandWormAI RadMechAI")]
    [InlineData("Artifice", "RadMechAI RadMechAI RadMechAI RadMechAI")]
    public void OutdoorAssaultFollowsItsOpening(string moon, string opening)
    {
        var world = Host.World(moon, true);
        bool artifice = moon == "Artifice";
        // 100 frames of .1 s: off Artifice, no arena runs and no enemy exists yet. Artifice
        // already has one.
        world.Frames(100, .1f);
        Assert.Equal(artifice, Arena.Instance.Running);
        Assert.Equal(artifice ? 1 : 0, world.RoundManager.SpawnedEnemies.Count);
        // Moving the clock to 599 brings noon near, which starts the outdoor opening.
        world.TimeOfDay.globalTime = 599f;
        var expected = opening.Split(' ');
        Assert.True(world.RunUntil(() => Kinds(world).Length >= expected.Length, 2400, .1f));
        world.Frames(1);
        // Only the first enemies must match the opening; later rolls may follow.
        Assert.Equal(expected, Kinds(world).Take(expected.Length));
        Assert.All(world.RoundManager.SpawnedEnemies, e => Assert.True(e.isOutside && e.transform.position.y > -1f));
    }

    [Fact]
    public void JesterExplodesInsteadOfChasingAndKillsNearbyEnemiesForNobody()
    {
        var world = Host.World("Experimentation", true);
        var local = world.Local;
        // The player is 10 m from the jester. The crawlers are 4 m, 5 m and 8.5 m from it.
        local.TeleportPlayer(In(0, 25));
        var jester = Place<JesterAI>(world, In(0, 15));
        var near = Place<CrawlerAI>(world, In(4, 15));
        var walled = Place<CrawlerAI>(world, In(0, 10));
        var far = Place<CrawlerAI>(world, In(0, 23.5f));
        // The player hits the near crawler first, so its later death tests whether the blast
        // passes kill credit.
        near.HitEnemy(1, local);

        // The kill request does not kill the player.
        jester.KillPlayerServerRpc(0);
        // While popUpTimer is positive, the switch to state 2 is refused.
        jester.popUpTimer = 5f;
        jester.SwitchToBehaviourState(2);
        Assert.False(local.isPlayerDead || jester.isEnemyDead);
        Assert.NotEqual(2, jester.currentBehaviourStateIndex);

        // With the timer at 0 the switch makes the jester explode. It dies and the near crawler
        // dies as an environmental death.
        jester.popUpTimer = 0f;
        jester.SwitchToBehaviourState(2);
        Assert.True(jester.isEnemyDead && near.isEnemyDead && Director.IsEnvironmentalDeath(near));
        Assert.False(walled.isEnemyDead || far.isEnemyDead);
        // At 10 m the player loses ExplosionDamage(10) = 50 of 100 health.
        Assert.Equal(50, local.health);
        // The jester stays spawned for 6 frames and is gone by 18.
        world.Frames(6);
        Assert.True(jester.NetworkObject.IsSpawned);
        world.Frames(12);
        Assert.True(jester == null || !jester.NetworkObject.IsSpawned);

        // Only this later kill is credited, so the total is 1, not 2.
        walled.HitEnemy(3, local);
        Assert.Equal(1, Arena.Instance.Players.Values.Sum(r => r.Kills));
    }

    /// <summary>
    /// Damage is 200 at 8 m, 50 at 10 m, 1 just short of 12 m and 0 at 12 m.
    /// </summary>
    [Theory] // blast rule
    [InlineData(8f, 200)]
    [InlineData(10f, 50)]
    [InlineData(11.99f, 1)]
    [InlineData(12f, 0)]
    public void BlastDamageFallsLinearlyFromEightToTwelveMetres(float distance, int damage) =>
        Assert.Equal(damage, MoonPolicy.ExplosionDamage(distance));

    [Fact]
    public void CompanyExpeditionRunsInASealedFactoryWithAllowedSpeciesOnly()
    {
        var world = Host.World("Gordion");
        // The flow array is kept so it can be shown to be the same array after the run.
        var level = world.Level("Gordion");
        var flows = level.dungeonFlowTypes;
        world.Land();
        Assert.True(world.RunUntil(() => Director.Ready, 600));
        Assert.Equal(0, world.RoundManager.currentDungeonType);
        // The main entrance is off, so entering by the door fails and the player stays outside.
        Assert.False(world.MainEntrance.enabled || world.MainEntrance.GetComponentInChildren<InteractTrigger>().interactable);
        world.EnterBuilding();
        Assert.False(world.Local.isInsideFactory);

        world.Local.TeleportPlayer(world.Desk.transform.position);
        // The desk attack does not kill the player.
        world.Desk.Attack();
        Assert.False(world.Local.isPlayerDead);

        var inverse = new GameObject("Inverse").AddComponent<ShipTeleporter>();
        inverse.isInverseTeleporter = true;
        // The inverse teleporter is the way in, and using it starts the arena.
        inverse.TeleportPlayerOutServerRpc(0, world.RoundManager.insideAINodes[0].transform.position);
        Assert.True(world.Local.isInsideFactory && Arena.Instance.Running);

        var stray = Place<NutcrackerEnemyAI>(world, world.RoundManager.insideAINodes[5].transform.position);
        // A stray nutcracker is removed at once, either destroyed or dead.
        Assert.True(stray == null || stray.isEnemyDead);
        world.RoundManager.SpawnedEnemies.RemoveAll(e => e == null || e.isEnemyDead);
        // Runs up to 6000 frames until the arena stops. Every species spawned must be one that
        // CompanyPolicy.AllowedEnemy accepts.
        Assert.True(world.RunUntil(() => !Arena.Instance.Running, 6000));
        Assert.NotEmpty(Kinds(world));
        Assert.All(Kinds(world), kind => Assert.True(CompanyPolicy.AllowedEnemy(kind), kind));

        // Leaving re-enables the entrance, and the level keeps its original settings and flow
        // array.
        Assert.True(world.Leave());
        Assert.True(world.MainEntrance.enabled && world.MainEntrance.GetComponentInChildren<InteractTrigger>().interactable);
        Assert.False(level.spawnEnemiesAndScrap);
        Assert.Same(flows, level.dungeonFlowTypes);
    }

    [Fact] // growth and bloom rules, infested remains
    public void GrowthIsBoundedAndInfectsOnlyInsidePlayers()
    {
        var world = Host.World("Vow", true);
        world.Frames(2);
        // On Vow the growth is the only enemy at first, with capacity 16 and two remains objects
        // placed.
        var growth = Assert.IsType<CadaverGrowthAI>(world.RoundManager.SpawnedEnemies.Single());
        Assert.Equal(16, growth.TileCapacity);
        Assert.Equal(2, Object.FindObjectsOfType<Transform>().Count(t => t.name == "TFQ native infested remains"));
        // A chance of 100 per interval makes growth happen on every pass.
        growth.GrowthChancePerInterval = 100f;
        for (int pass = 0; pass < 40; pass++) growth.GrowInTiles();
        // Eradicating the first tile and growing 80 more passes still leaves 6 tiles, none of
        // which can spread.
        growth.GrowthTiles[0].eradicated = true;
        for (int pass = 0; pass < 80; pass++) growth.GrowInTiles();
        Assert.Equal(6, growth.GrowthTiles.Count);
        Assert.All(growth.GrowthTiles, tile => Assert.True(tile.cannotSpread));

        // Infection fails while the player is outside and succeeds after entering.
        growth.InfectPlayer(world.Local);
        Assert.False(growth.playerInfections[0].infected);
        world.EnterBuilding();
        growth.InfectPlayer(world.Local);
        Assert.True(growth.playerInfections[0].infected);
    }

    [Fact] // indoor bush-wolf patch
    public void BushWolfGetsAPinnedIndoorWeedPatch()
    {
        var world = Host.World("Vow", true);
        // Placed indoors, the wolf gets a 25-piece weed patch.
        var wolf = Place<BushWolfEnemy>(world, In(0, 50));
        var center = wolf.transform.position;
        Assert.Equal(25, world.Mold.moldContainer.childCount);
        // The wolf's enemyType reads as indoor while the shared type stays outdoor, so the change
        // is made on a separate instance.
        Assert.False(wolf.isOutside || wolf.enemyType.isOutsideEnemy);
        Assert.True(world.EnemyType("BushWolfEnemy").isOutsideEnemy);
        // Regenerating mold elsewhere leaves both positions at the wolf's spot, so the patch stays
        // pinned.
        world.Mold.GenerateMold(new Vector3(40f, 0f, 40f), 60);
        Assert.Equal(center, world.Mold.mostHiddenPosition);
        Assert.Equal(center, world.Mold.aggressivePosition);
    }

    [Fact]
    public void LassoManTargetsInItsConeAndStranglesInPulls()
    {
        var world = Host.World("Experimentation", true);
        Host.Connect(world, 1);
        world.EnterBuilding();
        world.EnterBuilding(1);
        var local = world.Local;
        // The second player stands beside the lasso's facing (yaw 180), so the lasso targets the
        // local player instead.
        world.Players[1].TeleportPlayer(In(5, 10));
        var lasso = Place<LassoManAI>(world, In(0, 9), 180f);
        Assert.Same(local, lasso.targetPlayer);

        // Each pull takes 40 health: 100 becomes 60, holds through 80 more frames, and becomes 20
        // within 10 more.
        Assert.True(world.RunUntil(() => local.health < 100, 300));
        Assert.Equal(60, local.health);
        world.Frames(80);
        Assert.Equal(60, local.health);
        world.Frames(10);
        Assert.Equal(20, local.health);
        Assert.True(world.RunUntil(() => local.isPlayerDead, 120));
        Assert.Equal(CauseOfDeath.Strangulation, local.causeOfDeath);

        // The negative hit and the hit of 2 together leave 1 HP, and one more point kills.
        lasso.HitEnemy(-4, local);
        lasso.HitEnemy(2, local);
        Assert.Equal(1, lasso.enemyHP);
        Assert.False(lasso.isEnemyDead);
        lasso.HitEnemy(1, local);
        Assert.True(lasso.isEnemyDead);
        // Its death passes the kill credit although its own KillEnemy is skipped.
        Assert.Equal(1, Arena.Instance.Players[0].Kills);
    }

    [Fact] // Old Birds
    public void OldBirdsAreMortalOnArtificeOnly()
    {
        var world = Host.World("Artifice");
        var shared = world.EnemyType("RadMechAI");
        world.Land();
        Assert.True(world.RunUntil(() => world.RoundManager.SpawnedEnemies.Count > 0, 600, .1f));
        world.Frames(1);
        var mech = (RadMechAI)world.RoundManager.SpawnedEnemies[0];
        // On Artifice the Old Bird has 12 HP, so two hits of 5 leave it alive and the third kills
        // it and stops its agent.
        Assert.Equal(12, mech.enemyHP);
        mech.HitEnemy(5, world.Local);
        mech.HitEnemy(5, world.Local);
        Assert.False(mech.isEnemyDead);
        mech.HitEnemy(5, world.Local);
        Assert.True(mech.isEnemyDead && !mech.agent.enabled);
        // The shared type still cannot die, so mortality belongs to this instance only.
        Assert.False(shared.canDie);
        Assert.Equal(1, Arena.Instance.Players[0].Kills);

        world = Host.World("Experimentation", true);
        // On another moon a hit of 50 leaves it alive with HP 3.
        var elsewhere = Place<RadMechAI>(world, new Vector3(40f, 0f, 40f));
        elsewhere.HitEnemy(50, world.Local);
        Assert.False(elsewhere.isEnemyDead || elsewhere.enemyHP != 3);
    }

    [Fact] // Rend dogs
    public void RendDogsAreSmallIndoorBitersWithACooldown()
    {
        var world = Host.World("Rend", true);
        var dog = Place<MouthDogAI>(world, In(0, 50));
        // The dog is scaled to .55 and counts as indoor.
        Assert.Equal(.55f, dog.transform.localScale.x, 3);
        Assert.False(dog.isOutside || dog.enemyType.isOutsideEnemy);
        var local = world.Local;
        local.TeleportPlayer(In(0, 51));
        var body = local.gameObject.AddComponent<BoxCollider>();
        // Two touches in a row bite once: 100 becomes 60.
        dog.OnCollideWithPlayer(body);
        dog.OnCollideWithPlayer(body);
        Assert.Equal(60, local.health);
        // Ninety frames later the cooldown still blocks. After ten more frames it bites again, 60
        // to 20, without killing.
        world.Frames(90);
        dog.OnCollideWithPlayer(body);
        Assert.Equal(60, local.health);
        world.Frames(10);
        dog.OnCollideWithPlayer(body);
        Assert.Equal(20, local.health);
        Assert.False(local.isPlayerDead);
    }

    [Fact] // Assurance hazards
    public void AssuranceHazardsFollowTheCurveAndAvoidEntrances()
    {
        var world = Host.World("Assurance");
        var level = world.Level("Assurance");
        AnimationCurve Flat(float count) => new(new Keyframe(0f, count), new Keyframe(1f, count));
        // Hazards are set with flat spawn curves, and the landmine entry has none.
        var hazards = level.indoorMapHazards = new[]
        {
            new IndoorMapHazard { hazardType = world.Landmines },
            new IndoorMapHazard { hazardType = world.Turrets, numberToSpawn = Flat(10f) },
            new IndoorMapHazard { hazardType = world.SpikeTraps, numberToSpawn = Flat(5f) },
        };
        world.Land();
        world.Frames(1);
        Assert.Equal(4, world.RoundManager.currentDungeonType);
        int Count<T>() where T : Component => Object.FindObjectsOfType<T>().Length;
        // The counts expected are 3 landmines, 16 turrets and 10 spike traps, and the hazard array
        // is not replaced.
        Assert.Equal(new[] { 3, 16, 10 }, new[] { Count<Landmine>(), Count<Turret>(), Count<SpikeRoofTrap>() });
        Assert.Same(hazards, level.indoorMapHazards);
        Assert.False(world.SpikeTraps.allowInMineshaft);

        var nearDoor = new GameObject("NearDoor");
        nearDoor.transform.position = In(0, 5);
        // With the only AI node 5 m from the door, a second spawn pass adds nothing: the total
        // stays 3 + 16 + 10 = 29.
        world.RoundManager.insideAINodes = new[] { nearDoor };
        world.RoundManager.SpawnMapObjects();
        world.Frames(1);
        Assert.Equal(29, Count<Landmine>() + Count<Turret>() + Count<SpikeRoofTrap>());
        Assert.Same(hazards, level.indoorMapHazards);
    }
}
