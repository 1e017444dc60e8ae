// Stand-in for the game's local player movement (Assembly-CSharp): walking, knock-back and staying on the ground.
using UnityEngine;

public partial class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;

    /// <summary>The camera the player looks through (child of the player).</summary>
    public Transform playerCam;

    /// <summary>Yaw-only direction the player walks in.</summary>
    public Transform orientation;

    public bool grounded;

    public float moveSpeed = 6.5f;

    private Rigidbody rb;
    private float nextPositionSend;
    private float pushedUntil;
    private const int GroundMask = 1 << 9;

    private void Awake()
    {
        Instance = this;
        rb = GetComponent<Rigidbody>();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public Rigidbody GetRb()
    {
        return rb;
    }

    /// <summary>The body's velocity was just set by a knock: it carries the player for a moment before friction takes over.</summary>
    public void PushPlayer()
    {
        grounded = false;
        pushedUntil = Time.time + 0.4f;
    }

    /// <summary>Walking speed with powerups and armour.</summary>
    public float CurrentSpeed()
    {
        float speed = moveSpeed;
        if (PowerupInventory.Instance != null)
        {
            speed *= PowerupInventory.Instance.GetSpeedMultiplier();
        }
        if (PlayerStatus.Instance != null)
        {
            speed *= PlayerStatus.Instance.currentSpeedArmorMultiplier;
        }
        return speed;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f || PlayerStatus.Instance == null || PlayerStatus.Instance.IsPlayerDead())
        {
            return;
        }
        Vector3 position = transform.position;

        // Walking from the keys, unless a menu holds the input.
        bool free = OtherInput.Instance == null || !OtherInput.Instance.OtherUiActive();
        Vector3 walk = Vector3.zero;
        if (free)
        {
            Transform facing = orientation != null ? orientation : transform;
            if (Input.GetKey(InputManager.forward))
            {
                walk += facing.forward;
            }
            if (Input.GetKey(InputManager.backwards))
            {
                walk -= facing.forward;
            }
            if (Input.GetKey(InputManager.right))
            {
                walk += facing.right;
            }
            if (Input.GetKey(InputManager.left))
            {
                walk -= facing.right;
            }
            walk.y = 0f;
        }
        if (walk.sqrMagnitude > 0.0001f)
        {
            position += walk.normalized * CurrentSpeed() * dt;
        }

        // Knock-back and dashes ride the body's velocity, which drag and gravity wear down.
        Vector3 velocity = rb != null ? rb.velocity : Vector3.zero;
        position += velocity * dt;
        float friction = Time.time < pushedUntil ? 0.5f : 4f;
        velocity.x *= Mathf.Max(0f, 1f - friction * dt);
        velocity.z *= Mathf.Max(0f, 1f - friction * dt);
        velocity.y -= 25f * dt;

        RaycastHit hit;
        grounded = false;
        if (Physics.Raycast(new Vector3(position.x, position.y + 50f, position.z), Vector3.down, out hit, 400f, GroundMask, QueryTriggerInteraction.Ignore))
        {
            if (position.y <= hit.point.y + 0.05f)
            {
                position.y = hit.point.y;
                grounded = true;
                if (velocity.y < 0f)
                {
                    velocity.y = 0f;
                }
            }
        }
        else if (position.y < -50f)
        {
            velocity.y = 0f;
        }
        if (rb != null)
        {
            rb.velocity = velocity;
            rb.position = position;
        }
        transform.position = position;

        if (Time.time >= nextPositionSend)
        {
            nextPositionSend = Time.time + 0.1f;
            ClientSend.PlayerPosition(position, orientation != null ? orientation.eulerAngles.y : transform.eulerAngles.y);
        }
    }
}

/// <summary>Mouse look of the local player.</summary>
public partial class PlayerInput : MonoBehaviour
{
    public static PlayerInput Instance;

    public float sensitivity = 2f;

    private float xRotation;
    private float yRotation;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Pitch of the camera in degrees.</summary>
    public float GetMouseOffset()
    {
        return xRotation;
    }

    public void SetMouseOffset(float offset)
    {
        xRotation = Mathf.Clamp(offset, -90f, 90f);
        Apply();
    }

    /// <summary>Turns the player to a yaw and pitch.</summary>
    public void Look(float yaw, float pitch)
    {
        yRotation = yaw;
        xRotation = Mathf.Clamp(pitch, -90f, 90f);
        Apply();
    }

    private void Update()
    {
        if (OtherInput.lockCamera || (OtherInput.Instance != null && OtherInput.Instance.OtherUiActive()))
        {
            return;
        }
        float x = Input.GetAxis("Mouse X") * sensitivity;
        float y = Input.GetAxis("Mouse Y") * sensitivity;
        if (x != 0f || y != 0f)
        {
            yRotation += x;
            xRotation = Mathf.Clamp(xRotation - y, -90f, 90f);
            Apply();
        }
    }

    private void Apply()
    {
        PlayerMovement movement = GetComponent<PlayerMovement>();
        if (movement == null)
        {
            return;
        }
        if (movement.playerCam != null)
        {
            movement.playerCam.localRotation = Quaternion.Euler(xRotation, yRotation, 0f);
        }
        if (movement.orientation != null)
        {
            movement.orientation.localRotation = Quaternion.Euler(0f, yRotation, 0f);
        }
    }
}

/// <summary>The game's key bindings.</summary>
public static partial class InputManager
{
    public static KeyCode forward = KeyCode.W;
    public static KeyCode backwards = KeyCode.S;
    public static KeyCode left = KeyCode.A;
    public static KeyCode right = KeyCode.D;
    public static KeyCode interact = KeyCode.E;
    public static KeyCode inventory = KeyCode.Tab;
    public static KeyCode leftClick = KeyCode.Mouse0;
    public static KeyCode rightClick = KeyCode.Mouse1;
}
