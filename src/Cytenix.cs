/*
 * Runs a placeable piece that guards the area inside its radius. Once activated it charges a power
 * value from 0 to 1, and its chimes grant area bonuses. All persistent state lives in the ZDO of
 * the piece's ZNetView: active flag, power, radius, chime bitmask, permitted players,
 * public-access flags, weather mode and selected utility chime. The public setters write the ZDO
 * directly when this peer owns it; otherwise they send a named RPC, whose handler re-checks the
 * sender's permission on the owner. The static queries pick the strongest active instance covering
 * a point and answer from its ZDO. Harmony patches attach the component to the prefab, add it to
 * the Hammer and register the manager RPCs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

namespace GalveNor
{
    /// <summary>
    /// There is one component per placed piece. The static fields are shared by every instance on
    /// this peer and act as the registry that the area queries scan.
    /// </summary>
    public class Cytenix : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Each value is a bit index into the ChimesData int mask, computed as 1 &lt;&lt; (value
        /// &amp; 31). Values must therefore stay distinct and below 32. Numbering is not
        /// declaration order: VIGOUR is 3 and COMFORT is 4. For example, CHIME_STORM = 10 maps to
        /// bit 1024.
        /// </summary>
        public enum ChimeType : int
        {
            CHIME_FARMING = 0,
            CHIME_COOKING = 1,
            CHIME_STABILITY = 2,
            CHIME_COMFORT = 4,
            CHIME_INDUSTRY = 5,
            CHIME_VIGOUR = 3,
            CHIME_WARMTH = 6,
            CHIME_EMBERS = 7,

            CHIME_STORM = 10,
            CHIME_SNOW = 11,
            CHIME_SNOWSTORM = 12,
            CHIME_MISTLANDS_STORM = 13,
            CHIME_ASHRAIN = 14,
            CHIME_CLEAR = 15,
        };

        /// <summary>
        /// Values are numbered implicitly from 0. RPC_SetPublicSetting sends and validates them as
        /// ints, so reordering or inserting members changes what peers exchange. Only members
        /// listed in s_zdoAccessMap can ever be made public.
        /// </summary>
        public enum ActionType : int
        {
            ACTION_NONE = 0,
            ACTION_CONTROL_CYTENIX,
            ACTION_REMOVE_CYTENIX,
            ACTION_DAMAGE,
            ACTION_BUILD,
            ACTION_TERRAIN_MODIFICATION,
            ACTION_USE_PORTAL,

            ACTION_USE_CONTAINER,
            ACTION_USE_DOOR,
            ACTION_USE_SIGN,
            ACTION_USE_ITEMSTAND,
            ACTION_USE_FERMENTER,
            ACTION_USE_BEEHIVE,

            ACTION_PICKUP_FACTORY_OUTPUT,
            ACTION_AUTO_PICKUP,

            ACTION_PICKABLE,
            ACTION_USE_SHIP,
            ACTION_USE_WAGON,
            PROTECTION_WEATHER,
            PROTECTION_MIST,

        };

        /// <summary>
        /// This is the starting radius applied once in OnPlaced, capped by LocalManager's limit for
        /// the piece.
        /// </summary>
        private static float s_defaultCytenixRadius = 15;
        /// <summary>
        /// Instances are added in Awake only when their ZDO is usable and removed in OnDestroy.
        /// Every access, chime and weather query scans this set linearly.
        /// </summary>
        public static ISet<Cytenix> s_localCytenixList = new HashSet<Cytenix>();

        /// <summary>
        /// Maps each action to the ZDO bool that makes it public. Actions missing from this map,
        /// such as build, damage or terrain modification, always require permission in CheckAccess.
        /// Awake sets every listed key to true on first initialisation, so these actions start out
        /// public.
        /// </summary>
        private static Dictionary<ActionType, string> s_zdoAccessMap = new()
        {
            { ActionType.ACTION_USE_CONTAINER, "public_use_container" },
            { ActionType.ACTION_USE_DOOR,      "public_use_door" },
            { ActionType.ACTION_USE_SIGN,      "public_use_sign" },
            { ActionType.ACTION_USE_ITEMSTAND, "public_use_itemstand" },
            { ActionType.ACTION_USE_BEEHIVE,   "public_use_beehive" },
            { ActionType.ACTION_USE_FERMENTER, "public_use_fermenter" },
            { ActionType.ACTION_PICKUP_FACTORY_OUTPUT, "public_pickup_factory" },
            { ActionType.ACTION_PICKABLE,      "public_pickable" },
            { ActionType.ACTION_USE_SHIP,      "public_use_ship" },
            { ActionType.ACTION_USE_WAGON,     "public_use_wagon" },
            { ActionType.PROTECTION_WEATHER,   "weather_protection" },
            { ActionType.PROTECTION_MIST,      "mist_protection" },
        };

        /// <summary>
        /// A weather mode stored on a piece only takes effect if the piece also carries the chime
        /// mapped to that mode here. Membership in this map is also what IsWeatherChime tests.
        /// </summary>
        public static Dictionary<ChimeType, PerkConfig.WeatherMode> s_weatherChimeMap = new()
        {
            { ChimeType.CHIME_STORM,           PerkConfig.WeatherMode.WEATHER_STORM        },
            { ChimeType.CHIME_SNOW,            PerkConfig.WeatherMode.WEATHER_SNOW         },
            { ChimeType.CHIME_SNOWSTORM,       PerkConfig.WeatherMode.WEATHER_SNOWSTORM    },
            { ChimeType.CHIME_MISTLANDS_STORM, PerkConfig.WeatherMode.WEATHER_MISTLANDS_STORM },
            { ChimeType.CHIME_ASHRAIN,         PerkConfig.WeatherMode.WEATHER_ASHRAIN      },
            { ChimeType.CHIME_CLEAR,           PerkConfig.WeatherMode.WEATHER_CLEAR        },
        };

        /// <summary>
        /// This is the prefab name looked up in ZNetScene by the Awake patch and by
        /// EnsureCytenixInHammer.
        /// </summary>
        public static string s_prefabName = "RunicCytenix";


        // Stores a reference to the prefab for clients and server, for convenience
        private static GameObject s_cytenixPrefab;

        // Client-side
        private static Cytenix s_lastHovered = null;
        /// <summary>
        /// This value is measured in Time.time seconds and compared against maxAgeSeconds in
        /// GetRecentlyHovered.
        /// </summary>
        private static float s_lastHoveredTime = 0;

        /// <summary>
        /// The light's intensity at a full pulse. UpdateVFX scales it by the pulse factor from 0 to
        /// 1.
        /// </summary>
        private const float c_fullLightIntensity = 3f;
        private const float c_fullRuneIntensity = 4.8f;
        private const float c_halfHeight = 50f;
        /// <summary>
        /// Length of one charging pulse, in seconds.
        /// </summary>
        private const int c_pulseTimeSecs = 4;

        public const string c_cytenixName = "Runic Skýla";
        public const string c_cytenixShortName = "Skýla";

        public const string c_permittedName = "Vinir";

        /// <summary>
        /// These strings are ZDO keys. Renaming one leaves the value already stored on existing
        /// pieces under the old key, unread.
        /// </summary>
        private const string c_zdoCytenixPower = "CytenixPower";
        private const string c_zdoIsActive = "IsActive";
        public const string c_zdoCytenixRadius = "CytenixRadius";
        public const string c_zdoPieceCreator = "creator";
        public const string c_zdoProtectedItemDrop = "ProtectedItem";
        public const string c_zdoProtectedPickable = "ProtectedPickable";
        public const string c_zdoHarvestBonus = "HarvestAmountOverride";
        public const string c_zdoChimeBitvector = "ChimesData";
        public const string c_zdoWeatherMode = "WeatherMode";

        private MeshRenderer m_model;
        private ZNetView m_nview;
        private Light m_lightSource;

        private Piece m_piece;
        private CircleProjector m_circleProjector;
        /// <summary>
        /// Wall-clock time at Awake, used as the phase origin of the glow pulse.
        /// </summary>
        private DateTime m_awakeTime;

        /// <summary>
        /// Reports 0 while inactive, even if the ZDO still holds an earlier charge that SetActive
        /// may keep on reactivation.
        /// </summary>
        public float GetCytenixPower()
        {
            return (m_nview.IsValid() && IsActive()) ? m_nview.GetZDO().GetFloat(c_zdoCytenixPower, 0f) : 0f;
        }

        /// <summary>
        /// A radius of 0 means the piece covers nothing; FindStrongestCytenix skips it.
        /// </summary>
        public float GetRadius()
        {
            return m_nview.IsValid() ? m_nview.GetZDO().GetFloat(c_zdoCytenixRadius, 0f) : 0f;
        }

        /// <summary>
        /// The value is clamped here with this peer's cap. When forwarded, the owner clamps it
        /// again in RPC_SetRadius against its own cap, so the owner's limit is the one stored.
        /// </summary>
        public void SetRadius(float radius)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            radius = ClampRadius(radius);
            if (m_nview.IsOwner())
            {
                SetRadiusLocal(radius);
            }
            else
            {
                m_nview.InvokeRPC("SetRadius", radius);
            }
        }

        private void SetRadiusLocal(float radius)
        {
            m_nview.GetZDO().Set(c_zdoCytenixRadius, radius);
        }

        /// <summary>
        /// The cap is the smaller of the config maximum and the manager's per-piece limit: a
        /// ZDO-based lookup on the server, LocalManager elsewhere. A negative cap is raised to 0.
        /// For example, config 30, manager 12 and a request of 20 gives 12; a manager limit of -5
        /// forces 0.
        /// </summary>
        private float ClampRadius(float radius)
        {
            float cap = CytenixConfig.MaxCytenixRadius();
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                cap = Mathf.Min(cap, ServerManager.GetMaxRadiusForCytenixZdo(m_nview.GetZDO()));
            }
            else
            {
                cap = Mathf.Min(cap, LocalManager.GetMaxRadiusForCytenix(this));
            }
            return Mathf.Clamp(radius, 0f, Mathf.Max(0, cap));
        }

        // Time since last update
        private double GetDeltaTime()
        {
            DateTime now = ZNet.instance.GetTime();

            // If CytenixTime was never written, the default is now itself, so the first call
            // returns 0.
            DateTime then = new DateTime(m_nview.GetZDO().GetLong("CytenixTime", now.Ticks));
            double deltaTime = (now - then).TotalSeconds;

            // Writing now back consumes the interval. A second caller in the same tick would get
            // almost 0, so only UpdateState should call this.
            m_nview.GetZDO().Set("CytenixTime", now.Ticks);

            return deltaTime;
        }

        /// <summary>
        /// Components are fetched before the ZDO check, so UpdateVFX and UpdateMarker still have
        /// their references on an invalid instance. Returning early leaves such an instance
        /// unregistered, with no RPC handlers and no power tick.
        /// </summary>
        private void Awake()
        {
            m_awakeTime = DateTime.Now;
            m_piece = GetComponent<Piece>();
            m_lightSource = GetComponent<Light>();
            m_circleProjector = GetComponentInChildren<CircleProjector>();
            if (m_circleProjector != null)
                m_circleProjector.gameObject.SetActive(false);

            m_nview = GetComponent<ZNetView>();

            // Unsure why this can happen.
            if (!m_nview.IsValid() || m_nview.GetZDO() == null)
                return;

            // Registration comes after the validity check, so FindStrongestCytenix only sees
            // instances that had a usable ZDO at Awake. OnDestroy removes them again.
            s_localCytenixList.Add(this);

            // This runs every second starting immediately on every peer; UpdateState itself
            // ignores non-owners.
            InvokeRepeating(nameof(UpdateState), 0f, 1f);

            // Only the owner records the creator's display name, and only while the key is empty,
            // so the name is set once.
            if (string.IsNullOrEmpty(m_nview.GetZDO().GetString("CreatorName", "")) && m_nview.IsOwner())
            {
                Player creator = Player.GetPlayer(m_piece.GetCreator());
                if (creator != null)
                {
                    m_nview.GetZDO().Set("CreatorName", creator.GetPlayerName());
                }
            }

            // Handlers must be registered before other peers' InvokeRPC calls can be served. Each
            // handler validates the sender itself.
            m_nview.Register("ToggleEnabled", RPC_ToggleEnabled);
            m_nview.Register<long>("TogglePermitted", RPC_TogglePermitted);
            m_nview.Register<int>("AddChime", RPC_AddChime);
            m_nview.Register<float>("SetRadius", RPC_SetRadius);
            m_nview.Register<int, bool>("SetPublicSetting", RPC_SetPublicSetting);
            m_nview.Register<int>("SetWeatherMode", RPC_SetWeatherMode);
            m_nview.Register<int>("SetActiveUtilityChime", RPC_SetActiveUtilityChime);
            m_nview.Register<long>("RequestSetup", RPC_RequestSetup);
            m_nview.Register<bool>("RequestSetupResponse", RPC_RequestSetupResponse);

            LocalManager.AddCytenix(m_nview.GetZDO());

            // The CytenixDefaultsInit flag makes these defaults apply once per piece, so settings
            // changed later survive reloads and ownership changes.
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("CytenixDefaultsInit", false))
            {
                // Default public access settings are stored as flat ZDO bools so both
                // server-authoritative lookups and existing GUI state can share them.
                foreach (KeyValuePair<ActionType, string> access in s_zdoAccessMap)
                {
                    m_nview.GetZDO().Set(access.Value, true);
                }
                m_nview.GetZDO().Set(c_zdoWeatherMode, (int)PerkConfig.WeatherMode.WEATHER_NONE);
                m_nview.GetZDO().Set("CytenixDefaultsInit", true);
            }
        }

        private void OnDestroy()
        {
            s_localCytenixList.Remove(this);
        }

        // Update the power value every second.
        private void UpdateState()
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner())
                return;

            // GetDeltaTime runs before the active check, so the stored timestamp keeps advancing
            // while off. The clamp means a long gap, such as while no owner was ticking, adds at
            // most 5 seconds, and a backwards clock step adds 0.
            float deltaTime = Mathf.Clamp((float)GetDeltaTime(), 0f, 5f);
            if (!IsActive())
                return;

            // For example, with PowerUpTimeSecs 600, power 0.5 and delta 1, the result is 0.5 +
            // 1/600 ≈ 0.5017. Power is capped at 1.
            float power = Mathf.Min(1f, GetCytenixPower() + deltaTime / CytenixConfig.PowerUpTimeSecs());
            m_nview.GetZDO().Set(c_zdoCytenixPower, power);

        }

        /// <summary>
        /// This runs on every peer and only reads the ZDO, so visuals follow the synced state
        /// without any ownership.
        /// </summary>
        private void Update()
        {
            // Client-side only mostly
            UpdateVFX();
            UpdateMarker();
        }

        /// <summary>
        /// Reading .material gives this renderer its own material instance, so the emission change
        /// does not affect other pieces.
        /// </summary>
        private void UpdateVFX()
        {
            // Model lazy-loaded
            if (m_model == null)
            {
                m_model = GetComponentInChildren<MeshRenderer>();
            }
            if (m_model == null)
            {
                return;
            }

            // White scaled by 4.8 gives an HDR emission colour; alpha is reset because the scalar
            // multiply scales alpha as well.
            Color fullColor = Color.white * c_fullRuneIntensity;
            fullColor.a = 1f;

            Color color = fullColor;

            float timeSinceAwake = (float)(DateTime.Now - m_awakeTime).TotalSeconds;
            float power = GetCytenixPower();
            // While charging, brightness follows a cosine between 0 and the current power, with a
            // 4 s period. For example, at power 0.5 it is 0.5 at t = 0 s and 0 at t = 2 s. At full
            // power it is a steady 1; when inactive it is 0 (dark).
            float sinPower = 0f;
            if (IsActive())
            {
                sinPower = power < 1
                    ? (float)((Math.Cos(timeSinceAwake / c_pulseTimeSecs * Math.PI * 2) * 0.5 + 0.5) * power)
                    : 1f;
            }
            m_model.material.SetColor("_EmissionColor", Color.Lerp(Color.black, color, sinPower));

            if (m_lightSource == null)
                return;
            m_lightSource.intensity = c_fullLightIntensity * sinPower;
        }

        /// <summary>
        /// The radius ring is shown only while the local player is in build placement mode and the
        /// radius is above 0.
        /// </summary>
        private void UpdateMarker()
        {
            if (Player.m_localPlayer == null || m_circleProjector == null)
                return;

            float radius = GetRadius();
            bool show = Player.m_localPlayer.InPlaceMode()
                && m_nview.IsValid()
                && radius > 0;

            m_circleProjector.m_radius = radius;
            m_circleProjector.gameObject.SetActive(show);
        }

        public bool IsActive()
        {
            return m_nview.IsValid() && m_nview.GetZDO().GetBool(c_zdoIsActive, false);
        }

        /// <summary>
        /// This writes the ZDO without an ownership check; Interact and RPC_ToggleEnabled call it
        /// only on the owner. Only an off-to-on transition does more than store the flag.
        /// </summary>
        public void SetActive(bool active)
        {
            if (!m_nview.IsValid())
                return;

            bool previously = m_nview.GetZDO().GetBool(c_zdoIsActive, false);
            m_nview.GetZDO().Set(c_zdoIsActive, active);

            if (!active || previously) return;

            // We're going from disabled to enabled; reset the power unless we have a charged bonus
            if (!m_nview.GetZDO().GetBool("CytenixEverCharged", false) || !CytenixConfig.PersistChargeOnToggle())
            {
                m_nview.GetZDO().Set(c_zdoCytenixPower, 0f);
            }
            m_nview.GetZDO().Set("CytenixEverCharged", true);
            long now = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks;
            // Resetting the timestamp makes the next GetDeltaTime measure from the moment of
            // enabling.
            m_nview.GetZDO().Set("CytenixTime", now);
        }

        /// <summary>
        /// Returns the Skýla the player recently hovered, else <c>null</c>.
        /// </summary>
        internal static Cytenix GetRecentlyHovered(float maxAgeSeconds = 2.5f)
        {
            // Relies on GetHoverText refreshing the hover record each frame while the piece is
            // looked at. Unity's == also treats a destroyed instance as null here.
            if (s_lastHovered == null)
                return null;
            if (Time.time - s_lastHoveredTime > maxAgeSeconds)
                return null;
            return s_lastHovered;
        }

        /// <summary>
        /// The list is stored as a count under "permitted" plus indexed pu_id{i} and pu_name{i}
        /// entries. Entries with id 0 are skipped.
        /// </summary>
        private List<KeyValuePair<long, string>> GetPermittedPlayers()
        {
            List<KeyValuePair<long, string>> users = new List<KeyValuePair<long, string>>();
            if (!m_nview.IsValid())
                return users;
            int count = m_nview.GetZDO().GetInt("permitted", 0);
            for (int i = 0; i < count; ++i)
            {
                long id = m_nview.GetZDO().GetLong("pu_id" + i, 0);
                string name = m_nview.GetZDO().GetString("pu_name" + i, "");
                if (id != 0)
                {
                    users.Add(new KeyValuePair<long, string>(id, name));
                }
            }
            return users;
        }

        private void SetPermittedPlayers(List<KeyValuePair<long, string>> users)
        {
            if (!m_nview.IsValid())
                return;
            // Entries above the new count stay in the ZDO, but reads stop at the count, so they
            // are ignored.
            m_nview.GetZDO().Set("permitted", users.Count);
            for (int i = 0; i < users.Count; ++i)
            {
                m_nview.GetZDO().Set("pu_id" + i, users[i].Key);
                m_nview.GetZDO().Set("pu_name" + i, users[i].Value);
            }
        }

        /// <summary>
        /// The piece's creator is always permitted, without appearing in the list.
        /// </summary>
        private bool IsPermitted(long playerID)
        {
            if (m_piece.GetCreator() == playerID)
                return true;
            foreach (KeyValuePair<long, string> permitted in GetPermittedPlayers())
            {
                if (permitted.Key == playerID)
                    return true;
            }
            return false;
        }

        private void AddPermitted(long playerID, string playerName)
        {
            var users = GetPermittedPlayers();
            // Duplicate ids are ignored, so the list holds each player once.
            if (users.Exists(x => x.Key == playerID))
                return;
            users.Add(new KeyValuePair<long, string>(playerID, playerName));
            SetPermittedPlayers(users);
        }

        private void RemovePermitted(long playerID)
        {
            var users = GetPermittedPlayers();
            // Nothing is written when no entry matched.
            int removed = users.RemoveAll(x => x.Key == playerID);
            if (removed > 0)
            {
                SetPermittedPlayers(users);
            }
        }

        public string GetHoverName()
        {
            return c_cytenixShortName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            if (!m_nview || !m_nview.IsValid())
                return "";
            // Hovering records this piece and the time so GetRecentlyHovered can find it.
            s_lastHovered = this;
            s_lastHoveredTime = Time.time;
            string toggleAction = IsActive() ? "Deactivate" : "Activate";
            string statusText = "Power: Inactive";
            if (IsActive())
            {
                float power = Mathf.Clamp01(GetCytenixPower());
                // Remaining time is the missing fraction multiplied by the full charge time. For
                // example, power 0.25 with 3600 s gives 2700 s, shown as "45m 0s". Power 0.25 with
                // 7200 s gives 5400 s, shown as "1h 30m".
                float fullInSecsLeft = (1f - power) * CytenixConfig.PowerUpTimeSecs();

                TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, fullInSecsLeft));
                string fullIn = span.TotalHours >= 1d
                    ? $"{(int)span.TotalHours}h {span.Minutes}m"
                    : $"{span.Minutes}m {span.Seconds}s";

                statusText = $"Power: {power * 100:0}% (full in {fullIn})";
            }
            return $"Runic Skýla\n"
                + $"{statusText}\n"
                + $"[<color=yellow>E</color>] {toggleAction}\n"
                + $"[<color=yellow>Shift+E</color>] Configure\n"
                + $"[<color=yellow>Ctrl+E</color>] Vinir (nearest)";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key and non-player users are not handled. Every later branch returns
            // true so its message is shown.
            if (hold || user is not Player player)
                return false;
            var playerId = player.GetPlayerID();
            // The Ctrl check comes first, so Ctrl+Shift+E manages Vinir rather than opening
            // configuration.
            if (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true))
            {
                if (!IsOwner(playerId))
                {
                    user.Message(MessageHud.MessageType.Center, "Only the Skýla creator can manage Vinir.");
                    return true;
                }

                Player nearest = FindNearestOtherPlayer(player, maxDist: 12f);
                if (nearest == null)
                {
                    user.Message(MessageHud.MessageType.Center, "No nearby player to grant Vinir.");
                    return true;
                }

                // The message is decided from local state before the toggle is applied. The
                // creator is excluded because the toggle never changes the creator.
                bool wasPermitted = IsPermitted(nearest.GetPlayerID()) && !IsOwner(nearest.GetPlayerID());
                RequestTogglePermitted(nearest.GetPlayerID());
                user.Message(MessageHud.MessageType.Center,
                    wasPermitted ? nearest.GetPlayerName() + " is no longer Vinir." : nearest.GetPlayerName() + " is now Vinir.");
                return true;
            }

            if (alt || ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true))
            {
                if (!IsPermitted(playerId))
                {
                    user.Message(MessageHud.MessageType.Center, "You are not permitted.");
                    return true;
                }
                GUI.GUIManager.Show(player, this);
                return true;
            }

            if (!IsPermitted(playerId))
            {
                user.Message(MessageHud.MessageType.Center, "You are not permitted.");
                return true;
            }

            // Runic Skýla
            if (m_nview == null || !m_nview.IsValid())
                return false;
            // The owner toggles directly; other peers ask the owner, which re-checks permission in
            // RPC_ToggleEnabled.
            if (m_nview.IsOwner())
            {
                SetActive(!IsActive());
            }
            else
            {
                m_nview.InvokeRPC("ToggleEnabled");
            }
            return true;
        }

        /// <summary>
        /// Only players within maxDist count, because best starts at maxDist. On equal distance the
        /// later player in the list wins, because the comparison is &lt;=.
        /// </summary>
        private Player FindNearestOtherPlayer(Player self, float maxDist)
        {
            Player nearest = null;
            float best = maxDist;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == self)
                    continue;
                float d = Vector3.Distance(self.transform.position, p.transform.position);
                if (d <= best)
                {
                    nearest = p;
                    best = d;
                }
            }
            return nearest;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user is not Player player || item == null || item.m_shared?.m_name == null)
                return false;
            // Only items whose shared name appears in PerkConfig.s_chimeMap are accepted; anything
            // else falls through to other item handling.
            if (!PerkConfig.s_chimeMap.TryGetValue(item.m_shared.m_name, out ChimeType chime))
                return false;
            if (!m_nview || !m_nview.IsValid())
                return false;

            long playerId = player.GetPlayerID();
            if (!IsPermitted(playerId))
            {
                user.Message(MessageHud.MessageType.Center, "You are not permitted.");
                return true;
            }
            if (HasChime(chime))
            {
                user.Message(MessageHud.MessageType.Center, $"This Skýla already carries the {item.m_shared.m_name}.");
                return true;
            }
            // One item is consumed before the request is sent. On the remote path, the owner
            // applies the chime only if its own permission check passes.
            if (!player.GetInventory().RemoveOneItem(item))
                return true;

            RequestAddChime(playerId, chime);
            if (Assets.s_applyBlessingFXPrefab != null)
                Instantiate(Assets.s_applyBlessingFXPrefab, transform.position, transform.rotation);

            user.Message(MessageHud.MessageType.Center, $"The Skýla accepts the {item.m_shared.m_name}. Shift+E to enable it.");
            return true;
        }

        /// <summary>The Skýla's raw creator id (crafter). Returns 0 if the ZDO is invalid.</summary>
        public long GetOwner()
        {
            if (m_nview && m_nview.IsValid() && m_nview.GetZDO() != null)
                return m_nview.GetZDO().GetLong(c_zdoPieceCreator, 0L);
            return 0L;
        }

        /// <summary>
        /// An id of 0 never matches, so an unknown player or an invalid ZDO (GetOwner returning 0)
        /// grants nothing.
        /// </summary>
        private bool IsOwner(long playerId)
        {
            return playerId != 0 && GetOwner() == playerId;
        }

        /// <summary>True if the character is a player permitted on this Skýla.</summary>
        public bool IsPermitted(Character character, ActionType action)
        {
            if (character == null)
                return false;
            if (character is not Player player)
                return false;
            return IsPermitted(player.GetPlayerID());
        }

        /// <summary>
        /// Returns false for actions missing from the map or for keys never written.
        /// </summary>
        private bool IsActionPublic(ActionType action)
        {
            return m_nview && m_nview.IsValid()
                && m_nview.GetZDO() != null
                && s_zdoAccessMap.TryGetValue(action, out string key)
                && m_nview.GetZDO().GetBool(key, false);
        }

        internal bool GetPublicSetting(ActionType action)
        {
            return IsActionPublic(action);
        }

        internal void SetPublicSetting(ActionType action, bool value)
        {
            if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return;
            if (!s_zdoAccessMap.TryGetValue(action, out string key))
                return;

            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(key, value);
            }
            else
            {
                m_nview.InvokeRPC("SetPublicSetting", (int)action, value);
            }
        }

        internal PerkConfig.WeatherMode GetWeatherMode()
        {
            if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return PerkConfig.WeatherMode.WEATHER_NONE;
            // A stored int that is not a defined mode falls back to WEATHER_NONE.
            int raw = m_nview.GetZDO().GetInt(c_zdoWeatherMode, (int)PerkConfig.WeatherMode.WEATHER_NONE);
            if (!Enum.IsDefined(typeof(PerkConfig.WeatherMode), raw))
                return PerkConfig.WeatherMode.WEATHER_NONE;
            return (PerkConfig.WeatherMode)raw;
        }

        /// <summary>
        /// No chime check is made here; FindWeatherMode ignores modes whose chime the piece lacks.
        /// </summary>
        internal void SetWeatherMode(PerkConfig.WeatherMode mode)
        {
            if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return;
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set(c_zdoWeatherMode, (int)mode);
            }
            else
            {
                m_nview.InvokeRPC("SetWeatherMode", (int)mode);
            }
        }

        internal static bool IsWeatherChime(ChimeType chime)
        {
            return s_weatherChimeMap.ContainsKey(chime);
        }

        /// <summary>
        /// Utility bonuses (the seven "crafting" chimes) are mutually exclusive: only one is
        /// applied at a time per Skýla, picked by the player from the manage GUI.
        /// </summary>
        internal static bool IsUtilityChime(ChimeType chime)
        {
            switch (chime)
            {
                case ChimeType.CHIME_FARMING:
                case ChimeType.CHIME_COOKING:
                case ChimeType.CHIME_COMFORT:
                case ChimeType.CHIME_INDUSTRY:
                case ChimeType.CHIME_VIGOUR:
                case ChimeType.CHIME_WARMTH:
                case ChimeType.CHIME_EMBERS:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// -1 marks a selection the player cleared. -999 marks a key never written, which triggers
        /// the first-owned fallback.
        /// </summary>
        public const int ActiveUtilityNone = -1;
        private const int ActiveUtilityUnset = -999;

        /// <summary>
        /// Currently selected utility chime, or <c>null</c> when none is selected.
        /// Self-heals to the first owned utility for Skýlas predating this ZDO.
        /// </summary>
        internal ChimeType? GetActiveUtilityChime()
        {
            if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return null;
            // A stored chime that is no longer a utility chime the piece carries is reported as
            // null, but the stored value is left unchanged.
            int raw = m_nview.GetZDO().GetInt("ActiveUtilityChime", ActiveUtilityUnset);
            if (raw == ActiveUtilityNone)
                return null;
            if (raw != ActiveUtilityUnset)
            {
                ChimeType val = (ChimeType)raw;
                return (IsUtilityChime(val) && HasChime(val)) ? val : (ChimeType?)null;
            }
            ChimeType? initial = FindFirstOwnedUtility();
            // Only the owner persists the fallback; other peers return it without storing it.
            if (initial.HasValue && m_nview.IsOwner())
                SetActiveUtilityChime(initial);
            return initial;
        }

        /// <summary>
        /// Persists the selected utility chime. Null clears the selection; non-utility or
        /// un-owned values are silently rejected.
        /// </summary>
        internal void SetActiveUtilityChime(ChimeType? chime)
        {
            if (!m_nview || !m_nview.IsValid() || m_nview.GetZDO() == null)
                return;
            int val = chime.HasValue ? (int)chime.Value : ActiveUtilityNone;
            // Validation also runs on the owner in RPC_SetActiveUtilityChime, so a request built
            // from stale client state is dropped there.
            if (chime.HasValue && (!IsUtilityChime(chime.Value) || !HasChime(chime.Value)))
                return;
            if (m_nview.IsOwner())
            {
                m_nview.GetZDO().Set("ActiveUtilityChime", val);
            }
            else
            {
                m_nview.InvokeRPC("SetActiveUtilityChime", val);
            }
        }

        private ChimeType? FindFirstOwnedUtility()
        {
            // Preference order when the player hasn't explicitly picked one.
            foreach (ChimeType c in new ChimeType[]
            {
                ChimeType.CHIME_FARMING,
                ChimeType.CHIME_COOKING,
                ChimeType.CHIME_COMFORT,
                ChimeType.CHIME_INDUSTRY,
                ChimeType.CHIME_VIGOUR,
                ChimeType.CHIME_WARMTH,
                ChimeType.CHIME_EMBERS,
            })
            {
                if (HasChime(c))
                    return c;
            }
            return null;
        }

        /// <summary>
        /// True if the position is not covered by an active Skýla, the character is not a
        /// player, the action is public, or the player is permitted.
        /// </summary>
        public static bool CheckAccess(Character character, Vector3 position, ActionType action)
        {
            // Null characters and non-players are allowed. Only the strongest covering piece
            // decides, even where a weaker overlapping piece would grant access.
            if (character == null)
                return true;

            Cytenix cytenix = FindStrongestCytenix(position);
            if (cytenix == null)
                return true;

            if (character is not Player player)
                return true;
            return cytenix.IsActionPublic(action) || cytenix.IsPermitted(player.GetPlayerID());
        }

        /// <summary>
        /// Finds the most powerful active Skýla whose radius contains the position.
        /// </summary>
        private static Cytenix FindStrongestCytenix(Vector3 position)
        {
            // Requiring best == null in the comparison lets a freshly activated piece at power 0
            // still be found. Between equal powers, the first one met in HashSet order wins, and
            // that order is unspecified.
            Cytenix best = null;
            float bestPower = 0f;
            foreach (var cytenix in s_localCytenixList)
            {
                // Inactive or invalid pieces never cover anything, whatever their radius.
                if (cytenix == null || !cytenix.m_nview || !cytenix.m_nview.IsValid() || !cytenix.IsActive())
                    continue;
                float radius = cytenix.GetRadius();
                if (radius <= 0)
                    continue;
                if (Vector3.Distance(cytenix.transform.position, position) <= radius)
                {
                    float power = cytenix.GetCytenixPower();
                    if (best == null || power > bestPower)
                    {
                        best = cytenix;
                        bestPower = power;
                    }
                }
            }
            return best;
        }

        /// <summary>Returns the highest power (0..1) among active Skýlas covering the position.</summary>
        public static float FindMaxCytenixPower(Vector3 position)
        {
            Cytenix cytenix = FindStrongestCytenix(position);
            return cytenix != null ? Mathf.Clamp01(cytenix.GetCytenixPower()) : 0f;
        }

        public static bool CanUseWagon(Vagon wagon, Character character)
        {
            // A missing wagon is not restricted.
            if (wagon == null)
                return true;
            return CheckAccess(character, wagon.transform.position, ActionType.ACTION_USE_WAGON);
        }

        public static bool CanUseShip(Ship ship, Character character)
        {
            if (ship == null)
                return true;
            return CheckAccess(character, ship.transform.position, ActionType.ACTION_USE_SHIP);
        }

        /// <summary>Returns true if the strongest Skýla covering the position applies the specified chime.</summary>
        public static bool ChimeApplies(Vector3 position, ChimeType chime)
        {
            Cytenix cytenix = FindStrongestCytenix(position);
            if (cytenix == null || !cytenix.m_nview || !cytenix.m_nview.IsValid())
                return false;
            // A utility chime applies only if it is the selected one, not merely carried. Other
            // chimes need just their bit, for example CHIME_SNOW (11) tests 2048.
            if (IsUtilityChime(chime))
            {
                ChimeType? active = cytenix.GetActiveUtilityChime();
                return active.HasValue && active.Value == chime;
            }
            int bitmask = 1 << ((int)chime & 31);
            return (cytenix.m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0) & bitmask) != 0;
        }

        /// <summary>True if the strongest Skýla covering the position has weather protection enabled.</summary>
        public static bool CheckWeatherProtection(Vector3 position)
        {
            Cytenix cytenix = FindStrongestCytenix(position);
            // Reads the weather_protection flag directly, which Awake defaults to true.
            return cytenix != null && cytenix.m_nview && cytenix.m_nview.IsValid()
                && s_zdoAccessMap.TryGetValue(ActionType.PROTECTION_WEATHER, out string key)
                && cytenix.m_nview.GetZDO().GetBool(key, false);
        }

        /// <summary>
        /// Returns the weather mode (CLEAR/STORM/SNOW/...) overriding the global weather
        /// at this position, or WEATHER_NONE if the strongest Skýla covering it has no mode set.
        /// </summary>
        public static PerkConfig.WeatherMode FindWeatherMode(Vector3 position)
        {
            Cytenix cytenix = FindStrongestCytenix(position);
            if (cytenix == null || !cytenix.m_nview || !cytenix.m_nview.IsValid())
                return PerkConfig.WeatherMode.WEATHER_NONE;
            PerkConfig.WeatherMode mode = cytenix.GetWeatherMode();
            if (mode == PerkConfig.WeatherMode.WEATHER_NONE)
                return PerkConfig.WeatherMode.WEATHER_NONE;
            // Require the matching chime; if the Skýla doesn't carry it, no effect.
            foreach (var kvp in s_weatherChimeMap)
            {
                if (kvp.Value == mode && cytenix.HasChime(kvp.Key))
                    return mode;
            }
            return PerkConfig.WeatherMode.WEATHER_NONE;
        }

        public void Broadcast()
        {
        }

        internal void OnPlaced(long creatorId)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            // The creator id written here is what GetOwner and IsOwner read.
            m_nview.GetZDO().Set(c_zdoPieceCreator, creatorId);
            LocalManager.AddCytenix(m_nview.GetZDO());

            // CytenixRadiusInit makes the default radius apply once. An existing positive radius
            // is kept.
            if (m_nview.IsOwner() && !m_nview.GetZDO().GetBool("CytenixRadiusInit", false))
            {
                if (m_nview.GetZDO().GetFloat(c_zdoCytenixRadius, 0f) <= 0)
                {
                    float max = LocalManager.GetMaxRadiusForCytenix(this);
                    // For example, a LocalManager limit of 10 gives 10 instead of 15; a negative
                    // limit ends up at 0.
                    float radius = Mathf.Min(s_defaultCytenixRadius, max);
                    m_nview.GetZDO().Set(c_zdoCytenixRadius, Mathf.Max(0f, radius));
                }
                m_nview.GetZDO().Set("CytenixRadiusInit", true);
            }
        }

        internal void DropResources()
        {
            // Spawns one prefab for each chime bit set on the piece.
            foreach (KeyValuePair<ChimeType, GameObject> chime in PerkConfig.s_chimePrefabMap)
            {
                if (HasChime(chime.Key))
                    Instantiate(chime.Value, transform.position, Quaternion.identity);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZDOMan), "Load")]
        public class ZDOMan_Load_Patch
        {
            /// <summary>
            /// Runs ServerManager.Initialize after the world's ZDOs have been loaded.
            /// </summary>
            public static void Postfix(ZDOMan __instance)
            {
                ServerManager.Initialize();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Awake")]
        public class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Attaching the component to the registered prefab gives every spawned instance this
            /// behaviour. AddToHammer is still called when the prefab is missing and returns at
            /// once in that case.
            /// </summary>
            public static void Postfix(ZNetScene __instance)
            {
                GameObject prefab = __instance.GetPrefab(s_prefabName);
                if (prefab != null)
                {
                    s_cytenixPrefab = prefab;
                    if (prefab.GetComponent<Cytenix>() == null)
                    {
                        prefab.AddComponent<Cytenix>();
                    }
                }
                AddToHammer(s_cytenixPrefab);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
        public static class ZNetAwakePatch
        {
            /// <summary>
            /// Registers the manager RPCs each time a ZNet instance wakes, before any piece can use
            /// them.
            /// </summary>
            public static void Postfix(ZNet __instance)
            {
                ServerManager.RegisterRPC();
                LocalManager.RegisterRPC();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "Destroy")]
        private static class ZNetScene_Destroy_Patch
        {
            /// <summary>
            /// Removes the piece from LocalManager before the scene destroys it. Returning true
            /// lets the original Destroy run.
            /// </summary>
            private static bool Prefix(ZNetScene __instance, GameObject go)
            {
                Cytenix cytenix = go.GetComponent<Cytenix>();
                if (cytenix != null)
                {
                    LocalManager.RemoveCytenix(cytenix.m_nview.GetZDO());
                }
                return true;
            }
        }

        /// <summary>
        /// Append our build piece to the player's Hammer ("Build" tab).
        /// </summary>
        private static void AddToHammer(GameObject prefab)
        {
            // At ZNetScene Awake, ObjectDB may not exist yet; EnsureCytenixInHammer repeats the
            // attempt later.
            if (prefab == null || ObjectDB.instance == null)
                return;
            GameObject hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
            if (hammerPrefab == null)
                return;
            ItemDrop hammerDrop = hammerPrefab.GetComponent<ItemDrop>();
            if (hammerDrop == null || hammerDrop.m_itemData?.m_shared?.m_buildPieces == null)
                return;
            PieceTable table = hammerDrop.m_itemData.m_shared.m_buildPieces;
            if (table.m_pieces == null)
                table.m_pieces = new List<GameObject>();
            // The Contains check makes repeated calls add the piece only once.
            if (table.m_pieces.Contains(prefab))
                return; // already added
            table.m_pieces.Add(prefab);
        }

        internal static void EnsureCytenixInHammer()
        {
            // Looks the prefab up lazily if the Awake patch has not stored it yet.
            if (s_cytenixPrefab == null && ZNetScene.instance != null)
            {
                s_cytenixPrefab = ZNetScene.instance.GetPrefab(Cytenix.s_prefabName);
            }
            AddToHammer(s_cytenixPrefab);
            // Everything below only logs the piece's requirements; an exception here is logged and
            // does not undo the Hammer entry.
            try
            {
                if (s_cytenixPrefab == null)
                {
                    Debug.LogWarning($"[Cytenix] Could not find prefab '{s_prefabName}' to add to Hammer. The build piece will not show up.");
                    return;
                }
                Piece piece = s_cytenixPrefab.GetComponent<Piece>();
                if (piece?.m_resources == null)
                {
                    Debug.LogWarning($"[Cytenix] Prefab '{s_cytenixPrefab.name}' has no Piece requirements data.");
                    return;
                }
                List<string> lines = new();
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req?.m_resItem?.m_itemData?.m_shared != null)
                    {
                        lines.Add($"{req.m_resItem.m_itemData.m_shared.m_name} x{req.m_amount}");
                    }
                }
                Debug.Log($"[Cytenix] '{s_cytenixPrefab.name}' added to Hammer. Requirements: {string.Join(", ", lines)}");
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Cytenix] Failed to print Cytenix recipe: {ex}");
            }
        }

        private void RPC_ToggleEnabled(long sender)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            // The permission check uses the player id that CytenixNet.ResolvePlayerId returns for
            // the sending peer.
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            // Route through SetActive() so the activation-snapshot bookkeeping
            // (CytenixEverCharged / CytenixTime) is updated as on the non-network path.
            SetActive(!IsActive());
        }

        private void RPC_TogglePermitted(long sender, long targetPlayerId)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            // Only the piece's creator may change the Vinir list.
            if (!IsOwner(senderId))
                return;
            if (targetPlayerId == 0)
                return;
            // A permitted non-creator is removed and a non-permitted player is added. The creator
            // is left unchanged.
            if (IsPermitted(targetPlayerId) && !IsOwner(targetPlayerId))
            {
                RemovePermitted(targetPlayerId);
            }
            else if (!IsPermitted(targetPlayerId))
            {
                // "Player" is stored as the name when the target is not loaded on the owner.
                string name = "Player";
                Player p = Player.GetPlayer(targetPlayerId);
                if (p != null) name = p.GetPlayerName();
                AddPermitted(targetPlayerId, name);
            }
        }

        private void RPC_AddChime(long sender, int chimeType)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            AddChimeLocal((ChimeType)chimeType);
        }

        private void RPC_SetRadius(long sender, float radius)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            SetRadiusLocal(ClampRadius(radius));
        }

        private void RPC_SetPublicSetting(long sender, int action, bool value)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            // The action is validated twice: it must be a defined enum value and it must have an
            // access key.
            if (!Enum.IsDefined(typeof(ActionType), action))
                return;
            if (!s_zdoAccessMap.TryGetValue((ActionType)action, out string key))
                return;
            m_nview.GetZDO().Set(key, value);
        }

        private void RPC_SetWeatherMode(long sender, int mode)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            if (!Enum.IsDefined(typeof(PerkConfig.WeatherMode), mode))
                return;
            m_nview.GetZDO().Set(c_zdoWeatherMode, mode);
        }

        private void RPC_SetActiveUtilityChime(long sender, int value)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            var senderId = CytenixNet.ResolvePlayerId(sender);
            if (!IsPermitted(senderId))
                return;
            // -1 clears the selection without the utility and ownership checks.
            if (value == ActiveUtilityNone)
            {
                m_nview.GetZDO().Set("ActiveUtilityChime", ActiveUtilityNone);
                return;
            }
            ChimeType c = (ChimeType)value;
            if (!IsUtilityChime(c) || !HasChime(c))
                return;
            m_nview.GetZDO().Set("ActiveUtilityChime", value);
        }

        internal bool HasChime(ChimeType chime)
        {
            if (!m_nview || !m_nview.IsValid())
                return false;
            int mask = m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            // For example, CHIME_ASHRAIN (14) maps to bit 16384, and a mask of 16385 carries it.
            int bitmask = 1 << ((int)chime & 31);
            return (mask & bitmask) != 0;
        }

        internal void AddChimeLocal(ChimeType chime)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            int mask = m_nview.GetZDO().GetInt(c_zdoChimeBitvector, 0);
            int bitmask = 1 << ((int)chime & 31);
            // Setting a bit with OR makes adding an already carried chime leave the mask
            // unchanged.
            mask |= bitmask;
            m_nview.GetZDO().Set(c_zdoChimeBitvector, mask);
        }

        internal void RequestAddChime(long playerId, ChimeType chime)
        {
            if (!m_nview || !m_nview.IsValid())
                return;
            if (m_nview.IsOwner())
            {
                // On the owner path the permission check happens here; on the other path
                // RPC_AddChime repeats it on the owner.
                if (!IsPermitted(playerId))
                    return;
                AddChimeLocal(chime);
            }
            else
            {
                m_nview.InvokeRPC("AddChime", (int)chime);
            }
        }

        internal void RequestTogglePermitted(long targetPlayerId)
        {
            if (!m_nview || !m_nview.IsValid() || targetPlayerId == 0)
                return;
            // Only the local creator may send; other peers stop before any RPC.
            var senderId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
            if (!IsOwner(senderId))
                return;
            if (m_nview.IsOwner())
            {
                // We own the ZDO — apply locally without RPC routing.
                RPC_TogglePermitted(ZNet.GetUID(), targetPlayerId);
            }
            else
            {
                m_nview.InvokeRPC("TogglePermitted", targetPlayerId);
            }
        }

        private void RPC_RequestSetup(long sender, long playerId)
        {
            // The GUI reads our ZDO-backed state directly, so all we need to confirm
            // that the RPC plumbing works is a non-null response.
            if (!m_nview || !m_nview.IsValid())
                return;
            // Replies only to the peer that asked.
            m_nview.InvokeRPC(sender, "RequestSetupResponse", true);
        }

        private void RPC_RequestSetupResponse(long sender, bool ok)
        {
            // No-op.
        }
    }
}
