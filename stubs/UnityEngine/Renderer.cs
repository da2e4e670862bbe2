// Stand-in for the Unity engine: renderers keep their materials and settings; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>What makes an object visible: its materials, and its bounds in the world.</summary>
    public class Renderer : Component
    {
        private Material[] shared = new Material[0];
        private bool instanced;
        private MaterialPropertyBlock propertyBlock;

        public bool enabled { get; set; } = true;

        /// <summary>The first shared material.</summary>
        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set
            {
                if (shared.Length == 0)
                    shared = new Material[1];
                shared[0] = value;
                instanced = false;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])shared.Clone(); }
            set
            {
                shared = value == null ? new Material[0] : (Material[])value.Clone();
                instanced = false;
            }
        }

        /// <summary>The first material, made this renderer's own copy on first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                Instance();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                instanced = true;
            }
        }

        /// <summary>The materials, made this renderer's own copies on first use.</summary>
        public Material[] materials
        {
            get
            {
                Instance();
                return sharedMaterials;
            }
            set
            {
                sharedMaterials = value;
                instanced = true;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            propertyBlock = properties;
        }

        /// <summary>The world-space box around what the renderer shows.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = ShownMesh();
                if (mesh == null || mesh.vertexList.Count == 0)
                    return new Bounds(transform.position, Vector3.zero);
                return WorldBounds(mesh.vertexList);
            }
        }

        /// <summary>The mesh this renderer shows, if any.</summary>
        internal virtual Mesh ShownMesh()
        {
            MeshFilter filter = gameObject.GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }

        /// <summary>The box around local points once they are placed in the world.</summary>
        protected Bounds WorldBounds(IList<Vector3> localPoints)
        {
            Bounds box = new Bounds(transform.TransformPoint(localPoints[0]), Vector3.zero);
            foreach (Vector3 point in localPoints)
                box.Encapsulate(transform.TransformPoint(point));
            return box;
        }

        private void Instance()
        {
            if (instanced)
                return;
            instanced = true;
            for (int i = 0; i < shared.Length; i++)
            {
                if (shared[i] != null)
                    shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
            }
        }
    }

    /// <summary>Shows the mesh of the object's MeshFilter.</summary>
    public class MeshRenderer : Renderer
    {
    }

    /// <summary>Shows a skinned mesh. No skinning happens, so a baked mesh is the mesh as it is.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public Transform[] bones { get; set; } = new Transform[0];

        /// <summary>Copies the mesh (in its rest pose, as nothing animates) into the given mesh.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (sharedMesh != null)
                mesh.CopyFrom(sharedMesh);
        }

        internal override Mesh ShownMesh()
        {
            return sharedMesh;
        }
    }

    /// <summary>A line through points; kept, not drawn.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];

        public bool loop { get; set; }

        public bool useWorldSpace { get; set; } = true;

        public float widthMultiplier { get; set; } = 1f;

        public AnimationCurve widthCurve { get; set; }

        public int numCapVertices { get; set; }

        public int numCornerVertices { get; set; }

        public int positionCount
        {
            get { return positions.Length; }
            set { System.Array.Resize(ref positions, System.Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position)
        {
            positions[index] = position;
        }
    }
}
