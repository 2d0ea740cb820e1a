// Stand-in for BoneLib (Player, HelperMethods, Hooking, BoneMenu, Notifications).
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppSLZ.Marrow;

namespace BoneLib
{
    /// <summary>The player rig; the host sets each part when it builds the world.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static BaseController LeftController { get; set; }
        public static BaseController RightController { get; set; }
        public static Il2CppSLZ.Bonelab.UIRig UIRig { get; set; }

        /// <summary>The component of type T on the object the hand holds, or on one of its parents.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
            return held != null ? held.GetComponentInParent<T>() : null;
        }
    }

    public static class HelperMethods
    {
        public static bool IsAndroid() => Application.platform == RuntimePlatform.Android;
    }

    public struct LevelInfo
    {
        public string title;
        public string barcode;

        public LevelInfo(string title, string barcode)
        {
            this.title = title; this.barcode = barcode;
        }
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        /// <summary>Host hook: the game finished loading a level.</summary>
        public static void HostRaiseLevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);

        /// <summary>Host hook: the game is unloading the level.</summary>
        public static void HostRaiseLevelUnloaded() => OnLevelUnloaded?.Invoke();

        /// <summary>Host hook: drops every subscriber, as a new process start would.</summary>
        public static void HostReset()
        {
            OnLevelLoaded = null;
            OnLevelUnloaded = null;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        protected Element(string name, Color color)
        {
            ElementName = name; ElementColor = color;
        }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("Root", Color.white, null);

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new();

        private Page(string name, Color color, Page parent)
        {
            Name = name; Color = color; Parent = parent;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, this);
            if (createLink) Elements.Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startValue, Action<Enum> callback) => Add(new EnumElement(name, color, startValue, callback));

        public void RemoveAll() => Elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class PageLinkElement : Element
    {
        public Page LinkedPage { get; }
        public PageLinkElement(string name, Color color, Page page) : base(name, color) { LinkedPage = page; }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { Callback = callback; }
    }

    public class BoolElement : Element
    {
        public bool Value { get; set; }
        public Action<bool> Callback { get; }
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; Callback = callback; }
    }

    public class IntElement : Element
    {
        public int Value { get; set; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }
        public Action<int> Callback { get; }

        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback;
        }
    }

    public class FloatElement : Element
    {
        public float Value { get; set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public Action<float> Callback { get; }

        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; Callback = callback;
        }
    }

    public class EnumElement : Element
    {
        public Enum Value { get; set; }
        public Action<Enum> Callback { get; }
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; Callback = callback; }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error,
        Success
    }

    public class NotificationText
    {
        public string Text { get; set; } = "";
        public Color Color { get; set; } = Color.white;
        public bool RichText { get; set; }
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            // Only the title and message text are written to the console. Colour, rich text, type,
            // popup length and ShowTitleOnPopup have no effect here, unlike BoneLib, which shows
            // the notification as an in-game popup. A null Title or Message prints as empty text.
            Console.WriteLine($"[toast] {notification.Title?.Text}: {notification.Message?.Text}");
        }
    }
}
