/*
 * Drives a device's bootloader text console over a serial port to read the device's identity and
 * to provision it with a signed production record. Commands go out as text lines, and replies are
 * recognised through ComPortHelper's prompt parser, while binary blocks move through XModem.
 * writeSerialNum chains the steps: it refuses a device that already reports a serial number,
 * fetches the 384-byte device-info block, verifies that block's RSA-PSS signature, builds a
 * 316-byte production record with a hash, a CRC and a new signature, and sends the record back.
 * Other methods find the console among the serial ports, switch the firmware into the bootloader
 * and run an external flashing tool.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Runtime.Remoting;
using System.ComponentModel;
using System.IO.Compression;
using System.Collections.Generic;


namespace BootloaderExample
{
    public static class BootloaderHelper
    {
        #region variables

        /// <summary>
        /// Device-info block sent by the bootloader is 384 bytes. Bytes 0..127 are the signed data,
        /// with the 12-byte UID at 16..27, and bytes 128..383 hold a 256-byte signature over them.
        /// </summary>
        const int DEV_INFO_LEN = 384;
        const int DEV_INFO_UID_OFFSET = 16;
        const int DEV_INFO_SIGN_DATA_OFFS = 0;
        const int DEV_INFO_SIGN_DATA_SIZE = 128;
        const int DEV_INFO_SIGN_OFFSET = 128;
        const int DEV_INFO_SIGN_SIZE = 256;
        const int DEV_UID_SIZE = 12;
        /// <summary>
        /// Production record is 316 bytes. It holds a 16-byte ASCII marker at 0..15, then fields
        /// and checks at 16..59, which is the signed span, then a 256-byte signature at 60..315 (60
        /// + 256 = 316).
        /// </summary>
        const int DEV_PROD_INFO_LEN = 316;
        const int DEV_PROD_INFO_SIGNATURE_OFFSET = 0;
        const int DEV_PROD_INFO_SIGNATURE_SIZE = 16;
        const int DEV_PROD_INFO_SIGN_DATA_OFFS = 16;
        const int DEV_PROD_INFO_SIGN_DATA_SIZE = 44;
        const int DEV_PROD_INFO_SIGN_OFFSET = 60;
        const int DEV_PROD_INFO_SIGN_SIZE = 256;

        #endregion

        #region private

        /// <summary>
        /// Для вычисления контрольной суммы алгоритмом контрольная сумма STM32
        /// </summary>
        private static void generate_crc32_table(uint polynomial, uint[] table)
        {
            // Builds an MSB-first lookup table: entry k is the CRC remainder of byte k alone,
            // found by eight shift-and-conditional-XOR steps. The table needs 256 entries so that
            // the byte-wide index in stm32_crc32_calc covers it exactly.
            for (UInt32 k = 0; k < table.Length; ++k)
            {
                uint crc = k << 24; // CRC is stored at the most significant bits to avoid unsigned shifts;
                for (int j = 0; j < 8; ++j)
                {
                    // When the top bit is set, the bit shifted out is cancelled by XORing in the
                    // polynomial. For example, with 0x04C11DB7, k = 0x80 starts as 0x80000000, and
                    // the first step yields 0x04C11DB7.
                    if ((crc & 0x80000000) != 0)
                    {
                        crc = (crc << 1) ^ polynomial;
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
                table[k] = crc & 0xffffffff;
            }
        }
        // Calculate CRC STM32-like
        private static uint stm32_crc32_calc(byte[] bytes_arr, int offset, int length, uint[] stm32_crc_table, string endianness = "big")
        {
            // Throws for any range that runs past the end of the array.
            if (offset + length > bytes_arr.Length)
            {
                throw new Exception("stm32_crc32_calc offset+length > bytes_arr.Length");
            }
            // Starts from all ones and returns the register with no final XOR, so a zero-length
            // range returns 0xFFFFFFFF.
            uint crc = 0xffffffff;
            uint value;
            // Data is consumed as 32-bit words. Each word is assembled by endianness (any value
            // other than "little" acts as big), and its four bytes are then fed from the low byte
            // up. With the default, bytes b0 b1 b2 b3 of a group enter as b3, b2, b1, b0.
            while (length >= 4)
            {
                if (endianness == "little")
                    value = ((uint)bytes_arr[offset + 3] << 24) | ((uint)bytes_arr[offset + 2] << 16) | ((uint)bytes_arr[offset + 1] << 8) | (uint)bytes_arr[offset + 0];
                else
                    value = ((uint)bytes_arr[offset + 0] << 24) | ((uint)bytes_arr[offset + 1] << 16) | ((uint)bytes_arr[offset + 2] << 8) | (uint)bytes_arr[offset + 3];
                // Table step: the register's top byte XOR the next data byte selects an entry,
                // which is XORed into the register shifted left by eight.
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)value)];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 8))];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 16))];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 24))];
                offset += 4;
                length -= 4;
            }
            // A tail of 1 to 3 bytes is zero-padded to a full word. In big mode the padding sits
            // in the low bytes, so the zeros are fed first; for example, a single tail byte b0
            // enters as 0, 0, 0, b0.
            if (length > 0)
            {
                value = 0;
                for (int k = 0; k < length; k++)
                {
                    if (endianness == "little")
                        value |= (uint)bytes_arr[offset + k] << (k * 8);
                    else
                        value |= (uint)bytes_arr[offset + k] << (24 - k * 8);
                }
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)value)];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 8))];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 16))];
                crc = ((crc << 8) & 0xffffffff) ^ stm32_crc_table[0xff & ((int)(crc >> 24) ^ (int)(value >> 24))];
            }
            return crc;
        }

        private static string quoteArg(string value)
        {
            // Wraps the value in double quotes for the command line and backslash-escapes embedded
            // quotes, so a"b becomes "a\"b", and null becomes an empty quoted argument.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        #endregion

        #region 

        /// <summary>
        /// Sends "info" and collects up to 512 bytes for at most one second, then takes the
        /// bracketed UID text (digits, lowercase a–f and whitespace) from the reply. Returns an
        /// empty string when no UID line matches; unfilled buffer bytes stay zero and do not affect
        /// the match.
        /// </summary>
        public static string getUid(SerialPort comPort)
        {
            string uid_str = "";
            byte[] rx = new byte[512];
            ComPortHelper.write(comPort, "info\r");
            ComPortHelper.read(comPort, rx, rx.Length, 1000);
            string rxStr = Encoding.ASCII.GetString(rx);
            Regex r_uid = new Regex(@"UID: \[(?<uid>[\s\dabcdef]+)\]", RegexOptions.Compiled);
            Match match = r_uid.Match(rxStr);
            if (match.Success)
            {
                uid_str = match.Groups["uid"].ToString();
            }
            return uid_str;
        }

        #endregion

        /// <summary>
        /// Wakes the console and waits for the '$' prompt, giving up after three '*' message lines.
        /// It then issues send_dev_info, waits again, drops pending text and receives the binary
        /// block. Prompt-wait results are ignored, so a silent device shows only in what
        /// xmodem_receive returns; callers check that result for null and for the 384-byte length.
        /// </summary>
        private static byte[] getDevInfo(SerialPort comPort)
        {
            ComPortHelper.write(comPort, "\r");
            ComPortHelper.read_from_serial_until_prompt(comPort, '$', 3, 3000);
            ComPortHelper.write(comPort, "send_dev_info\r");
            ComPortHelper.read_from_serial_until_prompt(comPort, '$', 3, 3000);
            ComPortHelper.readExisting(comPort);
            return XModem.xmodem_receive(comPort);

        }

        /// <summary>
        /// Returns the 12 UID bytes at offset 16 of the device-info block, or null when the block
        /// is missing or not exactly 384 bytes. The block's signature is not checked here, unlike
        /// in writeSerialNum.
        /// </summary>
        public static byte[] getUidFromDevInfo(SerialPort comPort)
        {
            byte[] uid = null;
            byte[] devInfoBinary = getDevInfo(comPort);
            if (   (devInfoBinary != null)
                && (devInfoBinary.Length == DEV_INFO_LEN))
            {
                uid = new byte[DEV_UID_SIZE];
                Array.Copy(devInfoBinary, DEV_INFO_UID_OFFSET, uid, 0, DEV_UID_SIZE);
            }
            return uid;
        }

        /// <summary>
        /// Three outcomes matter to writeSerialNum. It returns null when no '$' prompt appears
        /// within three seconds, and an empty string when the info reply has no serial line.
        /// Otherwise it returns the decimal digits as text, so "serial num: 1234" gives "1234".
        /// </summary>
        public static string getSerialNum(SerialPort comPort)
        {
            string serial_num_str;
            byte[] rx = new byte[512];
            ComPortHelper.write(comPort, "\r");
            if (!ComPortHelper.read_from_serial_until_prompt(comPort, '$', 3, 3000))
            {
                return null;
            }
            ComPortHelper.write(comPort, "info\r");
            ComPortHelper.read(comPort, rx, rx.Length, 1000);
            string rxStr = Encoding.ASCII.GetString(rx);
            Regex r_serial = new Regex(@"serial num: (?<serial_num>[\d]+)", RegexOptions.Compiled);
            Match match = r_serial.Match(rxStr);
            if (match.Success)
            {
                serial_num_str = match.Groups["serial_num"].ToString();
                return serial_num_str;
            }
            else
            {
                return "";
            }

        }



        /// <summary>
        /// Returns true whenever the prompt was seen, even if neither pattern matches; unmatched
        /// outputs keep "" and a zero-tick DateTime. The serial number and date come only from a
        /// line holding both. The date must fit yyyy-MM-dd HH:mm exactly, since ParseExact throws
        /// otherwise.
        /// </summary>
        public static bool getInfo(SerialPort comPort, out string uid, out string serialNum, out DateTime productionDateTime)
        {
            uid = serialNum = "";
            productionDateTime = new DateTime(0);

            byte[] rx = new byte[512];
            ComPortHelper.write(comPort, "\r");
            if (!ComPortHelper.read_from_serial_until_prompt(comPort, '$', 3, 3000))
            {
                return false;
            }
            ComPortHelper.write(comPort, "info\r");
            ComPortHelper.read(comPort, rx, rx.Length, 2000);
            string rxStr = Encoding.ASCII.GetString(rx);
            Regex r_uid = new Regex(@"UID: \[(?<uid>[\s\dabcdef]+)\]", RegexOptions.Compiled);
            Match match = r_uid.Match(rxStr);
            if (match.Success)
            {
                uid = match.Groups["uid"].ToString();
            }

            Regex r_info = new Regex(@"serial num: (?<serial_num>[\d]+), production date: (?<date_time>[^\r\n]+)", RegexOptions.Compiled);
            match = r_info.Match(rxStr);
            if (match.Success)
            {
                serialNum = match.Groups["serial_num"].ToString();
                productionDateTime = DateTime.ParseExact(match.Groups["date_time"].ToString(), "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
            return true;
        }

        /// <summary>
        /// Wakes the console, issues write_dev_info and sends the record by XModem. Pending console
        /// text is drained before and after the transfer, and the method returns the XModem result.
        /// </summary>
        private static bool writeDevProdInfo(byte[] devProdInfo, SerialPort comPort)
        {
            ComPortHelper.write(comPort, "\r");
            ComPortHelper.read_from_serial_until_prompt(comPort, '$', 3, 3000);
            ComPortHelper.write(comPort, "write_dev_info\r");
            ComPortHelper.readExisting(comPort);
            bool localRetCode = XModem.xmodem_send(comPort, devProdInfo, 3000);
            ComPortHelper.readExisting(comPort);
            return localRetCode;
        }

        /// <summary>
        /// Runs a Python script that builds a production record file from the device-info file,
        /// serial number and time. Key file names are passed relative to the working directory.
        /// Standard output is read to the end before standard error, and both are echoed to the
        /// console. The result is false only when starting or reading throws; the script's exit
        /// code plays no part.
        /// </summary>
        private static bool genDevProdInfo(string devInfoFilePath, string serialNum, string dateTime)
        {
            bool localRetCode = true;

            Process p = new Process();
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.FileName = @"C:\Python27\python.exe";
            p.StartInfo.Arguments = @"welvirel_btldr_gen_dev_prod_info.py -i " + quoteArg(devInfoFilePath) + " --key_bl_pub key_bl_pub.pem --key_pc_priv key_pc_priv.pem new -d bzp_m7_lutik -s " + quoteArg(serialNum) + " -t " + quoteArg(dateTime);
            try
            {
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                string errors = p.StandardError.ReadToEnd();
                p.WaitForExit(5000);
                Console.Write(errors);
                Console.Write(output);

            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                localRetCode = false;
            }
            return localRetCode;
        }

        /// <summary>
        /// Verifies an RSA-PSS SHA-256 signature over the data with a public key given as XML; the
        /// key parameters are copied into an RSACng instance before verifying. Any exception yields
        /// false, the same as a failed check.
        /// </summary>
        private static bool sign_checkFromBootloader(byte[] data, byte[] sign)
        {
            bool localRetCode = false;
            try
            {
                RSA rsa = RSA.Create();
                rsa.FromXmlString("<RSAKeyValue><Modulus>xiJWdvnB/q84QqnjehQzUJOkTqPkygQC+aSZ1XZur10/3J7fnWXs1TyEyPEOfiblDe1mqWz5RHL9pp0HHLPzBPocYyJOm9hLrM+O0A3FWOXiLRUhDVw51YVWtOrAYugGurP8Z6kgXabK+SWAHtHzA3fUmpY8nMZwz86wVDnGDZTiDk3BfZ5KOZptOMQ3UZ9BsqF5lA7vtboYBth4G4xHzyXv94UnBVFiq05osRzJimPJAgRd3fuieowFk1uSQbj3B+1juUsHsz7ml31cQvLi5N9qfnjGLs/w4bfqQuowQULjprm4vLxoeT094OF6UY/bjfpGpirxaGpCDDqWwmuqOw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                RSACng rsaCng = new RSACng();
                rsaCng.ImportParameters(rsa.ExportParameters(false));
                rsa = rsaCng;
                localRetCode = rsa.VerifyData(data, sign, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            catch (Exception ex)
            {
            }
            return localRetCode;
        }

        /// <summary>
        /// Signs the data with RSA-PSS SHA-256 using a private key loaded from XML and copied into
        /// RSACng. Returns null on any exception, which createDevProdInfo turns into a null record.
        /// </summary>
        private static byte[] sign_createForBootloader(byte[] data)
        {
            byte[] localRetCode = null;
            try
            {
                RSA rsa = RSA.Create();
                rsa.FromXmlString("RSA_PRIVATE_KEY_XML_PLACEHOLDER");
                RSACng rsaCng = new RSACng();
                rsaCng.ImportParameters(rsa.ExportParameters(true));
                rsa = rsaCng;
                localRetCode = rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
            }
            catch (Exception ex)
            {
            }
            return localRetCode;
        }

        /// <summary>
        /// Builds the 316-byte record for a 12-byte UID. Returns null for any other UID length or
        /// when signing fails.
        /// </summary>
        private static byte[] createDevProdInfo(byte[] uid, uint serial_num, DateTime dateTime)
        {
            if (uid == null
                || (uid.Length != DEV_UID_SIZE))
            {
                return null;
            }
            byte[] devProdInfo = new byte[DEV_PROD_INFO_LEN];
            // The 16-byte marker fills bytes 0..15, outside the signed span that starts at 16.
            Array.Copy(Encoding.ASCII.GetBytes("I-MT_DEV_SER#2\n\0"), devProdInfo, DEV_PROD_INFO_SIGNATURE_SIZE);
            // The UID goes at 16..27, the same offset it has in the device-info block.
            Array.Copy(uid, 0, devProdInfo, DEV_INFO_UID_OFFSET, uid.Length);
            devProdInfo[28] = 0x01;  // Hard ver
            devProdInfo[29] = 0x03; // Soft ver
            // The serial number is stored big-endian at 30..33, so 1000 = 0x000003E8 gives 00 00
            // 03 E8. The year follows big-endian at 34..35, then one byte each for month, day,
            // hour and minute.
            devProdInfo[30] = (byte)(serial_num >> 24);
            devProdInfo[31] = (byte)(serial_num >> 16);
            devProdInfo[32] = (byte)(serial_num >> 8);
            devProdInfo[33] = (byte)(serial_num >> 0);
            devProdInfo[34] = (byte)(dateTime.Year >> 8);
            devProdInfo[35] = (byte)(dateTime.Year >> 0);
            devProdInfo[36] = (byte)(dateTime.Month);
            devProdInfo[37] = (byte)(dateTime.Day); // Day
            devProdInfo[38] = (byte)(dateTime.Hour); // Hour
            devProdInfo[39] = (byte)(dateTime.Minute); // Minute
            // SHA256
            Array.Copy(System.Security.Cryptography.SHA256.Create().ComputeHash(devProdInfo, DEV_INFO_UID_OFFSET, 24), 0, devProdInfo, 40, 16); // 40..55
            // Bytes 40..55 now hold the first 16 bytes of SHA-256 over the 24 field bytes 16..39.
            // The CRC table is rebuilt on every call.
            uint[] stm32_crc_table = new uint[256];
            for (int i = 0; i < stm32_crc_table.Length; i++)
            {
                stm32_crc_table[i] = 0;
            }
            uint polynomial = 0x4c11db7;
            generate_crc32_table(polynomial, stm32_crc_table);
            // The CRC covers the 40 bytes 16..55, which is ten whole words with no tail, spanning
            // the fields and the truncated hash. It is stored little-endian at 56..59.
            uint crc = stm32_crc32_calc(devProdInfo, DEV_INFO_UID_OFFSET, 40, stm32_crc_table);
            devProdInfo[56] = (byte)(crc >> 0);
            devProdInfo[57] = (byte)(crc >> 8);
            devProdInfo[58] = (byte)(crc >> 16);
            devProdInfo[59] = (byte)(crc >> 24);

            // RSA

            byte[] data = new byte[DEV_PROD_INFO_SIGN_DATA_SIZE];
            // The signed span is bytes 16..59 (44 bytes), made up of fields, hash and CRC; the
            // marker is excluded.
            Array.Copy(devProdInfo, DEV_PROD_INFO_SIGN_DATA_OFFS, data, 0, data.Length);
            byte[] sign = sign_createForBootloader(data);
            // A 2048-bit key gives a 256-byte signature, which exactly fills 60..315; any other
            // length makes the record null.
            if ((sign == null)
                || (sign.Length != DEV_PROD_INFO_SIGN_SIZE))
            {
                return null;
            }
            Array.Copy(sign, 0, devProdInfo, DEV_PROD_INFO_SIGN_OFFSET, DEV_PROD_INFO_SIGN_SIZE);


            return devProdInfo;
        }

        /// <summary>
        /// Each early return names the failed step. The device must answer the prompt and have no
        /// serial number yet. Its 384-byte device-info block must carry a valid signature over
        /// bytes 0..127, and that block's UID seeds the new record. OK means the XModem transfer
        /// succeeded; no read-back follows.
        /// </summary>
        public static BootloaderResult writeSerialNum(SerialPort comPort, uint serialNum, DateTime dateTime)
        {
            string current_serial_num = getSerialNum(comPort);
            if (current_serial_num == null)
            {
                return BootloaderResult.ERR_BL_NOT_RESPOND;
            }
            if (current_serial_num.Length > 0)
            {
                return BootloaderResult.ERR_BL_ALREADY_HAS_SERIAL_NUM;
            }
            byte[] devInfoBinary = getDevInfo(comPort);
            if (   (devInfoBinary == null)
                || (devInfoBinary.Length != DEV_INFO_LEN))
            {
                return BootloaderResult.ERR_XMODEM_GET_DEV_INFO;
            }
            byte[] uid = new byte[DEV_UID_SIZE];
            Array.Copy(devInfoBinary, DEV_INFO_UID_OFFSET, uid, 0, DEV_UID_SIZE);
            // Проверка подписи от загрузчика
            byte[] data = new byte[DEV_INFO_SIGN_DATA_SIZE];
            Array.Copy(devInfoBinary, DEV_INFO_SIGN_DATA_OFFS, data, 0, data.Length);
            byte[] signFromBL = new byte[DEV_INFO_SIGN_SIZE];
            Array.Copy(devInfoBinary, DEV_INFO_SIGN_OFFSET, signFromBL, 0, signFromBL.Length);
            if (!sign_checkFromBootloader(data, signFromBL))
            {
                return BootloaderResult.ERR_BL_INVALID_SIGN;
            }
            byte[] devProdInfo = createDevProdInfo(uid, serialNum, dateTime);
            if (devProdInfo == null)
            {
                return BootloaderResult.ERR_CREATE_DEV_PROD_INFO;
            }
            ComPortHelper.write(comPort, "\r");
            // Here max_num_lines is 0, so '*' message lines never end the wait early; the result
            // is not checked.
            ComPortHelper.read_from_serial_until_prompt(comPort, '$', 0, 3000);
            ComPortHelper.write(comPort, "write_dev_info\r");
            ComPortHelper.readExisting(comPort);
            if (!XModem.xmodem_send(comPort, devProdInfo, 3000))
            {
                return BootloaderResult.ERR_WRITE_DEV_PROD_INFO;
            }

            return BootloaderResult.OK;
        }

        /// <summary>
        /// Запись файла бута в девайс и перезагрузка
        /// </summary>
        /// <param name="bootloader">Путь к файлу бута</param>
        /// <param name="w">Дескриптор процесса бэкграунда</param>
        public static bool writeBootloader(string bootloader, BackgroundWorker w, ref int counter)
        {
            // Starts the external flashing tool with fixed connection and erase/download
            // arguments, and writes the bootloader path to its standard input. Returns true only
            // if the tool exits with code 0 within the polling window below; it returns false on
            // timeout or on any exception.
            bool localRetCode = false;
            Process p = new Process();

            // Redirect the output stream of the child process.
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            //Укаывается путь программы внутрь которой будет отправлена команда
            p.StartInfo.FileName = "./Files/stmFlashProgrammerBL.exe";

            //ЭТо аргументы для STM32_Programmer_CLI(может задавать прогресс или вызывать прочие функции)
            p.StartInfo.Arguments = " -c --pn 1 -i STM32F7_4x_5x_1024K -p --drp --dwp -e --all -d --v";
            try
            {
                p.Start();

                p.StandardInput.Write(bootloader);
                int j = 85;
                // i++ < j runs the body 85 times, each time checking for exit and then sleeping
                // two seconds, which gives about 170 seconds in all. Because of ?., when w is null
                // the ++counter argument is not evaluated, so the caller's counter advances only
                // while a worker is given.
                for (int i = 0; i++ < j;)
                {
                    if (p.HasExited)
                    {
                        localRetCode = (p.ExitCode == 0);
                        break;
                    }
                    Thread.Sleep(2000);


                    w?.ReportProgress(++counter);
                }
                // Close releases the Process object's resources; it does not stop a tool still
                // running when polling ends.
                p.Close();

                return localRetCode;

            }
            catch (Exception ex)
            {
                Console.Write(ex.Message);
                localRetCode = false;
            }
            return localRetCode;
        }

      
        private static void OutputHandler(object sendingProcess,
    DataReceivedEventArgs outLine)
        {
        }


        /// <summary>
        /// Sends two 0x04 bytes and a carriage return, then reports whether the bootloader's '$'
        /// prompt follows within three seconds.
        /// </summary>
        public static bool checkIsBootloaderConsole(SerialPort serialPort)
        {
            const int TIMEOUT = 3000;
            ComPortHelper.write(serialPort, new byte[] { 0x04, 0x04 }, 2);   // Ctrl+D
            ComPortHelper.write(serialPort, "\r");
            return ComPortHelper.read_from_serial_until_prompt(serialPort, '$', 0, TIMEOUT);
        }

        /// <summary>
        /// Same probe for the firmware console, which answers with a '#' prompt instead of '$'.
        /// </summary>
        public static bool checkIsFirmwareConsole(SerialPort serialPort)
        {
            const int TIMEOUT = 3000;
            ComPortHelper.write(serialPort, "\r");
            return ComPortHelper.read_from_serial_until_prompt(serialPort, '#', 0, TIMEOUT);
        }

        /// <summary>
        /// Tries the named port, or every port the system lists when the name is null or empty.
        /// Returns the first port that opens and shows the bootloader prompt, still open for the
        /// caller. Ports that open but don't answer are closed before the next try; null means no
        /// port matched. One SerialPort object serves every candidate.
        /// </summary>
        public static SerialPort findAndOpenBootloaderConsole(string portName=null)
        {
            string[] portNames;
            if ((portName == null) || (portName.Length <= 0))
            {
                portNames = SerialPort.GetPortNames();
            }
            else
            {
                portNames = new string[] { portName };
            }
            SerialPort comPort = new SerialPort();

            foreach (var s in portNames)
            {
                if (ComPortHelper.open(s, comPort))
                {
                    if (checkIsBootloaderConsole(comPort))
                    {
                        return comPort;
                    }
                    else
                    {
                        ComPortHelper.close(comPort);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same search as findAndOpenBootloaderConsole, but accepts the firmware console's '#'
        /// prompt.
        /// </summary>
        public static SerialPort findAndOpenFirmwareConsole(string portName = null)
        {
            string[] portNames;
            if ((portName == null) || (portName.Length <= 0))
            {
                portNames = SerialPort.GetPortNames();
            }
            else
            {
                portNames = new string[] { portName };
            }
            SerialPort comPort = new SerialPort();

            foreach (var s in portNames)
            {
                if (ComPortHelper.open(s, comPort))
                {
                    if (checkIsFirmwareConsole(comPort))
                    {
                        return comPort;
                    }
                    else
                    {
                        ComPortHelper.close(comPort);
                    }
                }
            }
            return null;
        }

        public static void rebootFirmware2bootloaderConsole(SerialPort serialPort)
        {
            // Only sends the command and waits for no reply; locating the restarted bootloader is
            // left to findAndOpenBootloaderConsole.
            ComPortHelper.write(serialPort, "reboot bootloader\r");
        }


        #region 

        /// <summary>
        /// Gives display text for each result code. Reading a code that has no entry through the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<BootloaderResult, string> BootloaderResultToString = new Dictionary<BootloaderResult, string>
        {
            { BootloaderResult.OK,                          "OK"                        },
            { BootloaderResult.ERR_BL_WRITE,                        "Can't write Bootloader"    },
            { BootloaderResult.ERR_BL_NOT_RESPOND,                  "Загрузчик не отвечает"     },
            { BootloaderResult.ERR_BL_ALREADY_HAS_SERIAL_NUM,       "Серийник уже записан"      },
            { BootloaderResult.ERR_XMODEM_GET_DEV_INFO,             "XModem get"                },
            { BootloaderResult.ERR_BL_INVALID_SIGN,                 "Некорректная цифровая подпись"},
            { BootloaderResult.ERR_CREATE_DEV_PROD_INFO,            "Can't create DevProdInfo"  },
            { BootloaderResult.ERR_WRITE_DEV_PROD_INFO,             "Can't write DevProdInfo"   },
            { BootloaderResult.ERR_DB,                              "БД"                        },
            { BootloaderResult.ERR_NO_PERMISSION,                   "Нет прав"                  },
            { BootloaderResult.ERR_WRITE_FW,                        "Can't write Firmware"      },
            { BootloaderResult.ERR_NO_MODBUS_RESPONSE,              "Modbus not found"          },
        };
        #endregion
    }
}
