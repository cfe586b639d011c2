/*
 * Lists result codes for bootloader operations; OK is zero and each following error takes the next
 * integer, 1 through 11.
 */
namespace BootloaderExample
{
    public enum BootloaderResult
    {
        OK = 0,
        ERR_BL_NOT_RESPOND,
        ERR_BL_WRITE,
        ERR_BL_ALREADY_HAS_SERIAL_NUM,
        ERR_XMODEM_GET_DEV_INFO,
        ERR_BL_INVALID_SIGN,
        ERR_CREATE_DEV_PROD_INFO,
        ERR_WRITE_DEV_PROD_INFO,
        ERR_DB,
        ERR_NO_PERMISSION,
        ERR_WRITE_FW,
        ERR_NO_MODBUS_RESPONSE
    }
    
}
