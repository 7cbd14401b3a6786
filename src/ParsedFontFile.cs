/*
 * Data holder: name, width, height, size, plus byte and row lists, initially empty.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class ParsedFontFile
{
    public string name;
    public int width;
    public int height;
    public int size;
    public List<byte> fontBytes = new List<byte>();
    public List<string> rows = new List<string>();
};
