// Stand-in for Unity's UnityEngine.Transform and RectTransform: the hierarchy (parent/children),
// local and world position, rotation and scale.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentRaw;
        internal List<Transform> children = new List<Transform>();
        private Vector3 localPos = Vector3.zero;
        private Quaternion localRot = Quaternion.identity;
        private Vector3 localScl = Vector3.one;

        internal void CopyFrom(Transform t)
        {
            parentRaw = t.parentRaw;
            children = t.children;
            localPos = t.localPos;
            localRot = t.localRot;
            localScl = t.localScl;
            foreach (Transform c in children)
            {
                c.parentRaw = this;
            }
            if (parentRaw != null)
            {
                parentRaw.children[parentRaw.children.IndexOf(t)] = this;
            }
        }

        public Vector3 localPosition { get { return localPos; } set { localPos = value; } }
        public Quaternion localRotation { get { return localRot; } set { localRot = Quaternion.Normalize(value); } }
        public Vector3 localScale { get { return localScl; } set { localScl = value; } }

        public Vector3 position
        {
            get { return parentRaw != null ? parentRaw.TransformPoint(localPos) : localPos; }
            set { localPos = parentRaw != null ? parentRaw.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return parentRaw != null ? parentRaw.rotation * localRot : localRot; }
            set { localRot = Quaternion.Normalize(parentRaw != null ? Quaternion.Inverse(parentRaw.rotation) * value : value); }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        public Vector3 lossyScale
        {
            get { return parentRaw != null ? Vector3.Scale(parentRaw.lossyScale, localScl) : localScl; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } set { rotation = Quaternion.LookRotation(value); } }
        public Vector3 up { get { return rotation * Vector3.up; } set { rotation = Quaternion.FromToRotation(Vector3.up, value); } }
        public Vector3 right { get { return rotation * Vector3.right; } set { rotation = Quaternion.FromToRotation(Vector3.right, value); } }

        public Transform parent { get { return parentRaw; } set { SetParent(value, true); } }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentRaw != null)
                {
                    t = t.parentRaw;
                }
                return t;
            }
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public IEnumerator GetEnumerator() { return children.ToArray().GetEnumerator(); }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentRaw)
            {
                if (t == p)
                {
                    return true;
                }
            }
            return false;
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentRaw || (p != null && p.IsChildOf(this)))
            {
                return;
            }
            bool was = go.activeInHierarchy;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scl = lossyScale;
            SceneManagement.Scene oldScene = go.scene;
            if (parentRaw != null)
            {
                parentRaw.children.Remove(this);
            }
            parentRaw = p;
            if (p != null)
            {
                p.children.Add(this);
            }
            else
            {
                go.MoveToScene(oldScene);
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                localScl = new Vector3(ps.x != 0 ? scl.x / ps.x : scl.x, ps.y != 0 ? scl.y / ps.y : scl.y, ps.z != 0 ? scl.z / ps.z : scl.z);
            }
            if (go.isPrefabAsset)
            {
                return;
            }
            bool now = go.activeInHierarchy;
            if (!was && now)
            {
                Life.Activate(go);
            }
            else if (was && !now)
            {
                Life.Deactivate(go);
            }
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children)
                {
                    if (c.go.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                t = next;
            }
            return t;
        }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x != 0 ? local.x / s.x : 0, s.y != 0 ? local.y / s.y : 0, s.z != 0 ? local.z / s.z : 0);
        }

        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public void Translate(Vector3 translation) { Translate(translation, Space.Self); }

        public void Translate(Vector3 translation, Space relativeTo)
        {
            position += relativeTo == Space.Self ? rotation * translation : translation;
        }

        public void Rotate(Vector3 eulers) { Rotate(eulers, Space.Self); }
        public void Rotate(float x, float y, float z) { Rotate(new Vector3(x, y, z), Space.Self); }

        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self)
            {
                localRotation = localRot * q;
            }
            else
            {
                rotation = q * rotation;
            }
        }

        public void LookAt(Transform target) { LookAt(target.position, Vector3.up); }
        public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1E-10f)
            {
                rotation = Quaternion.LookRotation(d, worldUp);
            }
        }

    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// These are plain stored values, unlike Unity, where anchoredPosition3D and the offsets
        /// follow from the anchors and position, and setting them moves the transform.
        /// </summary>
        public Vector3 anchoredPosition3D { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}
