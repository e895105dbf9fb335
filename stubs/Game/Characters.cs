// Stand-in for the host game's characters, players and creature AI: plain walking, jumping on a flat
// ground at y = 0, equipment and timed attacks; no pathing, combat damage or animation.
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float Gravity = 20f;

    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_jumpForce = 8f;
    public float m_health = 100f;
    public bool m_flying;
    protected ZNetView m_nview;
    protected Vector3 m_moveDir;
    protected Vector3 m_lookDir = Vector3.forward;
    private bool m_walk;
    private bool m_run;
    private bool m_tamed;
    private bool m_onGround = true;
    private float m_verticalSpeed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_lookDir = transform.forward;
    }

    protected virtual void Update()
    {
        if (!IsDead())
        {
            UpdateMotion(Time.deltaTime);
        }
    }

    /// <summary>Moves along the move direction at the walk, jog or run speed and falls back to the
    /// ground after a jump.</summary>
    protected void UpdateMotion(float dt)
    {
        Vector3 position = transform.position;
        Vector3 direction = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (direction.sqrMagnitude > 0.0001f)
        {
            direction.Normalize();
            transform.rotation = Quaternion.LookRotation(direction);
            position += direction * (m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed) * dt;
        }
        if (!m_onGround || position.y > 0f)
        {
            m_verticalSpeed -= Gravity * dt;
            position.y += m_verticalSpeed * dt;
            m_onGround = position.y <= 0f;
            if (m_onGround)
            {
                position.y = 0f;
                m_verticalSpeed = 0f;
            }
        }
        transform.position = position;
    }

    public void Jump(bool force = false)
    {
        if (!force && (!m_onGround || IsEncumbered()))
        {
            return;
        }
        m_verticalSpeed = m_jumpForce;
        m_onGround = false;
    }

    public virtual float GetSlideAngle() => 45f;

    public bool HaveRider()
    {
        Tameable tameable = GetComponent<Tameable>();
        return tameable != null && tameable.m_saddle != null && tameable.m_saddle.HaveValidUser();
    }

    public void SetMoveDir(Vector3 direction) => m_moveDir = direction;
    public void SetWalk(bool walk) => m_walk = walk;
    public void SetRun(bool run) => m_run = run;
    public void SetTamed(bool tamed) => m_tamed = tamed;
    public void SetLookDir(Vector3 direction) => m_lookDir = direction.normalized;
    public Vector3 GetLookDir() => m_lookDir;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_health <= 0f;
    public bool IsOnGround() => m_onGround;
    public bool IsFlying() => m_flying;
    public virtual bool InAttack() => false;
    public virtual bool IsEncumbered() => false;
    public bool InDodge() => false;
    /// <summary>
    /// Always false in this stub. The game's Character reports an actual knockback or stagger.
    /// </summary>
    public bool IsKnockedBack() => false;
    public bool IsStaggering() => false;
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected Attack m_currentAttack;
    private float m_attackEnd;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        foreach (GameObject prefab in m_defaultItems)
        {
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            m_inventory.AddItem(item);
            if (m_rightItem == null)
            {
                EquipItem(item, false);
            }
        }
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.HavePrimaryAttack())
        {
            return false;
        }
        if (m_rightItem != null)
        {
            m_rightItem.m_equipped = false;
        }
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem ?? (m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null);

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (InAttack() || weapon == null || (secondaryAttack ? !weapon.HaveSecondaryAttack() : !weapon.HavePrimaryAttack()))
        {
            return false;
        }
        m_currentAttack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        m_attackEnd = Time.time + m_currentAttack.m_attackDuration;
        return true;
    }

    /// <summary>The attack in progress, null when none.</summary>
    public Attack GetCurrentAttack() => InAttack() ? m_currentAttack : null;
    public override bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;

    /// <summary>Puts the equipped hand item away; false when there was none.</summary>
    public bool HideHandItems(bool onlyRightHand = false, bool animation = true)
    {
        // Only the right hand is handled here and both flags are ignored. The game's Humanoid also
        // puts the left-hand item away unless onlyRightHand is set.
        if (m_rightItem == null)
        {
            return false;
        }
        m_hiddenRightItem = m_rightItem;
        m_rightItem.m_equipped = false;
        m_rightItem = null;
        return true;
    }

    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData hidden = m_hiddenRightItem;
        m_hiddenRightItem = null;
        EquipItem(hidden, animation);
    }
}

