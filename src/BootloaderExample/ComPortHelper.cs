/*
 * Wraps SerialPort calls for a line-oriented device console and turns exceptions into return
 * values. Opening and closing report or swallow failures, and the write and read helpers return
 * counts or empty text instead of throwing. read_from_serial_until_prompt reads byte by byte
 * through a small state machine until a prompt character and a space start a line, passing over
 * '*' message and '>' log lines. Two methods set the DTR and RTS lines and then pause briefly.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace BootloaderExample
{
    public class ComPortHelper
    {
        /// <summary>
        /// States of the prompt parser. A line start is CR then LF, after which the first byte
        /// chooses between prompt, '*' message and '&gt;' log.
        /// </summary>
        enum BtldrParseState
        {
            WAIT_CR = 0,
            WAIT_LF = 1,
            WAIT_PREFIX = 2,
            PROMPT_FOUND = 3,
            MSG_FOUND = 4,
            LOG_FOUND = 5,
        }

        #region debug


        public static bool DBG_WR = false;
        public static bool DBG_RD = false;

        #endregion
        /// <summary>
        /// Открытие порта для в качестве текстового канального процесса
        /// </summary>
        /// <param name="portName">Имя порта</param>
        /// <returns>Успешность</returns>
        public static bool open(string portName, SerialPort comPort)
        {
            // Settings are fixed at 115200 baud, 8 data bits, no parity, one stop bit, with DTR
            // and RTS low. The three-second read timeout bounds each ReadByte in the prompt
            // parser. Any exception, such as a busy or missing port, returns false.
            try
            {
                comPort.PortName = portName;
                comPort.BaudRate = 115200;
                comPort.Parity = Parity.None;
                comPort.StopBits = StopBits.One;
                comPort.DataBits = 8;
                comPort.DtrEnable = false;
                comPort.RtsEnable = false;
                comPort.ReadTimeout = 3000;
                comPort.WriteTimeout = 250;
                comPort.Open();
                if (comPort.IsOpen)
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
            }
            return false;
        }

        /// <summary>
        /// Для закрытия порта
        /// </summary>
        /// <param name="comPort">Дескриптор порта</param>
        public static void close(SerialPort comPort)
        {
            try
            {
                // Any exception from closing or disposing is swallowed.
                comPort.Close();
                comPort.Dispose();
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Очистка входного буфера для порта
        /// </summary>
        public static void discard(SerialPort comPort)
        {
            try
            {
                comPort.DiscardInBuffer();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Отсылка каких то данных по COM-порту
        /// </summary>
        public static int write(SerialPort com_port, string str)
        {
            try
            {
                // Returns the string length on success and 0 on any failure, for example when the
                // 250 ms write timeout expires.
                com_port.Write(str);
            }
            catch (Exception ex)
            {
                return 0;
            }
            return str.Length;
        }
        /// <summary>
        /// Отсылка для хексовых лайт файлов
        /// </summary>
        public static int write(SerialPort com_port, byte[] buffer, int len)
        {
            try
            {
                com_port.Write(buffer, 0, len);
            }
            catch (Exception ex)
            {
                return 0;
            }
            return len;
        }

        public static string readExisting(SerialPort com_port)
        {
            string str = "";

            try
            {
                // Returns what is already buffered without waiting, or "" on failure; the
                // bootloader helpers use it to drop pending text.
                str = com_port.ReadExisting();
            }
            catch (Exception ex)
            {
                ;
            }
            return str;
        }

        public static int read(SerialPort com_port, byte[] buffer, int len, int timeout_ms)
        {
            // Polls until len bytes arrive or timeout_ms passes, asking only for what BytesToRead
            // reports, and spins without sleeping. Returns the count read, which can be less than
            // len; an exception from Read ends the loop early.
            DateTime startTime = DateTime.Now;
            int totalRead = 0;
            int bytesRead;
            while (totalRead < len)
            {
                // Читайте, пока не будут получены все запрошенные байт.
                try
                {
                    bytesRead = com_port.Read(buffer, totalRead, Math.Min(com_port.BytesToRead, len - totalRead));
                    totalRead += bytesRead;
                }
                catch (Exception ex)
                {
                    break;
                }

                // Если прошло слишком много времени — выходим.
                if ((DateTime.Now - startTime).TotalMilliseconds >= timeout_ms)
                    break;
            }
            return totalRead;
        }

        /// <summary>
        /// Чтение ответа до нужного символа в конце
        /// </summary>
        /// <param name="com_port">Дескриптор порта</param>
        /// <param name="timeout_ms">Таймаут</param>
        public static bool read_from_serial_until_prompt(SerialPort com_port, char prompt_symbol = '$', int max_num_lines = 0, int timeout_ms = 3000)
        {
            // Returns true only when the prompt symbol and a space follow CR LF, so "\r\n$ "
            // succeeds, while a prompt at the very start of the stream is missed. It returns false
            // on the overall timeout, on a ReadByte exception, or on reaching max_num_lines '*'
            // lines when that limit is positive.
            List<string> rx_lines = new List<string>();
            BtldrParseState parse_state = BtldrParseState.WAIT_CR;
            System.Text.StringBuilder readBuf = new System.Text.StringBuilder();
            DateTime startTime = DateTime.Now;
            while (true)
            {
                // Таймаут?
                if ((DateTime.Now - startTime).TotalMilliseconds >= timeout_ms)
                    return false;

                // Побайтное чтение
                int buff;
                // The overall timeout is checked only between bytes, so a ReadByte blocked up to
                // the port's ReadTimeout can overrun timeout_ms by that much.
                try
                {
                    buff = com_port.ReadByte();
                }
                catch (Exception ex)
                {
                    return false;
                }

                // Последовательный парсинг, аналог switch-case с состояниями и возвратом из функции
                if (parse_state == BtldrParseState.WAIT_CR)
                {
                    if (buff == '\r')
                        parse_state = BtldrParseState.WAIT_LF;
                    else
                        parse_state = BtldrParseState.WAIT_CR;
                }
                else if (parse_state == BtldrParseState.WAIT_LF)
                {
                    // A repeated CR keeps waiting for LF, so "\r\r\n" still counts as a line
                    // start; any other byte restarts the search.
                    if (buff == '\n')
                        parse_state = BtldrParseState.WAIT_PREFIX;
                    else if (buff == '\r')
                        parse_state = BtldrParseState.WAIT_LF;
                    else
                        parse_state = BtldrParseState.WAIT_CR;
                }
                else if (parse_state == BtldrParseState.WAIT_PREFIX)
                {
                    // Only the first byte after CR LF is examined, so a prompt symbol later in a
                    // line is ignored.
                    if (buff == prompt_symbol)
                        parse_state = BtldrParseState.PROMPT_FOUND;
                    else if (buff == '*')
                    {
                        readBuf.Clear();
                        readBuf.Append((char)buff);
                        parse_state = BtldrParseState.MSG_FOUND;
                    }
                    else if (buff == '>')
                    {
                        readBuf.Clear();
                        readBuf.Append((char)buff);
                        parse_state = BtldrParseState.LOG_FOUND;
                    }
                    else
                        parse_state = BtldrParseState.WAIT_CR;
                }
                else if (parse_state == BtldrParseState.PROMPT_FOUND)
                {
                    // Any other byte after the prompt symbol drops the candidate. That byte is not
                    // re-examined, so a CR here does not begin a new line.
                    if (buff == ' ')
                    {
                        // Всё нашлось — возвращаем успех
                        return true;
                    }
                    parse_state = BtldrParseState.WAIT_CR;
                }
                else if (parse_state == BtldrParseState.MSG_FOUND)
                {
                    // A '*' line ends at CR, with the '*' kept in the stored text, and the parser
                    // goes straight to waiting for LF.
                    if (buff == '\r')
                    {
                        rx_lines.Add(readBuf.ToString());
                        if ((max_num_lines > 0) && (rx_lines.Count == max_num_lines))
                            return false;
                        readBuf.Clear();
                        parse_state = BtldrParseState.WAIT_LF;
                    }
                    else
                        readBuf.Append((char)buff);
                }
                else if (parse_state == BtldrParseState.LOG_FOUND)
                {
                    // '>' log lines are collected but don't count toward max_num_lines. Bytes
                    // after the '>' are not appended, so each stored entry is just ">".
                    if (buff == '\r')
                    {
                        rx_lines.Add(readBuf.ToString());
                        readBuf.Clear();
                        parse_state = BtldrParseState.WAIT_LF;
                    }
                }
            }
        }

        public static void FTDI_setStm32BootloaderMode(SerialPort com_port, bool isStm32Bootloader)
        {
            // DTR goes low when isStm32Bootloader is true and high otherwise; a 100 ms pause
            // follows.
            com_port.DtrEnable = (isStm32Bootloader) ? false : true;
            Thread.Sleep(100);
        }

        public static void FTDI_setReset(SerialPort com_port, bool isDisable)
        {
            // RTS takes the value of isDisable directly, followed by the same 100 ms pause.
            com_port.RtsEnable = isDisable;
            Thread.Sleep(100);
        }
    }
}
