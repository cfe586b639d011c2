/*
 * Implements XMODEM transfers over a serial port with 128-byte blocks and an 8-bit additive
 * checksum, in both directions. Sending waits for the receiver's NAK, frames each block with
 * xmodem_make_frame, resends until ACK and ends with EOT; receiving sends NAK, validates each
 * frame with xmodem_check_frame and acknowledges blocks in sequence. Replies go out through
 * xmodem_send_resp, which clears pending input first. The progress overload reports percentages to
 * a BackgroundWorker and advances a progress total held by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.ComponentModel;

namespace BootloaderExample
{
    public class XModem
    {
        /// <summary>
        /// Protocol control bytes; EOF pads a short last block, and xmodem_send treats ETX as a
        /// possible abort signal from the receiver.
        /// </summary>
        public enum ASCII : byte
        {
            SOH = 0x01,
            STX = 0x02,
            ETX = 0x03,
            EOT = 0x04,
            ACK = 0x06,
            NAK = 0x15,
            CAN = 0x18,
            EOF = 0x1A,
            C = 0x43
        }

        const int XMODEM_PACKET_HEADER = 3;
        const int XMODEM_PACKET_TRAILER = 1;
        const int XMODEM_PACKET_OVERHEAD = XMODEM_PACKET_HEADER + XMODEM_PACKET_TRAILER;
        const int XMODEM_PACKET_SIZE = 128;
        /// <summary>
        /// One frame is 3 header bytes (SOH, sequence number, its complement), 128 data bytes and 1
        /// checksum byte, 132 bytes in all.
        /// </summary>
        const int XMODEM_PACKET_SIZE_WITH_OVERHEAD = XMODEM_PACKET_SIZE + XMODEM_PACKET_OVERHEAD;

        const int XMODEM_PACKET_INDEX_TYPE = 0;
        const int XMODEM_PACKET_INDEX_SEQNO = 1;
        const int XMODEM_PACKET_INDEX_SEQNO_COMP = 2;
        const int XMODEM_PACKET_INDEX_DATA = 3;
        /// <summary>
        /// The checksum follows the data at index 3 + 128 = 131, the last byte of the frame.
        /// </summary>
        const int XMODEM_PACKET_INDEX_CHECKSUM = XMODEM_PACKET_INDEX_DATA + XMODEM_PACKET_SIZE;


        /// <summary>
        /// Drops whatever input is waiting before writing the single reply byte, so a stale byte is
        /// not taken as the start of the next frame.
        /// </summary>
        static void xmodem_send_resp(SerialPort com_port, byte val)
        {
            ComPortHelper.readExisting(com_port);
            byte[] b = { val };
            ComPortHelper.write(com_port, b, 1);
        }


        /// <summary>
        /// Accepts either a lone EOT byte or a full 132-byte SOH frame; null buffers, empty reads
        /// and any other length fail.
        /// </summary>
        static bool xmodem_check_frame(byte[] frame, int len)
        {
            if (frame == null)
                return false;
            if (len <= 0)
                return false;
            int type = frame[XMODEM_PACKET_INDEX_TYPE];
            if (len == 1 && type == (byte)ASCII.EOT)
                return true;
            if (len != XMODEM_PACKET_SIZE_WITH_OVERHEAD)
                return false;
            if (type != (byte)ASCII.SOH)
                return false;
            // The sequence byte must be the bitwise complement of the next byte, e.g. sequence
            // 0x01 needs 0xFE.
            if (frame[XMODEM_PACKET_INDEX_SEQNO] != (byte)(~frame[XMODEM_PACKET_INDEX_SEQNO_COMP]))
                return false;
            int chksum = 0;
            // Sums indices 3..130, the data only; the header is not included, and the sum wraps
            // modulo 256.
            for (int i = XMODEM_PACKET_INDEX_DATA; i < len - 1; i++)
                chksum = (chksum + frame[i]) & 0xFF;
            if (chksum != frame[len - 1])
                return false;
            return true;
        }


        /// <summary>
        /// Receives a whole file in checksum mode and returns its bytes, or null after too many
        /// errors; the padding of the last block is kept, so the result length is a multiple of
        /// 128.
        /// </summary>
        public static byte[] xmodem_receive(SerialPort com_port)
        {
            List<byte> bytes = new List<byte>();
            int seq_prev;
            int seq_curr = seq_prev = 0x01;
            int error_cnt = 0;
            // The first NAK tells the sender to begin sending checksum frames.
            xmodem_send_resp(com_port, (byte)ASCII.NAK);
            byte[] frame = new byte[XMODEM_PACKET_SIZE_WITH_OVERHEAD];
            while (true)
            {
                // Errors accumulate until an in-sequence block resets the count; once four have
                // accumulated, the next pass returns null before reading again.
                if (error_cnt > 3)
                    return null;
                // A read that times out after 3000 ms or comes back short fails the frame check
                // and is answered with NAK.
                int received_bytes = ComPortHelper.read(com_port, frame, frame.Length, 3000);
                if (!xmodem_check_frame(frame, received_bytes))
                {
                    error_cnt++;
                    xmodem_send_resp(com_port, (byte)ASCII.NAK);
                    continue;
                }
                if (frame[XMODEM_PACKET_INDEX_TYPE] == (byte)ASCII.EOT)
                {
                    xmodem_send_resp(com_port, (byte)ASCII.ACK);
                    break;
                }
                int seq_recv = frame[XMODEM_PACKET_INDEX_SEQNO];
                if (seq_recv == seq_curr)
                {
                    error_cnt = 0;
                    for (int i = XMODEM_PACKET_INDEX_DATA; i < received_bytes - 1; i++)
                        bytes.Add(frame[i]);
                    // seq_prev keeps the block just accepted; seq_curr wraps from 255 to 0, since
                    // 0xFF + 1 = 0x100 and 0x100 & 0xFF = 0.
                    seq_prev = seq_curr++;
                    seq_curr &= 0xFF;
                    xmodem_send_resp(com_port, (byte)ASCII.ACK);
                    continue;
                }
                error_cnt++;
                // A repeat of the previous block means the sender missed the ACK, so it is
                // acknowledged again without appending its data, though it still counts as an
                // error.
                if (seq_recv == seq_prev)
                {
                    xmodem_send_resp(com_port, (byte)ASCII.ACK);
                    continue;
                }
                xmodem_send_resp(com_port, (byte)ASCII.NAK);
            }
            return bytes.ToArray();
        }


        /// <summary>
        /// Data shorter than 128 bytes is padded with 0x1A and the checksum covers the padding too;
        /// byte addition wraps, e.g. 0xF0 + 0x20 gives 0x10.
        /// </summary>
        static byte[] xmodem_make_frame(byte seq_num, byte[] data)
        {
            byte[] frame = new byte[XMODEM_PACKET_SIZE_WITH_OVERHEAD];
            frame[XMODEM_PACKET_INDEX_TYPE] = (byte)ASCII.SOH;
            frame[XMODEM_PACKET_INDEX_SEQNO] = seq_num;
            frame[XMODEM_PACKET_INDEX_SEQNO_COMP] = (byte)~seq_num;
            byte chksum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                frame[XMODEM_PACKET_INDEX_DATA + i] = data[i];
                chksum += data[i];
            }
            for (int i = data.Length; i < XMODEM_PACKET_SIZE; i++)
            {
                frame[XMODEM_PACKET_INDEX_DATA + i] = (byte)ASCII.EOF;
                chksum += (byte)ASCII.EOF;
            }
            frame[XMODEM_PACKET_INDEX_CHECKSUM] = (byte)(chksum & 0xFF);
            return frame;
        }


        /// <summary>
        /// Same transfer with no progress reporting.
        /// </summary>
        public static bool xmodem_send(SerialPort com_port, byte[] data, int timeout_ms)
        {
            int progress = 0;
            return xmodem_send(com_port, data, timeout_ms, null, ref progress, 1);
        }


        /// <summary>
        /// Returns false when a block or the EOT is not accepted within four tries, true otherwise.
        /// progressKoeff splits the 0..100 range so several calls can share one bar: with 2, each
        /// call covers 50 points starting from progress, and progress grows by 50 once its blocks
        /// are sent.
        /// </summary>
        public static bool xmodem_send(SerialPort com_port, byte[] data, int timeout_ms, BackgroundWorker bw, ref int progress, int progressKoeff = 1)
        {
            int kk;
            // Waits up to ten one-second reads for the receiver's NAK; if none arrives the
            // transfer starts anyway.
            for (kk = 0; kk < 10; kk++)
            {
                byte[] b = new byte[1];
                if ((ComPortHelper.read(com_port, b, 1, 1000) != 0) && (b[0] == (byte)ASCII.NAK))
                    break;
            }

            int index = 0;
            // Block numbers start at 1 and wrap from 255 to 0 through the byte cast.
            byte seq_num = 0x01;
            while (index < data.Length)
            {
                // The last slice may be shorter than 128 bytes; xmodem_make_frame pads it.
                byte[] packet = data.Skip(index).Take(XMODEM_PACKET_SIZE).ToArray();
                byte[] frame = xmodem_make_frame(seq_num, packet);
                // Up to four attempts per block: ACK moves on; NAK, no reply within timeout_ms, or
                // any other byte resends; ETX followed by a second ETX or by silence aborts with
                // false.
                for (int i = 1; true; i++)
                {
                    if (i > 4)
                        return false;
                    byte[] ack = new byte[1];
                    ComPortHelper.discard(com_port);
                    ComPortHelper.write(com_port, frame, frame.Length);
                    if ((ComPortHelper.read(com_port, ack, 1, timeout_ms) != 0))
                    {
                        if (ack[0] == (byte)ASCII.ACK)
                        {
                            seq_num = (byte)((++seq_num) & 0xFF);
                            // On the final short block index steps past data.Length, which ends
                            // the outer loop.
                            index += XMODEM_PACKET_SIZE;

                            break;
                        }
                        else if (ack[0] == (byte)ASCII.NAK)
                            continue;
                        else if (ack[0] == (byte)ASCII.ETX)
                            if (ComPortHelper.read(com_port, ack, 1, timeout_ms) == 0)
                                return false;
                            else if (ack[0] == (byte)ASCII.ETX)
                                return false;
                    }
                }
                // For example, with 1024 bytes, coefficient 1 and starting progress 0, after two
                // blocks index is 256 and 256 * 100 / 1024 = 25 is reported.
                if (bw != null)
                    bw.ReportProgress(progress + (index * 100 / data.Length / progressKoeff));
            }
            // Advanced before the EOT step, so the total includes the sent blocks even if EOT then
            // fails.
            progress = progress + 100 / progressKoeff;
            // EOT is sent up to four times; the loop stops on ACK, on no reply, or when more input
            // is already waiting, and otherwise flushes input and resends.
            for (int i = 1; true; i++)
            {
                if (i > 4)
                    return false;
                ComPortHelper.discard(com_port);
                byte[] eot = { (byte)ASCII.EOT };
                ComPortHelper.write(com_port, eot, 1);
                byte[] ack = new byte[1];
                if (ComPortHelper.read(com_port, ack, 1, timeout_ms) == 0)
                    break;
                else if (ack[0] == (byte)ASCII.ACK)
                    break;
                else if (com_port.BytesToRead > 0)
                    break;
                ComPortHelper.readExisting(com_port);
            }
            return true;
        }
    }
}
