/*
 * First-person controller driven by Input System messages for move, look, jump and cursor toggle,
 * with tuning read from PlayerPrefs in Awake. Update moves only while the controller is enabled
 * and the cursor is locked. It combines horizontal input, rotated to the facing direction, with a
 * vertical speed "fall" that gravity lowers each frame. moveTo and setRotation teleport with the
 * controller briefly disabled; PlayerCameraHandler awaits them.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

public class PlayerMovement : MonoBehaviour
{
    CharacterController controller;
    Vector3 moveInput;
    public GameObject cameraHolder;

    public float moveSpeed;
    public float horizontalSpeed;
    public float verticalSpeed;
    public int maxJumps = 1;
    public float jumpForce = 2;

    public int jumpsMade = 0;
    public bool jumping = false;
    /// <summary>
    /// Vertical speed: a jump sets it positive, gravity lowers it, and landing resets it to 0. It
    /// is scaled by moveSpeed in Move, like horizontal input.
    /// </summary>
    public float fall = -2;
    public float terminalVelocity = -5;
    public float gravity = 4;
    /// <summary>
    /// When fall drops past this value without a jump, the player is treated as having left a ledge
    /// and one jump is used up.
    /// </summary>
    public float cayoteThreshold = -.3f;

    public void Awake()
    {
        controller = GetComponent<CharacterController>();
        GetComponent<PlayerInput>().uiInputModule = FindObjectOfType<InputSystemUIInputModule>();

        horizontalSpeed = PlayerPrefs.GetFloat("horizontalSpeed", 500 / 1000f);
        verticalSpeed = PlayerPrefs.GetFloat("verticalSpeed", 500 / 1000f);
        gravity = PlayerPrefs.GetFloat("gravity", 4);
        terminalVelocity = PlayerPrefs.GetFloat("terminalVelocity", -5);
        cayoteThreshold = PlayerPrefs.GetFloat("cayoteThreshold", -0.3f);
        jumpForce = PlayerPrefs.GetFloat("jumpStrength", 2.0f);
        maxJumps = PlayerPrefs.GetInt("maxJumps", 1);

        // maxSlope is stored as a fraction; for example, 0.45 becomes a 45 degree slope limit.
        controller.slopeLimit = PlayerPrefs.GetFloat("maxSlope", 0.45f) * 100;
        moveSpeed = PlayerPrefs.GetFloat("walkSpeed", 5);
        controller.stepOffset = PlayerPrefs.GetFloat("stepHeight", 1.0f);
        controller.height = PlayerPrefs.GetFloat("playerHeight", 1.5f);
        controller.radius = PlayerPrefs.GetFloat("playerWidth", 0.5f);

        // Heights above 1.5 are clamped, and the clamped value is saved back to PlayerPrefs.
        if(controller.height > 1.5f)
        {
            controller.height = 1.5f;
            PlayerPrefs.SetFloat("playerHeight", 1.5f);
        }
    }

    public void OnMove(InputValue movementValue)
    {
        moveInput = movementValue.Get<Vector3>();
    }

    /// <summary>
    /// Yaw turns the body and pitch turns the camera holder, scaled by the speed settings. A step
    /// is skipped when the resulting roll reads 180 degrees, which is how Unity's Euler angles show
    /// a pitch past vertical, so the view cannot flip over.
    /// </summary>
    public void OnLookSwivel(InputValue lookValue)
    {
        if(Cursor.lockState != CursorLockMode.Locked || !enabled)
        {
            return;
        }       

        Vector2 moveInput = lookValue.Get<Vector2>();

        if (!Mathf.Approximately((transform.rotation * Quaternion.Euler(0f, moveInput.x * horizontalSpeed, 0f)).eulerAngles.z, 180f))
        {
            transform.Rotate(0f, moveInput.x * horizontalSpeed, 0f);
        }
        if (!Mathf.Approximately((cameraHolder.transform.rotation * Quaternion.Euler(-moveInput.y * verticalSpeed, 0f, 0f)).eulerAngles.z, 180f))
        {
            cameraHolder.transform.Rotate(-moveInput.y * verticalSpeed, 0f, 0f);
        }
    }

    public void OnCursorToggle()
    {
        if (!PlayerCameraHandler.instance.isActive)
        {
            return;
        }
        // Toggles between locked and free cursor only in first-person mode; Update ignores input
        // while the cursor is free.
        Cursor.lockState = Cursor.lockState == CursorLockMode.Locked ? CursorLockMode.None : CursorLockMode.Locked;
        FindObjectOfType<SceneToolbarUI>().UpdateCursorHint();
    }

    public void OnJump()
    {
        // Blocks a new jump while still rising from the last one or once maxJumps are used.
        if(jumping || jumpsMade >= maxJumps)
        {
            return;
        }
        fall = jumpForce;
        jumping = true;
        jumpsMade++;
    }

    public void Update()
    {
        if (!controller.enabled || Cursor.lockState != CursorLockMode.Locked)
        {
            return;
        }
        if (transform.rotation.x != 0 || transform.rotation.z != 0) 
        {
            transform.rotation.Set(0, transform.rotation.y, 0,transform.rotation.w);
        }
        Vector3 move = new Vector3(moveInput.x, 0, moveInput.z);
        move = transform.rotation * move;

        // Gravity applies only while fall is at or above terminalVelocity, so falling speed stops
        // growing just past it. For example, with gravity 4, fall goes from 2 to -5 in 1.75
        // seconds.
        if (fall >= terminalVelocity)
        {
            if (!controller.isGrounded)
            {
                var previousFall = fall;
                fall -= Time.deltaTime * gravity;
                if (!jumping && previousFall > cayoteThreshold && fall <= cayoteThreshold)
                {
                    jumpsMade++;
                }
            }
        }
        // The jumping flag clears once fall reaches cayoteThreshold. Grounded resets are skipped
        // while jumping, so the grounded take-off frame cannot cancel the jump.
        if (jumping)
        {
            if(fall <= cayoteThreshold)
            {
                jumping = false;
            }
        }else if (controller.isGrounded)
        {
            if(jumpsMade != 0)
            {
                jumpsMade = 0;
            }
            if(fall != 0)
            {
                fall = 0;
            }
        }

        move = new Vector3(move.x, (fall), move.z);
        // Vertical speed is multiplied by moveSpeed too; moveSpeed 5 with fall -5 drops 25 units
        // per second.
        controller.Move(move * moveSpeed * Time.deltaTime);

    }

    public void OnDisable()
    {
        // Freeing the cursor here also halts Update's movement until the cursor is locked again.
        Cursor.lockState = CursorLockMode.None;
    }

    /// <summary>
    /// The controller is disabled so the direct position write sticks. It is restored to its
    /// previous state after one yield.
    /// </summary>
    internal async Task moveTo(Vector3 position)
    {
        var original = controller.enabled;
        controller.enabled = false;
        transform.position = position;
        await Task.Yield();
        controller.enabled = original;
    }

    internal async Task setRotation(Vector3 rot)
    {
        var original = controller.enabled;
        controller.enabled = false;
        
        // The body turns toward the direction flattened onto the horizontal plane, while the
        // camera holder looks along the full direction, pitch included.
        var yPlanarPoint = rot;
        yPlanarPoint.y = 0;
        yPlanarPoint = transform.position + yPlanarPoint;
        transform.LookAt(yPlanarPoint, Vector3.up);
        cameraHolder.transform.LookAt(cameraHolder.transform.position + rot, Vector3.up);
        await Task.Yield();
        controller.enabled = original;
    }
}
