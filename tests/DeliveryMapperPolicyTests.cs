/*
 * Checks the purchase and delivery paths and the rule helpers they rely on, inside a world built
 * by Host.World. Buy sends a node through the terminal's affordability check. BuyAndHold then
 * waits a frame for the delivered item and equips it, so later steps act on a held object. The
 * first tests run whole frames and check credits, placement, HUD text and log lines counted by
 * Count. The rest call static policy methods and small stateful types directly with edge values.
 * Host.Log is shared with the running world, so every read takes its lock.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace TheFinalQuota.Tests;

public class DeliveryMapperPolicyTests
{
    /// <summary>
    /// Counts log lines containing the text. The log keeps growing, so callers take a count before
    /// an action and compare it with a later count.
    /// </summary>
    static int Count(string text) { lock (Host.Log) return Host.Log.Count(line => line.Contains(text)); }

    /// <summary>
    /// Goes through LoadNewNodeIfAffordable, so credit checks and purchase handling run as they do
    /// in play rather than being bypassed.
    /// </summary>
    static void Buy(StandInWorld world, TerminalNode node) => world.Terminal.LoadNewNodeIfAffordable(node);

    /// <summary>Buys one item (delivered at once) and puts it in the local player's hands.</summary>
    static T BuyAndHold<T>(StandInWorld world, string noun) where T : GrabbableObject
    {
        // The purchase is delivered at once, so no dropship step is needed before the item exists.
        Buy(world, world.BuyConfirmNode(noun));
        // One frame lets the bought item spawn before it is looked up.
        world.Frames(1);
        // Single throws unless exactly one unheld T exists, so the helper assumes no other loose
        // item of that type is lying in the world.
        var item = Object.FindObjectsOfType<T>().Single(found => !found.isHeld);
        // SwitchToItemSlot is not public, so it is invoked by reflection with slot 0 and the item,
        // which puts the item in the local player's hands.
        AccessTools.Method(typeof(PlayerControllerB), "SwitchToItemSlot").Invoke(world.Local, new object[] { 0, item });
        return item;
    }

    // Direct delivery and SupplySlots
    [Fact]
    public void PurchasesLandOnSupplySlotsAndTheReturnTeleporterIsNotSold()
    {
        var world = Host.World();
        var terminal = world.Terminal;
        // A large balance keeps both purchases affordable, so the credit check never blocks them.
        terminal.groupCredits = 200000;
        Buy(world, world.BuyConfirmNode("shovel"));
        Buy(world, world.BuyConfirmNode("shovel"));
        var shovels = Object.FindObjectsOfType<GrabbableObject>().Where(item => item.itemProperties == world.Shovel).ToList();
        Assert.Equal(2, shovels.Count);
        // Two shovels cost 60 in total: 200000 - 60 = 199940.
        Assert.Equal(199940, terminal.groupCredits);
        // Nothing is queued for the dropship, because purchases are placed directly in the ship.
        Assert.Equal(0, terminal.numberOfItemsInDropship);
        Assert.Empty(terminal.orderedItemsFromTerminal);
        foreach (var shovel in shovels)
        {
            Assert.True(shovel.NetworkObject.IsSpawned && shovel.isInShipRoom);
            Assert.Equal(world.Round.elevatorTransform, shovel.transform.parent);
            // The position is raised by .15 before the bounds test, so the point checked sits just
            // above the item.
            Assert.True(world.Round.shipInnerRoomBounds.bounds.Contains(shovel.transform.position + Vector3.up * .15f));
        }
        // The two items land more than .55 apart rather than on the same spot.
        Assert.True(Vector3.Distance(shovels[0].transform.position, shovels[1].transform.position) > .55f);

        // A node built from scratch with unlockable ID 0 and cost 375 stands for the normal
        // teleporter.
        var teleporter = ScriptableObject.CreateInstance<TerminalNode>();
        teleporter.shipUnlockableID = 0; teleporter.itemCost = 375;
        Buy(world, teleporter);
        // The refusal shows UNAVAILABLE, leaves the unlockable locked and leaves credits
        // unchanged.
        Assert.Equal("UNAVAILABLE", world.Hud.tipsPanelHeader.text);
        Assert.False(world.Unlockables.unlockables[0].hasBeenUnlockedByPlayer);
        Assert.Equal(199940, terminal.groupCredits);
        // The copy differs only in ID 1, so the same price now buys the other unlockable.
        var inverse = Object.Instantiate(teleporter); inverse.shipUnlockableID = 1;
        Buy(world, inverse);
        Assert.True(world.Unlockables.unlockables[1].hasBeenUnlockedByPlayer);
        // This time the 375 is charged.
        Assert.Equal(199940 - 375, terminal.groupCredits);
    }

    // Direct delivery: courier skipped, bad orders kept, music drop ship
    [Fact]
    public void LandedShipSkipsTheCourierAndFliesTheSeededMusicDropShip()
    {
        var world = Host.World("Experimentation");
        world.Land();
        // Advances the seed until System.Random, seeded with the seed XOR the same constant, draws
        // below .3. That gives a round in which the music event is expected.
        int seed = 1;
        while (new System.Random(seed ^ 0x544651).NextDouble() >= .3) seed++;
        world.Round.randomMapSeed = seed;
        const string Music = "TFQ random music dropship event; no delivery.";
        // Baselines for both log lines, since earlier tests may already have written them.
        int music = Count(Music), retained = Count("TFQ direct delivery retained undelivered order");
        // Queues an order while the ship is landed, where direct delivery skips the courier.
        world.Terminal.orderedItemsFromTerminal.Add(7);
        world.Frames(400);
        // The order stays queued, the dropship does not fly and a retained-order line is logged.
        Assert.Equal(new[] { 7 }, world.Terminal.orderedItemsFromTerminal);
        Assert.False(world.Dropship.deliveringOrder);
        Assert.True(Count("TFQ direct delivery retained undelivered order") > retained);
        // The queue is cleared so the dropship flight that follows can only come from the music
        // event.
        world.Terminal.orderedItemsFromTerminal.Clear();
        // For the first 100 frames of .5 s no music event may fire. The result is ignored here and
        // checked on the next line.
        world.RunUntil(() => Count(Music) > music, 100, .5f);
        Assert.Equal(music, Count(Music));
        // Within the next 260 frames the event fires and the dropship starts flying with no order.
        Assert.True(world.RunUntil(() => Count(Music) > music, 260, .5f));
        Assert.True(world.Dropship.deliveringOrder);
    }

    // Door delivery
    [Fact]
    public void HeldItemGoesFromAnInsideDoorToTheShipWithT()
    {
        var world = Host.World("Experimentation", land: true);
        // Entering leaves the local player at the inside door, whose position is recorded next.
        world.EnterBuilding();
        var player = world.Local;
        var shovel = BuyAndHold<GrabbableObject>(world, "shovel");
        var door = player.transform.position;
        // At 3.5 units from the door the tip is absent and T does nothing; the item stays held.
        player.transform.position = door + Vector3.right * 3.5f;
        world.Frames(1);
        Assert.DoesNotContain("Send held item to ship", player.cursorTip.text);
        Keyboard.current.tKey.Press();
        world.Frames(2);
        Assert.True(shovel.isHeld);

        // At 2.5 units, within the 3-unit limit that DoorTransferPolicy.Allowed enforces, the tip
        // appears.
        player.transform.position = door + Vector3.right * 2.5f;
        world.Frames(1);
        Assert.Contains("Send held item to ship : [T]", player.cursorTip.text);
        Keyboard.current.tKey.Press();
        world.Frames(2);
        // The item leaves the player's hands and is marked as in the ship room and not in the
        // factory.
        Assert.False(shovel.isHeld || player.isHoldingObject);
        Assert.True(shovel.isInShipRoom);
        Assert.False(shovel.isInFactory);
        Assert.True(world.Round.shipInnerRoomBounds.bounds.Contains(shovel.transform.position + Vector3.up * .15f));
    }

    // Mapper
    [Fact]
    public void MapperIsSoldAtFixedPriceSnapshotsOnUseAndKeepsItsBattery()
    {
        var world = Host.World();
        var terminal = world.Terminal;
        // IndexOf gives -1 when the item is absent, so a positive index means the mapper is listed
        // but is not the first entry.
        int index = System.Array.IndexOf(terminal.buyableItemsList, world.MapperItem);
        Assert.True(index > 0);
        Assert.Equal("Mapper", world.MapperItem.itemName);
        Assert.Equal(488, world.MapperItem.creditsWorth);
        Assert.True(world.MapperItem.itemIcon.texture.width > 2);
        // Even with a 90 percent top sale allowed, SetItemSales leaves the mapper at 100 percent
        // for every seed from 0 to 19.
        world.MapperItem.highestSalePercentage = 90;
        for (int seed = 0; seed < 20; seed++) { world.Round.randomMapSeed = seed; terminal.SetItemSales(); Assert.Equal(100, terminal.itemSalesPercentages[index]); }
        terminal.groupCredits = 200000;
        var device = BuyAndHold<MapDevice>(world, "mapper");
        // Full price is charged: 200000 - 488.
        Assert.Equal(200000 - 488, terminal.groupCredits);
        // Using the device does not leave it in use. It creates the snapshot camera instead.
        device.UseItemOnClient(true);
        Assert.False(device.isBeingUsed);
        var camera = Object.FindObjectsOfType<Camera>().Single(c => c.name == "TFQ Mapper local snapshot camera");
        world.Frames(1);
        // After one frame the camera sits 3.636 above the player, compared to 3 decimals.
        Assert.Equal(world.Local.transform.position.y + 3.636f, camera.transform.position.y, 3);
        // The charge stays at .9999, so using the device does not spend its battery.
        Assert.Equal(.9999f, device.insertedBattery.charge, 6);
        device.insertedBattery.charge = .4567f;
        // A charge of .4567 saves as the whole percent 45.
        Assert.Equal(45, device.GetItemDataToSave());
        // Loading 0 empties the battery, and loading 37 restores a charge of .37.
        device.LoadItemSaveData(0);
        Assert.True(device.insertedBattery.empty);
        device.LoadItemSaveData(37);
        Assert.Equal(.37f, device.insertedBattery.charge);
    }

    // Mapper rules
    [Fact]
    public void MapperPolicyRoundsBatteryAndBindsTheShopOnce()
    {
        // BatteryPercent rounds to the nearest percent (.0049 gives 0) and caps at 100 (1.2 gives
        // 100).
        Assert.Equal(29, MapperPolicy.BatteryPercent(.29f));
        Assert.Equal(0, MapperPolicy.BatteryPercent(.0049f));
        Assert.Equal(100, MapperPolicy.BatteryPercent(1.2f));
        // BatteryCharge clamps a percent into 0..1, so -5 gives 0 and 150 gives 1.
        Assert.Equal(0f, MapperPolicy.BatteryCharge(-5));
        Assert.Equal(1f, MapperPolicy.BatteryCharge(150));
        // InsertItemSale inserts 100 at the index. At the end it simply appends; [80, 70] at index
        // 1 becomes [80, 100, 70].
        Assert.Equal(new[] { 80, 90, 70, 100 }, MapperPolicy.InsertItemSale(new[] { 80, 90, 70 }, 3));
        Assert.Equal(new[] { 80, 100, 70 }, MapperPolicy.InsertItemSale(new[] { 80, 70 }, 1));
        // An index past the end pads with 100: [80] at index 3 becomes [80, 100, 100, 100].
        Assert.Equal(new[] { 80, 100, 100, 100 }, MapperPolicy.InsertItemSale(new[] { 80 }, 3));
        // BindMapperKeyword keeps a single entry for the keyword across letter cases: "Mapper"
        // becomes "mapper" in place and "MAPPER" is dropped.
        Assert.Equal(new[] { "buy", "mapper", "x" }, MapperPolicy.BindMapperKeyword(new[] { "buy", "Mapper", "x", "MAPPER" }, "mapper", w => w));
        // When the keyword is absent, it is appended.
        Assert.Equal(new[] { "buy", "mapper" }, MapperPolicy.BindMapperKeyword(new[] { "buy" }, "mapper", w => w));
        var items = new List<string> { "a", "m" };
        // EnsureAppended returns the index of an existing entry without adding it. A new entry is
        // appended at the end, so the list grows only once.
        Assert.Equal(1, MapperPolicy.EnsureAppended(items, "m"));
        Assert.Equal(2, MapperPolicy.EnsureAppended(items, "n"));
        Assert.Equal(3, items.Count);
    }

    // The public rules
    [Fact]
    public void DepartureCompanyCreditDoorAndDeliveryRules()
    {
        // CanLeave is true only with its flag set and both counts zero.
        Assert.False(DeparturePolicy.CanLeave(false, 0, 0));
        Assert.True(DeparturePolicy.CanLeave(true, 0, 0));
        Assert.False(DeparturePolicy.CanLeave(true, 1, 0) || DeparturePolicy.CanLeave(true, 0, 1));
        // AllDead holds only with both counts zero and the flag set.
        Assert.True(DeparturePolicy.AllDead(0, 0, true));
        Assert.False(DeparturePolicy.AllDead(0, 1, true) || DeparturePolicy.AllDead(0, 0, false) || DeparturePolicy.AllDead(1, 0, true));
        // IsCompany matches level ID 3 or either name form, and a null name is accepted with that
        // ID.
        Assert.True(CompanyPolicy.IsCompany(3, null) && CompanyPolicy.IsCompany(0, "71 GORDION") && CompanyPolicy.IsCompany(0, "The Company"));
        // CanUseDoor is false whenever its first argument is true.
        Assert.False(CompanyPolicy.IsCompany(5, "Vow") || CompanyPolicy.CanUseDoor(true, true) || !CompanyPolicy.CanUseDoor(false, true));
        Assert.True(CompanyPolicy.AllowedEnemy("TestEnemy") && CompanyPolicy.AllowedEnemy("LassoManAI") && !CompanyPolicy.AllowedEnemy("CrawlerAI"));
        // Clamp with the flag set raises 5000 to 100000 and keeps 250000. Without the flag it
        // keeps 5000.
        Assert.Equal(new[] { 100000, 250000, 5000 }, new[] { CreditPolicy.Clamp(5000, true), CreditPolicy.Clamp(250000, true), CreditPolicy.Clamp(5000, false) });
        // The distance limit includes both ends, 0 and 3; 3.01 and -.01 fail.
        Assert.True(DoorTransferPolicy.Allowed(true, true, true, true, true, true, 0f) && DoorTransferPolicy.Allowed(true, true, true, true, true, true, 3f));
        Assert.False(DoorTransferPolicy.Allowed(true, true, true, true, true, true, 3.01f) || DoorTransferPolicy.Allowed(true, true, true, true, true, true, -.01f));
        // Any false condition refuses the transfer even at a valid distance.
        Assert.False(DoorTransferPolicy.Allowed(true, true, false, true, true, true, 1f) || DoorTransferPolicy.Allowed(true, true, true, true, true, false, 1f));
        // BlocksTeleporter trims spaces, does not match the inverse teleporter, and returns false
        // for null.
        Assert.True(DeliveryPolicy.BlocksTeleporter(" teleporter ") && !DeliveryPolicy.BlocksTeleporter("Inverse Teleporter") && !DeliveryPolicy.BlocksTeleporter(null));
        var queue = new List<int> { 1, 2, 3, 4 };
        var tried = new List<int>();
        // Drain tries items in order and removes each success. It stops at the first failure (3),
        // leaving it and 4 untried, and returns the number removed.
        Assert.Equal(2, DeliveryPolicy.Drain(queue, x => { tried.Add(x); return x != 3; }));
        Assert.Equal(new[] { 3, 4 }, queue);
        Assert.Equal(new[] { 1, 2, 3 }, tried);
        // An empty queue returns 0 without calling the callback, so its throw never runs.
        Assert.Equal(0, DeliveryPolicy.Drain(new List<int>(), x => throw new System.Exception()));
    }

    [Fact]
    public void DirectorCapsClockAndMoonWeights()
    {
        // IndoorCap gives 6 below 120 seconds (negative input included), 7 at 120, and 14 for very
        // large input.
        Assert.Equal(new[] { 6, 6, 7, 14 }, new[] { -5f, 119.9f, 120f, 10000f }.Select(WorldPolicy.IndoorCap));
        // OutdoorInterval gives 35 for negative time, 18 at 5000, and 26.5 at 450, which is midway
        // between them.
        Assert.Equal(new[] { 35f, 26.5f, 18f }, new[] { -1f, 450f, 5000f }.Select(WorldPolicy.OutdoorInterval));
        // Advance clamps to the limit (599 + 5 and 700 both give 600) and ignores a negative step
        // (10 stays 10).
        Assert.Equal(new[] { 600f, 600f, 10f }, new[] { ExpeditionClock.Advance(599, 5, 600), ExpeditionClock.Advance(700, 0, 600), ExpeditionClock.Advance(10, -3, 600) });
        // Noon accepts a time a hair short of 6 × 100 = 600, but not 589.9.
        Assert.True(WorldPolicy.Noon(599.995f, 100) && !WorldPolicy.Noon(589.9f, 100));
        Assert.Equal(0f, WorldPolicy.NativeWeight(-2));
        Assert.True(WorldPolicy.Excluded("DressGirlAI") && !WorldPolicy.Excluded("CrawlerAI"));
        // IsArtifice matches level ID 11 or the name.
        Assert.True(MoonPolicy.IsArtifice(11, "x") && MoonPolicy.IsArtifice(0, "20 ARTIFICE") && !MoonPolicy.IsArtifice(0, "Vow"));
        // Interior maps a moon name, with or without its number, to a flow index. Unknown and null
        // names give 0.
        Assert.Equal(new[] { 4, 1, 0, 0 }, new[] { "Offense", "85 Rend", "Vow", null }.Select(MoonPolicy.Interior));
        // Preference weights one species on one moon. The pairs not given a special weight get 1.
        Assert.Equal(new[] { 12f, 0f, .12f, 8f, 1f, 1f },
            new[] { ("Artifice", "RadMechAI"), ("Artifice", "CrawlerAI"), ("Offense", "Abunga"), ("Vow", "SandSpiderAI"), ("Vow", "SpiderAI"), ("Experimentation", "AI") }
                .Select(p => MoonPolicy.Preference(p.Item1, p.Item2)));
    }

    [Fact]
    public void FrameGateKillOwnershipAndInventoryScope()
    {
        // TryTake(frame, time, interval) grants once per frame and only once the interval has
        // passed since the last grant.
        var gate = new FrameGate();
        Assert.True(gate.TryTake(1, 0, .5));
        Assert.False(gate.TryTake(1, 10, .5));
        Assert.False(gate.TryTake(2, .4999, .5));
        // .49999999 counts as a full .5 interval, while .4999 at frame 2 does not. So a tiny float
        // shortfall is tolerated.
        Assert.True(gate.TryTake(3, .49999999, .5));
        // From the grant at .49999999, .9999997 is short of .5 by more than that tolerance.
        Assert.False(gate.TryTake(4, .9999997, .5));
        // Reset forgets the last grant, so time 0 is accepted again.
        gate.Reset();
        Assert.True(gate.TryTake(4, 0, .5));

        var kills = new KillOwnership();
        // With its flag set, Accept takes an entry whose two player arguments match and refuses a
        // mismatch. Without the flag and with no snapshot, it refuses.
        Assert.True(kills.Accept(5, 2, true, 2));
        Assert.False(kills.Accept(5, 1, true, 2) || kills.Accept(5, 2, false, 0));
        // After Snapshot(5, 1), an unflagged call is accepted for player 1 and refused for player
        // 2. Clear drops the snapshot.
        kills.Snapshot(5, 1);
        Assert.True(kills.Accept(5, 1, false, 2));
        Assert.False(kills.Accept(5, 2, false, 2));
        kills.Clear();
        Assert.False(kills.Accept(5, 1, false, 1));

        var scope = new InventoryTransferScope();
        // Scopes nest, and Preserves reports only the innermost open ID.
        var outer = scope.Enter(1);
        var inner = scope.Enter(2);
        Assert.True(scope.Preserves(2) && !scope.Preserves(1));
        // Disposing a scope twice is harmless. Closing the inner scope exposes the outer one, and
        // closing that leaves nothing preserved.
        inner.Dispose(); inner.Dispose();
        Assert.True(scope.Preserves(1));
        outer.Dispose();
        Assert.False(scope.Preserves(1));
    }
}
