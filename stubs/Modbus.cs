// Replacement for the Modbus library (Modbus.Device), which no registry here serves: a Modbus RTU
// master on the SerialPort it is given, with only the members that the program calls.
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus
{
    /// <summary>The slave answered with a Modbus exception reply.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte code)
            : base("Modbus exception " + code + " for function " + (function & 0x7F)) { }
    }
}

namespace Modbus.Device
{
    public interface IModbusMaster
    {
        ModbusTransport Transport { get; }
        ushort[] ReadHoldingRegisters(byte slave, ushort start, ushort count);
        ushort[] ReadInputRegisters(byte slave, ushort start, ushort count);
        bool[] ReadCoils(byte slave, ushort start, ushort count);
        bool[] ReadInputs(byte slave, ushort start, ushort count);
        void WriteSingleRegister(byte slave, ushort address, ushort value);
        void WriteSingleCoil(byte slave, ushort address, bool value);
        void WriteMultipleRegisters(byte slave, ushort start, ushort[] values);
        void WriteMultipleCoils(byte slave, ushort start, bool[] values);
    }

    public class ModbusTransport
    {
        private readonly SerialPort m_port;

        internal ModbusTransport(SerialPort port)
        {
            m_port = port;
            Retries = 3;
        }

        /// <summary>Further tries after a request times out or gets a damaged reply.</summary>
        public int Retries { get; set; }

        public int WriteTimeout
        {
            get { return m_port.WriteTimeout; }
            set { m_port.WriteTimeout = value; }
        }

        /// <summary>One request at a time: the poll and the user's writes share a master.</summary>
        internal byte[] Request(byte slave, byte function, byte[] data, int replyDataLength)
        {
            lock (this) {
                for (int attempt = 0; ; attempt++) {
                    try {
                        return Exchange(slave, function, data, replyDataLength);
                    } catch (Exception ex) when (ex is TimeoutException || ex is IOException) {
                        if (attempt >= Retries)
                            throw;
                    }
                }
            }
        }

        private byte[] Exchange(byte slave, byte function, byte[] data, int replyDataLength)
        {
            byte[] frame = new byte[data.Length + 4];
            frame[0] = slave;
            frame[1] = function;
            Array.Copy(data, 0, frame, 2, data.Length);
            AppendCrc(frame);

            m_port.DiscardInBuffer();
            m_port.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(3);
            bool exception = (head[1] & 0x80) != 0;
            int length = exception ? 5 : replyDataLength + 4;
            byte[] reply = new byte[length];
            Array.Copy(head, reply, 3);
            Array.Copy(ReadExactly(length - 3), 0, reply, 3, length - 3);

            if (Crc(reply, length - 2) != (reply[length - 2] | reply[length - 1] << 8))
                throw new IOException("Modbus reply has a wrong CRC");
            if (reply[0] != slave || (reply[1] & 0x7F) != function)
                throw new IOException("Modbus reply from another slave or function");
            if (exception)
                throw new SlaveException(reply[1], reply[2]);

            byte[] result = new byte[replyDataLength];
            Array.Copy(reply, 2, result, 0, replyDataLength);
            return result;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count; ) {
                int n = m_port.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("The serial port has no other end any more");
                read += n;
            }
            return buffer;
        }

        private static void AppendCrc(byte[] frame)
        {
            int crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        /// <summary>CRC-16/MODBUS: polynomial 0xA001 reflected, start 0xFFFF.</summary>
        internal static int Crc(byte[] bytes, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++) {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }

    public class ModbusSerialMaster : IModbusMaster
    {
        private readonly ModbusTransport m_transport;

        private ModbusSerialMaster(SerialPort port)
        {
            m_transport = new ModbusTransport(port);
        }

        public static ModbusSerialMaster CreateRtu(SerialPort port)
        {
            return new ModbusSerialMaster(port);
        }

        public ModbusTransport Transport
        {
            get { return m_transport; }
        }

        public ushort[] ReadHoldingRegisters(byte slave, ushort start, ushort count)
        {
            return ReadRegisters(slave, 3, start, count);
        }

        public ushort[] ReadInputRegisters(byte slave, ushort start, ushort count)
        {
            return ReadRegisters(slave, 4, start, count);
        }

        public bool[] ReadCoils(byte slave, ushort start, ushort count)
        {
            return ReadBits(slave, 1, start, count);
        }

        public bool[] ReadInputs(byte slave, ushort start, ushort count)
        {
            return ReadBits(slave, 2, start, count);
        }

        public void WriteSingleRegister(byte slave, ushort address, ushort value)
        {
            m_transport.Request(slave, 6, Words(address, value), 4);
        }

        public void WriteSingleCoil(byte slave, ushort address, bool value)
        {
            m_transport.Request(slave, 5, Words(address, (ushort)(value ? 0xFF00 : 0)), 4);
        }

        public void WriteMultipleRegisters(byte slave, ushort start, ushort[] values)
        {
            byte[] data = new byte[5 + values.Length * 2];
            Array.Copy(Words(start, (ushort)values.Length), data, 4);
            data[4] = (byte)(values.Length * 2);
            for (int i = 0; i < values.Length; i++) {
                data[5 + i * 2] = (byte)(values[i] >> 8);
                data[6 + i * 2] = (byte)values[i];
            }
            m_transport.Request(slave, 16, data, 4);
        }

        public void WriteMultipleCoils(byte slave, ushort start, bool[] values)
        {
            int bytes = (values.Length + 7) / 8;
            byte[] data = new byte[5 + bytes];
            Array.Copy(Words(start, (ushort)values.Length), data, 4);
            data[4] = (byte)bytes;
            for (int i = 0; i < values.Length; i++) {
                if (values[i])
                    data[5 + i / 8] |= (byte)(1 << (i % 8));
            }
            m_transport.Request(slave, 15, data, 4);
        }

        /// <summary>
        /// This stub never checks the count. NModbus throws ArgumentException before sending when a
        /// register count is outside 1 to 125.
        /// </summary>
        private ushort[] ReadRegisters(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = m_transport.Request(slave, function, Words(start, count), 1 + count * 2);
            ushort[] values = new ushort[count];
            for (int i = 0; i < count; i++)
                values[i] = (ushort)(reply[1 + i * 2] << 8 | reply[2 + i * 2]);
            return values;
        }

        /// <summary>
        /// Here too the count goes unchecked. NModbus refuses a coil or input count outside 1 to
        /// 2000 with ArgumentException.
        /// </summary>
        private bool[] ReadBits(byte slave, byte function, ushort start, ushort count)
        {
            byte[] reply = m_transport.Request(slave, function, Words(start, count), 1 + (count + 7) / 8);
            bool[] values = new bool[count];
            for (int i = 0; i < count; i++)
                values[i] = (reply[1 + i / 8] & (1 << (i % 8))) != 0;
            return values;
        }

        private static byte[] Words(ushort first, ushort second)
        {
            return new byte[] { (byte)(first >> 8), (byte)first, (byte)(second >> 8), (byte)second };
        }
    }
}
