/*
 * A base for table cells: UITableEx passes each item of its list to Configure.
 */
using UnityEngine;

public abstract class UITableCellEx : MonoBehaviour
{
    public abstract void Configure(object data);
}
