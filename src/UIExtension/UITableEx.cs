using System.Collections.Generic;
using UnityEngine;

public class UITableEx : MonoBehaviour
{
    /// <summary>An inactive child whose copies are the cells.</summary>
    public GameObject cellTemplate;

    public UIScrollView scrollView;

    private List<object> _items = new List<object>();

    private readonly List<UITableCellEx> _cells = new List<UITableCellEx>();

    public void Configure(List<object> items)
    {
        _items = items;
    }

    /// <summary>Gives each item a cell, made when missing, configured with the item.</summary>
    public void UpdateTable()
    {
        for (int i = 0; i < _items.Count; i++)
        {
            if (i == _cells.Count)
            {
                GameObject cell = NGUITools.AddChild(gameObject, cellTemplate);
                NGUITools.SetActive(cell, true);
                _cells.Add(cell.GetComponent<UITableCellEx>());
            }

            _cells[i].Configure(_items[i]);
        }
    }

    /// <summary>Brings the scroll view back to the first item.</summary>
    public void ResetScroll()
    {
        scrollView.ResetPosition();
    }

    /// <summary>Removes the cells and keeps the items, so that the next UpdateTable builds them again.</summary>
    public void ClearCells()
    {
        foreach (var cell in _cells)
        {
            Destroy(cell.gameObject);
        }

        _cells.Clear();
    }
}
