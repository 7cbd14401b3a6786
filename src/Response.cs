/*
 * Holds one reply's kind, sequence byte and payload, with properties that test its kind.
 */
using System;


public class Response
{
    public ResponseType Type;
    public byte Seq;
    public byte[] Payload;

    /// <summary>
    /// Done also counts as good, so a finished reply passes IsGood.
    /// </summary>
    public bool IsGood => Type == ResponseType.OK || Type == ResponseType.Done;
    public bool IsAck => Type == ResponseType.Ack;
    public bool IsDone => Type == ResponseType.Done;
    public bool IsRetry => Type == ResponseType.Retry;
    public bool IsFail => Type == ResponseType.Fail;
    public bool IsTimeout => Type == ResponseType.Timeout;
    public bool IsUpload => Type == ResponseType.UploadMode;
}