/// <summary>What a player can control while attached to it, such as a saddle.</summary>
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Transform m_eye;
    public readonly Skills m_skills = new Skills();
    private IDoodadController m_doodadController;
    private Transform m_attachPoint;
    private bool m_attached;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    protected override void Update()
    {
        if (m_attached)
        {
            UpdateAttach();
        }
        else
        {
            base.Update();
        }
    }

    /// <summary>Keeps the attached player on the attach point.</summary>
    private void UpdateAttach()
    {
        if (m_attached && m_attachPoint != null)
        {
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        }
    }

    private void UpdateEyeRotation()
    {
        if (m_eye != null && m_lookDir.sqrMagnitude > 0.0001f)
        {
            m_eye.rotation = Quaternion.LookRotation(m_lookDir);
        }
    }

    /// <summary>The game's input for one frame. While riding, movement goes to the saddle, and jump or
    /// crouch gets off.</summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null)
        {
            if (jump || crouch)
            {
                StopDoodadControl();
            }
            else
            {
                m_doodadController.ApplyControlls(movedir, m_lookDir, run, autoRun, blockHold);
            }
        }
        else
        {
            Vector3 flat = new Vector3(m_lookDir.x, 0f, m_lookDir.z);
            m_moveDir = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat) * movedir : movedir;
            SetRun(run);
            if (jump)
            {
                Jump();
            }
        }
        if (attack || secondaryAttack)
        {
            StartAttack(null, !attack);
        }
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        Sadle saddle = shipControl as Sadle;
        m_attachPoint = saddle != null ? saddle.m_attachPoint : null;
        m_attached = m_attachPoint != null;
        m_moveDir = Vector3.zero;
        UpdateAttach();
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null)
        {
            return;
        }
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        controller.OnUseStop(this);
        if (m_attached && m_attachPoint != null)
        {
            // Gets off to the left side and lands on the ground.
            transform.position = m_attachPoint.position - m_attachPoint.right;
        }
        m_attached = false;
        m_attachPoint = null;
    }

    public IDoodadController GetDoodadController() => m_doodadController;
    public Transform GetAttachPoint() => m_attached ? m_attachPoint : null;
    public bool IsRiding() => m_doodadController is Sadle;
    /// <summary>
    /// Always false in this stub. The game's Player reports whether it is attached to a ship.
    /// </summary>
    public bool IsAttachedToShip() => false;
    public ZDOID GetZDOID() => m_nview != null ? m_nview.GetZDOID() : new ZDOID(0, 0);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer)
        {
            // This stub only records the text for the local player and ignores type, amount and
            // icon. The game shows the message on its message HUD.
            MessageHud.Shown.Add(msg);
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
}

public class Tameable : MonoBehaviour
{
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    private Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    public void Tame() => m_character.SetTamed(true);

    public bool HaveSaddle() => m_saddle != null && m_saddle.gameObject.activeSelf;

    /// <summary>Using the saddle item on a tamed creature puts the saddle on.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || m_saddle == null || item == null || !m_character.IsTamed() || HaveSaddle() ||
            item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name)
        {
            return false;
        }
        user.GetInventory().RemoveItem(item);
        m_saddle.gameObject.SetActive(true);
        return true;
    }
}

public class MonsterAI : MonoBehaviour
{
    private Character m_character;
    private Tameable m_tamable;
    private float m_randomMoveTimer;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_tamable = GetComponent<Tameable>();
    }

    private void Update()
    {
        // A ridden creature is moved by its saddle; otherwise it stands.
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(Time.deltaTime))
        {
            return;
        }
        StopMoving();
    }

    public void MoveTowards(Vector3 direction, bool run)
    {
        m_character.SetMoveDir(direction);
        m_character.SetRun(run);
    }

    public void StopMoving() => m_character.SetMoveDir(Vector3.zero);
    public void ResetRandomMovement() => m_randomMoveTimer = 0f;
}

/// <summary>The saddle of a tamed creature: the rider's controls, riding and the mount's stamina.</summary>
public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run }

    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 5f;
    private Character m_character;
    private ZNetView m_nview;
    private MonsterAI m_monsterAI;
    private long m_user;
    private Vector3 m_controlDir;
    private Speed m_speed;
    private float m_rideSkill;
    private float m_stamina;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        m_monsterAI = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
        m_stamina = m_maxStamina;
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
        }
    }

    /// <summary>Interacting with the saddle starts riding.</summary>
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        Player player = character as Player;
        if (player == null || HaveValidUser() || !m_character.IsTamed())
        {
            return false;
        }
        m_user = player.GetZDOID().UserID;
        player.StartDoodadControl(this);
        return true;
    }

    public void OnUseStop(Player player)
    {
        m_user = 0;
        m_speed = Speed.Stop;
    }

    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Speed speed = moveDir.z > 0.5f ? (run ? Speed.Run : Speed.Walk) : Speed.Stop;
        Player player = Player.m_localPlayer;
        m_nview.InvokeRPC("Controls", lookDir, (int)speed, player != null ? player.GetSkillFactor(Skills.SkillType.Ride) : 0f);
    }

    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        if (sender != GetUser())
        {
            return;
        }
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
        m_rideSkill = skill;
    }

    /// <summary>Moves the ridden creature by the last controls; false while nobody rides.</summary>
    public bool UpdateRiding(float dt)
    {
        if (!HaveValidUser() || m_monsterAI == null)
        {
            return false;
        }
        bool running = m_speed == Speed.Run && m_stamina > 0f;
        if (m_speed == Speed.Walk || m_speed == Speed.Run)
        {
            m_monsterAI.MoveTowards(new Vector3(m_controlDir.x, 0f, m_controlDir.z), running);
        }
        else
        {
            m_monsterAI.StopMoving();
        }
        if (running)
        {
            UseStamina(m_runStaminaDrain * dt);
        }
        else
        {
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        }
        return true;
    }

    private void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    private long GetUser() => m_user;

    public bool HaveValidUser() => m_user != 0 && Player.GetAllPlayers().Exists(p => p != null && p.GetZDOID().UserID == m_user);
    public Character GetCharacter() => m_character;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetRiderSkill() => m_rideSkill;
}

/// <summary>The third-person camera that follows the local player.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    public float m_zoomSens = 10f;
    private float m_distance = 4f;

    private void Awake() => instance = this;

    private void LateUpdate() => UpdateCamera(Time.deltaTime);

    /// <summary>Zooms by the scroll input within the limits and places the camera behind the eye.</summary>
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        // The upper limit here is always m_maxDistance. The game uses m_maxDistanceBoat instead
        // while the player steers a ship.
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        Quaternion look = player.m_eye != null ? player.m_eye.rotation : player.transform.rotation;
        transform.SetPositionAndRotation(GetOffsetedEyePos() - look * Vector3.forward * m_distance, look);
    }

    private Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        return player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
    }

    /// <summary>The distance the camera keeps behind the eye.</summary>
    public float GetDistance() => m_distance;
}
