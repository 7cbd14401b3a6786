using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SendOpcode : MonoBehaviour
{
    public GameObject opPanel;
    public TMP_InputField CodeInput;
    public TMP_InputField arg1, arg2, arg3;
    public Toggle tog1, tog2, tog3;
    //Provides the opcode textStr
    public args_panel arg_panel;
    public funcs_panel func_panel;

    // Start is called once before the first execution of Update after the MonoBehaviour is created
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {
    }

    public void AddOpcode()
    {
        string a = "", b = "", c = "";

        // Converts one argument field into the token written after the opcode.
        string ParseArg(string arg, bool isReg)
        {
            // Registers are written as "#R" plus the raw text, untrimmed. For example, "3" gives
            // "#R3".
            if (isReg)
                return "#R" + arg; // Registers are prefixed, not parsed

            arg = arg.Trim();

            try
            {
                int val;
                if (arg.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
                    val = int.Parse(arg.Substring(2), System.Globalization.NumberStyles.HexNumber);
                else if (arg.StartsWith("0b", System.StringComparison.OrdinalIgnoreCase))
                    val = System.Convert.ToInt32(arg.Substring(2), 2);
                else
                    val = int.Parse(arg); // assume decimal by default

                // Always written as uppercase hex: "10" gives "0xA", "0b101" gives "0x5", and "-1"
                // gives "0xFFFFFFFF".
                return string.Format("0x{0:X}", val);
            }
            catch
            {
                // Empty, malformed or out-of-range input all become "0x0".
                return "0x0"; // fallback on parse error
            }
        }

        a = ParseArg(arg1.text, tog1.isOn);
        b = ParseArg(arg2.text, tog2.isOn);
        c = ParseArg(arg3.text, tog3.isOn);
        
        //Write to the coding editor
        CodeInput.text += arg_panel.OpcodeStr + " " + a + " " + b + " " + c + "\n";
        
        //RESET INPUT FIELDS AND TOGGLES + CLOSE MODAL
        arg1.text = "0";
        arg2.text = "0";
        arg3.text = "0";
        // Fields go back to "0" and toggles to off, so the next opcode starts clean.
        tog1.isOn = tog2.isOn = tog3.isOn = false;
        opPanel.SetActive(false);
    }

    public void AddOpcodeFunc()
    {
        // Written verbatim, without the number parsing AddOpcode applies.
        string a = arg1.text;
        //Write to the coding editor
        CodeInput.text += func_panel.OpcodeStr + " " + a + "\n";

        //RESET INPUT FIELD + CLOSE MODAL
        arg1.text = "";
        opPanel.SetActive(false);
    }

    public void AddOpcodeEndFunc()
    {
        //Write to the coding editor
        CodeInput.text += "ENDFUNC\n";
    }

}
