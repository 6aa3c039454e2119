/*
 * Names single byte values from 0xFA to 0xFF for packet framing.
 */
namespace Advanced.Communication.Protocol.Advanced
{
    public enum Framing
    {
        STUFF   = 0xFA,         //250

        /* First connector enums */
        SON     = 0xFB,         //251
        ENM     = 0xFC,         //252

        /* Second connector enums */
        EOQ     = 0xFD,         //253
        /// <summary>
        /// Shares 0xFD with EOQ, so a 0xFD value cannot be told apart by name.
        /// </summary>
        BMS_EOM = 0xFD,         //253
        SOM     = 0xFE,         //254
        EOA     = 0xFF          //255
    }
}
