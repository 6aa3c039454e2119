/*
 * Implements IProtocol for network packets, which begin with SON, carry a CCITTCrc checksum and
 * are always sent as questions ending in EOQ. Add fills a circular buffer, and Find copies out the
 * span from the next SON to the EOQ after it. ProcessPacket then unframes, unstuffs and checks the
 * CRC. CreatePacket builds packets from a raw payload or a NetworkFrame. No packet expects a
 * reply, and all packets share one fixed timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Advanced.Buffer;
using Advanced.Checksum;
using Advanced.Message.Network;
using System.IO;

namespace Advanced.Communication.Protocol.Advanced
{
    public class AdvancedNetworkProtocol : IProtocol
    {
        CircularBuffer circular_buffer;

        const ushort PACKET_BUFFER_LENGTH = 1000;

        #region Constructor

        public AdvancedNetworkProtocol()
        {
            circular_buffer = new CircularBuffer(PACKET_BUFFER_LENGTH);
        }

        #endregion

        public void Add(MemoryStream buffer)
        {
            circular_buffer.Add(buffer);
        }

        public void Remove(UInt16 length)
        {
            circular_buffer.Remove(length);
        }

        public bool Find(ref MemoryStream buffer)
        {
            bool found_message = false;
            int start_index = -1;
            int stop_index = -1;

            // Only SON starts a frame here, so a frame started with SOM is never matched.
            start_index = circular_buffer.Find(Convert.ToByte(Framing.SON));

            if (start_index != -1)
            {
                if (start_index != circular_buffer.Tail.Value)
                {
                    circular_buffer.Tail.Value = (UInt16)start_index;
                }


                // Only EOQ ends a frame, and an EOA is not a boundary here; this fits
                // CreatePacket, which always ends with EOQ.
                stop_index = circular_buffer.Find(Convert.ToByte(Framing.EOQ), (UInt16)start_index);

                if (stop_index != -1)
                {
                    found_message = circular_buffer.Copy(ref buffer, Convert.ToUInt16(stop_index));
                }
            }

            return found_message;
        }

        /// <summary>
        /// Same escaping as the comms Frame, but the frame opens with SON. Example: question body
        /// 7, 250 becomes 251, 7, 250, 0, 253.
        /// </summary>
        void Frame(ref MemoryStream buffer, MessageType message_type)
        {
            ushort i;
            MemoryStream framed_buffer = new MemoryStream();

            byte b;
            framed_buffer.WriteByte(Convert.ToByte(Framing.SON));

            for (i = 0; i < buffer.Length; i++)
            {
                buffer.Position = i;

                b = Convert.ToByte(buffer.ReadByte());

                if (b >= Convert.ToByte(Framing.STUFF))
                {
                    framed_buffer.WriteByte(Convert.ToByte(Framing.STUFF));
                    framed_buffer.WriteByte(Convert.ToByte(b - Convert.ToByte(Framing.STUFF)));
                }
                else
                {
                    framed_buffer.WriteByte(b);
                }


            }

            if (message_type == MessageType.qa_QUESTION)
            {
                framed_buffer.WriteByte(Convert.ToByte(Framing.EOQ));
            }
            else
            {
                framed_buffer.WriteByte(Convert.ToByte(Framing.EOA));
            }

            buffer.SetLength(0);
            buffer.Write(framed_buffer.ToArray(), 0, Convert.ToInt32(framed_buffer.Length));

        }

        /// <summary>
        /// Requires both a SON start and an EOA or EOQ end; a frame that fails either test is left
        /// untouched. At least one byte is needed because b[0] is read directly.
        /// </summary>
        public void UnFrame(ref MemoryStream buffer)
        {
            MemoryStream ms = new MemoryStream();

            ms.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));

            byte[] b = ms.ToArray();

            if ((b[0] == Convert.ToByte(Framing.SON)) 
                && ((b[b.Length - 1] == Convert.ToByte(Framing.EOA)) || (b[b.Length - 1] == Convert.ToByte(Framing.EOQ)))
               )
            {                   
                    buffer.SetLength(0);
                    buffer.Write(b, 1, b.Length - 2);        
            }

        }

        /// <summary>
        /// A STUFF byte sets the flag, and the next byte below 250 gets 250 added; a STUFF at the
        /// very end produces nothing. Example: 7, 250, 0 becomes 7, 250.
        /// </summary>
        public void UnStuff(ref MemoryStream buffer)
        {
            ushort i;
            MemoryStream unstuffed_buffer = new MemoryStream();

            byte b;
            bool after_stuff = false;

            for (i = 0; i < buffer.Length; i++)
            {
                buffer.Position = i;

                b = Convert.ToByte(buffer.ReadByte());

                if (b == Convert.ToByte(Framing.STUFF))
                {
                    after_stuff = true;
                }
                else if (b < Convert.ToByte(Framing.STUFF))
                {
                    if (after_stuff)
                    {
                        b += Convert.ToByte(Framing.STUFF);
                    }

                    unstuffed_buffer.WriteByte(b);
                    after_stuff = false;
                }



            }

            buffer.SetLength(0);
            buffer.Write(unstuffed_buffer.ToArray(), 0, Convert.ToInt32(unstuffed_buffer.Length));

        }

        /// <summary>
        /// Always uses CCITTCrc, and compares the computed High and Low with the second-last and
        /// last bytes.
        /// </summary>
        bool IsValid(MemoryStream buffer)
        {
            MemoryStream data_buffer = new MemoryStream();
            Crc crc = null;

                //Calculate the crc of the prepared buffer
                //Comms Protocol uses DataCrc
                //Network Protocol uses CCITTCrc

                byte crc_byte0, crc_byte1;

                bool valid = true;

                // A packet too short to hold a CRC is invalid.
                if (buffer.Length < 2)
                {
                    return false;
                }

                data_buffer.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length - 2));
              
                    crc = new Crc(new CCITTCrc(data_buffer));


                buffer.Position = buffer.Length - 2;
                crc_byte0 = Convert.ToByte(buffer.ReadByte());

                buffer.Position = buffer.Length - 1;
                crc_byte1 = Convert.ToByte(buffer.ReadByte());

                if ((crc.High != crc_byte0) 
                    || (crc.Low != crc_byte1))
                {
                    valid = false;
                }
            
            
           
            return valid;

        }

        /// <summary>
        /// Framed as a question, so the packet ends with EOQ, the only end byte Find accepts.
        /// framed_buffer should be empty, because Frame reworks all of it.
        /// </summary>
        public void CreatePacket(MemoryStream buffer, ref MemoryStream framed_buffer)
        {
            CCITTCrc crc = new CCITTCrc(buffer);

            #region Add 2 byte CRC to Packet
            framed_buffer.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));
            framed_buffer.WriteByte(crc.High);
            framed_buffer.WriteByte(crc.Low);
            #endregion

            Frame(ref framed_buffer, MessageType.qa_QUESTION);
        }

        public void CreatePacket(object message, ref MemoryStream framed_buffer)
        {
            // message must be a NetworkFrame, or the cast throws; after that the steps match the
            // stream overload.
            MemoryStream buffer = ((NetworkFrame)message).ToMemoryStream();
            CCITTCrc crc = new CCITTCrc(buffer);
            
            #region Add 2 byte CRC to Packet
            framed_buffer.Write(buffer.ToArray(),0,  Convert.ToUInt16(buffer.Length));
            framed_buffer.WriteByte(crc.High);
            framed_buffer.WriteByte(crc.Low);
            #endregion

            Frame(ref framed_buffer,MessageType.qa_QUESTION);
        }

        /// <summary>
        /// UnFrame runs before UnStuff because UnStuff would discard SON and EOQ. The CRC is
        /// checked last because it was escaped when the packet was built.
        /// </summary>
        public bool ProcessPacket(ref MemoryStream packet)
        {
            bool valid = false;

           UnFrame(ref packet);

           UnStuff(ref packet);

            if (this.IsValid(packet))
            {
                valid = true;
            }

            return valid;
        }

        /// <summary>
        /// Fixed answer: network packets never wait for a reply, whatever packet holds.
        /// </summary>
        public bool ExpectResponse(object packet)
        {
            return false;
        }

        /// <summary>
        /// Returns the same value for every packet; the argument is not read.
        /// </summary>
        public int GetPacketTimeout(object packet)
        {
            return 3000;
        }
    }
}
