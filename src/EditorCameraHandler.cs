/*
 * Switches between the runtime editor's fly camera and the scene's own input by toggling the
 * editor objects against a secondary EventSystem, and remembers the editor camera pose between
 * sessions. Enable and reset calls wait a frame and then 50 ms around setting the pose, and
 * re-enable controls only if isActive is still true, so a DisableEditorCamera that ran meanwhile
 * wins. CameraSwitcher feeds the reset pose through UpdateReset.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using Battlehub.RTHandles;
using Battlehub.RTCommon;
using UnityEngine.UIElements;
using UnityEngine.EventSystems;
using Sentry.Unity;

public class EditorCameraHandler : MonoBehaviour
{
    private Camera baseCamera;
    public RuntimeSceneComponent runtimeSceneComponent;
    private Transform startingParent;
    public static EditorCameraHandler instance;
    private Vector3 resetPosition = Vector3.zero;
    private Vector3 resetRotation = Vector3.forward;
    private GameObject RunTimeEditorControls;
    private GameObject TransformHandles;
    private GameObject RTEHDRP;
    private EventSystem secondaryEventSystem;
    private GameObject SceneComponents;
    private Vector3 lastPosition = Vector3.zero;
    private Vector3 lastRotation = Vector3.forward;
    public bool isActive = false;
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
    public void Awake()
    {
        if (instance != null)
        {
            Destroy(gameObject);
        }
        else
        {
            instance = this;
        }

        // Finds the editor objects by name in the scene; controls start disabled, which hands
        // input to the secondary EventSystem.
        RunTimeEditorControls = GameObject.Find("RTE");
        RTEHDRP = GameObject.Find("RTHandles HDRP Support");
        SceneComponents = GameObject.Find("SceneComponents");
        secondaryEventSystem = SceneComponents.GetComponent<EventSystem>();
        TransformHandles = GameObject.Find("TransformHandles");
        runtimeSceneComponent = TransformHandles.GetComponentInChildren<RuntimeSceneComponent>();
        runtimeSceneComponent.CameraMoveLocked = false;
        disableCameraControls();
    }

    public void UpdateReset(Vector3 pos, Vector3 rot)
    {

        // Stores the new reset pose and applies it at once; if the editor camera is inactive it
        // only becomes the pose used by the next EnableEditorCamera.
        resetPosition = pos;
        resetRotation = rot;
        resetEditorCamera();
    }
    public async void EnableEditorCamera()
    {
        isActive = true;
        disableCameraControls();

        // Works on whichever camera the runtime window currently holds, detached from any parent,
        // which undoes the parenting CameraSwitcher applies.
        Camera baseCamera = CameraSwitcher.instance.GetRuntimeWindow().Camera;
        baseCamera.transform.parent = null;
        baseCamera.transform.forward = lastRotation;

        await Task.Yield();
        runtimeSceneComponent.SetCameraPositionAndPivot(lastPosition, lastRotation);
        await Task.Delay(50);
        lockEditorCameraMovement(false);

        if (isActive)
        {
            enableCameraControls();
        }
    }


    public async Task DisableEditorCamera()
    {
        disableCameraControls();
        await Task.Delay(50);
        // Reads the camera position and pivot after the wait, and these are what
        // EnableEditorCamera restores next time.
        lastPosition = runtimeSceneComponent.CameraPosition;
        lastRotation = runtimeSceneComponent.Pivot;
        lockEditorCameraMovement(true);
        isActive = false;
    }


    public void lockEditorCameraMovement(bool v)
    {
        runtimeSceneComponent.CameraMoveLocked = v;
    }


    public async void resetEditorCamera()
    {
        lastPosition = resetPosition;
        lastRotation = resetRotation;
        if (!isActive) return;
        disableCameraControls();
        await Task.Yield();
        runtimeSceneComponent.SetCameraPositionAndPivot(lastPosition, lastRotation);
        await Task.Delay(50);
        if (isActive)
        {
            enableCameraControls();
        }
    }


    /// <summary>
    /// Enable and disable mirror each other, so these two methods never leave the editor objects
    /// and the secondary EventSystem switched on together.
    /// </summary>
    public void enableCameraControls()
    {
        EnableSecondaryInputSystem(false);
        RunTimeEditorControls.gameObject.SetActive(true);
        TransformHandles.gameObject.SetActive(true);
        RTEHDRP.gameObject.SetActive(true);

    }
    public void disableCameraControls()
    {
        RTEHDRP.gameObject.SetActive(false);
        TransformHandles.gameObject.SetActive(false);
        RunTimeEditorControls.gameObject.SetActive(false);
        EnableSecondaryInputSystem(true);
    }

    internal void EnableSecondaryInputSystem(bool v)
    {
        SceneComponents.GetComponent<EventSystem>().enabled = v;
    }
}
