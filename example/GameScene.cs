// The game's scene, built in code as the Unity scene and its prefabs hold it: the popups under a
// PopupManager, wired to their widgets, and the ShopChargeManager, which starts the game's jobs.
using System;
using ALRENIXStd;
using IapExtension;
using UnityEngine;

public static class GameScene
{
    /// <summary>
    /// Callers get back the new ShopChargeManager, and every popup it shows hangs under the one
    /// PopupManager built here.
    /// </summary>
    public static ShopChargeManager Load()
    {
        // Every root object is destroyed with its tree first. Singleton<PopupManager> then finds
        // the new manager, because a destroyed object compares equal to null.
        EngineHost.UnloadScene();

        var popupManager = new GameObject("PopupManager");
        popupManager.AddComponent<PopupManager>();

        // Each popup starts inactive, so it stays hidden and its components are not awoken until
        // it is shown.
        var shop = Child(popupManager, "ShopChargePopup", false).AddComponent<ShopChargePopup>();
        Label(shop.gameObject, "title", "商城");
        var scrollView = Child(shop.gameObject, "scrollView").AddComponent<UIScrollView>();
        var table = Child(scrollView.gameObject, "table").AddComponent<UITableEx>();
        // The cell is a template left inactive: UITableEx makes active copies of it, and only
        // those count as cells on screen.
        var cell = Child(table.gameObject, "cell", false).AddComponent<ShopChargePopupCell>();
        shop.productTableEx = table;
        table.scrollView = scrollView;
        table.cellTemplate = cell.gameObject;
        cell.productName = Label(cell.gameObject, "name", null);
        cell.productCost = Label(cell.gameObject, "cost", null);
        cell.productIcon = Child(cell.gameObject, "icon").AddComponent<UITexture>();
        cell.dayLimit = Label(cell.gameObject, "dayLimit", null);
        cell.countLimit = Label(cell.gameObject, "countLimit", "限购1次");
        cell.noLimit = Label(cell.gameObject, "noLimit", "无限购");
        cell.soldOut = Label(cell.gameObject, "soldOut", "已售罄");
        // The handler is bound to the template's cell. Instantiate rebinds delegates whose target
        // was copied, so each copy's button calls its own cell.
        cell.buyButton = Button(cell.gameObject, "buy", cell.CellButtonClick);

        var exit = Child(popupManager, "ExitPopup", false).AddComponent<ExitPopup>();
        Label(exit.gameObject, "message", "确定要退出游戏吗？");
        exit.yesButton = Button(exit.gameObject, "yes", exit.OnYesButtonClick);
        exit.noButton = Button(exit.gameObject, "no", exit.OnNoButtonClick);

        var message = Child(popupManager, "MessagePopup", false).AddComponent<MessagePopup>();
        message.messageLabel = Label(message.gameObject, "message", null);
        // The ok button's handler is Hide itself, so a click deactivates the popup.
        Button(message.gameObject, "ok", message.Hide);

        // This is made last, active and at the root, so its Start runs in the first frame, after
        // every popup exists.
        return new GameObject("ShopChargeManager").AddComponent<ShopChargeManager>();
    }

    /// <summary>
    /// Activity is set while the object has no components, so nothing is sent yet. Components added
    /// later are awoken only if the object is then active in the hierarchy.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, bool active = true)
    {
        var go = new GameObject(name);
        go.SetActive(active);
        go.parent = parent;
        return go;
    }

    private static UILabel Label(GameObject parent, string name, string text)
    {
        var label = Child(parent, name).AddComponent<UILabel>();
        label.text = text;
        return label;
    }

    private static UIButton Button(GameObject parent, string name, Action onClick)
    {
        var button = Child(parent, name).AddComponent<UIButton>();
        button.onClick.Add(onClick);
        return button;
    }
}
