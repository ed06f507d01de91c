// Stand-in for the engine's (Unity's) UI events: listeners added by code, and "inspector" links (persistent
// listeners with their target) that a copy keeps and that can be switched off.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        private class Lien { public Object Cible; public Delegate Action; public UnityEventCallState Etat; }
        private List<Lien> persistants = new List<Lien>();
        protected List<Delegate> ecouteurs = new List<Delegate>();

        // Lien posé par l'interface du jeu (ce que l'inspecteur poserait).
        public void AddPersistentListener(Object cible, Delegate action)
        {
            persistants.Add(new Lien { Cible = cible, Action = action, Etat = UnityEventCallState.RuntimeOnly });
        }
        public int GetPersistentEventCount() { return persistants.Count; }
        public Object GetPersistentTarget(int index) { return persistants[index].Cible; }
        public void SetPersistentListenerState(int index, UnityEventCallState state) { persistants[index].Etat = state; }

        protected void Appeler(params object[] args)
        {
            foreach (Lien l in persistants.ToArray()) if (l.Etat != UnityEventCallState.Off) l.Action.DynamicInvoke(args);
            foreach (Delegate d in ecouteurs.ToArray()) d.DynamicInvoke(args);
        }

        internal UnityEventBase Copier(Dictionary<Object, Object> copies)
        {
            var e = (UnityEventBase)MemberwiseClone();
            e.ecouteurs = new List<Delegate>();
            e.persistants = new List<Lien>();
            foreach (Lien l in persistants)
                e.persistants.Add(new Lien { Cible = l.Cible != null && copies.TryGetValue(l.Cible, out Object c) ? c : l.Cible, Action = l.Action, Etat = l.Etat });
            return e;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { ecouteurs.Add(call); }
        /// <summary>
        /// Only the first matching entry is removed in this stub, whereas Unity's RemoveListener
        /// drops every runtime listener with the same target and method, so here a listener added
        /// twice still fires once after one removal.
        /// </summary>
        public void RemoveListener(UnityAction call) { ecouteurs.Remove(call); }
        public void Invoke() { Appeler(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { ecouteurs.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { ecouteurs.Remove(call); }
        public void Invoke(T0 arg0) { Appeler(arg0); }
    }
}
