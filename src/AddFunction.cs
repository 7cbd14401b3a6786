/*
 * Opens a function panel set up for one opcode when clicked, copying this component's opcode and
 * caption strings into that panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class AddFunction : MonoBehaviour
{
    public GameObject funcs_Panel;
    public funcs_panel funcs_p;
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
        funcs_Panel.SetActive(true);
        // Each click overwrites the opcode stored on the panel script with this button's OpCode.
        funcs_p.OpcodeStr = OpCode;
        arg1Label.text = arg1;
        mainLabel.text = titleLbl;

    }
    


}
