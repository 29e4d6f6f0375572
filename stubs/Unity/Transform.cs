// Stand-in for UnityEngine's Transform and RectTransform: a parent/children hierarchy with local
// and world position, rotation and scale, plus the RectTransform layout values (no layout pass).
// Written from the mod's calls only.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position, as SetParent(value, true).</summary>
        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        /// <summary>The top ancestor (this transform when it has no parent).</summary>
        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t.parentTransform != null) t = t.parentTransform;
                return t;
            }
        }

        public Vector3 position
        {
            get
            {
                if ((object)parentTransform == null) return localPosition;
                return parentTransform.position + parentTransform.rotation * Vector3.Scale(parentTransform.lossyScale, localPosition);
            }
            set
            {
                if ((object)parentTransform == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 unrotated = Quaternion.Inverse(parentTransform.rotation) * (value - parentTransform.position);
                localPosition = Vector3.Unscale(unrotated, parentTransform.lossyScale);
            }
        }

        public Quaternion rotation
        {
            get
            {
                if ((object)parentTransform == null) return localRotation;
                return parentTransform.rotation * localRotation;
            }
            set
            {
                if ((object)parentTransform == null) localRotation = value;
                else localRotation = Quaternion.Inverse(parentTransform.rotation) * value;
            }
        }

        /// <summary>World scale: the componentwise product of the local scales up to the root.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if ((object)parentTransform == null) return localScale;
                return Vector3.Scale(parentTransform.lossyScale, localScale);
            }
        }

        /// <summary>
        /// Moves this transform under newParent (null makes it a root), at the end of the children.
        /// worldPositionStays keeps the world position, rotation and scale; otherwise the local
        /// values are kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;

            if ((object)parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = newParent;
            if ((object)newParent != null) newParent.children.Add(this);

            if (worldPositionStays)
            {
                rotation = worldRotation;
                position = worldPosition;
                localScale = (object)newParent == null ? worldScale : Vector3.Unscale(worldScale, newParent.lossyScale);
            }
            EngineRuntime.WakeTree(gameObject);
        }

        /// <summary>Sets the parent link without moving anything or sending messages (used while copying).</summary>
        internal void AttachSilently(Transform newParent)
        {
            parentTransform = newParent;
            newParent.children.Add(this);
        }

        /// <summary>Removes this transform from its parent's children (used when destroyed).</summary>
        internal void Detach()
        {
            if ((object)parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = null;
        }

        public int childCount { get { return children.Count; } }

        /// <summary>The child at index, in sibling order.</summary>
        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>Moves this transform to the end of its parent's children.</summary>
        public void SetAsLastSibling()
        {
            if ((object)parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rectangle in local space: sizeDelta in size, placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
