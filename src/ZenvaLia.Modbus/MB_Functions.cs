/*
 * Names Modbus function codes by number: standard read and write codes 1 to 6 and 16, plus
 * user-defined code 0x41 (65).
 */
using System.IO.Ports;

namespace ZenvaLia.Modbus
{
    public enum MB_Functions {
            MB_NOT_A_FUNCTION = 0x00,
            MB_READ_COILS = 0x01,
            MB_READ_DISCRETE_INPUTS = 0x02,
            MB_READ_HOLDING_REGISTERS = 0x03,
            MB_READ_INPUT_REGISTERS = 0x04,
            MB_WRITE_SINGLE_COIL = 0x05,
            MB_WRITE_SINGLE_REGISTER = 0x06,
            MB_WRITE_MULTIPLE_REGISTERS = 0x10,
            MB_USER_FUNCTION_65 = 0x41
        }
}
