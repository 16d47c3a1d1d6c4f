using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UCUpdater.UCSerializer
{
    /// <summary>
    /// Writes and reads a packet body: its public fields in declaration order, little-endian; a
    /// string is a ushort UTF-8 byte count and the bytes, an int or uint 4 bytes.
    /// </summary>
    internal static class PacketSerializer
    {
        public static void Write(BinaryWriter _writer, object _body)
        {
            foreach (FieldInfo field in Fields(_body.GetType()))
            {
                object value = field.GetValue(_body);
                if (field.FieldType == typeof(string))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes((string)value ?? string.Empty);
                    _writer.Write(checked((ushort)bytes.Length));
                    _writer.Write(bytes);
                }
                else if (field.FieldType == typeof(uint))
                    _writer.Write((uint)value);
                else
                    _writer.Write((int)value);
            }
        }

        /// <summary>
        /// Throws EndOfStreamException when the bytes end before the last field.
        /// </summary>
        public static object Read(BinaryReader _reader, Type _type)
        {
            object body = Activator.CreateInstance(_type, true);
            foreach (FieldInfo field in Fields(_type))
            {
                if (field.FieldType == typeof(string))
                {
                    int count = _reader.ReadUInt16();
                    byte[] bytes = _reader.ReadBytes(count);
                    if (bytes.Length != count)
                        throw new EndOfStreamException();
                    field.SetValue(body, Encoding.UTF8.GetString(bytes));
                }
                else if (field.FieldType == typeof(uint))
                    field.SetValue(body, _reader.ReadUInt32());
                else
                    field.SetValue(body, _reader.ReadInt32());
            }
            return body;
        }

        private static FieldInfo[] Fields(Type _type)
        {
            return _type.GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken).ToArray();
        }
    }
}
