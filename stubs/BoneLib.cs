// Stand-in for BoneLib, the BONELAB modding library: the BoneMenu pages, notifications, the
// level-unloaded hook, the game's mixer groups and music volume, the player's rig and the crate
// spawner. The host lists and presses the menu; popups are lines on standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.Audio;

namespace BoneLib
{
    public static class Hooking
    {
        public static event Action OnLevelUnloaded;

        /// <summary>Raised by the host when the level unloads.</summary>
        public static void RaiseLevelUnloaded()
        {
            OnLevelUnloaded?.Invoke();
        }
    }

    public static class Audio
    {
        public static AudioMixerGroup NPCVocals { get; } = new AudioMixerGroup("NPCVocals");

        public static AudioMixerGroup InHead { get; } = new AudioMixerGroup("InHead");

        public static void SetMusicVolume(float volume)
        {
            Audio3dManager.audio_Music = volume;
        }
    }

    public static class Player
    {
        public static RigManager RigManager => UnityEngine.Object.FindObjectsOfType<RigManager>().FirstOrDefault();

        /// <summary>The head of the player's rig, where its camera sits.</summary>
        public static Transform Head => RigManager?.GetComponentInChildren<Camera>(true)?.transform;
    }

    public static class HelperMethods
    {
        /// <summary>The game's spawner: an NPC named after the barcode, with a Poolee and an AIBrain, at that pose.</summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy,
            Action<GameObject> spawnAction, Action<GameObject> despawnAction = null)
        {
            GameObject npc = new GameObject(barcode);
            npc.transform.position = position;
            npc.transform.rotation = rotation;
            npc.transform.localScale = scale;
            npc.AddComponent<Poolee>().Despawned = despawnAction;
            npc.AddComponent<AIBrain>().behaviour = npc.AddComponent<BehaviourBaseNav>();
            spawnAction?.Invoke(npc);
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public Color Color { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            this.callback = callback;
        }

        public void Press()
        {
            callback?.Invoke();
        }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            this.callback = callback;
        }

        public bool Value { get; set; }

        /// <summary>Flips the value and calls the callback with it, as a press in the menu does.</summary>
        public void Press()
        {
            Value = !Value;
            callback?.Invoke(Value);
        }
    }

    /// <summary>A page keeps its elements, sub-pages included, in the order they were created.</summary>
    public sealed class Page : Element
    {
        private Page(string name, Color color) : base(name, color)
        {
        }

        public static Page Root { get; } = new Page("Root", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name)
        {
            return Add(new Page(name, Color.white));
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startingValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information = 0
    }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>The popup: a line on standard output.</summary>
        public static void Send(Notification notification)
        {
            string text = notification.ShowTitleOnPopup
                ? $"{notification.Title} {notification.Message}"
                : notification.Message;
            Console.WriteLine($"[Notification] {text}");
        }
    }
}
