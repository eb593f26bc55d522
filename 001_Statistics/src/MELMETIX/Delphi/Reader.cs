using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using MELMETIX.Delphi.Types;

namespace MELMETIX.Delphi
{
    public class Reader : Filer
    {
        #region error messages
        protected const string SInvalidImage = "Invalid image";

        protected const string SInvalidPropertyValue = "Invalid property value";

        protected const string SReadError = "Read error";
        #endregion

        protected string propName;

        private readonly List<object> objectList = new List<object>();

        public Reader(Stream stream, int bufSize)
            : base(stream, bufSize)
        {
        }

        /// <summary>
        /// Reports whether the property value list has been fully read.
        /// </summary>
        public bool EndOfList => NextValue() == ValueType.Null;

        /// <summary>
        /// Position of read cursor in the stream, seting this will flush read cache.
        /// </summary>
        public long Position
        {
            get
            {
                // Bytes already pulled from the stream but not yet consumed are subtracted, so
                // this is the logical read position, not the stream's.
                return stream.Position - bufEnd + bufPos;
            }
            set
            {
                stream.Position = value;
                // Discarding the cache is required; otherwise the next read would return bytes
                // buffered from the old position.
                bufPos = bufEnd = 0;
            }
        }

        /// <summary>
        /// Creates read error exception.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>Read error exception.</returns>
        protected Exception ReadError(string message)
        {
            return new EReadError(message);
        }

        /// <summary>
        /// Creates property value error exception.
        /// </summary>
        /// <param name="propertyName">The name of the invalid property. If set to null message without name is created.</param>
        /// <returns>Property value error exception.</returns>
        protected Exception PropValueError(string propertyName = null)
        {
            return propertyName == null ? ReadError(SInvalidPropertyValue) : ReadError($"{SInvalidPropertyValue}: {propertyName}");
        }

        [Serializable]
        public class EReadError : Exception
        {
            public EReadError()
            {
            }

            public EReadError(string message) : base(message)
            {
            }

            public EReadError(string message, Exception innerException) : base(message, innerException)
            {
            }

            protected EReadError(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }
        }

        /// <summary>
        /// Reads from the stream into internal buffer.
        /// </summary>
        protected void ReadBuffer()
        {
            // A zero-byte read means end of stream, so running out of data mid-value throws rather
            // than looping forever in Read.
            bufEnd = stream.Read(buffer, 0, buffer.Length);
            if (bufEnd == 0)
            {
                throw ReadError(SReadError);

            }

            bufPos = 0;
        }

        /// <summary>
        /// Reads the an array of bytes from the stream, reads from stream cache.
        /// </summary>
        /// <param name="buffer">The buffer to store data.</param>
        /// <param name="position">The position in the buffer.</param>
        /// <param name="count">The number of bytes to read.</param>
        public void Read(byte[] buffer, int position, int count)
        {
            while (count > 0)
            {
                // Copies whatever is left in the cache first, then refills; a count of zero or
                // less copies nothing and never touches the stream.
                var l = Math.Min(bufEnd - bufPos, count);
                Array.Copy(this.buffer, bufPos, buffer, position, l);
                position += l;
                bufPos += l;
                count -= l;

                if (count > 0)
                {
                    ReadBuffer();
                }
            }
        }

