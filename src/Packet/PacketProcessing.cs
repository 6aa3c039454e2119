/*
 * Frames payloads for sending and recovers them from received bytes. Received data is appended to
 * a circular buffer with Add. Find locates the next start byte and the first end byte after it,
 * copies that span out through Copy, and records in DataFrameType whether the frame began with SOM
 * or SON. UnFrame, UnStuff and IsValid then take the frame back to its payload and check its CRC,
 * with the frame type choosing the CRC algorithm. For sending, CreatePacket appends a two-byte CRC
 * and Frame escapes and wraps the result. Find removes nothing itself; dropping bytes is left to
 * Remove.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Advanced.Buffer;
using Advanced.Checksum;
using System.IO;

namespace Advanced.Communication.Packet
{
    /// <summary>
    /// Handles framing, unframing, stuffing, unstuffing, CRC checking and CRC appending
    /// </summary>
    public class PacketProcessing
    {
        /// <summary>
        /// Outcome of the last Find: InvalidFrame unless a complete frame was found, otherwise
        /// CommsFrame or NetworkFrame according to its start byte.
        /// </summary>
        public enum FrameType
        {
            InvalidFrame,
            CommsFrame,
            NetworkFrame
        }

        #region Frame Byte Values
        /// <summary>
        /// Reserved Framing values
        /// </summary>
        public enum Framing
        {
            /// <summary>
            /// 250 to be used as STUFF byte
            /// </summary>
            STUFF = 250,

            /// <summary>
            /// 251 to be used as Start of Network Message byte
            /// </summary>
            SON = 251,

            /// <summary>
            /// 252 to be used as End of Encrypted Message byte
            /// </summary>
            ENM = 252,

            /// <summary>
            /// 253 to be used as End of Communications Question byte
            /// </summary>
            EOQ = 253,

            /// <summary>
            /// 253 to be used as End of Message byte
            /// </summary>
            BMS_EOM = 253,

            /// <summary>
            /// 254 to be used as Start of Communication Message byte
            /// </summary>
            SOM = 254,

            /// <summary>
            /// 255 to be used as End of Communications Answer byte
            /// </summary>
            EOA = 255
            
        }


        /// <summary>
        /// Picks the end byte Frame writes: qa_QUESTION gives EOQ, and anything else gives EOA.
        /// </summary>
        public enum MessageType
        {
            qa_QUESTION,
            qa_ANSWER

        }

        #endregion


        const ushort PACKET_BUFFER_LENGTH = 1000;

        /// <summary>
        /// Keeps received bytes across Add calls, so a frame that arrives in pieces is found once
        /// its end byte is in.
        /// </summary>
        CircularBuffer circular_buffer;

        private FrameType dataFrameType;

        public FrameType DataFrameType
        {
            get { return dataFrameType; }

        }




        #region Constructor

        public PacketProcessing()
        {
            circular_buffer = new CircularBuffer(PACKET_BUFFER_LENGTH);
            dataFrameType = FrameType.InvalidFrame;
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
        /// The earlier of SOM and SON starts the frame, and the earlier of EOA and EOQ after it
        /// ends it, so frames are taken in the order they came.
        /// </summary>
        public bool Find(ref MemoryStream buffer)
        {
            bool found_message = false;
            int start_index = -1;
            int stop_index = -1;

            // Reset on every call, so a failed search never leaves an earlier frame's type behind.
            dataFrameType = FrameType.InvalidFrame;

            start_index = circular_buffer.FindEither(Convert.ToByte(Framing.SOM), Convert.ToByte(Framing.SON), circular_buffer.Tail.Value);

            FrameType frameType = FrameType.CommsFrame;

            // The start counts as network only if it is at the position the buffer reports for
            // SON; otherwise the frame stays a comms frame.
            if ((start_index != -1) && (start_index == circular_buffer.Find(Convert.ToByte(Framing.SON))))
            {
                frameType = FrameType.NetworkFrame;
            }


            if (start_index != -1)
            {
                // Copy gets only the stop index, so the tail is moved onto the start byte first;
                // it stays there if no end byte has arrived yet.
                if (start_index != circular_buffer.Tail.Value)
                {
                    circular_buffer.Tail.Value = (UInt16)start_index;
                }


                stop_index = circular_buffer.FindEither(Convert.ToByte(Framing.EOA), Convert.ToByte(Framing.EOQ), (UInt16)start_index);

                if (stop_index != -1)
                {
                   found_message = circular_buffer.Copy(ref buffer, Convert.ToUInt16(stop_index));
                   
                    // Set whenever an end byte was found, even if Copy returned false.
                    dataFrameType = frameType;
                }
            }

            return found_message;
        }

        /// <summary>
        /// Rewrites buffer as SOM, then the escaped body, then EOQ or EOA. Each body byte of STUFF
        /// or more becomes STUFF followed by the value minus STUFF, so the values 250 to 255 never
        /// appear inside a frame. Example: answer body 1, 251 becomes 254, 1, 250, 1, 255.
        /// </summary>
        void Frame(ref MemoryStream buffer, PacketProcessing.MessageType message_type)
        {
            ushort i;
            MemoryStream framed_buffer = new MemoryStream();

            byte b;
            framed_buffer.WriteByte(Convert.ToByte(PacketProcessing.Framing.SOM));

            for (i = 0; i < buffer.Length; i++)
            {
                buffer.Position = i;

                b = Convert.ToByte(buffer.ReadByte());

                if (b >= Convert.ToByte(PacketProcessing.Framing.STUFF))
                {
                    framed_buffer.WriteByte(Convert.ToByte(PacketProcessing.Framing.STUFF));
                    framed_buffer.WriteByte(Convert.ToByte(b - Convert.ToByte(PacketProcessing.Framing.STUFF)));
                }
                else
                {
                    framed_buffer.WriteByte(b);
                }


            }

            if (message_type == PacketProcessing.MessageType.qa_QUESTION)
            {
                framed_buffer.WriteByte(Convert.ToByte(PacketProcessing.Framing.EOQ));
            }
            else
            {
                framed_buffer.WriteByte(Convert.ToByte(PacketProcessing.Framing.EOA));
            }

            // SetLength(0) also moves Position to 0, so the framed bytes replace the old content
            // from the start.
            buffer.SetLength(0);
            buffer.Write(framed_buffer.ToArray(), 0, Convert.ToInt32(framed_buffer.Length));
            
        }

        /// <summary>
        /// Drops the first and last byte when the first is SOM or SON and the last is EOA or EOQ;
        /// otherwise buffer is left as it is. b[0] is read unguarded, so the buffer needs at least
        /// one byte. Example: 254, 1, 250, 1, 255 becomes 1, 250, 1.
        /// </summary>
        public void UnFrame(ref MemoryStream buffer)
        {
            MemoryStream ms = new MemoryStream();

            ms.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));

            byte[] b = ms.ToArray();


            if ((b[0] == Convert.ToByte(PacketProcessing.Framing.SOM)) || (b[0] == Convert.ToByte(PacketProcessing.Framing.SON)))
            {
                if ((b[b.Length - 1] == Convert.ToByte(PacketProcessing.Framing.EOA)) || (b[b.Length - 1] == Convert.ToByte(PacketProcessing.Framing.EOQ)))
                {
                    buffer.SetLength(0);
                    buffer.Write(b, 1, b.Length - 2);        
                }
            }

        }

        /// <summary>
        /// Undoes Frame's escaping: STUFF sets a flag, and the next byte below STUFF gets STUFF
        /// added back. Bytes above STUFF are discarded, so any leftover framing byte vanishes.
        /// Example: 1, 250, 1 becomes 1, 251.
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

                if (b == Convert.ToByte(PacketProcessing.Framing.STUFF))
                {
                    after_stuff = true;
                }
                else if (b < Convert.ToByte(PacketProcessing.Framing.STUFF))
                {
                    // The flag is cleared only in this branch, so a byte above STUFF that falls
                    // between STUFF and the next low byte does not cancel the escape.
                    if (after_stuff)
                    {
                        b += Convert.ToByte(PacketProcessing.Framing.STUFF);
                    }

                    unstuffed_buffer.WriteByte(b);
                    after_stuff = false;
                }
                 

               
            }

            buffer.SetLength(0);
            buffer.Write(unstuffed_buffer.ToArray(), 0, Convert.ToInt32(unstuffed_buffer.Length));

        }

        /// <summary>
        /// Reads the last two bytes as the CRC, high byte then low, and compares them with a CRC
        /// computed over the bytes before them; frame selects which of the two CRC classes is used.
        /// Run it after UnStuff, since CreatePacket adds the CRC before Frame escapes it.
        /// </summary>
        public bool IsValid(MemoryStream buffer,PacketProcessing.FrameType frame)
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
            if (frame == FrameType.CommsFrame)
            {
                crc = new Crc(new DataCrc(data_buffer));
            }
            else if (frame == FrameType.NetworkFrame)
            {
                crc = new Crc(new CCITTCrc(data_buffer));
            }
            buffer.Position = buffer.Length - 2;
            crc_byte0 = Convert.ToByte(buffer.ReadByte());            

            buffer.Position = buffer.Length - 1;
            crc_byte1 = Convert.ToByte(buffer.ReadByte());

            if ((crc.High != crc_byte0) || (crc.Low != crc_byte1))
            {
                valid = false;
            }

            return valid;

        }

        /// <summary>
        /// Appends the DataCrc of buffer, high byte then low, and frames the whole with
        /// message_type. framed_buffer should start empty, because Frame reworks all of its content
        /// from index 0.
        /// </summary>
        public void CreatePacket(MemoryStream buffer, ref MemoryStream framed_buffer,PacketProcessing.MessageType message_type)
        {
            DataCrc crc  = new DataCrc(buffer);

            #region Add 2 byte CRC to Packet
            framed_buffer.Write(buffer.ToArray(), 0, Convert.ToUInt16(buffer.Length));
            framed_buffer.WriteByte(crc.High);
            framed_buffer.WriteByte(crc.Low);
            #endregion

            Frame(ref framed_buffer, message_type);
        }


    }
}
