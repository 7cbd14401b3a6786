// ChipSaverUI.cs
using System;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Unity component that turns the chip form's inputs into one text chip file, written to a path the
/// user picks in a native save dialog when OnSaveClicked runs.
/// </summary>
public class ChipSaverUI : MonoBehaviour
{
    [Header("UI Elements")]
    public TMP_InputField nameInput;
    [Header("UI Elements")]
    public TMP_InputField fileNameInput;
    public TMP_InputField codeInput;
    public TMP_Dropdown pinCountDropdown;
    public TMP_Dropdown imageDropdown;
    public TMP_Dropdown typeDropdown;
    /// <summary>
    /// The array's length sets how many numbered lines go under the strings section, so every
    /// element needs an assigned input field.
    /// </summary>
    public TMP_InputField[] stringInputs = new TMP_InputField[8]; // 8 optional strings
    public Button saveButton;

    public Modal modalPrefab;
    public GameObject parentCanvas; // assign canvas in inspector

    private string savePath;

    private void Start()
    {
        savePath = Application.persistentDataPath;
        Debug.Log("Save path: " + savePath);
    }

    private void ShowModal(string message)
    {
        if (modalPrefab != null)
        {
            // The modal is parented under the canvas's RectTransform, so parentCanvas must be set
            // whenever modalPrefab is.
            Modal modal = Instantiate(modalPrefab, parentCanvas.GetComponent<RectTransform>());
            modal.ShowMessage(message, false, null);
        }
        else
        {
            // With no prefab assigned, feedback only reaches the console.
            Debug.LogWarning(message);
        }
    }

    public void OnSaveClicked()
    {
        string chipName = nameInput.text.Trim();
        // The code is not trimmed, so its indentation and blank lines survive into the file.
        string codeText = codeInput.text ?? "";

        // Collect strings
        string[] strings = new string[stringInputs.Length];
        for (int i = 0; i < stringInputs.Length; i++)
        {
            strings[i] = stringInputs[i].text.Trim();
        }


        // Validate required fields
        if (string.IsNullOrWhiteSpace(chipName) || string.IsNullOrWhiteSpace(codeText))
        {
            ShowModal("Missing chip name or code!");
            return;
        }

        // Gather other inputs
        int pinCount = int.Parse(pinCountDropdown.options[pinCountDropdown.value].text);
        // The image dropdown is stored one-based while the type at the next line stays zero-based,
        // so the first option of each writes 1 and 0.
        int imageIndex = imageDropdown.value + 1;
        int typeIndex = typeDropdown.value;


        // Build file content
        StringBuilder fileContent = new StringBuilder();
        // The layout is a chipfile header, an empty chips section, a dash separator, then meta,
        // code and strings sections, closed by ENDCHIPS.
        fileContent.AppendLine("[chipfile]");
        fileContent.AppendLine("type = single");
        fileContent.AppendLine();
        fileContent.AppendLine("[chips]");
        fileContent.AppendLine();
        fileContent.AppendLine("---");
        fileContent.AppendLine();
        fileContent.AppendLine("[meta]");
        fileContent.AppendLine();
        fileContent.AppendLine($"name = {chipName}");
        fileContent.AppendLine($"pins = {pinCount}");
        fileContent.AppendLine($"type = {typeIndex}"); 
        fileContent.AppendLine($"imageIndex = {imageIndex}");
        fileContent.AppendLine();
        fileContent.AppendLine("[code]");
        fileContent.AppendLine();
        fileContent.AppendLine(codeText);
        fileContent.AppendLine();
        fileContent.AppendLine("[strings]");
        fileContent.AppendLine();

        // Add strings to file
        for (int i = 0; i < stringInputs.Length; i++)
        {
            string value = stringInputs[i].text.Trim();
            // Strings use index=value with no spaces, and empty inputs still emit lines such as
            // 3=.
            fileContent.AppendLine($"{i}={value}");
        }

        fileContent.AppendLine();
        fileContent.AppendLine("[ENDCHIPS]");

        // Open save panel
        string path = MacFileBrowser.OpenSavePanel(
            "Save Chip File",
            "Untitled.chip",
            "chip"
        );

        // A null or empty path counts as cancel, so the built content is discarded.
        if (string.IsNullOrEmpty(path))
        {
            ShowModal("Save canceled.");
            return;
        }

        // Any existing file is overwritten, and Encoding.UTF8 writes a byte order mark first.
        File.WriteAllText(path, fileContent.ToString(), Encoding.UTF8);
        ShowModal("Saved chip file:\n" + path);
    }
}