        /// <summary>
        /// Reads the an array of bytes from the stream, reads from stream cache.
        /// </summary>
        /// <param name="buffer">The buffer to store data.</param>
        public void Read(byte[] buffer)
        {
            Read(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Reads a byte from the stream.
        /// </summary>
        /// <returns></returns>
        public byte Read()
        {
            if (bufPos == bufEnd)
            {
                ReadBuffer();
            }

            return buffer[bufPos++];
        }

        /// <summary>
        /// Reads 4 bytes from the stream and converts them as 32 bit Integer.
        /// </summary>
        /// <returns></returns>
        public int ReadInt()
        {
            // Little-endian: the first byte is the lowest. For bytes 01 02 00 00 the result is
            // 0x0201 = 513. The fourth byte shifted by 24 can make the result negative.
            return (Read() | Read() << 8 | Read() << 16 | Read() << 24);
        }

        /// <summary>
        /// Reads ValueType from the stream.
        /// </summary>
        /// <returns>Type of the value.</returns>
        public ValueType ReadValue()
        {
            return (ValueType)Read();
        }

        /// <summary>
        /// Peeks next value type from the stream.
        /// </summary>
        /// <returns>Type of the next value.</returns>
        public ValueType NextValue()
        {
            var value = ReadValue();
            // Steps back over the byte just read so it is read again. This works even after a
            // refill, because ReadValue leaves bufPos at least 1.
            bufPos--;
            return value;
        }

        /// <summary>
        /// Checks the type of the next value.
        /// </summary>
        /// <param name="value">The value type to check.</param>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public void CheckValue(ValueType value)
        {
            if (ReadValue() != value)
            {
                throw PropValueError();
            }
        }

        /// <summary>
        /// Reads short string from the stream.
        /// </summary>
        /// <returns></returns>
        public string ReadStr()
        {
            // The length is a single byte, so a short string holds at most 255 bytes.
            var len = Read();
            var bytes = new byte[len];
            Read(bytes);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads string from the stream. Number of Characters determines whether it is short String, binary String or regular string.
        /// </summary>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Globalization", "CA1308:NormalizeStringsToUppercase")]
        public string ReadString()
        {
            // Width is the number of bytes per stored character; the stored length counts
            // characters, so it is scaled to bytes.
            var width = 1;
            System.Text.Encoding encoding;
            switch (ReadValue())
            {
                case ValueType.String:
                    return ReadStr();
                case ValueType.LString:
                    encoding = System.Text.Encoding.ASCII;
                    break;
                case ValueType.UTF8String:
                    encoding = System.Text.Encoding.UTF8;
                    break;
                case ValueType.WString:
                    encoding = System.Text.Encoding.Unicode;
                    width = 2;
                    break;
                default:
                    throw PropValueError();
            }

            // WString is UTF-16 little-endian, so a stored length of 5 means 10 bytes.
            var len = ReadLength(width);
            var bytes = new byte[len];
            Read(bytes);
            return encoding.GetString(bytes);
        }

        /// <summary>
        /// Reads a length prefix from the stream and checks it against the data left in the stream.
        /// </summary>
        /// <param name="width">Number of bytes per stored item.</param>
        /// <returns>Number of bytes to read.</returns>
        /// <exception cref="Reader.EReadError">Read error</exception>
        private int ReadLength(int width)
        {
            // Multiplied as long so that a large count times 2 cannot wrap around. Negative or
            // oversized lengths, or lengths beyond the bytes left in a seekable stream, throw
            // before any array is allocated.
            var len = (long)ReadInt() * width;
            if (len < 0 || len > int.MaxValue || (stream.CanSeek && len > stream.Length - Position))
            {
                throw ReadError(SReadError);
            }

            return (int)len;
        }

        /// <summary>
        /// Reads Char from the stream.
        /// </summary>
        /// <returns></returns>
        public char ReadChar()
        {
            var s = ReadString();
            // An empty string gives '\0' rather than throwing.
            return s.Length > 0 ? s[0] : '\0';
        }

        /// <summary>
        /// Reads and checks the signature of the stream.
        /// </summary>
        /// <exception cref="Reader.EReadError">Invalid image</exception>
        public void ReadSignature()
        {
            for (var i = 0; i < FilerSignature.Length; i++)
            {
                if (Read() != FilerSignature[i])
                {
                    throw ReadError(SInvalidImage);
                }
            }
        }

        /// <summary>
        /// Marks the next value in stream to be read if the properties' name fit.
        /// </summary>
        /// <param name="Name">Name of the property to read.</param>
        /// <param name="readData">Procedure to read value.</param>
        /// <param name="writeData">Procedure to write value.</param>
        /// <param name="hasData"></param>
        public override void DefineProperty(string Name, ReaderProc readData, WriterProc writeData, bool hasData)
        {
            // Only the property whose name was just read from the stream is consumed, compared
            // without regard to case. Clearing propName tells ReadProperty the value was handled.
            if (string.Equals(Name, propName, StringComparison.InvariantCultureIgnoreCase) && readData != null)
            {
                readData(this);
                propName = string.Empty;
            }
        }

        /// <summary>
        /// Marks the next value in stream to be read if the properties' name fit. Value is handled as binary.
        /// </summary>
        /// <param name="Name">Name of the property to read.</param>
        /// <param name="readData">Procedure to read value.</param>
        /// <param name="writeData">Procedure to write value.</param>
        /// <param name="hasData"></param>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public override void DefineBinaryProperty(string Name, StreamProc readData, StreamProc writeData, bool hasData)
        {
            if (string.Equals(Name, propName, StringComparison.InvariantCultureIgnoreCase) && readData != null)
            {
                if (ReadValue() != ValueType.Binary)
                {
                    throw PropValueError();
                }

                // A binary value is a one-byte-per-item length followed by raw bytes, handed to
                // the callback as its own stream.
                var bytes = new byte[ReadLength(1)];
                Read(bytes);
                using (var mem = new MemoryStream(bytes))
                {
                    readData(mem);
                }

                propName = string.Empty;
            }
        }

        /// <summary>
        /// Flushes read cache and set stream reading position to where it is internally expected to be.
        /// </summary>
        public override void FlushBuffer()
        {
            // Rewinds the underlying stream to the logical position so the next reader does not
            // skip cached bytes.
            stream.Position = Position;
            bufPos = bufEnd = 0;
        }

        /// <summary>
        /// Reads Double from the stream.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public double ReadDouble()
        {
            CheckValue(ValueType.Double);
            var bytes = new byte[8];
            Read(bytes);
            return BitConverter.ToDouble(bytes, 0);
        }

        /// <summary>
        /// Reads Single from the stream.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public float ReadSingle()
        {
            CheckValue(ValueType.Single);
            var bytes = new byte[4];
            Read(bytes);
            return BitConverter.ToSingle(bytes, 0);
        }

        /// <summary>
        /// Reads Date from the stream.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public DateTime ReadDate()
        {
            CheckValue(ValueType.Date);
            var bytes = new byte[8];
            Read(bytes);
            // The stored double is an OLE Automation date: whole days since 30 December 1899, with
            // the time as the fraction.
            return DateTime.FromOADate(BitConverter.ToDouble(bytes, 0));
        }

        /// <summary>
        /// Reads Boolean from the stream.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public bool ReadBoolean()
        {
            var val = ReadValue();
            switch (val)
            {
                case ValueType.True:
                    return true;
                case ValueType.False:
                    return false;
                default:
                    throw PropValueError();
            }
        }

        /// <summary>
        /// Reads Integer from the stream. Number of bytes used for data is determined by stored value size.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public int ReadInteger()
        {
            switch (ReadValue())
            {
                case ValueType.Int8:
                    // Int8 is signed, so a stored 0xFF gives -1.
                    return (sbyte)Read();
                case ValueType.Int16:
                    var bytes = new byte[2];
                    Read(bytes);
                    // Int16 is sign-extended, so 0xFFFF gives -1.
                    return BitConverter.ToInt16(bytes, 0);
                case ValueType.Int32:
                    return ReadInt();
                default:
                    throw PropValueError();
            }
        }

        /// <summary>
        /// Reads Integer64 from the stream.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public long ReadInt64()
        {
            CheckValue(ValueType.Int64);
            var bytes = new byte[8];
            Read(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        /// <summary>
        /// Checks the type of next value to check is has a list value type.
        /// </summary>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public void ReadListBegin()
        {
            CheckValue(ValueType.List);
        }

        /// <summary>
        /// Checks the type of next value to check is has a null value type.
        /// </summary>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public void ReadListEnd()
        {
            CheckValue(ValueType.Null);
        }

        /// <summary>
        /// Reads enumerator from the stream.
        /// </summary>
        /// <param name="t"> Value type to convert stored value to.</param>
        /// <returns></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public object ReadIdent(Type t)
        {
            switch (ReadValue())
            {
                case ValueType.True:
                    return true;
                case ValueType.False:
                    return false;
                // Both Null and Nil map to null, so a non-nullable enum property set from them
                // will fail in SetValue.
                case ValueType.Null:
                case ValueType.Nil:
                    return null;
                case ValueType.Ident:
                    return Enum.Parse(t, ReadStr());
                default:
                    throw PropValueError();
            }
        }

        /// <summary>
        /// Reads enumerator to set from the stream.
        /// </summary>
        /// <param name="itemType">Enumerator type that makes up the set.</param>
        /// <returns>Instance of HashSet<T></returns>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public object ReadSet(Type itemType)
        {
            // A HashSet of the item type is built at run time because the type is only known from
            // the property.
            var setType = typeof(HashSet<>).MakeGenericType(itemType);
            var set = Activator.CreateInstance(setType);
            CheckValue(ValueType.Set);
            while (true)
            {
                var s = ReadStr();
                // An empty name ends the set; duplicate names are absorbed by the HashSet.
                if (s.Length == 0)
                {
                    break;
                }

                setType.InvokeMember("Add", BindingFlags.InvokeMethod, Type.DefaultBinder, set, new[] { Enum.Parse(itemType, s) });
            }

            return set;
        }

        /// <summary>
        /// Reads object property from the stream.
        /// </summary>
        /// <param name="Instance">The instance of the object whose property is to be read.</param>
        /// <exception cref="Reader.EReadError">Invalid property value</exception>
        public void ReadProperty(object Instance)
        {
            propName = ReadStr();
            var instType = Instance.GetType();
            // Property lookup here is case-sensitive, unlike DefineProperty. Unknown names fall
            // through to DefineProperties.
            var propInfo = instType.GetProperty(propName);
            if (propInfo != null)
            {
                // Indexers cannot be filled from a single stored value.
                if (propInfo.GetIndexParameters().Length != 0)
                {
                    throw PropValueError();
                }

                object value = null;
                new TypeSwitchVoid()
                    .Case(typeof(sbyte), () => value = (sbyte)ReadInteger())
                    .Case(typeof(short), () => value = (short)ReadInteger())
                    .Case(typeof(int), () => value = ReadInteger())
                    .Case(typeof(long), () => value = ReadInt64())
                    .Case(typeof(byte), () => value = (byte)ReadInteger())
                    .Case(typeof(ushort), () => value = (ushort)ReadInteger())
                    .Case(typeof(uint), () => value = (uint)ReadInteger())
                    .Case(typeof(string), () => value = ReadString())
                    .Case(typeof(char), () => value = ReadChar())
                    .Case(typeof(double), () => value = ReadDouble())
                    .Case(typeof(float), () => value = ReadSingle())
                    .Case(typeof(bool), () => value = ReadBoolean())
                    .Case(typeof(DateTime), () => value = ReadDate())
                    .Default(() =>
                    {
                        if (propInfo.PropertyType.IsEnum)
                        {
                            value = ReadIdent(propInfo.PropertyType);
                        }
                        else if (propInfo.PropertyType.IsClass)
                        {
                            var itemType = DetectSet(propInfo.PropertyType);
                            if (itemType != null)
                            {
                                value = ReadSet(itemType);
                            }
                            else
                            {
                                // An existing object is filled in place and set back; where
                                // there is none, ReadInstance makes a new one.
                                value = ReadInstance(propInfo.GetValue(Instance, null));
                            }
                        }
                        else
                        {
                            throw PropValueError();
                        }
                    }).Switch(propInfo.PropertyType);

                propInfo.SetValue(Instance, value, null);
                return;
            }

            if (Instance is IPersistent rootInst)
            {
                rootInst.DefineProperties(this);
                // DefineProperties clears propName when one of its handlers consumed the value;
                // anything else is an unknown property.
                if (propName.Length == 0)
                {
                    return;
                }
            }
            throw PropValueError(propName);
        }

        /// <summary>
        /// Reads an instance of @object.
        /// </summary>
        /// <param name="Instance">The instance of the object to fill with values. If set to null new instance of the object is created.</param>
        /// <returns>Instance of an @object.</returns>
        protected object ReadInstance(object Instance)
        {
            // An integer in place of a type name refers back to an object already read, by its
            // order of completion.
            var vType = NextValue();
            if (vType == ValueType.Int8 || vType == ValueType.Int16 || vType == ValueType.Int32)
            {
                var index = ReadInteger();
                if (index < 0 || index >= objectList.Count)
                {
                    throw PropValueError();
                }

                return objectList[index];
            }

            // Only types in the MELMETIX.Delphi.Types namespace are resolved; the stored name is
            // appended to it.
            var type = Type.GetType("MELMETIX.Delphi.Types." + ReadString());
            if (Instance == null)
            {
                Instance = Activator.CreateInstance(type);
            }

            // Properties repeat until the Null marker, which ReadListEnd then consumes.
            while (!EndOfList)
            {
                ReadProperty(Instance);
            }

            ReadListEnd();
            // Added only after all its properties are read, so nested objects get lower indexes
            // than their owner.
            objectList.Add(Instance);
            return Instance;
        }

        /// <summary>
        /// Reads the state of an @object.
        /// </summary>
        /// <param name="Instance">Instance to store object in.</param>
        /// <returns>Instance of an @object.</returns>
        /// <exception cref="Reader.EReadError">Invalid image</exception>
        public object ReadState(object Instance)
        {
            // The signature must come first, or the read fails with an invalid image error.
            ReadSignature();
            return ReadInstance(Instance);
        }
    }
}
