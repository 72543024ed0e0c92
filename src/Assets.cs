/*
 * Loads the embedded asset bundle and registers its prefabs and recipes into the game's ObjectDB
 * and ZNetScene. It then makes sure the Balmy and utility chimes exist, cloning them from a
 * registered chime when the bundle lacks them. Harmony patches drive the flow. The ZNetScene.Awake
 * prefix loads assets and adds networked prefabs, and its postfix caches the effect prefabs.
 * ObjectDB.Awake and CopyOtherDB each rerun the registration. Matching fills PerkConfig.s_chimeMap
 * (display name to type) and s_chimePrefabMap (type to prefab), and the synthesis steps take
 * donors from the latter, so the bundle pass must run first.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;
using System.Reflection;
using HarmonyLib;
using GalveNor.GUI;
using static GalveNor.Cytenix;

namespace GalveNor
{
  public class Assets
  {
    /// <summary>
    /// Resolved by name in the ZNetScene.Awake postfix; null until then, or when the scene has no
    /// prefab of that name.
    /// </summary>
    public static GameObject s_applyBlessingFXPrefab;
    public static GameObject s_activateFXPrefab;
    public static GameObject s_deactivateFXPrefab;

    /// <summary>
    /// Set only after a bundle loads, so a call that finds no bundle leaves it false and a later
    /// call tries again.
    /// </summary>
    private static bool assetsLoaded = false;
    public static string s_resourceName = "cytenix";
    /// <summary>
    /// Filled by LoadAssets and null before that; the ZNetScene prefix and RegisterIntoObjectDB
    /// both iterate it.
    /// </summary>
    public static GameObject[] s_prefabs = null;
    public static Recipe[] s_recipes = null;

    private static string s_applyBlessingFX = "vfx_cytenix_applyblessing";
    private static string s_activateFX = "sfx_cytenix_activate";
    private static string s_deactivateFX = "sfx_cytenix_deactivate";

    private static GameObject s_balmyPrefab;
    private static Transform s_prefabHolder;

    /// <summary>
    /// The three utility chimes. EnsureAddedUtilityChimes finds each one by PrefabName in the
    /// ObjectDB or clones it, and DisplayName becomes both the item's m_name and its s_chimeMap
    /// key.
    /// </summary>
    private static readonly AddedChime[] s_addedChimes = new AddedChime[]
    {
      new AddedChime { Chime = ChimeType.CHIME_VIGOUR, PrefabName = "Cytenix_Chime_Vigour", DisplayName = "Chime of Vigour", Description = "Eikthyr's restlessness, bound in bronze. Applied to a Skýla, everything done in range costs less stamina." },
      new AddedChime { Chime = ChimeType.CHIME_WARMTH, PrefabName = "Cytenix_Chime_Warmth", DisplayName = "Chime of Warmth", Description = "Struck from Moder's own heat. Applied to a Skýla, cold and freezing cannot take hold in range." },
      new AddedChime { Chime = ChimeType.CHIME_EMBERS, PrefabName = "Cytenix_Chime_Embers", DisplayName = "Chime of Embers", Description = "An ember of the Ashlands that will not die. Applied to a Skýla, fires in range never burn through their fuel." }
    };
    /// <summary>
    /// Per-type cache of utility chime prefabs, so a later ObjectDB pass reuses a clone made
    /// earlier instead of cloning again.
    /// </summary>
    private static readonly Dictionary<ChimeType, GameObject> s_addedPrefabs = new Dictionary<ChimeType, GameObject>();

    private sealed class AddedChime
    {
      public ChimeType Chime;
      public string PrefabName;
      public string DisplayName;
      public string Description;
    }

    private static AssetBundle GetAssetBundleFromResources(string filename)
    {
      Assembly execAssembly = Assembly.GetExecutingAssembly();
      // Single throws when no manifest resource name, or more than one, ends with the filename, so
      // the bundle name must match exactly one embedded resource.
      string resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
      return AssetBundle.LoadFromStream(execAssembly.GetManifestResourceStream(resourceName));
    }

    /// <summary>
    /// Loads every GameObject and Recipe from the bundle into the static arrays. It unloads the
    /// bundle with false so the loaded objects stay usable, then initializes the GUI.
    /// </summary>
    public static void LoadAssets()
    {
      if (assetsLoaded)
        return;

      AssetBundle assets = GetAssetBundleFromResources(s_resourceName);
      if(assets == null)
      {
        UnityEngine.Debug.Log($"Failed to load AssetBundle {s_resourceName}");
        return;
      }

        s_prefabs = assets.LoadAllAssets<GameObject>();
        s_recipes = assets.LoadAllAssets<Recipe>();

        UnityEngine.Debug.Log($"Loaded {s_prefabs.Length} prefabs and {s_recipes.Length} recipes from assetBundle {s_resourceName}");
        assets.Unload(false);

        CytenixGUI.Init();

        assetsLoaded = true;
    }

    /// <summary>
    /// Repeat calls on the same database add no duplicate items or recipes, because each add is
    /// guarded by Contains and the hash and map writes overwrite by key.
    /// </summary>
    public static void RegisterIntoObjectDB(ObjectDB db)
    {
      if (db == null)
        return;

      // Loads the bundle if no earlier call has; when loading finds no bundle, s_prefabs stays
      // null and the method stops below.
      LoadAssets();

      if (s_prefabs == null)
        return;

      // ObjectDB.GetItemPrefab(string) resolves via a private `m_itemByHash` dictionary keyed by
      // hash of each item's name — NOT by m_name (which is the display name, "Chime of Farming").
      // We populate m_itemByHash ourselves so our chimes can be found there.
      Dictionary<int, GameObject> itemByHash = GetItemByHash(db);

      int registeredChimes = 0;
      foreach (GameObject prefab in s_prefabs)
      {
        if (prefab == null)
          continue;

        // Only prefabs with an ItemDrop are added to m_items; the Skýla and any other prefab
        // without one is skipped.
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop == null)
          continue;

        // The Contains check keeps repeated passes, such as Awake followed by CopyOtherDB, from
        // listing the same prefab twice.
        if (!db.m_items.Contains(prefab))
          db.m_items.Add(prefab);

        // Also index under GetStableHashCode(prefab.name) = GetPrefabName(name), which is what
        // GetItemPrefab(hash) and GetItemPrefab(string) look up.
        int nameHash = prefab.name.GetStableHashCode();
        itemByHash[nameHash] = prefab;

        bool isChime = false;
        // Only a default for the out variable; matched is read only once isChime is true.
        ChimeType matched = ChimeType.CHIME_FARMING;
        string shared = drop.m_itemData?.m_shared?.m_name;

        // Primary: match by shared m_name (e.g. "Chime of Farming").
        if (!string.IsNullOrEmpty(shared) && PerkConfig.s_chimeMap.TryGetValue(shared, out matched))
        {
          isChime = true;
        }
        // Fallback: match by prefab name substring (covers cases where shared m_name differs).
        // We also backfill s_chimeMap so future lookups by shared name succeed.
        else if (TryMatchChimeByPrefabName(prefab.name, out matched))
        {
          isChime = true;
          if (!string.IsNullOrEmpty(shared) && !PerkConfig.s_chimeMap.ContainsKey(shared))
            PerkConfig.s_chimeMap[shared] = matched;
        }

        if (isChime)
        {
          // Adds the Chime audio component (a no-op if one is already present), so every spawned
          // copy joins the synchronised set.
          Chime.AddChime(prefab);

          // Later prefabs for the same type overwrite earlier entries, so the last matching prefab
          // in bundle order wins.
          PerkConfig.s_chimePrefabMap[matched] = prefab;
          registeredChimes++;
          UnityEngine.Debug.Log($"[Cytenix] Registered Chime item '{prefab.name}' shared='{shared}' -> {matched}");
        }
        else if (drop != null)
        {
          UnityEngine.Debug.Log($"[Cytenix] Prefab '{prefab.name}' has ItemDrop shared='{shared}' but did not match a Chime.");
        }
      }

      // These run after the loop because both take donor prefabs from s_chimePrefabMap, which the
      // loop has just filled.
      EnsureBalmyChime(db, itemByHash);
      EnsureAddedUtilityChimes(db, itemByHash);

      if (s_recipes != null)
        foreach (Recipe recipe in s_recipes)
          if (recipe != null && !db.m_recipes.Contains(recipe))
            db.m_recipes.Add(recipe);

      // Flush so downstream lookups see our additions.
      MethodInfo updateMethod = AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters");
      // Resolved by reflection; when ObjectDB declares no such method, the null-conditional skips
      // the call.
      updateMethod?.Invoke(db, null);

      Cytenix.EnsureCytenixInHammer();
      UnityEngine.Debug.Log($"[Cytenix] ObjectDB register done — {PerkConfig.s_chimePrefabMap.Count} Chime prefab(s) in map (pass registered {registeredChimes}).");
    }

    /// <summary>
    /// Makes sure a Balmy chime backs CHIME_CLEAR, in three tiers: an item already in this
    /// ObjectDB; else the cached or mapped prefab named Cytenix_Chime_Balmy; else a renamed,
    /// re-described clone of a donor chime.
    /// </summary>
    private static void EnsureBalmyChime(ObjectDB db, Dictionary<int, GameObject> itemByHash)
    {
      if (db == null)
        return;

      // Prefer a Balmy prefab already in the ObjectDB; otherwise reuse or synthesize one.
      GameObject balmy = db.GetItemPrefab("Cytenix_Chime_Balmy");
      // A prefab found in the database is only mapped. This tier returns before the network and
      // hash registration at the end.
      if (balmy != null)
      {
        s_balmyPrefab = balmy;
        PerkConfig.s_chimePrefabMap[ChimeType.CHIME_CLEAR] = balmy;
        PerkConfig.s_chimeMap["Balmy Chime"] = ChimeType.CHIME_CLEAR;
        return;
      }

      // Recovers a Balmy prefab mapped by an earlier pass when the static field is empty. It
      // checks the exact name so that another prefab mapped to CHIME_CLEAR is not adopted.
      if (s_balmyPrefab == null
          && PerkConfig.s_chimePrefabMap.TryGetValue(ChimeType.CHIME_CLEAR, out GameObject existingClear)
          && existingClear != null
          && existingClear.name == "Cytenix_Chime_Balmy")
      {
        s_balmyPrefab = existingClear;
      }

      if (s_balmyPrefab == null)
      {
        // Synthesize from Snow chime if available, else from the first registered chime
        GameObject donor = null;
        // Snow is the preferred donor; failing that, the first entry enumerated from the map is
        // taken, whatever its type.
        if (!PerkConfig.s_chimePrefabMap.TryGetValue(ChimeType.CHIME_SNOW, out donor) || donor == null)
        {
          foreach (KeyValuePair<ChimeType, GameObject> pair in PerkConfig.s_chimePrefabMap)
          {
            donor = pair.Value;
            break;
          }
        }

        // With an empty prefab map nothing can be cloned, so CHIME_CLEAR stays unmapped for this
        // pass.
        if (donor == null)
        {
          UnityEngine.Debug.LogError("[Cytenix] Cannot synthesize Balmy Chime — no donor chime prefab.");
          return;
        }

        // The clone sits under an inactive holder that survives scene loads, so no Awake runs on
        // it while the items spawned from it come out active.
        GameObject clone = UnityEngine.Object.Instantiate(donor, PrefabHolder());
        clone.name = "Cytenix_Chime_Balmy";
        // HideAndDontSave keeps the clone out of the hierarchy and out of saved scenes.
        clone.hideFlags = HideFlags.HideAndDontSave;

        ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
        if (cloneDrop == null || cloneDrop.m_itemData?.m_shared == null)
        {
          UnityEngine.Debug.LogError("[Cytenix] Balmy Chime clone has no ItemDrop/shared data.");
          // Destroy is deferred to the end of the frame, but the method returns at once, so
          // s_balmyPrefab stays null and the next pass tries again.
          UnityEngine.Object.Destroy(clone);
          return;
        }

        cloneDrop.m_itemData.m_shared.m_name = "Balmy Chime";
        cloneDrop.m_itemData.m_shared.m_description = "A soft meadow chime. Applied to a Skýla, it clears the weather in range.";
        // Points the item data's drop prefab at the clone rather than at the donor it was copied
        // from.
        cloneDrop.m_itemData.m_dropPrefab = clone;

        // This does nothing when the clone already carries a Chime component copied from the
        // donor.
        Chime.AddChime(clone);

        s_balmyPrefab = clone;
        UnityEngine.Debug.Log($"[Cytenix] Synthesized missing Balmy Chime from '{donor.name}'.");
      }

      // The shared tail for the second and third tiers: the prefab goes into this database's
      // items, the network prefab table and the hash index.
      if (!db.m_items.Contains(s_balmyPrefab))
        db.m_items.Add(s_balmyPrefab);
      AddToZNetScene(s_balmyPrefab);

      if (itemByHash != null)
        itemByHash[s_balmyPrefab.name.GetStableHashCode()] = s_balmyPrefab;

      PerkConfig.s_chimePrefabMap[ChimeType.CHIME_CLEAR] = s_balmyPrefab;
      PerkConfig.s_chimeMap["Balmy Chime"] = ChimeType.CHIME_CLEAR;
      UnityEngine.Debug.Log("[Cytenix] Balmy Chime registered into ObjectDB.");
    }

    /// <summary>
    /// For each spec, an item already in the database comes first, then the cached prefab from an
    /// earlier pass, then a fresh clone. A spec whose clone fails is skipped and the others still
    /// run.
    /// </summary>
    private static void EnsureAddedUtilityChimes(ObjectDB db, Dictionary<int, GameObject> itemByHash)
    {
      if (db == null)
        return;

      foreach (AddedChime spec in s_addedChimes)
      {
        GameObject prefab = db.GetItemPrefab(spec.PrefabName);
        if (prefab != null)
        {
          // Caching here lets a later pass on an ObjectDB that lacks this prefab reuse it rather
          // than clone again.
          s_addedPrefabs[spec.Chime] = prefab;
        }
        else if (!s_addedPrefabs.TryGetValue(spec.Chime, out prefab) || prefab == null)
        {
          prefab = SynthesizeChime(spec);
          if (prefab == null)
            continue;
          s_addedPrefabs[spec.Chime] = prefab;
        }

        if (!db.m_items.Contains(prefab))
          db.m_items.Add(prefab);
        AddToZNetScene(prefab);
        if (itemByHash != null)
          itemByHash[prefab.name.GetStableHashCode()] = prefab;

        PerkConfig.s_chimePrefabMap[spec.Chime] = prefab;
        // The clone's m_name is set to DisplayName, so mapping it lets lookups by shared name find
        // the type.
        PerkConfig.s_chimeMap[spec.DisplayName] = spec.Chime;
      }
    }

    // Clone one of the existing lore chimes into a new carry-able item for a utility type.
    private static GameObject SynthesizeChime(AddedChime spec)
    {
      GameObject donor = null;
      // Donor preference runs through these four types in order, and the first one mapped to a
      // non-null prefab ends the loop.
      foreach (ChimeType candidate in new ChimeType[]
      {
        ChimeType.CHIME_INDUSTRY, ChimeType.CHIME_COMFORT, ChimeType.CHIME_FARMING, ChimeType.CHIME_COOKING
      })
      {
        if (PerkConfig.s_chimePrefabMap.TryGetValue(candidate, out donor) && donor != null)
          break;
        donor = null;
      }
      // With none of the four mapped, the first entry enumerated is used, whatever its type.
      if (donor == null)
      {
        foreach (KeyValuePair<ChimeType, GameObject> pair in PerkConfig.s_chimePrefabMap)
        {
          donor = pair.Value;
          break;
        }
      }
      if (donor == null)
      {
        UnityEngine.Debug.LogError($"[Cytenix] Cannot synthesize {spec.DisplayName} — no donor chime prefab.");
        return null;
      }

      // Same steps as the Balmy clone. The prefab name is set from the spec so that name-hash
      // lookups in ObjectDB and ZNetScene resolve to this clone.
      GameObject clone = UnityEngine.Object.Instantiate(donor, PrefabHolder());
      clone.name = spec.PrefabName;
      clone.hideFlags = HideFlags.HideAndDontSave;

      ItemDrop cloneDrop = clone.GetComponent<ItemDrop>();
      if (cloneDrop == null || cloneDrop.m_itemData?.m_shared == null)
      {
        UnityEngine.Debug.LogError($"[Cytenix] {spec.DisplayName} clone has no ItemDrop/shared data.");
        UnityEngine.Object.Destroy(clone);
        return null;
      }

      cloneDrop.m_itemData.m_shared.m_name = spec.DisplayName;
      cloneDrop.m_itemData.m_shared.m_description = spec.Description;
      cloneDrop.m_itemData.m_dropPrefab = clone;

      Chime.AddChime(clone);
      UnityEngine.Debug.Log($"[Cytenix] Synthesized {spec.DisplayName} from '{donor.name}'.");
      return clone;
    }

    /// <summary>
    /// Reruns only the Balmy and utility chime steps on the live ObjectDB, without reloading the
    /// bundle or rescanning its prefabs, then refreshes its registers.
    /// </summary>
    public static void EnsureBalmyInCurrentObjectDB()
    {
      ObjectDB db = ObjectDB.instance;
      if (db == null)
        return;
      Dictionary<int, GameObject> itemByHash = GetItemByHash(db);
      EnsureBalmyChime(db, itemByHash);
      EnsureAddedUtilityChimes(db, itemByHash);
      MethodInfo updateMethod = AccessTools.DeclaredMethod(typeof(ObjectDB), "UpdateRegisters");
      updateMethod?.Invoke(db, null);
    }

    // The synthesized chimes are network prefabs too, so their dropped and saved items resolve by
    // name; the scene is awake by the time an ObjectDB pass clones them.
    private static void AddToZNetScene(GameObject prefab)
    {
      // With no scene yet, the prefab is only in the ObjectDB. Each later Ensure pass calls this
      // again, so a pass made once the scene exists adds it then.
      ZNetScene scene = ZNetScene.instance;
      if (scene == null)
        return;
      if (!scene.m_prefabs.Contains(prefab))
        scene.m_prefabs.Add(prefab);
      // The private name-hash index is written as well as the public list; if the field cannot be
      // found, only the list is updated.
      FieldInfo field = typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.NonPublic | BindingFlags.Instance);
      if (field != null)
        ((Dictionary<int, GameObject>) field.GetValue(scene))[prefab.name.GetStableHashCode()] = prefab;
    }

    // Inactive parent of the synthesized chime prefabs, kept across scene loads.
    private static Transform PrefabHolder()
    {
      // Created lazily. Unity's null check also recreates the holder if its GameObject was
      // destroyed.
      if (s_prefabHolder == null)
      {
        s_prefabHolder = new GameObject("Cytenix_Prefabs").transform;
        s_prefabHolder.gameObject.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_prefabHolder.gameObject);
      }
      return s_prefabHolder;
    }

    /// <summary>
    /// Lowercased substring checks tried in order, so narrower words come first. For example,
    /// 'Cytenix_Chime_Snowstorm' lowercases to contain 'snowstorm' and maps to CHIME_SNOWSTORM,
    /// never CHIME_SNOW. Likewise 'tempest' or 'mistland' are checked before 'storm'.
    /// </summary>
    private static bool TryMatchChimeByPrefabName(string prefabName, out ChimeType chime)
    {
      // CHIME_FARMING is only the out default; callers read the result only when true is returned.
      chime = ChimeType.CHIME_FARMING;
      if (string.IsNullOrEmpty(prefabName))
        return false;

      string prefab = prefabName.ToLowerInvariant();
      if (prefab.Contains("fertility") || prefab.Contains("farming"))
      {
        chime = ChimeType.CHIME_FARMING;
        return true;
      }
      if (prefab.Contains("hearth") || prefab.Contains("cooking"))
      {
        chime = ChimeType.CHIME_COOKING;
        return true;
      }
      if (prefab.Contains("comfort"))
      {
        chime = ChimeType.CHIME_COMFORT;
        return true;
      }
      if (prefab.Contains("industry"))
      {
        chime = ChimeType.CHIME_INDUSTRY;
        return true;
      }
      if (prefab.Contains("blizzard") || prefab.Contains("snowstorm"))
      {
        chime = ChimeType.CHIME_SNOWSTORM;
        return true;
      }
      if (prefab.Contains("snow"))
      {
        chime = ChimeType.CHIME_SNOW;
        return true;
      }
      if (prefab.Contains("ash"))
      {
        chime = ChimeType.CHIME_ASHRAIN;
        return true;
      }
      if (prefab.Contains("tempest") || prefab.Contains("mistland"))
      {
        chime = ChimeType.CHIME_MISTLANDS_STORM;
        return true;
      }
      if (prefab.Contains("storm") || prefab.Contains("thunder"))
      {
        chime = ChimeType.CHIME_STORM;
        return true;
      }
      if (prefab.Contains("balmy") || prefab.Contains("clear"))
      {
        chime = ChimeType.CHIME_CLEAR;
        return true;
      }

      return false;
    }

    private static Dictionary<int, GameObject> GetItemByHash(ObjectDB objDB)
    {
      // Returns ObjectDB's live private index, so callers write straight into it. If the field is
      // missing, a new empty dictionary comes back and writes to it leave the database unchanged.
      FieldInfo field = typeof(ObjectDB).GetField("m_itemByHash", BindingFlags.NonPublic | BindingFlags.Instance);
      if (field == null)
        return new Dictionary<int, GameObject>();
      return (Dictionary<int, GameObject>) field.GetValue(objDB);
    }

    /// <summary>
    /// Registration runs after Awake and again after CopyOtherDB, so a database that copies another
    /// also gets the chimes.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    public class ObjectDB_Awake_Patch
    {
      public static void Postfix(ObjectDB __instance)
      {
        RegisterIntoObjectDB(__instance);
      }
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    public class ObjectDB_CopyOtherDB_Patch
    {
      public static void Postfix(ObjectDB __instance)
      {
        RegisterIntoObjectDB(__instance);
      }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    public class ZNetScene_Awake_Patch
    {
      /// <summary>
      /// Runs before the game's Awake and returns true so the original still runs. Only bundle
      /// prefabs carrying a ZNetView are added to the scene's prefab list.
      /// </summary>
      public static bool Prefix(ZNetScene __instance)
      {
        LoadAssets();

        foreach (GameObject prefab in s_prefabs)
        {
          if(prefab.GetComponent<ZNetView>() != null)
            __instance.m_prefabs.Add(prefab);
        }

        return true;
      }

      public static void Postfix(ZNetScene __instance)
      {
        // After the game's Awake has run, the effect prefabs are resolved by name.
        s_applyBlessingFXPrefab = __instance.GetPrefab(s_applyBlessingFX);
        s_activateFXPrefab = __instance.GetPrefab(s_activateFX);
        s_deactivateFXPrefab = __instance.GetPrefab(s_deactivateFX);
      }
    }
  }
}
