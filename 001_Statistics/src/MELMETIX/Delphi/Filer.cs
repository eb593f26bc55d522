/*
 * Base for buffered readers and writers over a stream. It holds the stream, a byte buffer of fixed
 * size with position and end markers, and the root object. Subclasses supply property definition
 * and FlushBuffer. Dispose() flushes the buffer, but finalization does not.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MELMETIX.Delphi
{
    public abstract class Filer : IDisposable
    {
        protected int bufEnd;
        protected int bufPos;
        protected int bufSize;
        /// <summary>
        /// Allocated once in the constructor with bufSize bytes; a negative bufSize makes the
        /// allocation throw OverflowException.
        /// </summary>
        protected byte[] buffer;
        protected object root;
        protected Stream stream;

        public enum ValueType
        {
            Null,
            List,
            Int8,
            Int16,
            Int32,
            Extended,
            String,
            Ident,
            False,
            True,
            Binary,
            Set,
            LString,
            Nil,
            Collection,
            Single,
            Currency,
            Date,
            WString,
            Int64,
            UTF8String,
            Double
        }

        /// <summary>
        /// Four-byte marker held in one static array that every instance shares.
        /// </summary>
        protected static byte[] FilerSignature = new byte[] { 0x54, 0x50, 0x46, 0x30 };

        public Filer(Stream stream, int bufSize)
        {
            this.stream = stream;
            this.bufSize = bufSize;
            buffer = new byte[bufSize]; 
        }

        public abstract void DefineProperty(String Name, ReaderProc readData, WriterProc writeData,
                                            Boolean hasData);

        public abstract void DefineBinaryProperty(String Name, StreamProc readData,
                                                  StreamProc writeData, Boolean hasData);

        public abstract void FlushBuffer();

        public object Root
        { 
            get { return root;  }
            // Goes through the virtual SetRoot so a subclass can react when the root changes.
            set { SetRoot(value); }
        }

        public object LookupRoot
        {
            get; 
            private set;
        }
        public object Ancestor
        {
            get; 
            set;
        }
        public Boolean IgnoreChildren
        {
            get; 
            set;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the element type of the first ISet&lt;T&gt; interface the type implements, or
        /// null if it implements none; for example, HashSet&lt;int&gt; gives int.
        /// </summary>
        protected Type DetectSet(Type type)
        {
            foreach (var itf in type.GetInterfaces())
                if (itf.IsGenericType && itf.GetGenericTypeDefinition() == typeof(ISet<>))
                    return itf.GetGenericArguments()[0];
            return null;
        }

        protected virtual void SetRoot(object value)
        {
            root = value;
        }

        ~Filer()
        {
            // Passes false so FlushBuffer is skipped; during finalization the stream may already
            // be finalized.
            Dispose(false);
        }

        protected virtual void Dispose(Boolean disposing)
        {
            // Only an explicit Dispose() flushes pending buffered data.
            if (disposing)
                this.FlushBuffer();
        }

        /// <summary>
        /// delegate ReaderProc
        /// </summary>
        public delegate void ReaderProc(Reader reader);
        /// <summary>
        /// Callback that gets the raw stream for a binary property.
        /// </summary>
        public delegate void StreamProc(Stream stream);
        /// <summary>
        /// delegate WriterProc
        /// </summary>
        public delegate void WriterProc(Writer writer);

    }
}
