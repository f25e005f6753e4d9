// Stand-in for NGUI, the game's UI kit, which is not here: widgets that only hold what the game
// sets on them (the host prints them), a button that the host clicks, and the few NGUITools calls.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UILabel : MonoBehaviour
{
    public string text;
}

public class UITexture : MonoBehaviour
{
    public Texture mainTexture;
}

public class UIScrollView : MonoBehaviour
{
    // Nothing scrolls here: the host prints every cell, from the first one on.
    public void ResetPosition()
    {
    }
}

public class UIButton : MonoBehaviour
{
    public List<Action> onClick = new List<Action>();

    // The host sends the click as a message, as NGUI's input does; a disabled button ignores it.
    private void OnClick()
    {
        if (!enabled) return;
        foreach (var call in onClick.ToArray()) call();
    }
}

public static class NGUITools
{
    public static bool GetActive(GameObject go) => go != null && go.activeInHierarchy;

    public static void SetActive(GameObject go, bool state) => go.SetActive(state);

    public static void SetActive(GameObject go, bool state, bool compatibilityMode) => go.SetActive(state);

    public static GameObject AddChild(GameObject parent, GameObject prefab)
    {
        var go = UnityEngine.Object.Instantiate(prefab);
        go.parent = parent;
        return go;
    }
}
