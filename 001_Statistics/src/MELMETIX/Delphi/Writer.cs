using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace MELMETIX.Delphi
{
    /// <summary>
    /// Writes objects in the form that Reader reads back.
    /// </summary>
    public class Writer : Filer
    {
        public Writer(Stream stream, int bufSize)
            : base(stream, bufSize)
        {
        }

        /// <summary>
        /// Writes a byte through the buffer, writing the buffer out when it is full.
        /// </summary>
        public void Write(byte value)
        {
            if (bufPos == buffer.Length)
            {
                FlushBuffer();
            }

            buffer[bufPos++] = value;
        }

        public void Write(byte[] bytes)
        {
            foreach (var b in bytes)
            {
                Write(b);
            }
        }

        /// <summary>
        /// Writes a 32 bit Integer as 4 bytes, lowest first.
        /// </summary>
        public void WriteInt(int value)
        {
            Write(BitConverter.GetBytes(value));
        }

        public void WriteValue(ValueType value)
        {
            Write((byte)value);
        }

        /// <summary>
        /// Writes a short string: one length byte, then the UTF-8 bytes.
        /// </summary>
        public void WriteStr(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            if (bytes.Length > 255)
            {
                throw new ArgumentException("Short string too long", nameof(value));
            }

            Write((byte)bytes.Length);
            Write(bytes);
        }

        /// <summary>
        /// Writes a string value: a short string when it fits in 255 bytes, else a UTF-8 string.
        /// </summary>
        public void WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            if (bytes.Length <= 255)
            {
                WriteValue(ValueType.String);
                Write((byte)bytes.Length);
                Write(bytes);
            }
            else
            {
                WriteValue(ValueType.UTF8String);
                WriteInt(bytes.Length);
                Write(bytes);
            }
        }

        public void WriteBoolean(bool value)
        {
            WriteValue(value ? ValueType.True : ValueType.False);
        }

        /// <summary>
        /// Writes an Integer in the smallest form that Reader reads back to the same value.
        /// </summary>
        public void WriteInteger(int value)
        {
            if (value >= sbyte.MinValue && value <= sbyte.MaxValue)
            {
                WriteValue(ValueType.Int8);
                Write((byte)value);
            }
            else if (value >= short.MinValue && value <= short.MaxValue)
            {
                WriteValue(ValueType.Int16);
                Write(BitConverter.GetBytes((short)value));
            }
            else
            {
                WriteValue(ValueType.Int32);
                WriteInt(value);
            }
        }

        public void WriteIdent(string value)
        {
            WriteValue(ValueType.Ident);
            WriteStr(value);
        }

        public void WriteListBegin()
        {
            WriteValue(ValueType.List);
        }

        public void WriteListEnd()
        {
            WriteValue(ValueType.Null);
        }

        public void WriteSignature()
        {
            Write(FilerSignature);
        }

        /// <summary>
        /// Writes the name of a property defined by an IPersistent and lets writeData write its value.
        /// </summary>
        public override void DefineProperty(string Name, ReaderProc readData, WriterProc writeData, bool hasData)
        {
            if (hasData && writeData != null)
            {
                WriteStr(Name);
                writeData(this);
            }
        }

        /// <summary>
        /// Writes the name of a binary property, then its bytes as Reader's binary value.
        /// </summary>
        public override void DefineBinaryProperty(string Name, StreamProc readData, StreamProc writeData, bool hasData)
        {
            if (hasData && writeData != null)
            {
                WriteStr(Name);
                using (var mem = new MemoryStream())
                {
                    writeData(mem);
                    WriteValue(ValueType.Binary);
                    WriteInt((int)mem.Length);
                    Write(mem.ToArray());
                }
            }
        }

        /// <summary>
        /// Writes out what is buffered; the stream stays open.
        /// </summary>
        public override void FlushBuffer()
        {
            if (bufPos > 0)
            {
                stream.Write(buffer, 0, bufPos);
                bufPos = 0;
            }
        }

        /// <summary>
        /// Writes a public property that can be read and written. Null values are left out, so
        /// Reader leaves them as the new object has them.
        /// </summary>
        /// <exception cref="NotSupportedException">The property's type has no stored form.</exception>
        public void WriteProperty(object Instance, PropertyInfo propInfo)
        {
            var value = propInfo.GetValue(Instance, null);
            if (value == null)
            {
                return;
            }

            WriteStr(propInfo.Name);
            var type = propInfo.PropertyType;
            if (value is string s)
            {
                WriteString(s);
            }
            else if (value is bool b)
            {
                WriteBoolean(b);
            }
            else if (type.IsEnum)
            {
                WriteIdent(Enum.GetName(type, value));
            }
            else if (value is int i)
            {
                WriteInteger(i);
            }
            else if (type.IsClass && DetectSet(type) == null)
            {
                WriteInstance(value);
            }
            else
            {
                throw new NotSupportedException($"Cannot write property {propInfo.Name} of type {type}");
            }
        }

        /// <summary>
        /// Writes an @object: its class name, its properties and those it defines, then the end of
        /// the list.
        /// </summary>
        protected void WriteInstance(object Instance)
        {
            WriteString(Instance.GetType().Name);
            foreach (var propInfo in Instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (propInfo.CanRead && propInfo.CanWrite && propInfo.GetIndexParameters().Length == 0)
                {
                    WriteProperty(Instance, propInfo);
                }
            }

            if (Instance is IPersistent persistent)
            {
                persistent.DefineProperties(this);
            }

            WriteListEnd();
        }

        /// <summary>
        /// Writes the signature, then the state of an @object.
        /// </summary>
        public void WriteState(object Instance)
        {
            WriteSignature();
            WriteInstance(Instance);
        }
    }
}
