// Stand-in for the game's own classes (global namespace): the members the plug-in's patches and
// tracker read. Every method a patch targets keeps the patch's parameter names, is never inlined
// (so Harmony's patch runs), and does the plain effect the patch measures. RunManager also lets a
// client's game follow the host's level changes over Photon, as the game's networking would.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public enum LevelKind
{
    MainMenu,
    Lobby,
    Level,
    Shop,
}

public static class SemiFunc
{
    /// <summary>The language the game's settings name.</summary>
    public static string localeCode = "en-US";

    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == LevelKind.Level;
    public static bool MenuLevel() => RunManager.instance != null && RunManager.instance.levelCurrent == LevelKind.MainMenu;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;
    public static string LocaleGetCode() => localeCode;
}

public class RunManager : MonoBehaviour
{
    /// <summary>The event by which the master client's level changes reach the other players.</summary>
    public const byte LevelEvent = 199;

    public static RunManager instance;
    public bool restarting;
    public LevelKind levelCurrent;

    void Awake()
    {
        instance = this;
        gameObject.AddComponent<RoundDirector>();
        PhotonNetwork.NetworkingClient.EventReceived += e =>
        {
            if (e.Code == LevelEvent)
            {
                SetLevel((LevelKind)(int)e.CustomData);
            }
        };
        // A player whose host left goes back to the main menu.
        PhotonNetwork.LeftRoom += () => SetLevel(LevelKind.MainMenu);
        SetLevel(LevelKind.MainMenu);
    }

    /// <summary>A level moves on to the shop, or to the lobby when failed; the shop and the menu lead to the lobby, the lobby to a level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        var next = levelCurrent;
        if (!restarting)
        {
            next = levelCurrent == LevelKind.Level ? (_levelFailed ? LevelKind.Lobby : LevelKind.Shop)
                : levelCurrent == LevelKind.Lobby ? LevelKind.Level : LevelKind.Lobby;
        }

        restarting = false;
        SetLevel(next);
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
        {
            PhotonNetwork.RaiseEvent(LevelEvent, (int)next, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }
    }

    /// <summary>Leaves the running game for the main menu, and the room with it.</summary>
    public void LeaveToMainMenu()
    {
        PhotonNetwork.LeaveRoom();
        SetLevel(LevelKind.MainMenu);
    }

    /// <summary>Loads a level: a new generator, and a round director with an empty haul.</summary>
    public void SetLevel(LevelKind kind)
    {
        levelCurrent = kind;
        if (LevelGenerator.Instance != null)
        {
            Destroy(LevelGenerator.Instance.gameObject);
        }

        new GameObject("Level Generator").AddComponent<LevelGenerator>();
        RoundDirector.instance.haulGoalMax = 0;
        RoundDirector.instance.dollarHaulList.Clear();
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    void Awake()
    {
        Instance = this;
        Generated = true;
    }
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoalMax;
    public List<GameObject> dollarHaulList = new List<GameObject>();

    void Awake() => instance = this;
}

public class ValuableObject : MonoBehaviour
{
    /// <summary>What the game would roll for this valuable.</summary>
    public float valuePreset;
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public int dollarValueOverride;
    public bool dollarValueSet;
    public bool discovered;

    void Start() => DollarValueSetLogic();

    /// <summary>Sets the value once; an override (a bonus item) wins over the preset. The haul goal grows by it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetLogic()
    {
        if (dollarValueSet)
        {
            return;
        }

        dollarValueOriginal = dollarValueOverride != 0 ? dollarValueOverride : valuePreset;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
        RoundDirector.instance.haulGoalMax += (int)dollarValueOriginal;
    }

    /// <summary>The networked write of a new value; the haul goal follows it both ways.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DollarValueSetRPC(float value)
    {
        RoundDirector.instance.haulGoalMax += (int)(value - dollarValueOriginal);
        dollarValueOriginal = value;
        dollarValueCurrent = value;
        dollarValueSet = true;
    }
}

public class EnemyValuable : MonoBehaviour
{
}

public class Enemy : MonoBehaviour
{
}

public class EnemyParent : MonoBehaviour
{
}

public class ValuableCubeOfKnowledge : MonoBehaviour
{
    public ValuableObject valuableObject;

