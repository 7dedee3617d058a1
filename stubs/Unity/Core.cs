// Stand-in for the Unity engine (UnityEngine), written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastInstanceId;
        int instanceId = ++lastInstanceId;
        internal string objectName = "";
        internal bool destroyed, destroyPending;
        public HideFlags hideFlags { get; set; }

        public string name
        {
            get { return this is Component c && (object)c.gameObject != null ? c.gameObject.objectName : objectName; }
            set { if (this is Component c && (object)c.gameObject != null) c.gameObject.objectName = value ?? ""; else objectName = value ?? ""; }
        }

        public int GetInstanceID() { return instanceId; }
        public override int GetHashCode() { return instanceId; }
        public override bool Equals(object other) { return (other == null || other is Object) && Compare(this, other as Object); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool Compare(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.destroyed;
            if (aNull) return b.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator ==(Object a, Object b) { return Compare(a, b); }
        public static bool operator !=(Object a, Object b) { return !Compare(a, b); }
        public static implicit operator bool(Object exists) { return !Compare(exists, null); }

        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.destroyed || obj.destroyPending) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.destroyPending = true;
            EngineLoop.destroyQueue.Add(obj);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, position, rotation, null);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Clone(original, parent, false, true, position, rotation);
        }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            return Clone(original, parent, instantiateInWorldSpace, false, default, default);
        }
        public static AsyncInstantiateOperation<T> InstantiateAsync<T>(T original, Transform parent, Vector3 position, Quaternion rotation) where T : Object
        {
            if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            var operation = new AsyncInstantiateOperation<T>(() => Clone(original, parent, false, true, position, rotation));
            AsyncInstantiateOperation.pending.Add(operation);
            return operation;
        }

        internal static T Clone<T>(T original, Transform parent, bool worldSpace, bool setPose, Vector3 position, Quaternion rotation) where T : Object
        {
            if ((object)original == null || original.destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            if ((object)parent != null && parent.destroyed) throw new ArgumentException("The parent Transform has been destroyed.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null)
            {
                // A plain field copy: arrays, lists and other referenced objects are shared
                // between original and clone, whereas Unity's Instantiate of an asset such as a
                // Mesh gives the copy its own data.
                var copy = (Object)original.MemberwiseClone();
                copy.instanceId = ++lastInstanceId; copy.objectName = original.objectName + "(Clone)"; copy.destroyPending = false;
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = ObjectCloner.CopyTree(source, map, pairs);
            root.objectName = source.objectName + "(Clone)";
            foreach (var pair in pairs) ObjectCloner.CopyFields(pair.Key, pair.Value, map);
            Transform t = root.transform, from = source.transform;
            if (setPose || worldSpace) { t.Attach(parent); t.position = setPose ? position : from.position; t.rotation = setPose ? rotation : from.rotation; }
            else { t.Attach(parent); t.localPosition = from.localPosition; t.localRotation = from.localRotation; }
            if (root.activeInHierarchy) Lifecycle.Activate(root);
            return (T)map[original];
        }
    }

    static class ObjectCloner
    {
        internal static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.objectName, source.transform.GetType());
            clone.activeSelfValue = source.activeSelfValue; clone.layer = source.layer; clone.tag = source.tag; clone.hideFlags = source.hideFlags;
            map[source] = clone; map[source.transform] = clone.transform;
            Transform t = clone.transform, from = source.transform;
            t.localPositionValue = from.localPositionValue; t.localRotationValue = from.localRotationValue; t.localScaleValue = from.localScaleValue;
            pairs.Add(new KeyValuePair<Component, Component>(from, t));
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component copy = Component.Create(c.GetType(), clone);
                clone.components.Add(copy); map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in from.children)
            {
                GameObject childClone = CopyTree(child.gameObject, map, pairs);
                childClone.transform.parentValue = t; t.children.Add(childClone.transform);
            }
            return clone;
        }

        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour b) ((Behaviour)to).enabledValue = b.enabledValue;
            // Script fields as Unity serializes them; the engine's own component state (stand-in types here) whole.
            for (Type type = from.GetType(); type != null && !IsEngineBase(type); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (type.Assembly == typeof(Object).Assembly ? !field.IsLiteral : Serialized(field)) field.SetValue(to, CopyValue(field.GetValue(from), map, 0));
        }

        static bool IsEngineBase(Type type)
        {
            return type == typeof(Object) || type == typeof(Component) || type == typeof(Behaviour) || type == typeof(MonoBehaviour) || type == typeof(Transform);
        }

        static bool Serialized(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) return false;
            if (!field.IsPublic && !field.CustomAttributes.Any(a => a.AttributeType.Name == "SerializeFieldAttribute")) return false;
            return SerializableType(field.FieldType, 0);
        }

        static bool SerializableType(Type type, int depth)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (depth > 0 && (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))) return false;
            if (type.IsArray) return type.GetArrayRank() == 1 && SerializableType(type.GetElementType(), depth + 1);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(type.GetGenericArguments()[0], depth + 1);
            if (type.Assembly == typeof(Object).Assembly) return type.IsValueType;
            return type.IsSerializable && !type.IsAbstract && !type.IsGenericType && type.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(type);
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a serializable plain class stays null in this copy; Unity's
            // serializer fills such a field with a new default instance when it instantiates.
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || type.Assembly == typeof(Object).Assembly && type.IsValueType) return value;
            if (depth > 10) return null;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                foreach (object item in (System.Collections.IList)value) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (type.Assembly == typeof(object).Assembly) return value;
            object result = type.IsValueType ? value : (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type));
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field)) field.SetValue(result, CopyValue(field.GetValue(value), map, depth + 1));
            return result;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, assetFolder;
        Transform transformValue;

        public GameObject(string name) : this(name, typeof(Transform)) { }
        internal GameObject(string name, Type transformType)
        {
            objectName = name ?? "";
            transformValue = (Transform)Component.Create(transformType, this);
            components.Add(transformValue);
            Lifecycle.gameObjects.Add(this);
        }

        public Transform transform { get { return transformValue; } }
        /// <summary>
        /// Any value is stored; Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted; Unity throws a UnityException when a tag not defined in the
        /// project's tag list is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) { return this.tag == tag; }
        public bool activeSelf { get { return activeSelfValue; } }
        public bool activeInHierarchy
        {
            get { for (Transform t = transformValue; (object)t != null; t = t.parentValue) if (!t.gameObject.activeSelfValue) return false; return true; }
        }

        // Active for component queries: a prefab asset (below an asset folder) is not in the scene, and is seen by its own flags as Unity's assets are.
        internal bool activeForQueries
        {
            get { for (Transform t = transformValue; (object)t != null; t = t.parentValue) { if (t.gameObject.assetFolder) return true; if (!t.gameObject.activeSelfValue) return false; } return true; }
        }

        public void SetActive(bool value)
        {
            if (activeSelfValue == value || destroyed) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            Lifecycle.Changed(this, was);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || typeof(Transform).IsAssignableFrom(componentType))
                throw new ArgumentException("AddComponent asking for invalid type " + componentType);
            Component component = Component.Create(componentType, this);
            components.Add(component);
            if (activeInHierarchy) Lifecycle.Wake(component);
            return component;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T found) return found; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeForQueries) { T found = GetComponent<T>(); if (found != null) return found; }
            foreach (Transform child in transformValue.children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(includeInactive, result);
        }
        void Collect<T>(bool includeInactive, List<T> result)
        {
            if (includeInactive || activeForQueries) foreach (Component c in components) if (c is T found) result.Add(found);
            foreach (Transform child in transformValue.children) child.gameObject.Collect(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transformValue; (object)t != null; t = t.parentValue)
                if (t.gameObject.activeForQueries) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] static GameObject constructing;
        readonly GameObject owner;
        internal bool awoken;

        /// <summary>
        /// A component made with new outside Create silently gets no GameObject here; Unity logs a
        /// warning when a MonoBehaviour is created with new.
        /// </summary>
        public Component() { owner = constructing; constructing = null; }

        internal static Component Create(Type type, GameObject gameObject)
        {
            constructing = gameObject;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) when (e.InnerException != null) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            finally { constructing = null; }
        }

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public bool CompareTag(string tag) { return owner.CompareTag(tag); }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public Component GetComponent(Type type) { return owner.GetComponent(type); }
        public bool TryGetComponent<T>(out T component) { return owner.TryGetComponent(out component); }
        public T GetComponentInChildren<T>() { return owner.GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive) { return owner.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return owner.GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return owner.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { owner.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return owner.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true, enableCalled, started;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (destroyed || !awoken || !gameObject.activeInHierarchy) return;
                if (value) Lifecycle.Enable(this); else Lifecycle.Disable(this);
            }
        }
        public bool isActiveAndEnabled { get { return enabledValue && gameObject.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour { }

    // Unity's messages: Awake, OnEnable, OnDisable, OnDestroy, Start, Update, LateUpdate, FixedUpdate on MonoBehaviours.
    static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();

        // Live components of type T on live GameObjects (for stand-ins in this assembly, e.g. Camera.main).
        internal static List<T> Live<T>(bool includeInactive)
        {
            gameObjects.RemoveAll(g => g.destroyed);
            var result = new List<T>();
            foreach (GameObject g in gameObjects)
                if (includeInactive || g.activeInHierarchy) foreach (Component c in g.components) if (c is T found) result.Add(found);
            return result;
        }

        internal static MethodInfo Find(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = method;
        }

        internal static void Send(Component component, string name)
        {
            if (!(component is MonoBehaviour)) return;
            MethodInfo method = Find(component.GetType(), name);
            if (method == null) return;
            try { method.Invoke(component, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        // A message with one argument to every script of the object (the physics step's trigger messages).
        internal static void Send(GameObject target, string name, object argument)
        {
            foreach (Component component in target.components.ToArray())
            {
                if (!(component is MonoBehaviour) || component.destroyed) continue;
                MethodInfo method = null;
                for (Type t = component.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, new[] { argument.GetType() }, null);
                try { method?.Invoke(component, new[] { argument }); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        // Awake (once) then OnEnable, for a component whose GameObject is active in the hierarchy.
        internal static void Wake(Component component)
        {
            if (component.destroyed || !component.gameObject.activeInHierarchy) return;
            if (!component.awoken)
            {
                component.awoken = true;
                if (component is MonoBehaviour mono) behaviours.Add(mono);
                Send(component, "Awake");
            }
            if (component is Behaviour b && b.enabledValue && !b.enableCalled && !b.destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b) { b.enableCalled = true; Send(b, "OnEnable"); }
        internal static void Disable(Behaviour b) { if (!b.enableCalled) return; b.enableCalled = false; Send(b, "OnDisable"); }

        internal static void Changed(GameObject gameObject, bool was)
        {
            bool now = gameObject.activeInHierarchy;
            if (was == now) return;
            if (now) Activate(gameObject); else Deactivate(gameObject);
        }

        // The GameObject and the descendants reached through active children.
        static List<GameObject> Reached(GameObject root)
        {
            var list = new List<GameObject> { root };
            for (int i = 0; i < list.Count; i++)
                foreach (Transform child in list[i].transform.children)
                    if (child.gameObject.activeSelfValue) list.Add(child.gameObject);
            return list;
        }

        internal static void Activate(GameObject root)
        {
            foreach (GameObject go in Reached(root))
                foreach (Component c in go.components.ToArray())
                    if (go.activeInHierarchy) Wake(c);
        }

        internal static void Deactivate(GameObject root, bool destroying = false)
        {
            foreach (GameObject go in Reached(root))
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b && (destroying || !go.activeInHierarchy)) Disable(b);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go, true);
                var all = new List<GameObject> { go };
                for (int i = 0; i < all.Count; i++) foreach (Transform child in all[i].transform.children) all.Add(child.gameObject);
                foreach (GameObject g in all) foreach (Component c in g.components.ToArray()) if (c.awoken && !c.destroyed) Send(c, "OnDestroy");
                go.transform.Attach(null);
                foreach (GameObject g in all) { foreach (Component c in g.components) c.destroyed = true; g.destroyed = true; }
            }
            else if (obj is Component c)
            {
                if ((object)c.gameObject == null || c.gameObject.destroyed) { c.destroyed = true; return; }
                if (c is Behaviour b) Disable(b);
                if (c.awoken) Send(c, "OnDestroy");
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal Vector3 localPositionValue, localScaleValue = Vector3.one;
        internal Quaternion localRotationValue = Quaternion.identity;
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get { return parentValue; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while ((object)t.parentValue != null) t = t.parentValue; return t; } }

        public Vector3 localPosition { get { return localPositionValue; } set { localPositionValue = value; } }
        internal Quaternion localRotation { get { return localRotationValue; } set { localRotationValue = value; } }

        public Vector3 position
        {
            get { return (object)parentValue == null ? localPositionValue : parentValue.TransformPoint(localPositionValue); }
            set { localPositionValue = (object)parentValue == null ? value : parentValue.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return (object)parentValue == null ? localRotationValue : parentValue.rotation * localRotationValue; }
            set { localRotationValue = (object)parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }
        public Vector3 lossyScale { get { return (object)parentValue == null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return (object)parentValue == null ? local : parentValue.localToWorldMatrix * local;
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = localRotationValue * Vector3.Scale(localScaleValue, position) + localPositionValue;
            return (object)parentValue == null ? p : parentValue.TransformPoint(p);
        }
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)parentValue == null ? position : parentValue.InverseTransformPoint(position);
            p = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(Divide(p.x, localScaleValue.x), Divide(p.y, localScaleValue.y), Divide(p.z, localScaleValue.z));
        }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
        static float Divide(float a, float b) { return b == 0f ? 0f : a / b; }

        public void SetParent(Transform parent) { SetParent(parent, true); }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentValue)) return;
            for (Transform t = parent; (object)t != null; t = t.parentValue)
                if (ReferenceEquals(t, this)) { Debug.LogError("Cannot make a Transform a child of itself or of its descendants."); return; }
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            bool was = gameObject.activeInHierarchy;
            Attach(parent);
            if (worldPositionStays)
            {
                Vector3 ps = (object)parent == null ? Vector3.one : parent.lossyScale;
                localScaleValue = new Vector3(Divide(s.x, ps.x), Divide(s.y, ps.y), Divide(s.z, ps.z));
                position = p; rotation = r;
            }
            Lifecycle.Changed(gameObject, was);
        }

        internal void Attach(Transform parent)
        {
            parentValue?.children.Remove(this);
            parentValue = parent;
            parent?.children.Add(this);
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children) if (child.gameObject.objectName == part) { next = child; break; }
                if ((object)next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; (object)t != null; t = t.parentValue) if (ReferenceEquals(t, parent)) return true;
            return false;
        }
    }

    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public class UnityException : Exception { public UnityException() { } public UnityException(string message) : base(message) { } }
    public interface ISerializationCallbackReceiver { }
}
