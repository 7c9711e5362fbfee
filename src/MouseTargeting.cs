/*
 * Casts a ray from the main camera through the mouse cursor and reports the hit to registered
 * listeners. Callers subscribe with RegisterToTargetingUpdate, which counts them. Update raycasts
 * only while someone listens and the camera pose or mouse position has changed since the last
 * cast. A hit invokes targetingUpdate with the RaycastHit, a miss invokes targetingLost, and
 * either way the result is left in hitResult and hasHitResult for polling.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;

public class MouseTargeting : MonoBehaviour
{

    Vector3 MousePosition;
    Vector3 CameraPosition;
    Quaternion CameraRotation;

    
    UnityEvent<RaycastHit> targetingUpdate = new UnityEvent<RaycastHit>();
    UnityEvent targetingLost = new UnityEvent();

    /// <summary>
    /// Counts runtime registrations, since listeners added with AddListener are not included in
    /// GetPersistentEventCount.
    /// </summary>
    int listenters = 0;


    public RaycastHit hitResult;
    public bool hasHitResult = false;

    // Start is called before the first frame update
    void Start()
    {
    }

    public void RegisterToTargetingUpdate(UnityAction<RaycastHit> action, UnityAction lostResponse = null)
    {
        targetingUpdate.AddListener(action);
        if (lostResponse != null)
        {
            targetingLost.AddListener(lostResponse);
        }
        listenters++;
    }

    public void UnregisterFromTargtingUpdate(UnityAction<RaycastHit> action, UnityAction lostResponse = null)
    {
        targetingUpdate.RemoveListener(action);
        if (lostResponse != null)
        {
            targetingLost.RemoveListener(lostResponse);
        }
        // The count drops on every call, so each unregister should match an earlier register.
        listenters--;
    }

    // Update is called once per frame
    void Update()
    {
        if (targetingUpdate.GetPersistentEventCount() == 0 && listenters == 0)
        {
            return;
        }

        Camera MainCam = Camera.main;
        Vector3 mousePos = Input.mousePosition;

        // When the camera and cursor are unchanged, the last result still holds and no listener is
        // called again.
        if (CameraRotation == MainCam.transform.rotation && CameraPosition == MainCam.transform.position && MousePosition == mousePos)
        {
            return;
        }

        MousePosition = mousePos;
        CameraPosition = MainCam.transform.position;
        CameraRotation = MainCam.transform.rotation;

        hasHitResult = Physics.Raycast(MainCam.ScreenPointToRay(mousePos), out hitResult);

        if (!hasHitResult)
        {
            // Fired on every changed frame without a hit, not only on the first miss.
            targetingLost.Invoke();
            return;
        }

        targetingUpdate.Invoke(hitResult);
    }
}
