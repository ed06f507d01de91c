// Stand-in for the engine's (Unity's) object model: GameObjects in a Transform hierarchy carrying components,
// with Find, Instantiate (deep copy, links inside the copy re-pointed), Destroy and the component look-ups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Copie profonde d'un objet et de ses enfants ; les liens vers l'original pris dans la copie
        // pointent vers la copie, comme les liens de l'inspecteur.
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Unlike Unity, which copies only serialized fields and sends Awake to the clone, this
            // stub copies every field with MemberwiseClone and sends no message to the copy.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copies = new Dictionary<Object, Object>();
            GameObject copie = Copier(source, copies);
            copie.name = source.name + "(Clone)";
            copie.transform.SetParent(parent);
            foreach (Component c in copies.Values.OfType<Component>()) Relier(c, copies);
            return (T)copies[original];
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        private static GameObject Copier(GameObject g, Dictionary<Object, Object> copies)
        {
            var n = new GameObject(g.name) { activeSelf = g.activeSelf };
            n.composants.Clear();
            copies[g] = n;
            foreach (Component c in g.composants)
            {
                var cc = (Component)c.MemberwiseClone();
                cc.gameObject = n;
                if (cc is Transform t) { t.enfants = new List<Transform>(); t.parent = null; }
                n.composants.Add(cc);
                copies[c] = cc;
            }
            foreach (Transform enfant in g.transform.enfants)
                Copier(enfant.gameObject, copies).transform.SetParent(n.transform);
            return n;
        }

        // Champs d'une copie : objets de l'original -> leur copie ; événements copiés sans les
        // écouteurs ajoutés par code (seuls ceux de l'inspecteur suivent), délégués vidés.
        private static void Relier(Component c, Dictionary<Object, Object> copies)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "enfants" || f.Name == "parent") continue;
                    object v = f.GetValue(c);
                    if (v is Object o && copies.TryGetValue(o, out Object co)) f.SetValue(c, co);
                    else if (v is UnityEventBase e) f.SetValue(c, e.Copier(copies));
                    else if (v is Delegate) f.SetValue(c, null);
                }
        }

        /// <summary>
        /// Removal happens at once here. Unity's Destroy waits until after the current frame's
        /// update loop. A Transform passed on its own is ignored here without a word, while Unity
        /// refuses to destroy a Transform and logs an error.
        /// </summary>
        public static void Destroy(Object o)
        {
            GameObject g = o as GameObject;
            if (g != null) { g.transform.SetParent(null); g.detruit = true; GameObject.tous.Remove(g); }
            else if (o is Component c && !(c is Transform)) c.gameObject.composants.Remove(c);
        }

        public static void DestroyImmediate(Object o) { Destroy(o); }

        // Objets des GameObjects actifs de la scène.
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return GameObject.tous.Where(g => g.activeInHierarchy).SelectMany(g => g.composants).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> tous = new List<GameObject>();
        internal readonly List<Component> composants = new List<Component>();
        internal bool detruit;
        public bool activeSelf { get; internal set; } = true;

        public GameObject() : this("GameObject") { }

        // Avec typeof(RectTransform) parmi les composants, l'objet est un élément d'interface.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tous.Add(this);
            composants.Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            composants[0].gameObject = this;
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return (Transform)composants[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeInHierarchy { get { return activeSelf && !detruit && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public void SetActive(bool value) { activeSelf = value; }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            c.gameObject = this;
            composants.Add(c);
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component GetComponent(Type t) { return composants.FirstOrDefault(t.IsInstanceOfType); }
        public T GetComponent<T>() { return composants.OfType<T>().FirstOrDefault(); }
        public T[] GetComponents<T>() { return composants.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Parcourir(this, includeInactive, r);
            return r.ToArray();
        }
        private static void Parcourir<T>(GameObject g, bool inactifs, List<T> r)
        {
            if (!inactifs && !g.activeInHierarchy) return;
            r.AddRange(g.composants.OfType<T>());
            foreach (Transform e in g.transform.enfants) Parcourir(e.gameObject, inactifs, r);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type t) { return gameObject.GetComponent(t); }
        public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public class Sprite : Object { }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> enfants = new List<Transform>();
        public Transform parent { get; internal set; }
        /// <summary>
        /// This is a plain stored vector that neither SetParent nor a parent's movement changes,
        /// unlike Unity's world position, which follows the hierarchy.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public int childCount { get { return enfants.Count; } }
        public Transform GetChild(int i) { return enfants[i]; }
        public IEnumerator GetEnumerator() { return enfants.ToList().GetEnumerator(); }

        public void SetParent(Transform p)
        {
            if (parent != null) parent.enfants.Remove(this);
            parent = p;
            if (p != null) p.enfants.Add(this);
        }

        // Chemin de noms séparés par « / », depuis cet objet.
        public Transform Find(string chemin)
        {
            Transform t = this;
            foreach (string nom in chemin.Split('/'))
            {
                t = t.enfants.FirstOrDefault(e => e.name == nom);
                if (t == null) return null;
            }
            return t;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parent) if (t == p) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
    }
}
