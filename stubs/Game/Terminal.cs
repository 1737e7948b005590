// Stand-in for the host game's ship terminal: the shop's credits, item sales and orders, and the keyword and node
// assets the shop is made of. Not the game's code; written from the plug-in's callers.
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int startingCredits = 60;
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages = new int[0];
    public List<int> orderedItemsFromTerminal = new List<int>();
    public int numberOfItemsInDropship;
    public int orderedVehicleFromTerminal = -1;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public TerminalNode cannotAffordNode;
    public int totalCostOfItems;
    public int playerDefinedAmount = 1;

    /// <summary>The host takes the crew's credits from the save, then rolls today's sales.</summary>
    public void Start()
    {
        var game = GameNetworkManager.Instance;
        if (IsServer && game != null) groupCredits = ES3.Load("GroupCredits", game.currentSaveFileName, startingCredits);
        SetItemSales();
    }

    /// <summary>Each item is either full price (100) or on sale down to its highest sale percentage, in steps of 10.</summary>
    public void SetItemSales()
    {
        var random = new System.Random(StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed + 90 : 90);
        itemSalesPercentages = new int[buyableItemsList.Length];
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            int highest = buyableItemsList[i] != null ? buyableItemsList[i].highestSalePercentage : 0;
            int off = highest <= 0 || random.Next(3) != 0 ? 0 : random.Next(1, highest / 10 + 1) * 10;
            itemSalesPercentages[i] = 100 - Math.Min(off, highest);
        }
    }

    /// <summary>
    /// Shows a node, buying what it sells if the crew can afford it. Confirmation nodes only show the price; the node
    /// behind "confirm" (not a confirmation node) spends the credits.
    /// </summary>
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node == null) return;
        int amount = Math.Max(1, playerDefinedAmount);
        if (node.buyItemIndex >= 0 && node.buyItemIndex < buyableItemsList.Length)
        {
            int sale = node.buyItemIndex < itemSalesPercentages.Length ? itemSalesPercentages[node.buyItemIndex] : 100;
            totalCostOfItems = buyableItemsList[node.buyItemIndex].creditsWorth * sale / 100 * amount;
        }
        else if (node.shipUnlockableID >= 0) totalCostOfItems = node.itemCost;
        else totalCostOfItems = 0;
        if (totalCostOfItems > groupCredits)
        {
            LoadNewNode(cannotAffordNode != null ? cannotAffordNode : node);
            return;
        }
        if (!node.isConfirmationNode)
        {
            if (node.buyItemIndex >= 0)
            {
                var bought = new int[amount];
                for (int i = 0; i < amount; i++) bought[i] = node.buyItemIndex;
                BuyItemsServerRpc(bought, groupCredits - totalCostOfItems, numberOfItemsInDropship + amount);
            }
            else if (node.shipUnlockableID >= 0 && StartOfRound.Instance != null)
                StartOfRound.Instance.BuyShipUnlockableServerRpc(node.shipUnlockableID, groupCredits - totalCostOfItems);
        }
        LoadNewNode(node);
    }

    public void LoadNewNode(TerminalNode node) { currentNode = node; }

    /// <summary>On the server: the order joins the queue the drop ship delivers, and every client learns the new credits.</summary>
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        if (!IsServer) return;
        orderedItemsFromTerminal.AddRange(boughtItems);
        SyncGroupCreditsClientRpc(newGroupCredits, numItemsInShip);
    }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public int buyItemIndex = -1;
    public int shipUnlockableID = -1;
    public int itemCost;
    public bool isConfirmationNode;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun() { }

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}
