// Stand-in for the DunGen dungeon generator: the runtime component, the generator's settings and state, and the flow
// asset. A stand-in flow holds one prefab (Tile) that stands for the whole interior; generating places a copy of it
// under Root. Not the library's code; written from the plug-in's and the stand-ins' callers.
using UnityEngine;

namespace DunGen
{
    public enum GenerationStatus { NotStarted, Generating, Complete, Failed, Canceled }

    public class DungeonFlow : ScriptableObject
    {
        /// <summary>Stand-in: the prefab standing for the generated interior.</summary>
        public GameObject Tile;
    }

    [System.Serializable]
    public class DungeonGenerator
    {
        public GameObject Root;
        public DungeonFlow DungeonFlow;
        public bool AllowTilePooling;
        public float LengthMultiplier = 1f;
        private int retryCount;

        public GenerationStatus Status { get; private set; }
        public bool IsGenerating { get; private set; }
        /// <summary>Stand-in: the interior made by the last generation (null when none).</summary>
        public GameObject CurrentDungeonRoot { get; private set; }

        /// <summary>
        /// Replaces the previous interior with a copy of the flow's tile under Root (the scene root when Root is
        /// null). Fails without a flow or tile.
        /// </summary>
        public bool Generate()
        {
            Cancel();
            Clear();
            retryCount = 0;
            IsGenerating = true;
            Status = GenerationStatus.Generating;
            if (DungeonFlow == null || DungeonFlow.Tile == null)
            {
                IsGenerating = false;
                Status = GenerationStatus.Failed;
                return false;
            }
            CurrentDungeonRoot = Root != null ? Object.Instantiate(DungeonFlow.Tile, Root.transform) : Object.Instantiate(DungeonFlow.Tile);
            IsGenerating = false;
            Status = GenerationStatus.Complete;
            return true;
        }

        /// <summary>Destroys the interior made by the last generation.</summary>
        public void Clear()
        {
            if (CurrentDungeonRoot != null) Object.Destroy(CurrentDungeonRoot);
            CurrentDungeonRoot = null;
        }

        /// <summary>Stops a generation in progress.</summary>
        public void Cancel()
        {
            if (!IsGenerating) return;
            IsGenerating = false;
            Status = GenerationStatus.Canceled;
        }
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
        public bool GenerateOnStart = true;
        public GameObject Root;
    }
}
