/*
 * Tracks whether this object can be placed at its current spot and colors its renderer to show it.
 * MoveToLocation sets the position and up direction from a surface normal, then
 * AddPreviewHighlight picks a placeable or blocked color. The collision callbacks keep the overlap
 * count that this check uses. RemoveHighlight restores the color read in Start, and
 * AddTargetingHighlight marks the object as aimed at.
 */
using UnityEngine;

public class Moveable : MonoBehaviour
{
    /// <summary>
    /// Rises on each collision enter and falls on each exit; any nonzero count blocks placement.
    /// </summary>
    int overlapping = 0;
    public bool poster = false;

    public bool canPlace = true;

    Color startColor;

    Renderer moveableRenderer;

    internal bool onWall;

    bool firstCheck = true;

    // Start is called before the first frame update
    void Start()
    {
        moveableRenderer = GetComponentInChildren<Renderer>();
        startColor = moveableRenderer.material.color;
    }

    async void OnEnable()
    {
        if (moveableRenderer == null || transform == null)
        {
            if (!isActiveAndEnabled)
            {
                return;
            }       
            // Yields once when the renderer isn't set yet, giving Start a chance to assign it
            // before the first placement check.
            await System.Threading.Tasks.Task.Yield();
        }
        MoveToLocation(transform.position, transform.up);
        firstCheck = false;
    }

    void OnCollisionEnter(Collision c)
    {
        overlapping++;
    }

    void OnCollisionExit(Collision c)
    {
        overlapping--;
    }

    internal void MoveToLocation(Vector3 point, Vector3 normal)
    {
        transform.position = point;
        transform.up = normal;
        // A near-horizontal normal, with y between -0.05 and 0.05, counts as a wall.
        onWall = Mathf.Abs(normal.y) < 0.05f;

        // Normal (0,1,0) allows placement when nothing overlaps, a wall normal such as (1,0,0)
        // allows it only for posters, and a downward normal never does.
        AddPreviewHighlight(overlapping == 0 && (normal.y > 0.5f || (onWall && poster)));
    }

    internal void RemoveHighlight()
    {
        moveableRenderer.material.color = startColor;
    }

    internal void AddPreviewHighlight(bool canPlaceHere)
    {
        if (moveableRenderer == null)
        {
            return;
        }

        // firstCheck makes the first call color the object even when the result matches the
        // default canPlace of true; later calls recolor only on a change.
        if (canPlaceHere == canPlace && !firstCheck)
        {
            return;
        }

        canPlace = canPlaceHere;
        if (canPlace)
        {
            moveableRenderer.material.color = new Color(0.15294118f, 0.49019608f, 0.4117647f, 1.0f);
        }
        else
        {
            moveableRenderer.material.color = new Color(0.8f, 0f, 0f, 1.0f);
        }

    }

    internal void AddTargetingHighlight()
    {
        moveableRenderer.material.color = new Color(0.5f, 0.5f, 1f, 1.0f);
    }
}
