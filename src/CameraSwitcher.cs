/*
 * Moves the main camera to a spawn pose, parents another camera under it and hands that camera to
 * the runtime editor window, then later hands control back to the main camera. SetCameraSpawn
 * supplies the pose and also pushes it to the editor and player camera handlers as their reset
 * point. Awake must run first, since it captures the main camera, its original parent and the
 * gizmo.
 */
using Battlehub.RTCommon;
using Battlehub.RTHandles;
using System;
using UnityEngine;

public class CameraSwitcher : MonoBehaviour
{
    private Camera baseCamera;
    public static CameraSwitcher instance;
    private GameObject SceneComponents;

    /// <summary>
    /// Looks the window up lazily, including inactive objects, and caches it so later calls skip
    /// the search.
    /// </summary>
    public RuntimeCameraWindow GetRuntimeWindow()
    {
        if (runtimeCamera == null)
        {
            runtimeCamera = FindObjectOfType<RuntimeCameraWindow>(true);
        }
        return runtimeCamera;
    }

    private Vector3 spawnPoint = Vector3.zero;
    private Vector3 spawnForward = Vector3.forward;
    private Quaternion spawnDirection = Quaternion.identity;
    private RuntimeCameraWindow runtimeCamera;
    private SceneGizmo gizmo;
    private Transform startingParent;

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
        // The main camera is expected to carry a CharacterController; its radius comes from a
        // saved preference, 0.75 when unset, and switchCamera copies this controller's settings.
        baseCamera = Camera.main;
        startingParent = baseCamera.transform.parent;
        baseCamera.GetComponent<CharacterController>().radius = PlayerPrefs.GetFloat("cameraRadius", .75f);
        GameObject gizmoGO = GameObject.Find("SceneGizmo");
        if(gizmoGO != null)
        {
            gizmo = gizmoGO.GetComponent<SceneGizmo>();
        }
    }
    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    /// <summary>
    /// Returns false when no object named PlayerSpawn exists, leaving the stored spawn pose
    /// unchanged; on success both camera handlers get the new pose as their reset point.
    /// </summary>
    public bool SetCameraSpawn()
    {
        GameObject spawn = null;
        try
        {
            spawn = GameObject.Find("PlayerSpawn");

        }
        catch (Exception _e)
        {
            Debug.Log("Player spawn not found");
        }
        if(spawn == null)
            return false;

        spawnPoint = spawn.transform.position;
        spawnForward = spawn.transform.forward;
        spawnDirection = spawn.transform.rotation;

        EditorCameraHandler.instance.UpdateReset(spawnPoint, spawnForward);
        PlayerCameraHandler.instance.UpdateReset(spawnPoint, spawnForward);
        return true;
    }

    public void switchCamera(Camera camera)
    {
        // Without a spawn object the target camera's current pose becomes the spawn, so the main
        // camera moves to where that camera already is.
        if (!SetCameraSpawn())
        {
            spawnPoint = camera.transform.position;
            spawnForward = camera.transform.forward;
            spawnDirection = camera.transform.rotation;
        }

        baseCamera.transform.position = spawnPoint;
        baseCamera.transform.rotation = spawnDirection;

        // Zero local offsets make the camera ride exactly on the main camera's transform from here
        // on.
        camera.transform.parent = baseCamera.transform;
        camera.transform.localPosition = Vector3.zero;
        camera.transform.localRotation = Quaternion.identity;
        // A camera that already has a controller keeps its own settings; only a newly added
        // controller copies the main camera's.
        if (camera.GetComponent<CharacterController>() == null)
        {
            CharacterController basecontroller = baseCamera.GetComponent<CharacterController>();
            CharacterController newController = camera.gameObject.AddComponent<CharacterController>();
            newController.height = basecontroller.height;
           newController.radius = basecontroller.radius;
            newController.slopeLimit = basecontroller.slopeLimit;
            newController.stepOffset = basecontroller.stepOffset;
            newController.minMoveDistance = basecontroller.minMoveDistance;
            newController.skinWidth = basecontroller.skinWidth;
        }
        camera.cullingMask = baseCamera.cullingMask;
        camera.enabled = true;
        baseCamera.enabled = false;
        // The gizmo is turned off before the window's camera is replaced and back on after, as in
        // the other two switching methods.
        if(gizmo)
        gizmo.enabled = false;
        GetRuntimeWindow().Camera = camera;
        if (gizmo)
            gizmo.enabled = true;
    } 

    public void useBaseCamera()
    {
        baseCamera.enabled = true;
        baseCamera.transform.parent = startingParent;
        foreach (Camera cam in baseCamera.gameObject.GetComponentsInChildren<Camera>())
        {
            if(cam != baseCamera)
            cam.enabled = false;
        }

        EditorCameraHandler.instance.enableCameraControls();
        if (gizmo)
            gizmo.enabled = false;
        GetRuntimeWindow().Camera = baseCamera;
        if (gizmo)
            gizmo.enabled = true;
    }
    public void cleanCameras()
    {
        EditorCameraHandler.instance.disableCameraControls();
        // Destroys the whole GameObject of every camera other than the main one, including child
        // cameras that switchCamera parented under it.
        foreach (Camera cam in GameObject.FindObjectsOfType<Camera>())
        {
            if(cam != baseCamera)
            Destroy(cam.gameObject);
        }
        baseCamera.enabled = true;
        baseCamera.transform.parent = startingParent;

        EditorCameraHandler.instance.enableCameraControls();
        if (gizmo)
            gizmo.enabled = false;
        GetRuntimeWindow().Camera = baseCamera;
        if (gizmo)
            gizmo.enabled = true;
    }
}
