// Stand-in for the game's characters (Character, Humanoid, Player), status effects (SEMan,
// StatusEffect, SE_Rested), hits (HitData), messages (MessageHud) and input (ZInput, GameCamera,
// InventoryGui, Minimap, TextInput). A host holds keys and buttons through ZInput.SetKey/SetButton.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }
}

public class HitData
{
    /// <summary>
    /// Damage is a single number in this stub; the game's HitData holds a DamageTypes value split
    /// by kind, and its GetTotalDamage adds those parts together.
    /// </summary>
    public float m_damage;
    private Character m_attackerCharacter;

    public HitData(float damage, Character attacker = null)
    {
        m_damage = damage;
        SetAttacker(attacker);
    }

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
    }

    public Character GetAttacker() => m_attackerCharacter;
    public void ApplyModifier(float multiplier) => m_damage *= multiplier;
    public float GetTotalDamage() => m_damage;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
}

public class SE_Rested : SE_Stats
{
    // Comfort: 1, one more in shelter, plus the comfort of the pieces within 10 m.
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        // This stub adds every piece within 10 m, sheltered or not; the game counts pieces only
        // while in shelter, and only the best piece of each comfort group.
        int comfort = 1 + (inShelter ? 1 : 0);
        foreach (Piece piece in FindObjectsOfType<Piece>())
            if (Vector3.Distance(piece.transform.position, position) <= 10f)
                comfort += piece.m_comfort;
        return comfort;
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        StatusEffect se = ObjectDB.instance?.GetStatusEffect(nameHash);
        return se == null ? null : AddStatusEffect(se, resetTime, itemLevel, skillLevel, variant);
    }

    /// <summary>
    /// The reset time, item level, skill level and variant are ignored here; an effect already
    /// present is returned unchanged, whereas the game resets its timer when resetTime is set.
    /// </summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short variant = 0)
    {
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
            return existing;
        StatusEffect clone = statusEffect.Clone();
        clone.m_character = m_character;
        m_statusEffects.Add(clone);
        return clone;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public float m_health = 100f;
    public float m_stamina = 100f;
    protected SEMan m_seman;
    public string m_lastMessage;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
    }

    public virtual bool IsPlayer() => false;
    public SEMan GetSEMan() => m_seman;

    public void UseStamina(float stamina)
    {
        // Stamina can go below zero in this stub; the game's player clamps it at zero.
        m_stamina -= stamina;
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Only records the text, and nothing is shown; the game's player sends it to the HUD.
        m_lastMessage = msg;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);

    public Inventory GetInventory() => m_inventory;

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        // The autoequip and autoPickupDelay arguments are ignored, so the item is never equipped
        // and can be taken at once.
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData))
            return false;
        ZNetScene.instance?.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public enum PlacementStatus
    {
        Valid,
        NoBuildZone
    }

    public long m_playerID;
    public string m_playerName = "";
    private Piece m_buildPiece;
    private GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    private bool m_placementGhostValid;
    public float m_autoPickupRange = 2f;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public static Player GetPlayer(long playerID) => GetAllPlayers().FirstOrDefault(p => p.m_playerID == playerID);
    public bool InPlaceMode() => m_buildPiece != null;

    // The game's spawn: the local player is set and the world is told.
    public void OnSpawned(bool spawnValkyrie = false)
    {
        m_localPlayer = this;
    }

    public void OnRespawn()
    {
        m_localPlayer = this;
    }

    // The host picks a piece to build and aims at a position; the ghost follows it.
    public void SetSelectedPiece(Piece piece, Vector3 target)
    {
        m_buildPiece = piece;
        if (m_placementGhost != null)
            Destroy(m_placementGhost);
        m_placementGhost = null;
        if (piece != null)
        {
            m_placementGhost = new GameObject(piece.gameObject.name);
            m_placementGhost.transform.position = target;
        }
        UpdatePlacementGhost(false);
    }

    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
            return;
        // Every ghost counts as valid here; the game checks the ground, no-build zones and
        // protected areas, and can flash a guard stone.
        m_placementStatus = PlacementStatus.Valid;
        SetPlacementGhostValid(true);
    }

    private void SetPlacementGhostValid(bool valid)
    {
        m_placementGhostValid = valid;
    }

    public bool IsPlacementGhostValid() => m_placementGhostValid;
    public PlacementStatus GetPlacementStatus() => m_placementStatus;

    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(false);
        if (m_placementStatus != PlacementStatus.Valid || m_placementGhost == null)
            return false;
        // Places the piece without checking or taking its build cost, unlike the game.
        GameObject go = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        return true;
    }

    /// <summary>
    /// Always allows removal in this stub, unlike the game's check.
    /// </summary>
    public bool CheckCanRemovePiece(Piece piece) => true;

    // The game's removal: the check, the dropped cost, then the network destroy.
    public bool RemovePiece(Piece piece)
    {
        if (!CheckCanRemovePiece(piece))
            return false;
        piece.DropResources();
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    private void AutoPickup(float dt)
    {
        foreach (ItemDrop drop in FindObjectsOfType<ItemDrop>())
            if (Vector3.Distance(drop.transform.position, transform.position) <= m_autoPickupRange)
                Pickup(drop.gameObject);
    }

    private void Update()
    {
        if (m_localPlayer == this)
            AutoPickup(Time.deltaTime);
    }
}

public class ZInput
{
    public static ZInput instance = new ZInput();
    private static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
    private static readonly HashSet<KeyCode> s_keysPressed = new HashSet<KeyCode>();
    private static readonly HashSet<string> s_buttons = new HashSet<string>();
    private static readonly HashSet<string> s_buttonsPressed = new HashSet<string>();
    private static readonly HashSet<string> s_buttonsReleased = new HashSet<string>();
    private static readonly HashSet<string> s_buttonsDown = new HashSet<string>();
    private static readonly HashSet<string> s_buttonsUp = new HashSet<string>();
    private static Vector2 s_mouseDelta;

    static ZInput()
    {
        Frame.AddSystem(() => instance.InternalUpdate());
    }

    // Host input: a key or button held down, the mouse moved.
    public static void SetKey(KeyCode key, bool down)
    {
        if (down && s_keys.Add(key))
            s_keysPressed.Add(key);
        if (!down)
            s_keys.Remove(key);
    }

    public static void SetButton(string name, bool down)
    {
        if (down && s_buttons.Add(name))
            s_buttonsPressed.Add(name);
        if (!down && s_buttons.Remove(name))
            s_buttonsReleased.Add(name);
    }

    public static void SetMouseDelta(Vector2 delta) => s_mouseDelta = delta;

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_keys.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_keysDown.Contains(key);
    public static bool GetButton(string name) => s_buttons.Contains(name);
    public static bool GetButtonDown(string name) => s_buttonsDown.Contains(name);
    public static bool GetButtonUp(string name) => s_buttonsUp.Contains(name);
    public static Vector2 GetMouseDelta() => s_mouseDelta;

    // Once a frame, before Update: keys and buttons pressed since the last frame read as "down" for
    // this one, buttons released since then as "up".
    public void InternalUpdate()
    {
        s_keysDown.Clear();
        s_keysDown.UnionWith(s_keysPressed);
        s_keysPressed.Clear();
        s_buttonsDown.Clear();
        s_buttonsDown.UnionWith(s_buttonsPressed);
        s_buttonsPressed.Clear();
        s_buttonsUp.Clear();
        s_buttonsUp.UnionWith(s_buttonsReleased);
        s_buttonsReleased.Clear();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }

    // The game locks the cursor to the view each frame.
    private void LateUpdate()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class TextInput : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}
