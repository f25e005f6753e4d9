// Plays Unity's part: loads the scene, then reads one command a line, runs a frame after each and
// prints what is on screen. It ends when the game quits or the input ends.
using System;
using System.Globalization;
using System.Linq;
using ALRENIXStd;
using IapExtension;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        var manager = GameScene.Load();
        bool quit = false;
        // Application.Quit only raises this event, so this flag is what stops the loop before the
        // next line is read.
        Application.quitting += () => quit = true;
        // The first frame runs the manager's Start before the screen is printed for the first
        // time.
        EngineHost.RunFrame();
        PrintScreen(manager);
        string line;
        while (!quit && (line = Console.ReadLine()) != null)
        {
            try
            {
                // A failing command prints its line and message, and the loop goes on.
                Run(manager, line.Trim());
            }
            catch (Exception e)
            {
                Console.WriteLine("? " + line + ": " + e.Message);
            }
            // A frame follows every command, even a failed one, so a pressed key and due Invoke
            // calls take effect before the screen is printed.
            EngineHost.RunFrame();
            if (!quit) PrintScreen(manager);
        }
    }

    private static void Run(ShopChargeManager manager, string line)
    {
        // Only the first word is split off: "about Hello world" gives the command about and the
        // argument "Hello world". An empty line becomes the unknown command "".
        string[] words = line.Split(' ', 2);
        string argument = words.Length > 1 ? words[1] : string.Empty;
        var popups = Singleton<PopupManager>.singleton;
        switch (words[0])
        {
            case "play": manager.PlayOnce(); break;
            // A missing or non-numeric argument throws here, as it does in the other int.Parse
            // calls. Main catches it.
            case "score": manager.UpdateScore(int.Parse(argument)); break;
            case "shop": manager.ShowShopChargePopup(); break;
            case "close": manager.HideShopChargePopup(); break;
            // Cells are counted from 1 among active cells only, so the inactive template is
            // skipped: "buy 2" clicks the second cell's button. A number past the last cell
            // throws.
            case "buy": Click(popups.gameObject.GetComponentsInChildren<ShopChargePopupCell>(false)[int.Parse(argument) - 1].buyButton); break;
            case "esc": EngineHost.PressKey(KeyCode.Escape); break;
            // The popup is found even while hidden, but Click ignores the button unless it is on
            // screen.
            case "yes": Click(popups.GetPopup<ExitPopup>(true).yesButton); break;
            case "no": Click(popups.GetPopup<ExitPopup>(true).noButton); break;
            case "about": manager.SetAboutText(argument); manager.About(); break;
            // The ok button is the only UIButton under the message popup.
            case "ok": Click(popups.GetPopup<MessagePopup>(true).GetComponentInChildren<UIButton>(true)); break;
            case "cmgc": CallAdapter(typeof(CMGCAdapter), argument); break;
            case "mix": CallAdapter(typeof(MIXAdapter), argument); break;
            default: throw new FormatException("unknown command");
        }
    }

    // A click reaches a button only while it is on screen.
    public static void Click(UIButton button)
    {
        // UIButton's OnClick then also ignores the click while the button is disabled.
        if (NGUITools.GetActive(button.gameObject)) button.gameObject.SendMessage("OnClick");
    }

    // "METHOD ARG ...": calls the adapter's static method with the arguments converted to its parameters.
    private static void CallAdapter(Type adapter, string argument)
    {
        // "Buy 3 true" calls Buy with "3" and "true", converted by position to its parameter
        // types. Fewer words than parameters throws; extra words are ignored.
        string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var method = adapter.GetMethod(words[0]);
        method.Invoke(null, method.GetParameters().Select((parameter, i) => Convert.ChangeType(words[i + 1], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray());
    }

    private static void PrintScreen(ShopChargeManager manager)
    {
        Console.WriteLine("gems: " + manager.GetGem() + "  theme: " + (manager.GetThemeName() ?? "none"));
        // Only the PopupManager's direct children that are active are listed.
        foreach (var popup in Singleton<PopupManager>.singleton.gameObject.children.Where(NGUITools.GetActive))
        {
            Console.WriteLine("[" + popup.name + "]");
            PrintWidgets(popup, "  ");
        }
    }

    // One line for the widgets of an object's childless children, then a line for each deeper object.
    private static void PrintWidgets(GameObject go, string indent)
    {
        // A child that has children of its own is not described itself. A leaf with no widget
        // gives null and is dropped.
        var widgets = go.children.Where(child => child.activeInHierarchy && child.children.Count == 0).Select(Describe).Where(text => text != null).ToList();
        if (widgets.Count > 0) Console.WriteLine(indent + string.Join(" | ", widgets));
        foreach (var child in go.children.Where(child => child.activeInHierarchy && child.children.Count > 0)) PrintWidgets(child, indent + "  ");
    }

    private static string Describe(GameObject go)
    {
        // The label is checked first, then the texture, then the button, so an object with several
        // of these shows only the first.
        var label = go.GetComponent<UILabel>();
        // Newlines become spaces so that each widget stays on its line.
        if (label != null) return (label.text ?? string.Empty).Replace('\n', ' ');
        var texture = go.GetComponent<UITexture>();
        if (texture != null) return "<" + (texture.mainTexture == null ? "no icon" : texture.mainTexture.name) + ">";
        var button = go.GetComponent<UIButton>();
        if (button != null) return "[" + go.name + (button.enabled ? "]" : " (disabled)]");
        return null;
    }
}
