// Stand-in for the Lyutik device, not the device itself: it answers on a serial port what
// LyutikUpdater sends, in one of three modes: "bootloader" (console with the "$" prompt),
// "modbus" (the firmware as Modbus RTU slave 1) and "console" (the firmware's "#" console).
// It holds no bootloader key, so its device info carries no signature.
using System;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using BootloaderExample;
using ZenvaLia.Modbus;
using ZenvaLia.Utility;

namespace Stubs
{
    public class LyutikDevice
    {
        const string BOOTLOADER_PROMPT = "\r\n$ ";
        const string CONSOLE_PROMPT = "\r\n# ";
        const int DEV_INFO_LEN = 384;
        const int DEV_INFO_UID_OFFSET = 16;

        public volatile string Mode;
        public readonly byte[] Uid = new byte[12];
        public readonly uint? SerialNum;
        public readonly DateTime ProductionDate = DateTime.Now;
        public byte[] Image;

        readonly SerialPort port = new SerialPort();
        volatile bool running = true;

        public LyutikDevice(string portName, string mode, uint? serialNum = null)
        {
            Mode = mode;
            SerialNum = serialNum;
            Random.Shared.NextBytes(Uid);
            if (!ComPortHelper.open(portName, port))
            {
                throw new InvalidOperationException("Can't open " + portName);
            }
            port.ReadTimeout = 500;
        }

        /// <summary>
        /// Обслуживает порт, пока не вызван Stop
        /// </summary>
        public void Run()
        {
            StringBuilder line = new StringBuilder();
            while (running)
            {
                try
                {
                    int b = port.ReadByte();
                    if (Mode == "modbus")
                    {
                        if (b == 1)
                        {
                            serveModbus();
                        }
                    }
                    else if (b == 0x04)
                    {
                        line.Clear();
                    }
                    else if (b != '\r')
                    {
                        line.Append((char)b);
                    }
                    else
                    {
                        Console.WriteLine("< " + line);
                        serveLine(line.ToString());
                        line.Clear();
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (Exception)
                {
                    break;
                }
            }
        }

        public void Stop()
        {
            running = false;
            ComPortHelper.close(port);
        }

        void serveLine(string cmd)
        {
            if (Mode == "console")
            {
                if (cmd == "reboot bootloader")
                    Mode = "bootloader";
                else
                    port.Write(CONSOLE_PROMPT);
            }
            else if (cmd == "info")
            {
                string text = "UID: [" + BitConverter.ToString(Uid).Replace('-', ' ').ToLowerInvariant() + "]\r\n";
                if (SerialNum != null)
                    text += "serial num: " + SerialNum + ", production date: " + ProductionDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + "\r\n";
                port.Write(text + BOOTLOADER_PROMPT);
            }
            else if (cmd == "xmodem")
            {
                Image = XModem.xmodem_receive(port);
                port.Write(BOOTLOADER_PROMPT);
            }
            else if (cmd == "send_dev_info")
            {
                port.Write(BOOTLOADER_PROMPT);
                // Байты 128..383 - подпись загрузчика, у стенда их нечем заполнить
                byte[] devInfo = new byte[DEV_INFO_LEN];
                Array.Copy(Uid, 0, devInfo, DEV_INFO_UID_OFFSET, Uid.Length);
                XModem.xmodem_send(port, devInfo, 3000);
            }
            else
            {
                port.Write(BOOTLOADER_PROMPT);
            }
        }

        /// <summary>
        /// Кадр Modbus RTU к адресу 1, адрес уже прочитан
        /// </summary>
        void serveModbus()
        {
            byte[] frame = new byte[8];
            frame[0] = 1;
            frame[1] = (byte)port.ReadByte();
            int len = (frame[1] == 0x03) ? 8 : (frame[1] == 0x41) ? 7 : 0;
            for (int i = 2; i < len; i++)
                frame[i] = (byte)port.ReadByte();
            Console.WriteLine("< " + BitConverter.ToString(frame, 0, Math.Max(len, 2)));
            if ((len == 0) || !new Modbus().checkResponse(frame, (uint)len))
                return;
            if (frame[1] == 0x41)
            {
                Mode = "bootloader";
                return;
            }
            int count = (frame[4] << 8) | frame[5];
            byte[] answer = new byte[5 + 2 * count];
            answer[0] = 1;
            answer[1] = 0x03;
            answer[2] = (byte)(2 * count);
            UInt16 crc = new Crc().crc16(answer, (uint)answer.Length - 2);
            answer[answer.Length - 2] = (byte)(crc & 0xFF);
            answer[answer.Length - 1] = (byte)(crc >> 8);
            port.Write(answer, 0, answer.Length);
        }
    }
}
