// Stand-in for Unity's animation module (UnityEngine.AnimationModule): an Animator that holds its
// parameters, triggers, controller and speed. Nothing is animated. Not Unity's code; written from
// the plug-in's callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length;
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] m_Clips = new AnimationClip[0];
        public AnimationClip[] animationClips => m_Clips;
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public float speed = 1f;
        readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        readonly HashSet<int> triggers = new HashSet<int>();
        int stateHash;

        public static int StringToHash(string name)
        {
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name ?? "") hash = (hash ^ c) * 16777619;
                return hash;
            }
        }

        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetTrigger(string name) => triggers.Add(StringToHash(name));
        public void ResetTrigger(string name) => triggers.Remove(StringToHash(name));
        /// <summary>
        /// Only the target state is kept here; fade time, layer and offset are ignored, while Unity
        /// blends into the state over that time.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => stateHash = stateHashName;
    }
}
