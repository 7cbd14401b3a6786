/*
 * Deactivates the GameObject held in myParent when HideNow is called.
 */
using UnityEngine;

public class HideMe : MonoBehaviour
{
    public GameObject myParent;
   
    void Start()
    {
        
    }

    void Update()
    {
        
    }

    public void HideNow()
    {
       myParent.SetActive(false);
    }
}
