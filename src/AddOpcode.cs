/*
 * Opens the argument panel set up for one opcode when clicked, passing this button's opcode to the
 * panel script and filling its title and three argument labels from strings set on this component.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class AddOpcode : MonoBehaviour
{
    public GameObject Args_Panel;
    public args_panel args_p;
    public TextMeshProUGUI mainLabel;

    public string OpCode;
    public string arg1;
    public string arg2;
    public string arg3;
    public string titleLbl;
    public TextMeshProUGUI arg1Label;
    public TextMeshProUGUI arg2Label;
    public TextMeshProUGUI arg3Label;
    // Start is called before the first frame update
    void Start()
    {
        
    }
    void Update()
    {


    }
    public void OnClick() {
        Args_Panel.SetActive(true);
        // Replaces whatever opcode the panel script held before.
        args_p.OpcodeStr = OpCode;
        arg1Label.text = arg1;
        arg2Label.text = arg2;
        arg3Label.text = arg3;
        mainLabel.text = titleLbl;

    }
    


}
