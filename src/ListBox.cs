/*
 * Single-selection list of items instantiated from listItemPrefab under contentParent. AddItem
 * stores a file path on each item's ListBoxItem and sets its label. Clicking an item disables the
 * previous item's Image, enables this one's, and passes the label text to OnItemSelected.
 * SelectedItem is the shared state read by RemoveSelected and GetSelectedFilePath.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using TMPro;

public class ListBox : MonoBehaviour
{
    public RectTransform contentParent;
    public GameObject listItemPrefab;
    /// <summary>
    /// Null until an item is clicked, and reset to null by Clear and RemoveSelected.
    /// </summary>
    public GameObject SelectedItem     { get; private set; }

    public Action<string> OnItemSelected;

    /// <summary>
    /// An instance without a ListBoxItem is still added, but gets no label, no path and no click
    /// handler.
    /// </summary>
    public void AddItem(string text, string filePath)
    {
        GameObject obj = Instantiate(listItemPrefab, contentParent);
        obj.transform.SetParent(contentParent, false);

        ListBoxItem item = obj.GetComponent<ListBoxItem>();
        if (item != null)
        {
            item.filePath = filePath;

            TMP_Text label = obj.GetComponentInChildren<TMP_Text>();
            if (label) label.text = text;

            Button btn = obj.GetComponent<Button>();
            if (btn)
            {
                // Drops listeners carried over from the prefab, so a click only runs SelectItem.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => SelectItem(obj));
            }
        }
    }

    /// <summary>
    /// GetComponentInChildren also searches the item itself, so the toggled highlight is the first
    /// Image found on the item or its children.
    /// </summary>
    void SelectItem(GameObject obj)
    {
        if (SelectedItem != null)
        {
            Image image = SelectedItem.GetComponentInChildren<Image>();
            if (image) image.enabled = false;
        }

        SelectedItem = obj;
        Image highlight = obj.GetComponentInChildren<Image>();
        if (highlight) highlight.enabled = true;
        TMP_Text label = obj.GetComponentInChildren<TMP_Text>();
        if (label) OnItemSelected?.Invoke(label.text);
    }


    /// <summary>
    /// Destroy is deferred, so the children stay under contentParent until the end of the frame.
    /// </summary>
    public void Clear()
    {
        foreach (Transform child in contentParent)
            Destroy(child.gameObject);

        SelectedItem = null;
    }
    public void RemoveSelected()
    {
        if (SelectedItem == null) return;

        SelectedItem.transform.SetParent(null);   // Destroy waits for the frame's end; leave the list now
        Destroy(SelectedItem);
        SelectedItem = null;
    }
    /// <summary>
    /// Returns null when nothing is selected or the item has no ListBoxItem.
    /// </summary>
    public string GetSelectedFilePath()
    {
        if (SelectedItem == null) return null;

        ListBoxItem item = SelectedItem.GetComponent<ListBoxItem>();
        return item ? item.filePath : null;
    }


}
