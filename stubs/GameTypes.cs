// Stand-in for the game's own types that the plug-in uses: GrabbableObject, Item, AllItemsList,
// StartOfRound, GameNetworkManager, ScanNodeProperties and GameNetcodeStuff.PlayerControllerB.
// Only the fields and virtual methods the plug-in and the host program touch; the host program
// (stubs/Game) does the game's part of grabbing, pocketing and dropping.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, twoHanded, twoHandedAnimation, itemSpawnsOnGround, canBeGrabbedBeforeGameStart, isConductiveMetal, allowDroppingAheadOfPlayer;
    public bool syncUseFunction = true;
    public int minValue, maxValue, floorYOffset;
    public float weight = 1f, verticalOffset;
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Sprite itemIcon;
    public AudioClip grabSFX, dropSFX, pocketSFX;
    public string[] toolTips;
    public GameObject spawnPrefab;
}

public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable, grabbableToEnemies, isHeld, isHeldByEnemy, isPocketed, isInFactory, isInShipRoom;
    public PlayerControllerB playerHeldBy;
    public MeshRenderer mainObjectRenderer;
    public int scrapValue;

    public virtual void Start() { }
    public virtual void Update() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void DiscardItem() { }
    public virtual void PocketItem() { }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public AllItemsList allItemsList;
    public Transform elevatorTransform;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange, minRange, nodeType, creatureScanID;
    public bool requiresLineOfSight;
    public string headerText, subText;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public GrabbableObject currentlyHeldObjectServer;
        public Camera gameplayCamera;
    }
}
