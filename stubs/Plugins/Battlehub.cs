// Stand-in for the Battlehub Runtime Editor plug-in (Battlehub.RTCommon, Battlehub.RTHandles,
// Battlehub.RTEditor, Battlehub.Utils): the service locator IOC, the editor IRTE with its selection,
// tools and cursor helper, and the editor components that the code configures. The editor host itself
// (windows, gizmo drawing, handle dragging) is not rebuilt; the components keep the values set on them.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Battlehub.Utils
{
    /// <summary>
    /// Supplies the editor services that callers reach through IOC.Resolve: asking for IRTE the
    /// first time creates one RuntimeEditor and keeps it for later calls, while any other type
    /// gives its default value. That editor holds a selection, which Select replaces with at most
    /// one object, passing the previously selected ones to SelectionChanged, and a tool setting
    /// that starts at Move and raises ToolChanged only when the value actually changes.
    /// SetCameraPositionAndPivot moves the camera of a RuntimeCameraWindow found by
    /// FindObjectOfType, including an inactive one, and aims it at the pivot; with no such camera
    /// it only stores the position.
    /// </summary>
    public class CursorHelper
    {
        public UnityEvent cursorUpdate = new UnityEvent();
    }
}

namespace Battlehub.RTCommon
{
    public static class IOC
    {
        private static readonly Dictionary<Type, object> s_registered = new Dictionary<Type, object>();

        public static T Resolve<T>()
        {
            object instance;
            if (!s_registered.TryGetValue(typeof(T), out instance) && typeof(T) == typeof(IRTE))
            {
                instance = new Battlehub.RTEditor.RuntimeEditor();
                s_registered[typeof(IRTE)] = instance;
            }
            return instance == null ? default(T) : (T)instance;
        }
    }

    public enum RuntimeTool
    {
        None,
        Move,
        Rotate,
        Scale
    }

    public delegate void RuntimeSelectionChanged(UnityEngine.Object[] unselectedObjects);

    public interface IRuntimeSelection
    {
        event RuntimeSelectionChanged SelectionChanged;
        UnityEngine.Object activeObject { get; set; }
        GameObject activeGameObject { get; set; }
        UnityEngine.Object[] objects { get; }
        void Select(UnityEngine.Object activeObject);
    }

    public class RuntimeSelection : IRuntimeSelection
    {
        private UnityEngine.Object m_activeObject;
        private UnityEngine.Object[] m_objects = new UnityEngine.Object[0];

        public event RuntimeSelectionChanged SelectionChanged;

        public UnityEngine.Object activeObject
        {
            get { return m_activeObject; }
            set { Select(value); }
        }

        public GameObject activeGameObject
        {
            get { return m_activeObject as GameObject; }
            set { Select(value); }
        }

        public UnityEngine.Object[] objects
        {
            get { return m_objects; }
        }

        // Makes activeObject the only selected object; SelectionChanged is raised with the
        // previously selected objects when the selection changes.
        public void Select(UnityEngine.Object activeObject)
        {
            if ((object)m_activeObject == activeObject)
            {
                return;
            }
            UnityEngine.Object[] unselected = m_objects;
            m_activeObject = activeObject;
            m_objects = activeObject == null ? new UnityEngine.Object[0] : new[] { activeObject };
            if (SelectionChanged != null)
            {
                SelectionChanged(unselected);
            }
        }
    }

    public class RuntimeTools
    {
        private RuntimeTool m_current = RuntimeTool.Move;

        public event Action ToolChanged;

        public RuntimeTool Current
        {
            get { return m_current; }
            set
            {
                if (m_current == value)
                {
                    return;
                }
                m_current = value;
                if (ToolChanged != null)
                {
                    ToolChanged();
                }
            }
        }
    }

    public interface IRTE
    {
        IRuntimeSelection Selection { get; }
        RuntimeTools Tools { get; }
        Battlehub.Utils.CursorHelper CursorHelper { get; }
    }

    public class RuntimeWindow : MonoBehaviour
    {
        public Camera Camera { get; set; }
    }

    public class ExposeToEditor : MonoBehaviour
    {
    }
}

namespace Battlehub.RTEditor
{
    using Battlehub.RTCommon;

    // The single editor that IOC.Resolve<IRTE>() hands out.
    public class RuntimeEditor : IRTE
    {
        private readonly IRuntimeSelection m_selection = new RuntimeSelection();
        private readonly RuntimeTools m_tools = new RuntimeTools();
        private readonly Battlehub.Utils.CursorHelper m_cursorHelper = new Battlehub.Utils.CursorHelper();

        public IRuntimeSelection Selection { get { return m_selection; } }
        public RuntimeTools Tools { get { return m_tools; } }
        public Battlehub.Utils.CursorHelper CursorHelper { get { return m_cursorHelper; } }
    }
}

namespace Battlehub.RTHandles
{
    using Battlehub.RTCommon;

    public class RuntimeCameraWindow : RuntimeWindow
    {
    }

    public class RuntimeSceneInput : MonoBehaviour
    {
        // When true the scene's camera navigation input is ignored.
        public static bool locked;
    }

    public class RuntimeSceneComponent : MonoBehaviour
    {
        private Vector3 m_cameraPosition;

        public bool CameraMoveLocked { get; set; }
        public float MoveSensitivity { get; set; }
        public float RotationSensitivity { get; set; }
        public Vector3 Pivot { get; set; }
        public List<Vector3> obstructions = new List<Vector3>();

        // The position of the editor window's camera (the last one set when there is no camera).
        public Vector3 CameraPosition
        {
            get
            {
                Camera camera = GetCamera();
                return camera != null ? camera.transform.position : m_cameraPosition;
            }
        }

        public void SetCameraPositionAndPivot(Vector3 position, Vector3 pivot)
        {
            m_cameraPosition = position;
            Pivot = pivot;
            Camera camera = GetCamera();
            if (camera != null)
            {
                camera.transform.position = position;
                if (pivot != position)
                {
                    camera.transform.forward = pivot - position;
                }
            }
        }

        private Camera GetCamera()
        {
            RuntimeCameraWindow window = FindObjectOfType<RuntimeCameraWindow>(true);
            return window != null ? window.Camera : null;
        }
    }

    public class RuntimeHandlesComponent : MonoBehaviour
    {
        public float HandleScale { get; set; } = 1f;
    }

    public class SceneGizmo : MonoBehaviour
    {
    }

    public class ScaleHandle : MonoBehaviour
    {
        public Vector3 MinScale { get; set; }
        public Vector3 MaxScale { get; set; }
    }
}
