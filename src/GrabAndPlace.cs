/*
 * Casts a ray forward from this object's transform to highlight a Moveable, pick it up and carry
 * it along surfaces. Update reruns the work only when the transform moves or turns, or when
 * shouldUpdate forces it. With nothing held it runs TargetObject, otherwise UpdatePreview. OnGrab
 * toggles between GrabObject, which takes the current target, and PlaceObject, which drops the
 * held object only where it reports it can be placed.
 */
using UnityEngine;
using UnityEngine.XR;

public class GrabAndPlace : MonoBehaviour
{
    Moveable targetObject;
    Moveable heldObject;

    Vector3 lastLocation;
    Quaternion lastRotation;

    bool shouldUpdate;

    // Start is called before the first frame update
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        // Comparing against the last pose skips raycasts on frames where nothing moved.
        if (transform.position != lastLocation || transform.rotation != lastRotation || shouldUpdate)
        {
            lastLocation = transform.position;
            lastRotation = transform.rotation;
            shouldUpdate = false;

            if (heldObject == null)
            {
                TargetObject();
            }
            else
            {
                UpdatePreview();
            }        
        }
    }

    void TargetObject()
    {
        RaycastHit hit;
        if (Physics.Raycast(transform.position, transform.TransformDirection(Vector3.forward), out hit))
        {
            Moveable possibleTarget = hit.collider.gameObject.GetComponent<Moveable>();
            // The same target keeps its highlight.
            if (possibleTarget && possibleTarget == targetObject)
            {
                return;
            }
            if (possibleTarget)
            {
                if (targetObject)
                {
                    targetObject.RemoveHighlight();
                }
                possibleTarget.AddTargetingHighlight();
                targetObject = possibleTarget;
                return;
            }
        }
        // Reached whenever the ray hits no Moveable, so the previous target loses its highlight
        // and is dropped.
        if (targetObject)
        {
            targetObject.RemoveHighlight();
            targetObject = null;
        }
    }

    void UpdatePreview()
    {
        shouldUpdate = false;

        RaycastHit hit;
        if (!Physics.Raycast(transform.position, transform.TransformDirection(Vector3.forward), out hit))
        {
            return;
        }

        // The held object sits on the Ignore Raycast layer, so the hit point and normal come from
        // the surface behind it rather than from the object itself.
        heldObject.MoveToLocation(hit.point, hit.normal);
    }

    void PlaceObject()
    {
        Debug.Log("Release");
        // A held object that reports it can't be placed stays in hand.
        if (!heldObject || !heldObject.canPlace)
        {
            return;
        }

        heldObject.RemoveHighlight();
        // Disabling the collider keeps the placed object out of later raycasts, so it can't be
        // targeted again.
        heldObject.GetComponent<Collider>().enabled = false;
        heldObject = null;
    }

    void GrabObject(Moveable grabbedObject)
    {
        if (heldObject != null || targetObject == null)
        {
            return;
        }

        Debug.Log("Grab");

        heldObject = grabbedObject;
        // Moving the object to Ignore Raycast lets later rays pass through it, which UpdatePreview
        // relies on.
        heldObject.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");

        // Forces one preview update on the next frame even if the transform hasn't moved, so the
        // object jumps to the hit point at once.
        shouldUpdate = true;
    }

    private void OnGrab()
    {
        if (heldObject)
        {
            PlaceObject();
        }
        else
        {
            GrabObject(targetObject);
        }
    }
}
