/*
 * Stand-in for the game's own classes that the plug-in touches: the shop, the save, the day, the
 * store's alerts and the shop's computer. Each sets its Instance when made, as the game's do on Awake.
 */
using System;
using System.Runtime.CompilerServices;
using Fusion;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PurchaseManager : NetworkBehaviour {
    public static PurchaseManager Instance;
    public Button refreshBTN = new();
    public TextMeshProUGUI refreshesText = new();
    public GameObject eodBus = new("eodBus") { activeInHierarchy = false };
    public int restocks;
    private float restockEnds;

    /// <summary>
    /// Unity components are not made with new. Here a plain constructor sets Instance, so whichever
    /// object was made last is the one every Instance read returns.
    /// </summary>
    public PurchaseManager() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() {
        if (!refreshBTN.interactable && Time.unscaledTime >= restockEnds) refreshBTN.interactable = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRefresh() {
        var save = SaveManager.Instance;
        if (save.refreshes <= 0) return;
        Rpc_Refresh();
        refreshesText.text = "x" + --save.refreshes;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Rpc_Refresh() {
        restocks++;
        refreshBTN.interactable = false;
        restockEnds = Time.unscaledTime + 1;
    }

    public void Rpc_SetRefreshesForAllClients(int count) => refreshesText.text = "x" + (SaveManager.Instance.refreshes = count);

    public void LoadTotalBalance() => Console.WriteLine($"balance ${SaveManager.Instance.money}");
}

public class SaveManager : MonoBehaviour {
    public static SaveManager Instance;
    public int money, refreshes;
    public SaveManager() => Instance = this;
}

public class CurrentDayManager : MonoBehaviour {
    public static CurrentDayManager Instance;
    public bool alreadySetUpDay, _waitingOnNetworkSpawn;
    public CurrentDayManager() => Instance = this;
}

public class StoreManager : MonoBehaviour {
    public static StoreManager Instance;
    public string alert;
    public StoreManager() => Instance = this;
    public void SetAlert(string text, string colour) => Console.WriteLine($"alert ({colour}): {alert = text}");
}

public class Computer : MonoBehaviour {
    public static Computer Instance;
    public bool Interacting;
    public Computer() => Instance = this;
}
