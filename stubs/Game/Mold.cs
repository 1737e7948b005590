// Stand-in for the host game's weed growth: the manager that plants weed patches and finds the
// biggest one (the bush wolf's home), and the grass instancer that batches the planted children.
// Plain state changes named by each method; written from the plug-in's callers.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class MoldSpreadManager : MonoBehaviour
{
    /// <summary>Plants closer than this belong to the same patch.</summary>
    public const float PatchLink = 3f;
    public GameObject moldPrefab;
    public Transform moldContainer;
    public GrassInstancer grassInstancer;
    public int generatedAmountThisDay;
    public Vector3 mostHiddenPosition;
    public Vector3 aggressivePosition;

    /// <summary>Plants up to `iterations` weeds on the navmesh around the starting position.</summary>
    public void GenerateMold(Vector3 startingPosition, int iterations)
    {
        if (moldPrefab == null || moldContainer == null) return;
        int planted = 0;
        for (int i = 0; i < iterations; i++)
        {
            var offset = Random.insideUnitCircle * 6f;
            if (!NavMesh.SamplePosition(startingPosition + new Vector3(offset.x, 0f, offset.y), out var hit, 2f, NavMesh.AllAreas)) continue;
            Instantiate(moldPrefab, hit.position, Quaternion.identity, moldContainer);
            planted++;
        }
        generatedAmountThisDay += planted;
        if (grassInstancer != null) grassInstancer.BatchChildren();
        GetBiggestWeedPatch(false);
    }

    /// <summary>
    /// Groups the planted weeds into patches and records the biggest: its centre is the most hidden
    /// position, its weed nearest a living player the aggressive one. Returns the position asked for.
    /// </summary>
    public Vector3 GetBiggestWeedPatch(bool aggressive)
    {
        var plants = new List<Vector3>();
        if (moldContainer != null)
            foreach (Transform child in moldContainer)
                if (child != null && child.gameObject.activeSelf) plants.Add(child.position);
        if (plants.Count == 0) return aggressive ? aggressivePosition : mostHiddenPosition;
        List<Vector3> biggest = null;
        var unassigned = new List<Vector3>(plants);
        while (unassigned.Count > 0)
        {
            var patch = new List<Vector3> { unassigned[0] };
            unassigned.RemoveAt(0);
            for (int i = 0; i < patch.Count; i++)
                for (int j = unassigned.Count - 1; j >= 0; j--)
                    if (Vector3.Distance(patch[i], unassigned[j]) < PatchLink) { patch.Add(unassigned[j]); unassigned.RemoveAt(j); }
            if (biggest == null || patch.Count > biggest.Count) biggest = patch;
        }
        var center = Vector3.zero;
        foreach (var plant in biggest) center += plant;
        mostHiddenPosition = center / biggest.Count;
        aggressivePosition = mostHiddenPosition;
        float nearest = float.MaxValue;
        var players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        if (players != null)
            foreach (var player in players)
            {
                if (player == null || !player.isPlayerControlled || player.isPlayerDead) continue;
                foreach (var plant in biggest)
                {
                    float distance = Vector3.Distance(plant, player.transform.position);
                    if (distance < nearest) { nearest = distance; aggressivePosition = plant; }
                }
            }
        return aggressive ? aggressivePosition : mostHiddenPosition;
    }
}

/// <summary>Draws the weeds as one batch: BatchChildren records how many planted children it batches.</summary>
public class GrassInstancer : MonoBehaviour
{
    public Transform source;
    public int batchedCount;

    public void BatchChildren()
    {
        var container = source != null ? source : transform;
        batchedCount = container.childCount;
    }
}
