/*
 * Shows this object's tooltip through the shared TooltipManager once the pointer has rested on it
 * for hoverDelay seconds, and hides the tooltip when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;
public class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [TextArea] public string tooltipText;
    public float hoverDelay = 1f; // seconds before showing

    float timer;
    bool hovering;

    void Update()
    {
        if (!hovering) return;

        // Unscaled time keeps the delay running while Time.timeScale is 0.
        timer += Time.unscaledDeltaTime;
        if (timer >= hoverDelay)
        {
            TooltipManager.Instance.Show(tooltipText, Input.mousePosition);
            // Clearing hovering stops the timer, so the tooltip is shown once per pointer entry.
            hovering = false;
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovering = true;
        timer = 0f;

    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovering = false;
        TooltipManager.Instance.Hide();
    }

}
