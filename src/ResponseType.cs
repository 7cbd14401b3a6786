// Kinds of tester replies; where the tester sends a code, the member carries it.
public enum ResponseType : byte
{
    OK = 0x00,
    UploadMode = 0x05,
    Ack = 0xB0,
    Retry = 0xB1,
    Done = 0xB2,
    Fail = 0xB3,
    Timeout = 0xFE,
    Unknown = 0xFF
}