    /// <summary>Rewrites the value; the game's haul goal takes only an increase.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalBurstApply(float value)
    {
        RoundDirector.instance.haulGoalMax += (int)Mathf.Max(0f, value - valuableObject.dollarValueOriginal);
        valuableObject.dollarValueOriginal = value;
        valuableObject.dollarValueCurrent = value;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
    public string playerName;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public int health = 100;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, int enemyIndex) => health -= damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, int enemyIndex) => health -= damage;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PlayerAvatar lastPlayerGrabbing;
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player)
    {
        if (!playerGrabbing.Contains(player))
        {
            playerGrabbing.Add(player);
        }
    }

    /// <summary>A grab by another player, sent with the view id of that player's grabber.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        if (view != null)
        {
            GrabStarted(view.GetComponent<PhysGrabber>());
        }
    }

    public void GrabEnded(PhysGrabber player)
    {
        playerGrabbing.Remove(player);
        lastPlayerGrabbing = player.playerAvatar;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool destroyDisable;
    public ValuableObject valuableObject => GetComponent<ValuableObject>();
    public PhysGrabObject physGrabObject => GetComponent<PhysGrabObject>();
    public bool isValuable => valuableObject != null;

    /// <summary>A hit that breaks off value; a valuable with nothing left is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, bool _loseValue)
    {
        if (!_loseValue || valuableObject == null)
        {
            return;
        }

        valuableObject.dollarValueCurrent -= valueLost;
        if (valuableObject.dollarValueCurrent <= 0f)
        {
            DestroyObject(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool forced = true)
    {
        if (destroyDisable && !forced)
        {
            return;
        }

        physGrabObject.dead = true;
        Destroy(gameObject);
    }

    /// <summary>The engine's contact message; the game reacts to the contact elsewhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionStay(Collision collision)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HealLogic(float amount)
    {
        valuableObject.dollarValueCurrent = Mathf.Min(valuableObject.dollarValueOriginal, valuableObject.dollarValueCurrent + amount);
    }
}

public class HurtCollider : MonoBehaviour
{
    public enum HitType
    {
        Player,
        PhysObject,
        Enemy,
    }

    public enum BreakImpact
    {
        None,
        Light,
        Medium,
        Heavy,
    }

    public bool physDestroy;
    public bool deathPit;
    public Enemy enemyHost;
    public PlayerAvatar playerCausingHurt;

    /// <summary>What the collider does to a physical object it touches: it destroys it or breaks off value.</summary>
    public void HitPhysObject(PhysGrabObject target, BreakImpact impact)
    {
        if (!CanHit(target.gameObject, HitType.PhysObject))
        {
            return;
        }

        if (physDestroy)
        {
            target.GetComponent<PhysGrabObjectImpactDetector>().DestroyObject(true);
        }
        else
        {
            PhysObjectHurt(target, impact);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanHit(GameObject hitObject, HitType hitType) => hitObject != null;

    /// <summary>A light, medium or heavy impact breaks off a tenth, a fifth or three tenths of the original value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysObjectHurt(PhysGrabObject physGrabObject, BreakImpact impact)
    {
        var valuable = physGrabObject.GetComponent<ValuableObject>();
        if (valuable != null && impact != BreakImpact.None)
        {
            physGrabObject.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(valuable.dollarValueOriginal * (int)impact / 10f, true);
        }
    }
}

public class ItemValuableBox : MonoBehaviour
{
    /// <summary>What the box pays when extracted: its contents, and whatever it brought from earlier levels.</summary>
    public float ExtractionValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAbsorbLocal(PhysGrabObject target)
    {
        var valuable = target.GetComponent<ValuableObject>();
        if (valuable != null)
        {
            ExtractionValue += Mathf.Max(valuable.dollarValueCurrent, 0f);
            Destroy(target.gameObject);
        }
    }

    /// <summary>Called by the extraction point, which then removes the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnExtracted()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeValuableBox() => Destroy(gameObject);
}

public class CosmeticWorldObject : MonoBehaviour
{
    public enum Rarity
    {
        Common,
        Rare,
        Legendary,
    }

    public Rarity rarity;
    public bool inExtraction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extract() => inExtraction = false;
}

public class ExtractionPoint : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        var first = RoundDirector.instance.dollarHaulList.FirstOrDefault();
        if (first != null)
        {
            TakeOut(first);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        foreach (var haul in RoundDirector.instance.dollarHaulList.ToList())
        {
            TakeOut(haul);
        }
    }

    static void TakeOut(GameObject haul)
    {
        RoundDirector.instance.dollarHaulList.Remove(haul);
        var box = haul.GetComponent<ItemValuableBox>();
        if (box != null)
        {
            box.OnExtracted();
        }

        var cosmetic = haul.GetComponent<CosmeticWorldObject>();
        if (cosmetic != null)
        {
            cosmetic.inExtraction = true;
            cosmetic.Extract();
        }

        Destroy(haul);
    }
}

/// <summary>A reference to what a projectile spawns where it lands.</summary>
public class PrefabRef
{
    public string ResourcePath;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);
}

public class SlowProjectile : MonoBehaviour
{
    public bool destroyed;
    public PlayerAvatar playerCausingHurt;
    public PrefabRef prefabToInstantiateOnHit = new PrefabRef();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyLogic()
    {
        ExplosionRPC(transform.position);
        destroyed = true;
        Destroy(gameObject);
    }

    /// <summary>Spawns the field where the projectile landed, with its hurt collider as a child.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplosionRPC(Vector3 _position)
    {
        if (!prefabToInstantiateOnHit.IsValid())
        {
            return;
        }

        var field = new GameObject(prefabToInstantiateOnHit.ResourcePath);
        field.transform.position = _position;
        field.AddComponent<SlowWalkerAttack>();
        var hurt = new GameObject("Hurt Collider");
        hurt.transform.SetParent(field.transform);
        hurt.transform.position = _position;
        hurt.AddComponent<HurtCollider>();
    }
}

public class SlowWalkerAttack : MonoBehaviour
{
    const float PullRadius = 3f;

    public Enemy enemy;
    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    void Update()
    {
        if (enemy == null)
        {
            StandaloneSuckInUpdate();
        }
    }

    /// <summary>A field cast without a monster pulls the physical objects around it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StandaloneSuckInUpdate()
    {
        physGrabObjects = FindObjectsOfType<PhysGrabObject>()
            .Where(o => Vector3.Distance(o.transform.position, transform.position) <= PullRadius).ToList();
    }
}
