/*
 * Makes one of three panels (chips, fonts or images) the visible one and hides the other two. It
 * does this through each panel's CanvasGroup instead of activating or deactivating GameObjects, so
 * hidden panels stay active but draw nothing and take no input. A panel without a CanvasGroup is
 * skipped.
 */
using UnityEngine;

public class SwitchScreens : MonoBehaviour
{
    /// <summary>
    /// All three must be assigned, because every Open method calls GetComponent on each of them.
    /// </summary>
    public GameObject chips;
    public GameObject fonts;
    public GameObject images;
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }

    public void OpenChips()
    {
        // The target panel is shown first and the other two are hidden after it; the order has no
        // effect, since each group is set on its own.
        CanvasGroup cg = chips.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            // Visibility, interactivity and raycast blocking are switched together, so the shown
            // panel can be seen and also receives clicks.
            cg.alpha = 1;
            cg.interactable = true;
            cg.blocksRaycasts = true;
        }

        cg = fonts.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            // Turning blocksRaycasts off matters: a panel at alpha 0 would otherwise still catch
            // pointer events meant for the visible panel.
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        cg = images.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
    }

    public void OpenFonts()
    {
        CanvasGroup cg = fonts.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 1;
            cg.interactable = true;
            cg.blocksRaycasts = true;
        }

        cg = chips.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        cg = images.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
    }

    public void OpenImages()
    {
        CanvasGroup cg = images.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 1;
            cg.interactable = true;
            cg.blocksRaycasts = true;
        }

        cg = fonts.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }

        cg = chips.GetComponent<CanvasGroup>();
        if (cg != null)
        {
            cg.alpha = 0;
            cg.interactable = false;
            cg.blocksRaycasts = false;
        }
    }
}
