// Stand-in for BONELAB's own code (Il2CppSLZ.Bonelab, Il2CppSLZ.Marrow and below) and its
// TextMeshPro text (Il2CppTMPro), plus the stand-in level that the example host and the tests
// load: the player's rig, a floor, the radial menu's canvas and two lore clipboards.
using System;
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public class TMP_Text : Component
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
    }
}

namespace Il2CppSLZ.Marrow
{
    public sealed class RigManager : Component
    {
    }

    public sealed class TriggerRefProxy : Component
    {
    }

    public sealed class Player_Health : Component
    {
        public float curr_Health { get; set; } = 100f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage)
        {
            curr_Health -= damage;
        }
    }
}

namespace Il2CppSLZ.Marrow.Audio
{
    public static class Audio3dManager
    {
        /// <summary>The game's music volume.</summary>
        public static float audio_Music = 1f;
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : Component
    {
        internal Action<GameObject> Despawned;

        /// <summary>Returns the spawned object to its pool: here it is removed.</summary>
        public void Despawn()
        {
            GameObject spawned = gameObject;
            UnityEngine.Object.Destroy(spawned);
            // Handlers get the object after Destroy, when it already compares equal to null.
            Despawned?.Invoke(spawned);
        }
    }
}

namespace Il2CppSLZ.Marrow.PuppetMasta
{
    public sealed class BehaviourBaseNav : Component
    {
        public enum LocoState
        {
            STOP = 0,
            CHASE = 1
        }

        public LocoState locoState { get; private set; } = LocoState.STOP;

        /// <summary>The object the NPC was set on, from SetAgro or SetEngaged.</summary>
        public TriggerRefProxy Target { get; private set; }

        public void SetAgro(TriggerRefProxy trp)
        {
            Target = trp;
        }

        public void SetEngaged(TriggerRefProxy trp)
        {
            Target = trp;
        }

        public void SwitchLocoState(LocoState state, float coolDown, bool force)
        {
            locoState = state;
        }
    }
}

namespace Il2CppSLZ.Marrow.AI
{
    public sealed class AIBrain : Component
    {
        public Il2CppSLZ.Marrow.PuppetMasta.BehaviourBaseNav behaviour { get; set; }
    }
}

namespace Il2CppSLZ.Bonelab
{
    public sealed class LoreClipboard : Component
    {
        public string title { get; set; }
        public string body { get; set; }
        public TMP_Text tmp_title { get; set; }
        public TMP_Text tmp_body { get; set; }
    }

    public static class StandInLevel
    {
        /// <summary>Unloads what a previous level left (objects kept by DontDestroyOnLoad stay) and builds the level.</summary>
        public static void Load()
        {
            foreach (GameObject old in UnityEngine.Object.FindObjectsOfType<GameObject>(true))
            {
                if (!old.KeptOnLoad && old.transform.parent == null)
                {
                    UnityEngine.Object.Destroy(old);
                }
            }

            GameObject rig = new GameObject("[RigManager (Blank)]");
            rig.AddComponent<RigManager>();
            rig.AddComponent<TriggerRefProxy>();
            rig.AddComponent<Player_Health>();
            Child(rig, "Head", new Vector3(0f, 1.7f, 0f)).AddComponent<Camera>();

            BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
            floor.center = new Vector3(0f, -0.5f, 0f);
            floor.size = new Vector3(200f, 1f, 200f);

            GameObject canvas = new GameObject("CANVAS_RADIALUI");
            canvas.transform.position = new Vector3(0f, 1.2f, 0.4f);
            string[] labels = { "Eject", "Inventory", "Quick Menu" };
            for (int index = 0; index < labels.Length; index++)
            {
                TMP_Text label = Child(canvas, "Label " + labels[index], new Vector3(0.1f * index, 0f, 0f)).AddComponent<TMP_Text>();
                label.text = labels[index];
            }

            Child(canvas, "Label Settings", new Vector3(0.3f, 0f, 0f)).AddComponent<Text>().text = "Settings";

            Clipboard("Lore Clipboard 1", new Vector3(2f, 1f, 3f), "Day 1", "The lab is quiet today.");
            Clipboard("Lore Clipboard 2", new Vector3(-2f, 1f, 3f), "Day 2", "Something moved in the hall.");
        }

        private static void Clipboard(string name, Vector3 position, string title, string body)
        {
            GameObject board = new GameObject(name);
            board.transform.position = position;
            LoreClipboard clipboard = board.AddComponent<LoreClipboard>();
            clipboard.title = title;
            clipboard.body = body;
            clipboard.tmp_title = Child(board, "Title", new Vector3(0f, 0.1f, 0f)).AddComponent<TMP_Text>();
            clipboard.tmp_title.text = title;
            clipboard.tmp_body = Child(board, "Body", Vector3.zero).AddComponent<TMP_Text>();
            clipboard.tmp_body.text = body;
            clipboard.tmp_body.color = new Color(0.1f, 0.1f, 0.1f, 1f);
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localPosition = localPosition;
            return child;
        }
    }
}
