using System;
using System.IO.Ports;
using UnityEngine;
using TMPro;

public class SerialPortManager : MonoBehaviour
{
    public int baudRate = 115200;
    public int readTimeout = 8000;   // ms
    public int writeTimeout = 8000;  // ms
    public SerialPort serial;

    public TMP_Dropdown portDrop;
    public static SerialPortManager I { get; private set; }

    private string currentPort;
    void Awake()
    {
        if (I != null && I != this) { Destroy(gameObject); return; }
        I = this;
        DontDestroyOnLoad(gameObject);
    }

    public bool Connect(string portName)
    {
        if (string.IsNullOrEmpty(portName)) return false;
        // already open on same port → success
        if (serial != null && serial.IsOpen && currentPort == portName) return true;

        // Releases the old port before opening the new one, so a failed open leaves no earlier
        // connection behind.
        Disconnect();
        try
        {
            serial = new SerialPort(portName, baudRate)
            {
                ReadTimeout = readTimeout,
                WriteTimeout = writeTimeout
            };
            serial.Open();
            currentPort = portName;
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("Serial connect failed: " + ex.Message);
            // Clears the half-built port, so IsOpen reports false and currentPort is null after a
            // failure.
            Disconnect();
            return false;
        }
    }

    public void Disconnect()
    {
        try
        {
            if (serial != null)
            {
                if (serial.IsOpen) serial.Close();
                serial.Dispose();
            }
        }
        catch { }
        finally
        {
            // Runs even when Close or Dispose throws, so the manager always ends up in the
            // disconnected state.
            serial = null;
            currentPort = null;
        }
    }

    public bool IsOpen() => serial != null && serial.IsOpen;

    void OnApplicationQuit() => Disconnect();

  
}
