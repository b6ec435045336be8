// Sostituto del motore Unity: Transform, la gerarchia con posa locale e posa nel mondo.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        Transform par;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get => par; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p) p = null;
            if (ReferenceEquals(p, par)) return;
            Vector3 wp = position, sc = lossyScale; Quaternion wr = rotation;
            bool before = gameObject.activeInHierarchy;
            par?.children.Remove(this);
            par = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                Vector3 ps = p ? p.lossyScale : Vector3.one;
                position = wp; rotation = wr;
                ls = new Vector3(sc.x / ps.x, sc.y / ps.y, sc.z / ps.z);
            }
            if (before != gameObject.activeInHierarchy) World.Activation(gameObject, !before);
        }
        internal void Detach() { par?.children.Remove(this); par = null; }

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => par ? par.TransformPoint(lp) : lp;
            set => lp = par ? par.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => par ? par.rotation * lr : lr;
            set => lr = par ? Quaternion.Inverse(par.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        /// <summary>
        /// Multiplies the local scales per axis up the chain and ignores rotation. Unity instead
        /// reads lossyScale from the world matrix, so the two differ when a rotated child sits
        /// under a parent that is not scaled evenly; the scale kept by SetParent at 443 inherits
        /// the same difference.
        /// </summary>
        public Vector3 lossyScale => par ? Vector3.Scale(par.lossyScale, ls) : ls;

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        /// <summary>Da locale a mondo: scala, rotazione e posizione di ogni livello della gerarchia.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lp + lr * Vector3.Scale(ls, p);
            return par ? par.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(lr) * ((par ? par.InverseTransformPoint(p) : p) - lp);
            return new Vector3(v.x / ls.x, v.y / ls.y, v.z / ls.z);
        }

        /// <summary>Scatola del mondo (allineata agli assi) che contiene il box locale dato.</summary>
        internal Bounds WorldBox(Bounds local) => Bounds.Around(local, TransformPoint);

        public Transform root => par ? par.root : this;
        public bool IsChildOf(Transform t) => t && (ReferenceEquals(this, t) || (par && par.IsChildOf(t)));
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
    }
}
