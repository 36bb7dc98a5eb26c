/*
 * Stand-in for the A600 CAT1 DTU, not the device: a console program on the other end of a serial
 * line that plays the device's side of the protocol that bootFromUart.cs and updater.cs state. It
 * answers the boot_ text commands, undoes boot_encrypt on the handshake, requests the image in
 * 1026-byte blocks, checks each answer and writes the image it gets to IMAGEFILE; for
 * AT+UTUPDATE=HTTP it downloads the url itself.
 * Usage: mono DtuStandIn.exe PORT IMAGEFILE (with stubs/bin/ptyshim.so in LD_PRELOAD on a pty).
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

class DtuStandIn
{
    const int Block = 1026;
    const int FlashMs = 200;
    static readonly byte[] Id = { 0x86, 0x10, 0x22, 0x47, 0x31, 0x35, 0x30, 0x31, 0x00, 0x2A, 0x00, 0x3C };
    static SerialPort port;
    static string imageFile;
    static string version = "v1.0.0";
    static bool appOk = false;

    static void Main(string[] args)
    {
        port = new SerialPort(args[0], 115200);
        imageFile = args[1];
        port.Open();
        // A device that has just started holds nothing sent to it before.
        port.DiscardInBuffer();
        Console.WriteLine("DTU stand-in on " + args[0] + ", image to " + imageFile);
        while (true)
        {
            byte[] rx = Read(0, SerialPort.InfiniteTimeout);
            string s = Encoding.ASCII.GetString(rx);
            // The PC's text commands have no line ending and may arrive run together: the ones
            // that need no answer are dropped from the front.
            string skip;
            while ((skip = new[] { "boot_Now", "OK", "NO", "stop" }.FirstOrDefault(s.StartsWith)) != null)
            {
                rx = rx.Skip(skip.Length).ToArray();
                s = s.Substring(skip.Length);
            }
            if (rx.Length == 0) continue;
            if (s == "boot_State") Send("state wait loc boot\r\n");
            else if (s == "boot_RunApp") Send(appOk ? "successful\r\n" : "App state is not OK\r\n");
            else if (s == "boot_Stop") Send("stop failed\r\n");
            else if (s.StartsWith("AT+UTUPDATE=HTTP,")) Download(s.Split('"'));
            else Search(rx);
        }
    }

    /// <summary>
    /// Waits up to wait ms for a first byte, then takes bytes until want of them (0: any number)
    /// have come or the line is quiet for 50 ms; null when nothing came.
    /// </summary>
    static byte[] Read(int want, int wait)
    {
        MemoryStream rx = new MemoryStream();
        port.ReadTimeout = wait;
        try
        {
            while (want == 0 || rx.Length < want)
            {
                rx.WriteByte((byte)port.ReadByte());
                port.ReadTimeout = 50;
            }
        }
        catch (TimeoutException) { }
        return rx.Length == 0 ? null : rx.ToArray();
    }

    static void Send(string s) { Send(Encoding.ASCII.GetBytes(s)); }
    static void Send(byte[] b) { port.Write(b, 0, b.Length); }

    static ushort Crc16(byte[] d, int len)
    {
        int crc = 0xFFFF;
        for (int i = 0; i < len; i++)
        {
            crc ^= d[i];
            for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return (ushort)crc;
    }

    /// <summary>
    /// Undoes boot_encrypt: XOR 0x24, rotate the whole buffer left by the two counts the PC
    /// rotated it right by, XOR 0x55.
    /// </summary>
    static byte[] Decrypt(byte key, byte[] d)
    {
        int k1 = key;
        do k1 /= 8; while (k1 > 7);
        for (int i = 0; i < d.Length; i++) d[i] ^= 0x24;
        for (int n = k1 + key % 8; n > 0; n--)
        {
            byte first = d[0];
            for (int i = 0; i < d.Length; i++)
                d[i] = (byte)(d[i] << 1 | (i + 1 < d.Length ? d[i + 1] : first) >> 7);
        }
        for (int i = 0; i < d.Length; i++) d[i] ^= 0x55;
        return d;
    }

    /// <summary>
    /// Puts the CRC16 of the first n bytes at n and n + 1 and "\r\n" after it, changing the free
    /// byte at nonce until no "\r\n" stands before the end, since the PC reads up to the first one.
    /// </summary>
    static byte[] Seal(byte[] p, int n, int nonce)
    {
        Encoding latin1 = Encoding.GetEncoding(28591);
        do
        {
            p[nonce]++;
            ushort crc = Crc16(p, n);
            p[n] = (byte)crc;
            p[n + 1] = (byte)(crc >> 8);
        } while (latin1.GetString(p, 0, n + 2).Contains("\r\n"));
        p[n + 2] = 0x0D;
        p[n + 3] = 0x0A;
        return p;
    }

    static void Search(byte[] rx)
    {
        Decrypt(0x3F, rx);
        if (rx.Length < 2 || rx[0] != 0x1A || rx[1] != 0xE5) { Send("error search:start\r\n"); return; }
        if (rx.Length != 42) { Send("error search:len\r\n"); return; }
        if (Crc16(rx, 40) != (rx[40] | rx[41] << 8)) { Send("error search:crc\r\n"); return; }
        int size = BitConverter.ToInt32(rx, 36);
        if (size <= 0 || size % Block != 0) { Send("error search:tSize\r\n"); return; }
        byte[] tx = new byte[52];
        tx[0] = 0x1A;
        tx[1] = 0xE5;
        tx[2] = 0x02;
        Encoding.ASCII.GetBytes(version, 0, Math.Min(version.Length, 31), tx, 3);
        Id.CopyTo(tx, 34);
        Send(Seal(tx, 48, 47));
        // NO ends the session; OK, or no answer (the updater sends none), starts the requests.
        byte[] ans = Read(0, 300);
        if (ans == null || Encoding.ASCII.GetString(ans) != "NO")
            Transfer(rx[3], size, Encoding.ASCII.GetString(rx, 4, 32).TrimEnd('\0'));
    }

    static void Transfer(byte key, int size, string name)
    {
        byte[] image = new byte[size];
        appOk = false;
        int off = 0, tries = 0;
        while (off < size)
        {
            byte[] req = new byte[14];
            req[0] = 0x1A;
            req[1] = 0xE5;
            req[2] = 0x03;
            BitConverter.GetBytes(off).CopyTo(req, 4);
            BitConverter.GetBytes((ushort)Block).CopyTo(req, 8);
            // What the PC sent while the last block was being written is answered before the next
            // request, which would otherwise reach the PC ahead of that answer.
            byte[] ans = port.BytesToRead > 0 ? Read(0, 0) : null;
            if (ans == null)
            {
                Send(Seal(req, 10, 3));
                ans = Read(Block + 12, 1000);
            }
            string s = ans == null ? "" : Encoding.ASCII.GetString(ans);
            if (s == "boot_Stop") { Send("stop successful\r\n"); return; }
            if (s == "stop") return;
            if (s == "boot_RunApp") Send("It is booting now,please wait!\r\n");
            else if (s == "boot_State") Send("state 232 boot\r\n");
            else if (ans != null && ans.Length == Block + 12 && Decrypt(key, ans)[2] == 0x04
                     && BitConverter.ToInt32(ans, 4) == off && Crc16(ans, Block + 10) == (ans[Block + 10] | ans[Block + 11] << 8))
            {
                Array.Copy(ans, 10, image, off, Block);
                off += Block;
                tries = 0;
                Thread.Sleep(FlashMs);
                continue;
            }
            if (++tries > 5) { Send("error at:" + off + "\r\n"); return; }
        }
        File.WriteAllBytes(imageFile, image);
        appOk = true;
        version = name;
        Send("appTotalSize:" + off + "\r\n");
    }

    /// <summary>
    /// a holds the command split at its quotes: the version at 1 and the url at 3.
    /// </summary>
    static void Download(string[] a)
    {
        Send("\r\nOK\r\n");
        byte[] data;
        try
        {
            data = new WebClient().DownloadData(a[3]);
        }
        catch (Exception e)
        {
            Send("err " + e.Message.Replace("\r\n", " ") + "\r\n");
            return;
        }
        for (int have = Math.Min(Block, data.Length); ; have = Math.Min(have + Block, data.Length))
        {
            Send("download ok " + have + "/" + data.Length + "\r\n");
            if (have == data.Length) break;
        }
        File.WriteAllBytes(imageFile, data);
        appOk = true;
        version = a[1];
        Send("update AppTotalSize:" + data.Length + "\r\n");
    }
}
