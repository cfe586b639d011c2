/*
 * Builds Modbus frames of device address, function code, big-endian fields and a trailing CRC,
 * writes them to a serial port and waits for a reply whose CRC is then checked. SendRequest passes
 * the port stored by SetSerial to SendRequestToPort, which holds a one-at-a-time lock, calls
 * GenerateRequest, writes the frame, polls until the expected byte count arrives or 250 ms pass,
 * and then validates the reply through checkResponse and ReadResponse. GenerateRequest also
 * records the expected reply length, function and address in fields that the receive step reads
 * afterwards. Public counters tally frames sent, CRC-valid replies and failures.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using ZenvaLia.Utility;
using System.Threading;

namespace ZenvaLia.Modbus
{
    public class Modbus
    {   
        /// <summary>
        /// Port used by SendRequest; it is set only through SetSerial.
        /// </summary>
        private SerialPort SerialPortActive_;
        
        /// <summary>
        /// Created signaled, so the first WaitOne passes at once; each later caller blocks until
        /// the running request calls Set, which keeps one request and its reply on the wire at a
        /// time.
        /// </summary>
        private AutoResetEvent MutexIOMb_ = new AutoResetEvent(true);
        /// <summary>
        /// Public tallies. counterSend counts written frames, counterSucc counts replies whose CRC
        /// matched, and counterErr counts timeouts, closed ports and read exceptions.
        /// </summary>
        public uint counterSend;
        public uint counterSucc;
        public uint counterErr;
        /// <summary>
        /// Request state written by GenerateRequest and read by SendRequestToPort while it still
        /// holds the lock.
        /// </summary>
        private MB_Functions MbFuncReq;
        /// <summary>
        /// Expected reply length in bytes, which the receive loop waits for.
        /// </summary>
        private int MbCount;
        private UInt16 AddrMMReq;

        public Modbus() 
        {
           
        }
        public Modbus(SerialPort serialPortActive) 
        { 
         
        }

        internal void setMemoryMap() 
        {
                  
        }

        /** 
         * Установка параметров активного SerialPort
         * */
        public void SetSerial(SerialPort serialPortActive) 
        {
            // A null argument leaves any previously stored port in place.
            if (serialPortActive != null) {
                SerialPortActive_ = serialPortActive;
            }
        }
        /** 
         * Сброс активного SerialPort
         * */  
        public void ResetSerial()
        {
            if (SerialPortActive_ != null )
            {
                // The port is closed and forgotten only when it is open; a closed port stays
                // stored.
                if (SerialPortActive_.IsOpen)
                { 
                    SerialPortActive_.Close();
                    SerialPortActive_ = null;
                }
                
            }
        }

        public void Dispose()
        {
            // After this, WaitOne in SendRequestToPort throws ObjectDisposedException.
            MutexIOMb_.Dispose();
        }
        
        /// <summary>
        /// Returns true only if Open succeeds and the port then reports open; any exception from
        /// Open is swallowed and gives false.
        /// </summary>
        public bool OpenComPort(ref SerialPort serialPort,string portName,int addrMb,int baudrate)
        {
            try {
                serialPort.Open();
                if (serialPort.IsOpen)
                    return true;
            }
            catch(Exception)
            {
            }
            return false;
        }

        public byte[] GenerateRequest(uint addrMb,MB_Functions mB_Functions,UInt16 addrMM,int count,UInt16[] val=null)
        {
            // Base frame of eight bytes: address, function, two bytes of register address, two
            // bytes of count or value, and two CRC bytes.
            int size = 2 + 2 + 2 + 2;
            if( mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS )
            {
                // Adds a byte-count byte and two bytes per register; for count 2 the frame is 8 +
                // 4 + 1 = 13 bytes.
                size += count*2 + 1;
            }
            if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65)
            {
                // Function 65 uses address, function, one address byte, two zero bytes and the
                // CRC, which is seven bytes.
                size = 7;
            }
            byte[] buf = new byte[size];
            // Reply length for a register read: address, function, byte count, two bytes per
            // register and the CRC. For count 3 this is 3*2 + 5 = 11.
            MbCount = count*2 + 5;
            MbFuncReq = mB_Functions;
            AddrMMReq = addrMM;
            int index = 0;
            buf[index++] = (byte)addrMb;
            buf[index++] = (byte)(mB_Functions);
            switch (mB_Functions)
            {
                case MB_Functions.MB_WRITE_SINGLE_REGISTER:
                    {
                        // Write replies echo a fixed eight-byte frame, so the expected length
                        // ignores count.
                        MbCount = 8;
                        if (val != null)
                        {
                            buf[index++] = (byte)((addrMM & 0xFF00)>>8);
                            buf[index++] = (byte)(addrMM & 0x00FF);
                            buf[index++] = (byte)((val[0] & 0xFF00) >> 8);
                            buf[index++] = (byte)(val[0] & 0x00FF);
                        }
                    }
                    break;
                    
                case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:
                    {
                        MbCount = 8;

                        if (val != null)
                        {
                            buf[index++] = (byte)((addrMM & 0xFF00) >> 8);
                            buf[index++] = (byte)(addrMM & 0x00FF);
                            buf[index++] = (byte)((count & 0xFF00) >> 8);
                            buf[index++] = (byte)(count & 0x00FF);
                            buf[index++] = (byte)(count * 2);
                            // Writes one register per element of val, so val.Length should equal
                            // count, or the frame size and byte-count field no longer agree with
                            // the data written.
                            for (int i = 0;i < val.Length; i++)  
                            {
                                buf[index++] = (byte)((val[i] & 0xFF00) >> 8);
                                buf[index++] = (byte)(val[i] & 0x00FF);
                            }
                        }
                    }
                    break;

                case MB_Functions.MB_READ_HOLDING_REGISTERS:
                    {

                        buf[index++] = (byte)((addrMM & 0xFF00)>>8);
                        buf[index++] = (byte)(addrMM & 0x00FF);
                        buf[index++] = (byte)((count & 0xFF00) >> 8);
                        buf[index++] = (byte)(count & 0x00FF);

                    }
                    break;
                case MB_Functions.MB_USER_FUNCTION_65:
                    {
                        buf[index++] = (byte)((addrMM & 0x00FF));
                        buf[index++] = 0;
                        buf[index++] = 0;
                    }
                    break;
                // These function codes get no payload, so their frame is only address, function
                // and CRC.
                case MB_Functions.MB_READ_COILS:
                    break;
                case MB_Functions.MB_READ_DISCRETE_INPUTS:
                    break;
                case MB_Functions.MB_READ_INPUT_REGISTERS:
                    break;
                case MB_Functions.MB_WRITE_SINGLE_COIL:
                    break;
                default:
                    break;
            }
            UInt16 crc;
            Crc cr = new Crc();
            // The CRC covers every byte written so far; index is then the payload length.
            crc = cr.crc16(buf, (uint)index);
            // The CRC is stored low byte first, the order checkResponse expects when it reads a
            // reply.
            buf[index++] = (byte)((crc & 0x00FF));
            buf[index++] = (byte)(((crc & 0xFF00) >>8));
            return buf;

        }
        /** 
         * Отсылает запрос, генерируя его по переданным параметрам
         * serial - устройство реального порта, на котором была инициализирована система
         * */
        public byte[] SendRequestToPort(ref SerialPort serial,uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null)
        {
            // Returns before taking the lock, so a null port costs nothing and touches no counter.
            if (serial == null)
                return null;
            MutexIOMb_.WaitOne();
            try
            {
                byte[] buf = GenerateRequest(addrMb, mB_Functions, addrMM, count, val);
                byte[] respbuf = null;
                if (serial.IsOpen)
                {
                    serial.Write(buf, 0, buf.Length);
                }
                else
                {
                    // Returning inside try still runs the finally block, which releases the lock.
                    return respbuf;
                }
                counterSend++;
            
           
                bool timeout = false;
                if (serial != null && serial.IsOpen)
                {
                    System.Diagnostics.Stopwatch sn = new System.Diagnostics.Stopwatch();
                
                    // Polls BytesToRead until the expected reply length is buffered.
                    while (serial.BytesToRead < MbCount)
                    {
                        // Start on a running Stopwatch has no effect, so the 250 ms timeout counts
                        // from the first pass of the loop.
                        sn.Start();
                    

                        if (sn.ElapsedMilliseconds >= 250)
                        {
                            sn.Stop();
                            timeout = true;
                            break;
                        }
                    }
                    if (!timeout)
                    {
                        uint bytestoread = (uint)serial.BytesToRead;
                        if (bytestoread != 0)
                        {
                            try
                            {
                                byte[] inbuf = new byte[(int)bytestoread];
                                int bytesreaded = serial.Read(inbuf, 0, (int)bytestoread);

                                // A reply of any other length returns null and changes no counter.
                                if (MbCount == bytesreaded)
                                {
                                    if (checkResponse(inbuf, (uint)bytesreaded))
                                    {
                                        counterSucc++;
                                        // The function and address recorded by GenerateRequest for
                                        // this request are passed on, and the reply is returned
                                        // only if this check also passes.
                                        if (ReadResponse(AddrMMReq, MbFuncReq, inbuf, bytestoread))
                                        {
                                            respbuf = inbuf;
                                        }
                                    }
                                }

                            }
                            catch (Exception) { counterErr++; }
                        }
                    }
                    else
                    {
                        counterErr++;
                    }
                }
                else
                    counterErr++;
                return respbuf;
            }
            finally
            {
                MutexIOMb_.Set();
            }
        }
        public byte[] SendRequest(uint addrMb, MB_Functions mB_Functions, UInt16 addrMM, int count, UInt16[] val = null)
        {
            return SendRequestToPort(ref SerialPortActive_, addrMb, mB_Functions, addrMM, count, val);
        }
        // прием и разбор ответа
        public bool ReadResponse(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count)
        {
            // Returns true for every function whose reply passes the CRC check; the function
            // switch does not change the result.
            if (checkResponse( buf, count ))
            {
                switch (mB_Functions)
                {
                    case MB_Functions.MB_READ_HOLDING_REGISTERS:
                        {
                            UInt16[] val = new UInt16[256];
                            Buffer.BlockCopy(buf, 3, val, 0, (int)count - 5);
                        }
                        break;
                    case MB_Functions.MB_READ_COILS:
                        break;
                    case MB_Functions.MB_READ_DISCRETE_INPUTS:
                        break;
                    case MB_Functions.MB_READ_INPUT_REGISTERS:
                        break;
                    default:
                        break;
                }
                return true;
            }
            return false;
        }
        /** 
         * Проверка ответа 
         * */
        public bool checkResponse(byte[] buf, uint count)
        {
            // An empty buffer is rejected before count - 2 is computed.
            if (count == 0)
            {
                return false;
            }
            UInt16 msgCrc;
            UInt16 calcCrc;
            Crc cr = new Crc();
            calcCrc = cr.crc16(buf, count - 2);
            // Rebuilds the received CRC from its last two bytes, low byte first. For trailing
            // bytes 0x34 0x12, msgCrc is 0x1234.
            msgCrc = (UInt16)((buf[count - 1] << 8) | buf[count - 2]);
            if (calcCrc == msgCrc)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Has the same signature as ReadResponse.
        /// </summary>
        private delegate bool delThread(uint addrMm,MB_Functions mB_Functions, byte[] buf, uint count);


    }
}
