/*
 * Checks the Writer and Reader that stream an object as a signature, a class name, property name
 * and value pairs, and a list end. Write runs a callback on a Writer over a memory stream,
 * disposes the writer, and rewinds the stream for a Reader built with the same 16. One test
 * round-trips a full login result. The others write streams by hand to test integer narrowing,
 * filling an existing object, and read errors.
 */
using System.IO;
using MELMETIX.Delphi;
using MELMETIX.Delphi.Types;
using Xunit;

namespace Statistics.Tests
{
    public class StreamingTests
    {
        private static MemoryStream Write(System.Action<Writer> write)
        {
            var stream = new MemoryStream();
            using (var writer = new Writer(stream, 16))
                write(writer);
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void WhatWriteStateWritesReadStateReadsBack()
        {
            // SetFeature takes the enabled flag first, then the visible one. Export is enabled but
            // hidden, XBone is visible but disabled, and logon is never set, so it reads back
            // disabled.
            var rights = new TRightsData { App = TFeatureAppID.fiAppWeb, LicenseLevel = TFeatureLicenseLevelID.fiLLDeveloper };
            rights.SetFeature(TFeatureID.fiExport, true, false);
            rights.SetFeature(TFeatureID.fiXBone, false, true);
            var written = new TClientLoginResultMaintenanceData
            {
                // Values for each integer form: Int8 (also negative), Int16 and Int32 (also negative).
                ServerVersion = new TMelmetixVersionInformation(13, 300, 70000, -5),
                Rights = rights,
                UserName = "Jürgen",
                LicenseLevelCaption = new string('x', 300),
                DisableSmiley = true,
                ErrorCode = -100000
            };

            var read = (TClientLoginResultMaintenanceData)new Reader(Write(w => w.WriteState(written)), 16).ReadState(null);

            // The version prints its first two numbers joined, 13 and 300 as 13300, followed by
            // the build.
            Assert.Equal("13300 build 70000", read.ServerVersion.ToString());
            Assert.Equal(-5, read.ServerVersion.ReferenceBuild);
            Assert.Equal("Jürgen", read.UserName);
            // A 300-character caption and a non-ASCII user name must come back unchanged.
            Assert.Equal(written.LicenseLevelCaption, read.LicenseLevelCaption);
            // LicenseLevel was never set, so it reads back as null, and AnonymousUsageStatistics
            // keeps false.
            Assert.Null(read.LicenseLevel);
            Assert.True(read.DisableSmiley);
            Assert.False(read.AnonymousUsageStatistics);
            Assert.Equal(-100000, read.ErrorCode);
            Assert.Equal(TFeatureAppID.fiAppWeb, read.Rights.App);
            Assert.Equal(TFeatureLicenseLevelID.fiLLDeveloper, read.Rights.LicenseLevel);
            Assert.True(read.Rights.FeatureEnabled(TFeatureID.fiExport));
            Assert.False(read.Rights.FeatureVisible(TFeatureAppID.fiAppWeb, TFeatureID.fiExport));
            Assert.False(read.Rights.FeatureEnabled(TFeatureID.fiXBone));
            Assert.True(read.Rights.FeatureVisible(TFeatureAppID.fiAppWeb, TFeatureID.fiXBone));
            Assert.False(read.Rights.FeatureEnabled(TFeatureID.fiLogon));
        }

        [Fact]
        public void NarrowIntegerPropertiesAndASignedInt8AreRead()
        {
            var stream = Write(w =>
            {
                // The stream is built by hand in the order Reader expects: signature, class name,
                // then each property name followed by its value, and finally the list end.
                w.WriteSignature();
                w.WriteString("TNarrowIntegers");
                w.WriteStr("SByte");
                // An explicit Int8 of 0xFF reads back as -1, so that byte is taken as signed. The
                // other values go through WriteInteger and must be narrowed to each property's
                // type: 200 fits a byte and 60000 an unsigned short.
                w.WriteValue(Filer.ValueType.Int8);
                w.Write((byte)0xFF);
                w.WriteStr("Short");
                w.WriteInteger(-300);
                w.WriteStr("Byte");
                w.WriteInteger(200);
                w.WriteStr("UShort");
                w.WriteInteger(60000);
                w.WriteStr("UInt");
                w.WriteInteger(70000);
                w.WriteListEnd();
            });

            // The class name in the stream resolves to TNarrowIntegers, declared below in
            // MELMETIX.Delphi.Types.
            var read = (TNarrowIntegers)new Reader(stream, 16).ReadState(null);

            Assert.Equal(-1, read.SByte);
            Assert.Equal(-300, read.Short);
            Assert.Equal(200, read.Byte);
            Assert.Equal(60000, read.UShort);
            Assert.Equal(70000u, read.UInt);
        }

        [Fact]
        public void AnObjectAlreadyInAPropertyIsFilledInPlace()
        {
            var version = new TMelmetixVersionInformation(9, 9, 9, 9);
            var info = new TClientLoginInfoData { Version = version };
            var written = new TClientLoginInfoData { Version = new TMelmetixVersionInformation(13, 1, 2, 3) };

            // Passing an object to ReadState fills that object. The Version already in its
            // property is updated in place and keeps its reference instead of being replaced.
            new Reader(Write(w => w.WriteState(written)), 16).ReadState(info);

            Assert.Same(version, info.Version);
            Assert.Equal(2, info.Version.Build);
        }

        [Fact]
        public void AWrongSignatureOrAnUnknownPropertyIsAReadError()
        {
            // Without the signature, the reader fails at once with "Invalid image".
            var noSignature = Write(w => w.WriteString("TMelmetixVersionInformation"));
            var e = Assert.Throws<Reader.EReadError>(() => new Reader(noSignature, 16).ReadState(null));
            Assert.Equal("Invalid image", e.Message);

            var unknown = Write(w =>
            {
                w.WriteSignature();
                w.WriteString("TMelmetixVersionInformation");
                // A property name the reader cannot set on the version type is not skipped; it
                // causes a read error that names the property.
                w.WriteStr("Revision");
                w.WriteInteger(1);
                w.WriteListEnd();
            });
            e = Assert.Throws<Reader.EReadError>(() => new Reader(unknown, 16).ReadState(null));
            Assert.Equal("Invalid property value: Revision", e.Message);
        }
    }
}

namespace MELMETIX.Delphi.Types
{
    /// <summary>
    /// A streamed class with the integer types narrower than int.
    /// </summary>
    public class TNarrowIntegers
    {
        /// <summary>
        /// These names match the property names in the hand-built stream. Each property has a
        /// different integer type, so the reader's narrowing is checked once per type.
        /// </summary>
        public sbyte SByte { get; set; }
        public short Short { get; set; }
        public byte Byte { get; set; }
        public ushort UShort { get; set; }
        public uint UInt { get; set; }
    }
}
