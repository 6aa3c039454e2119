/*
 * Implements IProtocol for comms packets, which begin with SOM, carry a DataCrc checksum and are
 * always sent as answers ending in EOA. Add fills a circular buffer and Find copies out the next
 * frame. ProcessPacket then unframes, unstuffs and checks the CRC, in that order. CreatePacket
 * accepts a raw payload or an IAdvancedMessage, and whether a reply is expected and how long to
 * wait are read from the message itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Advanced.Checksum;
using Advanced.Buffer;
using System.IO;
using Advanced.Message;


namespace Advanced.Communication.Protocol.Advanced
{
    public class AdvancedCommsProtocol : IProtocol
    {
        /// <summary>
        /// Holds received bytes between Add calls until Find sees a full frame.
        /// </summary>
        CircularBuffer circular_buffer;
        
        const ushort PACKET_BUFFER_LENGTH = 1000;

        #region Constructor

        public AdvancedCommsProtocol()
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

        /// <summary>
        /// Searches for the first SOM and moves the tail onto it, dropping any bytes ahead of it,
        /// then looks for the earlier of EOA and EOQ from that point.
        /// </summary>
        public bool Find(ref MemoryStream buffer)
        {
            bool found_message = false;
            int start_index = -1;
            int stop_index = -1;

            start_index = circular_buffer.Find(Convert.ToByte(Framing.SOM));

            if (start_index != -1)
            {
                if (start_index != circular_buffer.Tail.Value)
                {
                    circular_buffer.Tail.Value = (UInt16)start_index;
                }


                // The end search starts at the SOM, so end bytes lying before it are ignored;
                // either EOA or EOQ closes the frame.
                stop_index = circular_buffer.FindEither(Convert.ToByte(Framing.EOA), Convert.ToByte(Framing.EOQ), (UInt16)start_index);

                if (stop_index != -1)
                {
                    // The return value is whatever Copy reports; no bytes are removed here.
                    found_message = circular_buffer.Copy(ref buffer, Convert.ToUInt16(stop_index));
                }
            }

            return found_message;
        }

        /// <summary>
        /// Uses the same escaping as PacketProcessing.Frame and starts with SOM. Example: question
        /// body 3, 255 becomes 254, 3, 250, 5, 253.
        /// </summary>
        void Frame(ref MemoryStream buffer,MessageType message_type)
        {
            ushort i;
            MemoryStream framed_buffer = new MemoryStream();

            byte b;
            framed_buffer.WriteByte(Convert.ToByte(Framing.SOM));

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

            // SetLength(0) resets Position to 0, so the write replaces the old content rather than
            // appending to it.
            buffer.SetLength(0);
            buffer.Write(framed_buffer.ToArray(), 0, Convert.ToInt32(framed_buffer.Length));

        }

        /// <summary>
        /// Also accepts a SON start, though Find here only returns SOM frames. The buffer needs at
        /// least one byte, since b[0] is read directly, and a length that fits in a UInt16.
        /// </summary>
        public void UnFrame(ref MemoryStream buffer)
        {
            MemoryStream ms = new MemoryStream();

            ms.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));

            byte[] b = ms.ToArray();

            if ((b[0] == Convert.ToByte(Framing.SOM)) || (b[0] == Convert.ToByte(Framing.SON)))
            {
                if ((b[b.Length - 1] == Convert.ToByte(Framing.EOA)) || (b[b.Length - 1] == Convert.ToByte(Framing.EOQ)))
                {
                    buffer.SetLength(0);
                    buffer.Write(b, 1, b.Length - 2);        
                }
            }

        }

        /// <summary>
        /// After STUFF, the next byte below 250 gets 250 added, and bytes above 250 are dropped.
        /// Example: 3, 250, 5 becomes 3, 255.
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
        /// Always uses DataCrc. The computed High and Low must equal the second-last and last
        /// bytes, which is the order CreatePacket writes them.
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
           
                crc = new Crc(new DataCrc(data_buffer));         
    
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
        /// Always framed as an answer, so the packet ends with EOA. framed_buffer should be empty,
        /// because Frame reworks all of it.
        /// </summary>
        public void CreatePacket(MemoryStream buffer, ref MemoryStream framed_buffer)
        {
            DataCrc crc  = new DataCrc(buffer);

            #region Add 2 byte CRC to Packet
            framed_buffer.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));
            framed_buffer.WriteByte(crc.High);
            framed_buffer.WriteByte(crc.Low);
            #endregion

            Frame(ref framed_buffer,MessageType.qa_ANSWER);

        }

        /// <summary>
        /// message must implement IAdvancedMessage, or the cast throws; after that the steps match
        /// the stream overload.
        /// </summary>
        public void CreatePacket(object message, ref MemoryStream framed_buffer)
        {
            MemoryStream buffer = ((IAdvancedMessage)message).ToMemoryStream();
            DataCrc crc = new DataCrc(buffer);

            #region Add 2 byte CRC to Packet
            framed_buffer.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));
            framed_buffer.WriteByte(crc.High);
            framed_buffer.WriteByte(crc.Low);
            #endregion

            Frame(ref framed_buffer, MessageType.qa_ANSWER);
        }

        /// <summary>
        /// UnFrame must run first because UnStuff drops every byte above 250, including SOM and
        /// EOA. The CRC check comes last because the CRC was escaped along with the body. On
        /// return, packet holds the unstuffed payload followed by its two CRC bytes.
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
        /// Both lookups cast to IAdvancedMessage, so packet must be one.
        /// </summary>
        public bool ExpectResponse(object packet)
        {
            return ((IAdvancedMessage)packet).ExpectResponse;
        }

        public int GetPacketTimeout(object packet)
        {
            return ((IAdvancedMessage)packet).Timeout;
        }
    }
}
