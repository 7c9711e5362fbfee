/*
 * Switches the runtime window's camera into first-person mode as a scene singleton. Enabling
 * spawns the player prefab on first use, parents the camera to the player's camera holder, enables
 * movement and locks the cursor. Disabling stores position and view direction so the next enable
 * resumes there. UpdateReset sets a reset pose, applied at once while active and otherwise on the
 * next enable.
 */
using System.Threading.Tasks;
using UnityEngine;

public class PlayerCameraHandler : MonoBehaviour
{
    public GameObject PlayerPrefab;
    private Vector3 resetPosition = new Vector3(0, 0, 0);
    private Vector3 resetRotation = Vector3.forward;
    private Vector3 lastPosition = new Vector3(0, 0, 0);
    private Vector3 lastRotation = Vector3.forward;
    private UnityEngine.EventSystems.EventSystem secondaryEventSystem;

    private PlayerMovement playerMovement;
    public static PlayerCameraHandler instance;

    private Transform startingParent;
    public bool isActive = false;

    private void OnDestroy()
    {
        instance = null;
    }

    public void Awake()
    {
        // A second handler destroys itself, leaving the first as the instance.
        if (instance != null)
        {
            Destroy(gameObject);
            return;
        }
        // Create the instance of our singleton  
        instance = this;

    }
    public async void UpdateReset(Vector3 pos, Vector3 rot)
    {
        resetPosition = pos;
        resetRotation = rot;
        await resetPlayerCamera();
    }

    public async void EnablePlayerCamera()
    {
        isActive = true;
        if(playerMovement == null)
        {
            
            playerMovement = Instantiate(PlayerPrefab, lastPosition, Quaternion.identity).GetComponent<PlayerMovement>();
            // Rotation is applied only when the player is first spawned; later enables restore
            // position alone.
            await playerMovement.setRotation(lastRotation);
        }


        var cam = CameraSwitcher.instance.GetRuntimeWindow().Camera;
        var playerController = playerMovement.gameObject.GetComponent<CharacterController>();
        playerController.enabled = true;
        cam.transform.parent = playerMovement.cameraHolder.transform;
        // Places the camera at half the controller height; for example, a height of 1.5 puts it
        // 0.75 above the holder.
        cam.transform.localPosition = Vector3.up * playerController.height * .5f;
        cam.transform.localRotation = Quaternion.identity;

        if (playerMovement != null)
        {
            playerMovement.enabled = true;
            await playerMovement.moveTo(lastPosition);
            // The cursor is locked only if movement is still enabled after the yield inside
            // moveTo.
            if (playerMovement.isActiveAndEnabled)
            {
                Cursor.lockState = CursorLockMode.Locked;
            }
        }
    }

    public void DisablePlayerCamera()
    {
        if (playerMovement == null)
        {
            isActive = false;
            return;
        }

        var cam = CameraSwitcher.instance.GetRuntimeWindow().Camera;
        lastPosition = playerMovement.transform.position;
        // The camera's forward vector is stored, rather than a rotation, because setRotation
        // rebuilds both yaw and pitch from a direction.
        lastRotation = cam.transform.forward;
        Debug.Log(lastPosition.ToString() + " " + lastRotation.ToString());


        if (playerMovement != null)
        {
            playerMovement.enabled = false;
        }
        isActive = false;
    }

    public async Task resetPlayerCamera()
    {
        // Copying the reset pose into the last pose lets an inactive or unspawned player pick it
        // up on the next enable.
        lastPosition = resetPosition;
        lastRotation = resetRotation;

        if (playerMovement == null || isActive == false)
            return;
        await playerMovement.moveTo(resetPosition);
        await playerMovement.setRotation(lastRotation);


    }


}
