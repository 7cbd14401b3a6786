using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class args_panel : MonoBehaviour
{
    public GameObject panel;
    public TextMeshProUGUI mainLabel;
    public TMP_InputField CodeInput;
    public Button btnAdd;
    public string OpcodeStr;
    public string Arg1Str;
    public string Arg2Str;
    public string Srg3Str;
    // Start is called before the first frame update
    void Start()
    {
        // The panel starts hidden. AddOpcode.OnClick shows it after setting OpcodeStr.
        panel.SetActive(false);
    }



    // Update is called once per frame
    void Update()
    {

    }
}
