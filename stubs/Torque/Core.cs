// Stand-in for the game engine's object model (GarageGames.Torque.Core), which can't be had here:
// objects made of components that publish named interfaces to each other, object types by name,
// registering and cloning, resources, and the fatal assert. Only what the project calls.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace GarageGames.Torque.Core
{
    public static class Assert
    {
        public static void Fatal(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Fatal: " + message);
            }
        }
    }

    /// <summary>
    /// Marks a member that cloning leaves out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class TorqueCloneIgnoreAttribute : Attribute
    {
    }

    public class TorqueObjectType
    {
    }

    /// <summary>
    /// A handle to a value that may not be loaded yet; the default one is null.
    /// </summary>
    public struct Resource<T> where T : class
    {
        private T _instance;

        public Resource(T instance)
        {
            _instance = instance;
        }

        public bool IsNull
        {
            get { return _instance == null; }
        }

        public T Instance
        {
            get { return _instance; }
        }

        public void Invalidate()
        {
            _instance = null;
        }
    }

    public class ResourceProfile
    {
    }

    public static class ResourceProfiles
    {
        public static readonly ResourceProfile ManualStaticVBProfile = new ResourceProfile();
    }

    public class ResourceManager
    {
        public static readonly ResourceManager Instance = new ResourceManager();

        public Resource<VertexBuffer> CreateVertexBuffer(ResourceProfile profile, int sizeInBytes)
        {
            return new Resource<VertexBuffer>(new VertexBuffer(sizeInBytes));
        }
    }

    /// <summary>
    /// What a component publishes for the others on its object to find by type and name.
    /// </summary>
    public class TorqueInterface
    {
        public TorqueComponent Owner { get; internal set; }
    }

    public abstract class ValueInterface<T> : TorqueInterface
    {
        public abstract T Value { get; set; }
    }

    public class ValueInPlaceInterface<T> : ValueInterface<T>
    {
        private T _value;

        public override T Value
        {
            get { return _value; }
            set { _value = value; }
        }
    }

    public class TorqueComponent
    {
        public TorqueObject Owner { get; private set; }

        public virtual void CopyTo(TorqueComponent obj)
        {
        }

        protected internal virtual void _RegisterInterfaces(TorqueObject owner)
        {
        }

        protected internal virtual bool _OnRegister(TorqueObject owner)
        {
            Owner = owner;
            return true;
        }
    }

    public class TorqueComponentContainer
    {
        private List<TorqueComponent> _components = new List<TorqueComponent>();
        private List<KeyValuePair<string, TorqueInterface>> _interfaces = new List<KeyValuePair<string, TorqueInterface>>();

        public void AddComponent(TorqueComponent component)
        {
            _components.Add(component);
        }

        public int GetNumComponents()
        {
            return _components.Count;
        }

        public TorqueComponent GetComponentByIndex(int index)
        {
            return _components[index];
        }

        public T FindComponent<T>() where T : TorqueComponent
        {
            foreach (TorqueComponent component in _components)
            {
                if (component is T)
                {
                    return (T)component;
                }
            }
            return null;
        }

        /// <summary>
        /// The first interface registered under this type and name, or null.
        /// </summary>
        public TorqueInterface GetInterface(string type, string name)
        {
            List<TorqueInterface> found = new List<TorqueInterface>();
            GetInterfaceList(type, name, found);
            return found.Count > 0 ? found[0] : null;
        }

        /// <summary>
        /// Adds to the list every interface registered under this type and name.
        /// </summary>
        public void GetInterfaceList(string type, string name, List<TorqueInterface> list)
        {
            foreach (KeyValuePair<string, TorqueInterface> entry in _interfaces)
            {
                if (entry.Key == type + "/" + name)
                {
                    list.Add(entry.Value);
                }
            }
        }

        internal void _AddInterface(string type, string name, TorqueInterface iface)
        {
            _interfaces.Add(new KeyValuePair<string, TorqueInterface>(type + "/" + name, iface));
        }
    }

    public class TorqueObject
    {
        public TorqueObject()
        {
            Components = new TorqueComponentContainer();
        }

        public TorqueComponentContainer Components { get; private set; }

        /// <summary>
        /// The database the object is registered with.
        /// </summary>
        public TorqueObjectDatabase Manager { get; internal set; }

        public TorqueObjectType ObjectType { get; set; }

        public bool TestObjectType(TorqueObjectType type)
        {
            return ObjectType == type;
        }

        public void RegisterCachedInterface(string type, string name, TorqueComponent component, TorqueInterface iface)
        {
            iface.Owner = component;
            Components._AddInterface(type, name, iface);
        }

        /// <summary>
        /// A new, unregistered object of the same type, with a copy of each component made by its
        /// CopyTo.
        /// </summary>
        public TorqueObject Clone()
        {
            TorqueObject clone = new TorqueObject();
            clone.ObjectType = ObjectType;
            for (int i = 0; i < Components.GetNumComponents(); i++)
            {
                TorqueComponent component = Components.GetComponentByIndex(i);
                TorqueComponent copy = (TorqueComponent)Activator.CreateInstance(component.GetType());
                component.CopyTo(copy);
                clone.Components.AddComponent(copy);
            }
            return clone;
        }
    }

    public class TorqueObjectDatabase
    {
        public static readonly TorqueObjectDatabase Instance = new TorqueObjectDatabase();

        private Dictionary<string, TorqueObjectType> _objectTypes = new Dictionary<string, TorqueObjectType>();

        public TorqueObjectType GenericObjectType
        {
            get { return GetObjectType("generic"); }
        }

        /// <summary>
        /// The one object type of this name, made on first use.
        /// </summary>
        public TorqueObjectType GetObjectType(string name)
        {
            TorqueObjectType type;
            if (!_objectTypes.TryGetValue(name, out type))
            {
                type = new TorqueObjectType();
                _objectTypes[name] = type;
            }
            return type;
        }

        /// <summary>
        /// Lets every component register its interfaces, then calls each one's _OnRegister. Returns
        /// false when a component refuses.
        /// </summary>
        public bool Register(TorqueObject obj)
        {
            obj.Manager = this;
            for (int i = 0; i < obj.Components.GetNumComponents(); i++)
            {
                obj.Components.GetComponentByIndex(i)._RegisterInterfaces(obj);
            }
            for (int i = 0; i < obj.Components.GetNumComponents(); i++)
            {
                if (!obj.Components.GetComponentByIndex(i)._OnRegister(obj))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
