// Stand-in for the robot controller board, which these machines lack: a small console program on one end
// of a pseudo-terminal pair (made by socat) that keeps named values and answers SerialProvider's frames.
// It is not the board's firmware. Usage: dotnet run --project stubs/Device -- PORT
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

var port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One);
port.Open();
Console.WriteLine("ready");
var values = new Dictionary<string, string>();
while (true)
{
    if (port.ReadByte() != 0xFC) continue;
    byte[] head = Read(6);
    int length = head[4] | (head[5] << 8);
    byte[] payload = Read(length), crc = Read(2);
    var frame = new List<byte> { 0xFC };
    frame.AddRange(head);
    frame.AddRange(payload);
    if (Encoding.ASCII.GetString(head, 0, 4) != "REQ#" || Crc16(frame) != (crc[0] | (crc[1] << 8))) continue;

    string text = Encoding.ASCII.GetString(payload);
    var reply = Frame("LOG#", "took " + text);
    int equals = text.IndexOf('=');
    if (text.EndsWith('?'))
    {
        string name = text[..^1];
        reply.AddRange(Frame("ANS#", $"{name}?:{values.GetValueOrDefault(name, "0")}"));
    }
    else if (equals >= 0)
    {
        string name = text[..equals];
        values[name] = text[(equals + 1)..];
        reply.AddRange(Frame("ANS#", $"{name}=:{values[name]}"));
        reply.AddRange(Frame("EVE#", $"{name}::{values[name]}"));
    }
    else
    {
        reply.AddRange(Frame("ERR#", text));
    }
    port.Write(reply.ToArray(), 0, reply.Count);
}

byte[] Read(int count)
{
    var buffer = new byte[count];
    for (int done = 0; done < count; ) done += port.Read(buffer, done, count - done);
    return buffer;
}

static List<byte> Frame(string tag, string text)
{
    var frame = new List<byte> { 0xFC };
    frame.AddRange(Encoding.ASCII.GetBytes(tag));
    frame.Add((byte)(text.Length & 0xFF));
    frame.Add((byte)(text.Length >> 8));
    frame.AddRange(Encoding.ASCII.GetBytes(text));
    int crc = Crc16(frame);
    frame.Add((byte)(crc & 0xFF));
    frame.Add((byte)(crc >> 8));
    return frame;
}

// Modbus CRC-16: reflected polynomial 0xA001, initial value 0xFFFF.
static int Crc16(List<byte> bytes)
{
    int crc = 0xFFFF;
    foreach (byte b in bytes)
    {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}
