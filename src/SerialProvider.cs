/*
 * Talks to a device over a serial port at 115200 baud, 8N1, using framed messages. A sender thread
 * takes queued requests one at a time, wraps each command and argument in a 0xFC "REQ#" frame with
 * a length and a CRC-16, writes it and waits for the answer. Meanwhile the port's DataReceived
 * handler rebuilds incoming frames byte by byte and dispatches them by tag. An answer is matched
 * to the request the sender marked active, whose handler is called and whose state becomes
 * Complete to release the sender. Connect must come before AddRequest, and Disconnect stops the
 * thread before closing the port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ZentaRex
{
    /// <summary>
    /// Null is also passed for the NULL marker request and for answer or event text that lacks the
    /// separator marking the other types.
    /// </summary>
    public enum AnswerType { Null, Read, Write, Event }
    public delegate void CommandHandler(string data, AnswerType type);
    public delegate void LogWriter(string data);

    public class SerialProvider
    {
        enum ThreadState { Runing, Stoping, Stoped };

        private Thread connection_thread = null;
        private Queue connection_queue = null;
        /// <summary>
        /// Static, like the parser state below, so all instances share one receive buffer and
        /// parser, and each constructor replaces the buffer with a fresh 1024-byte one.
        /// </summary>
        private static byte[] rx_buffer = null;
        private ThreadState thread_state = ThreadState.Stoped;
        /// <summary>
        /// Receive parser state. rx_count stays -1 until both length bytes (indexes 5 and 6) have
        /// arrived, and rx_count_low holds the low byte meanwhile.
        /// </summary>
        private static int rx_state = 0, rx_index = 0, rx_count = -1, rx_count_low = 0;
        private SerialPort serial_port = null;
        /// <summary>
        /// The request whose answer DataHandler accepts. The sender thread sets it just before
        /// writing and clears it after the wait, so answers arriving outside that window are
        /// dropped.
        /// </summary>
        private SerialRequest request_active = null;

        /// <summary>
        /// Raised on the sender thread when a request with a handler times out, after the rest of
        /// the queue has been discarded.
        /// </summary>
        public event Action ReceivedError = () => { };

        CommandHandler event_handler = null;
        LogWriter log_writer = null;

        public SerialProvider(CommandHandler event_handler, LogWriter log_writer)
        {
            rx_buffer = new byte[1024];
            this.event_handler = event_handler;
            this.log_writer = log_writer;
        }

        public bool Connect(string serial_name)
        {
            // The thread starts before the port opens, and a failed open goes through Disconnect,
            // which stops it again.
            connection_queue = Queue.Synchronized(new Queue());
            thread_state = ThreadState.Runing;
            connection_thread = new Thread(ThreadProcedure);
            connection_thread.Start();
            serial_port = new SerialPort(serial_name, 115200, Parity.None, 8, StopBits.One);
            serial_port.Handshake = Handshake.None;
            serial_port.DataReceived += ReceivedHandler;
            serial_port.WriteTimeout = 500;
            serial_port.ReadTimeout = 500;
            try
            {
                if (!serial_port.IsOpen)
                {
                    // Resets the parser so that a frame cut short in an earlier session does not
                    // absorb the first bytes of the new one.
                    rx_state = 0;
                    rx_index = 0;
                    rx_count = -1;
                    serial_port.Open();
                }

                return true;
            }
            catch (Exception)
            {
                Disconnect();
                return false;
            }
        }

        public void Disconnect()
        {
            if (connection_thread != null)
            {
                // The thread reads this flag only after its current iteration, so Join can wait
                // out a pending request's full timeout.
                thread_state = ThreadState.Stoping;
                connection_thread.Join();
                connection_thread = null;
            }
            if (connection_queue != null)
            {
                connection_queue.Clear();
                connection_queue = null;
            }
            if (serial_port != null)
            {
                // SerialPort raises DataReceived under a lock on its stream, and only while open, so
                // closing under that lock never cuts a ReceivedHandler short.
                if (serial_port.IsOpen) lock (serial_port.BaseStream) serial_port.Close();
                serial_port = null;
            }
        }

        private void ThreadProcedure()
        {
            do
            {
                if (connection_queue.Count > 0)
                {
                    SerialRequest request = (SerialRequest)connection_queue.Dequeue();

                    // A NULL command writes nothing and calls the handler at once with null, so it
                    // runs in queue order after the earlier requests were handled.
                    if (request.command == "NULL")
                    {
                        request.handler?.Invoke(null, AnswerType.Null);
                    }
                    else
                    {
                        // Frame layout is 0xFC, "REQ#", length low and high byte, payload, then
                        // CRC low and high byte, 9 bytes of overhead in all. For command "VER" and
                        // arg "?" the length is 4 and the frame is 13 bytes.
                        string str = request.command + request.arg;
                        int str_lenght = str.Length;
                        int index = 0;
                        byte[] str_buffer = new byte[str_lenght + 9];
                        str_buffer[index++] = 0xFC;
                        str_buffer[index++] = (byte)'R';
                        str_buffer[index++] = (byte)'E';
                        str_buffer[index++] = (byte)'Q';
                        str_buffer[index++] = (byte)'#';
                        str_buffer[index++] = (byte)(str_lenght & 0xFF);
                        str_buffer[index++] = (byte)((str_lenght & 0xFF00) >> 8);
                        byte[] str_byte = Encoding.Default.GetBytes(str);
                        for (int i = 0; i < str.Length; i++)
                        {
                            str_buffer[index++] = str_byte[i];
                        }
                        // The CRC covers the marker, tag, length and payload, meaning every byte
                        // written so far.
                        ushort crc16 = CalcCRC16(str_buffer, 0, index);
                        str_buffer[index++] = (byte)(crc16 & 0xFF);
                        str_buffer[index++] = (byte)((crc16 & 0xFF00) >> 8);

                        request.state = SerialRequest.RequestState.Runing;
                        request_active = request;
                        serial_port.Write(str_buffer, 0, index);
                        // With a handler, the thread polls every 10 ms until DataHandler marks the
                        // request Complete or the count reaches zero, so the default of 100 gives
                        // about one second. The count is decremented on the request object itself.
                        if (request.handler != null)
                        {
                            while ((request.state == SerialRequest.RequestState.Runing) && (request.timeout != 0))
                            {
                                Thread.Sleep(10);
                                request.timeout--;
                            }
                            // A timeout drops every queued request before raising ReceivedError.
                            if (request.state == SerialRequest.RequestState.Runing)
                            {
                                request.state = SerialRequest.RequestState.Timeout;
                                connection_queue.Clear();
                                ReceivedError();
                            }
                        }
                        else
                        {
                            // Without a handler no answer is awaited, and a fixed 100 ms pause
                            // spaces out the next frame.
                            Thread.Sleep(100);
                        }
                        request_active = null;
                    }
                }
                Thread.Sleep(10);
            } while (thread_state == ThreadState.Runing);
            thread_state = ThreadState.Stoped;
        }

        private void ReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            int rx_byte_value;
            int bytes_to_read = serial_port.BytesToRead;
            for (int num_byte = 0; num_byte < bytes_to_read; num_byte++)
            {
                rx_byte_value = serial_port.ReadByte();
                switch (rx_state)
                {
                    // State 0 skips bytes until the 0xFC start marker, and state 1 stores the rest
                    // of the frame. The tag bytes are not checked here.
                    case 0:
                        if (rx_byte_value == 0xFC)
                        {
                            rx_buffer[rx_index++] = (byte)rx_byte_value;
                            rx_state = 1;
                        }
                        break;
                    case 1:
                        // The length is little-endian at indexes 5 and 6 and is known only once
                        // byte 6 arrives, so until then the size and completion checks are
                        // skipped.
                        if (rx_index == 5) rx_count_low = rx_byte_value;
                        if (rx_index == 6) rx_count = (rx_byte_value << 8) | rx_count_low;
                        // A frame whose length plus 9 overhead bytes exceeds the 1024-byte buffer
                        // (any length over 1015) is abandoned, and the parser hunts for the next
                        // 0xFC.
                        if (rx_count != -1 && rx_count + 9 > rx_buffer.Length)
                        {
                            rx_index = 0; rx_state = 0; rx_count = -1; rx_count_low = 0;
                            break;
                        }
                        rx_buffer[rx_index++] = (byte)rx_byte_value;
                        rx_state = 1;
                        // The frame is complete once length+9 bytes are stored, so a length of 3
                        // ends at 12 bytes. DataHandler then runs on the port's event thread.
                        if (rx_count != -1 && rx_index == rx_count + 9)
                        {
                            rx_index = 0; rx_state = 0; rx_count = -1; rx_count_low = 0;
                            DataHandler(rx_buffer);
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void DataHandler(byte[] data_buffer)
        {
            // The tag comes from positions 1 to 4, and the payload from position 7 with the length
            // read back from bytes 5 and 6, so bytes left over from an earlier, longer frame are
            // ignored.
            string tag = Encoding.Default.GetString(data_buffer).Substring(1, 4);
            string data_str = Encoding.Default.GetString(data_buffer).Substring(7, ((data_buffer[6] << 8) | data_buffer[5]));
            switch (tag)
            {
                case "ANS#":
                    SerialRequest request = request_active;
                    // An answer is accepted only for the active request, and only if it starts
                    // with that request's command. The text after the command and two more
                    // characters is passed on trimmed, with type Read for "?:" and Write for "=:";
                    // "VER?: 1.2" gives "1.2" and Read. The state changes only after the handler
                    // returns, so the sender keeps waiting until then.
                    if (request != null && data_str.StartsWith(request.command))
                    {
                        request.handler?.Invoke(data_str.Substring(request.command.Length + 2).Trim(), data_str.Contains("?:") ? AnswerType.Read :
                                                                                                        data_str.Contains("=:") ? AnswerType.Write : AnswerType.Null);
                        request.state = SerialRequest.RequestState.Complete;
                    }
                    break;
                case "EVE#":
                    // Events and log lines go to the delegates given to the constructor, which
                    // must be non-null when those tags arrive. ERR# and unknown tags are dropped.
                    event_handler.Invoke(data_str, data_str.Contains("::") ? AnswerType.Event : AnswerType.Null);
                    break;
                case "LOG#":
                    log_writer.Invoke(data_str);
                    break;
                case "ERR#":
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Works only between Connect and Disconnect, while the queue exists. The queue is
        /// synchronized, so any thread may call this.
        /// </summary>
        public void AddRequest(SerialRequest request)
        {
            connection_queue.Enqueue(request);
        }

        /// <summary>
        /// CRC-16 with initial value 0xFFFF, reflected polynomial 0xA001 and no final XOR, the
        /// CRC-16/MODBUS variant. Each byte is XORed into the low byte, then eight shift steps XOR
        /// in the polynomial whenever a 1 bit shifts out.
        /// </summary>
        private static ushort CalcCRC16(IList<byte> input, int start, int length)
        {
            int crc16 = 0xFFFF;
            for (int i = start; i < (start + length); i++)
            {
                crc16 = (crc16 & 0xFF00) | ((crc16 & 0xFF) ^ input[i]);
                for (int j = 0; j < 8; j++)
                {
                    if ((crc16 & 0x01) > 0)
                    {
                        crc16 = (crc16 >> 1) ^ 0xA001;
                    }
                    else
                    {
                        crc16 = crc16 >> 1;
                    }
                }
            }
            return (ushort)crc16;
        }
    }
}
