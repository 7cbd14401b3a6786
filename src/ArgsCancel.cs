using UnityEngine;
using UnityEngine.UI;

public class ArgsCancel : MonoBehaviour
{
    public GameObject argPanel;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    // Update is called once per frame
    void Update()
    {
        
    }
    /// <summary>
    /// Hides the panel without clearing anything already entered on it.
    /// </summary>
    public void HideMe()
    {
        argPanel.SetActive(false);
    }
}
