// Stand-in for the Unity engine, which is not on these machines: only the members that src/,
// example/ and tests/ call, doing the engine's part for them (objects and components, activation
// messages, the frame loop, textures). Engine.Frame() is the stand-in's own call for one frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// A component of type T on an active object, null when none.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            lock (GameObject.all)
                return GameObject.all.Where(g => g.activeSelf).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public string name;
        public readonly Transform transform;
        public bool activeSelf { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = AddComponent<Transform>();
            lock (all)
                all.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            if (activeSelf)
                Send(component, "OnEnable");
            return component;
        }

        /// <summary>
        /// Activating calls OnEnable of every component, deactivating calls OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value)
                return;
            activeSelf = value;
            foreach (var component in components.ToArray())
                Send(component, value ? "OnEnable" : "OnDisable");
        }

        /// <summary>
        /// Calls a message method, public or private, as the engine does; an exception is logged.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            var method = component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public static class Engine
    {
        /// <summary>
        /// One engine frame: Update of every component of every active object.
        /// </summary>
        public static void Frame()
        {
            GameObject[] objects;
            lock (GameObject.all)
                objects = GameObject.all.ToArray();
            foreach (var gameObject in objects)
                foreach (var component in gameObject.components.ToArray())
                    if (gameObject.activeSelf)
                        GameObject.Send(component, "Update");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public static readonly Texture2D blackTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);

        private byte[] data;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            data = new byte[width * height * 4];
        }

        public void LoadRawTextureData(byte[] data)
        {
            this.data = (byte[])data.Clone();
        }

        public void Apply()
        {
        }

        public byte[] GetRawTextureData()
        {
            return data;
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture;
    }
}
