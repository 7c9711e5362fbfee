/*
 * Shows a textured quad marker where the mouse ray hits and, on grab, moves the held object there.
 * MouseTargeting calls UpdatePreview with each hit and DisableTargeting to hide the marker; the
 * marker's Moveable decides canPlace and onWall. OnGrab turns the object to suit the surface, then
 * AdjustPositionForFit nudges it out of overlaps. Fitting makes up to 10 passes over the object's
 * mesh and box colliders, each overlapping collider adding half of the shortest escape that
 * BoxAdjust1d finds among six box casts along its local axes and one step toward the camera. The
 * static helpers read a layer mask that only OnEnable sets.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using System.Linq;
using Battlehub.RTCommon;

public class TargetMove : MonoBehaviour
{
    GameObject targeting;
    Moveable targetingMove;

    public GameObject statue;
    private Vector3 lastLocation;
    private Quaternion lastRotation;
    private Collider statueCollider;
    private bool shouldUpdate;
    public bool holdingPoster;

    /// <summary>
    /// Stores the object to place and whether it is a poster, and refreshes the toolbar colour
    /// swatch for it.
    /// </summary>
    public void SetHeldObject(GameObject gameObject, bool poster)
    {
        statue = gameObject;

        holdingPoster = poster;

        SceneToolbarUI.UpdateColorSwatch(statue);
    }

    /// <summary>
    /// Shared by all instances and the static helpers; until an OnEnable runs it keeps its default
    /// of 0, which matches no layer.
    /// </summary>
    static LayerMask mask;
    public Texture2D targetingTexture;
    public MouseTargeting targetingComponent;

    private void OnEnable()
    {
        // Inverted, so every layer except these five is tested.
        mask = ~LayerMask.GetMask("Collectibles", "Camera", "UI", "Modals", "Gizmo");
        targetingComponent.RegisterToTargetingUpdate(UpdatePreview, DisableTargeting);

        // The marker is created on each enable and destroyed on disable. Its collider is turned
        // off so that raycasts and overlap tests ignore it.
        targeting = GameObject.CreatePrimitive(PrimitiveType.Quad);
        MeshRenderer renderer = targeting.GetComponent<MeshRenderer>();
        renderer.material.shader = Shader.Find("Sprites/Default");
        renderer.sortingLayerName = "UI";
        renderer.sortingLayerID = SortingLayer.NameToID("UI");
        renderer.material.mainTexture = targetingTexture;
        targeting.GetComponent<Collider>().enabled = false;
        targetingMove = targeting.AddComponent<Moveable>();
    }

    private void OnDisable()
    {
        targetingComponent.UnregisterFromTargtingUpdate(UpdatePreview, null);
        Destroy(targeting);
        targetingMove = null;
    }

    private void UpdatePreview(RaycastHit hit)
    {
        // A hit on anything whose name contains "plinth", or an inactive GameObject, hides the
        // marker instead of moving it.
        if (hit.collider.gameObject.name.Contains("plinth") || !this.gameObject.activeSelf)
        {
            DisableTargeting();
            return;
        }

        targeting.SetActive(true);

        targetingMove.poster = holdingPoster;
        targetingMove.MoveToLocation(hit.point, hit.normal);

        // The marker grows with distance: at 7 units it is 1 by 1, and at 14 it is 2 by 2.
        float scalar = hit.distance / 7f;

        targeting.transform.localScale = new Vector3(scalar, scalar, 1f);
        targeting.transform.forward = hit.normal;
        // Lifts the marker along the hit normal by 0.1 times the scale, so 0.2 at a distance of
        // 14.
        targeting.transform.Translate(Vector3.forward * 0.1f * scalar, Space.Self);
    }

    private void DisableTargeting()
    {
        if (targeting == null)
        {
            return;
        }

        targeting?.SetActive(false);
    }

    public void OnGrab()
    {
        // Placement needs this component enabled, a position Moveable accepts, and a visible
        // marker.
        if (!this.enabled || !targetingMove.canPlace || targeting == null || !targeting.activeSelf)
        {
            return;
        }

        if (!holdingPoster)
        {
            // Non-poster objects stand with their up axis along the surface normal.
            statue.transform.up = targeting.transform.forward;
        }

        if (holdingPoster)
        {
            if (targetingMove.onWall)
            {
                // A poster on a wall has its forward set opposite the normal; off a wall it stands
                // upright.
                statue.transform.forward = -targeting.transform.forward;
            }
            else
            {
                statue.transform.up = Vector3.up;
            }
        }

        // Fitting runs after rotating, because collider bounds depend on orientation.
        Vector3 finalLocation = AdjustPositionForFit(statue, targeting.transform.position);

        statue.transform.position = finalLocation;
    }

    public static Vector3 AdjustPositionForFit(GameObject objectToFit, Vector3 targetLocation)
    {
        Collider[] pieceColliders = objectToFit.GetComponentsInChildren<Collider>();
        Vector3 adjustment;
        adjustment = new Vector3(0, 0, 0);
        bool retry = true;
        int iterations = 0;
        // The loop stops early after a pass with no overlap; after 10 passes the adjustment is
        // returned even if overlaps remain.
        while (retry && iterations < 10)
        {
            retry = false;
            iterations++;
            foreach (Collider c in pieceColliders)
            {
                if (c is MeshCollider mesh)
                {
                    // Moves the collider's bounds center from where the object is to the candidate
                    // spot: with the object at the origin, a center at (0,1,0) and a target of
                    // (5,0,0), the box is at (5,1,0).
                    Vector3 box1 = targetLocation + adjustment + mesh.bounds.center - objectToFit.transform.position;
                    // The query uses half the bounds' extents, so only the inner half of the
                    // bounds along each axis is tested.
                    if (Physics.OverlapBox(box1, mesh.bounds.extents / 2, c.transform.rotation, (int)mask, QueryTriggerInteraction.Ignore).Length > 0)
                    {
                        retry = true;
                        adjustment += BoxAdjust1d(box1, c.transform.rotation, mesh.bounds);
                    }
                }
                else if (c is BoxCollider box)
                {
                    Vector3 box2 = targetLocation + adjustment + box.bounds.center - objectToFit.transform.position;
                    if (Physics.OverlapBox(box2, box.bounds.extents / 2, c.transform.rotation, (int)mask, QueryTriggerInteraction.Ignore).Length > 0)
                    {
                        retry = true;
                        adjustment += BoxAdjust1d(box2, c.transform.rotation, box.bounds);
                        // A box collider's first overlap ends the pass, so the rest are checked
                        // next pass with the new adjustment; mesh colliders keep going.
                        break;
                    }
                }
                else if (c is SphereCollider sphere)
                {
                    Debug.LogWarning("Sphere colliders are not expected, but have been found.");
                }
            }
        }
        return targetLocation + adjustment;
    }

    public static Vector3 MoveTowardCamera(Bounds bounds, Vector3 start)
    {
        // A step as long as the largest extent, pointing from start toward the camera and
        // flattened onto the horizontal plane, so it is shorter when the camera is above.
        return Vector3.ProjectOnPlane((Mathf.Max(bounds.extents.x, bounds.extents.y, bounds.extents.z) * (CameraSwitcher.instance.GetRuntimeWindow().Camera.transform.position - start).normalized), Vector3.up);
    }

    public static Vector3 BoxAdjust1d(Vector3 start, Quaternion rotation, Bounds bounds)
    {
        Vector3 halfX = bounds.extents / 2;
        // Keyed by length, so equal lengths overwrite and keep the later direction.
        Dictionary<float, Vector3> list = new Dictionary<float, Vector3>();

        Vector3 localZ = QuadCast(start, rotation, halfX, mask, Vector3.forward);
        if (localZ.magnitude != Mathf.Infinity)
            list[localZ.magnitude] = localZ;

        Vector3 localNZ = QuadCast(start, rotation, halfX, mask, Vector3.back);
        if (localNZ.magnitude != Mathf.Infinity)
            list[localNZ.magnitude] = localNZ;

        Vector3 localX = QuadCast(start, rotation, halfX, mask, Vector3.right);
        if (localX.magnitude != Mathf.Infinity)
            list[localX.magnitude] = localX;

        Vector3 localNX = QuadCast(start, rotation, halfX, mask, Vector3.left);
        if (localNX.magnitude != Mathf.Infinity)
            list[localNX.magnitude] = localNX;

        Vector3 localY = QuadCast(start, rotation, halfX, mask, Vector3.up);
        if (localY.magnitude != Mathf.Infinity)
            list[localY.magnitude] = localY;

        Vector3 localNY = QuadCast(start, rotation, halfX, mask, Vector3.down);
        if (localNY.magnitude != Mathf.Infinity)
            list[localNY.magnitude] = localNY;


        Vector3 towardCameraAmount = MoveTowardCamera(bounds, start);
        // The camera step is only offered if the box moved there overlaps nothing.
        if (Physics.OverlapBox(start + towardCameraAmount, halfX, rotation, mask, QueryTriggerInteraction.Ignore).Length == 0)
        {
            list[towardCameraAmount.magnitude] = towardCameraAmount;
        }

        if (list.Count == 0)
            return Vector3.zero;
        else
            return list[new List<float>(list.Keys).Min()] * .5f;
    }

    private static Vector3 QuadCast(Vector3 start, Quaternion rotation, Vector3 halfX, int mask, Vector3 direction)
    {
        // Squaring each component turns the direction into an axis mask: (0,0,-1) becomes (0,0,1).
        Vector3 noScaleDirection = direction;
        noScaleDirection.Scale(direction);
        noScaleDirection = noScaleDirection.normalized;
        RaycastHit collided;
        Vector3 distanceOffsetVector = halfX;
        distanceOffsetVector.Scale(noScaleDirection);
        Vector3 scaledHalfX = halfX;
        // The cast box is flattened to zero thickness along the cast axis, and cast as far as the
        // half-size on that axis; e.g. halfX.z 0.5 and a hit at 0.2 gives a push of 0.3 against
        // the rotated direction, away from the hit.
        scaledHalfX.Scale(Vector3.one - noScaleDirection);
        // Picks the half-size on the cast axis as the cast distance.
        float distance = distanceOffsetVector.x + distanceOffsetVector.y + distanceOffsetVector.z;
        // With no hit, positiveInfinity is returned; its magnitude is infinite, so BoxAdjust1d
        // drops it.
        if (Physics.BoxCast(start, scaledHalfX, rotation * direction, out collided, rotation, distance, mask, QueryTriggerInteraction.Ignore))
            return ((distance - collided.distance) * -(rotation * direction));
        else
            return Vector3.positiveInfinity;
    }
}
