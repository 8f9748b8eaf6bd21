/*
 * Exercises the public Smart1000App calls and pins both their return codes and what
 * Smart1000GetLastError gives after each. Find and OpenFirstKey are the shared setup: Find asserts
 * a successful search, and OpenFirstKey then opens and verifies the first key so the data calls
 * pass their protect level check. Round-trip tests write a buffer built by Bytes and expect the
 * same bytes back. Refusal tests check the code and last error a call leaves, and one test reaches
 * the internal reply parser by reflection.
 */
using Smart.Net.Smart1000;
using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

namespace Smart.Net.Smart1000.Tests
{
    // Calls Smart1000App as a user's program does, against the stand-in key in stubs/. The key's
    // state is process-wide, so all tests stand in this one class, which xunit runs one test at
    // a time, and each brings the key to the state it needs.
    public class Smart1000AppTests
    {
        const UInt32 AppId = 2341;
        // ErrorCode.ERROR_PARAMETER and ERROR_PROTECT_LEVEL, and the key's status word for a
        // wrong password or a key not verified
        const Int64 ErrorParameter = 1;
        /// <summary>
        /// HidTransport.RequireProtectLevel records this when a handle is below level 4, before any
        /// frame is sent.
        /// </summary>
        const Int64 ErrorProtectLevel = 4;
        /// <summary>
        /// Exchange records a refused status word itself as the error code, so GetLastError returns
        /// this value unchanged.
        /// </summary>
        const Int64 SecurityStatus = 0x6982;

        /// <summary>
        /// Asserts that the search returns 0. Callers index keys[0] and keys[1], and the first test
        /// shows both are present.
        /// </summary>
        static Int64[] Find()
        {
            Int64[] keys;
            Int64 count = 0;
            Assert.Equal(0, Smart1000App.Smart1000Find(AppId, out keys, ref count));
            return keys;
        }

        // the first key, opened and verified
        static Int64 OpenFirstKey()
        {
            // Each test opens the key afresh, since no test can count on another having run first.
            Int64 key = Find()[0];
            Int32 request = 0;
            Assert.Equal(0, Smart1000App.Smart1000Open(key, 12345678, 23456789, 34567890, 45678901, ref request));
            Assert.Equal(0, Smart1000App.Smart1000Verify(key, request));
            return key;
        }

        /// <summary>
        /// Values wrap through (Byte): length 3 with seed 1 gives 1, 14, 27, and index 20 gives
        /// 261, stored as 5. Each test uses its own seed, so data left by another test does not
        /// match.
        /// </summary>
        static Byte[] Bytes(Int32 length, Int32 seed)
        {
            return Enumerable.Range(0, length).Select(i => (Byte)(i * 13 + seed)).ToArray();
        }

        [Fact]
        public void FindReturnsBothKeysAndSkipsTheForeignDevice()
        {
            Int64[] keys;
            Int64 count = 0;

            Assert.Equal(0, Smart1000App.Smart1000Find(AppId, out keys, ref count));
            // Distinct handles show that no device came back twice.
            Assert.Equal(2, count);
            Assert.Equal(2, keys.Distinct().Count());
        }

        [Fact]
        public void GetUIDGivesEachKeyItsOwnCode()
        {
            Int64[] keys = Find();
            String first = null, second = null;

            Assert.Equal(0, Smart1000App.Smart1000GetUID(keys[0], ref first));
            Assert.Equal(0, Smart1000App.Smart1000GetUID(keys[1], ref second));
            // The UID must be 32 lowercase hex digits, so any change in its format breaks this
            // test.
            Assert.Matches("^[0-9a-f]{32}$", first);
            Assert.NotEqual(first, second);
        }

        [Fact]
        public void GetKeyNameReadsTheName()
        {
            Int64[] keys = Find();
            String name = null;

            // This relies on the order of the handles Find returns, since the name belongs to the
            // second one.
            Assert.Equal(0, Smart1000App.Smart1000GetKeyName(keys[1], ref name));
            Assert.Equal("Key Beta", name);
        }

        [Fact]
        public void OpenThenVerifyWithTheNumberGiven()
        {
            // The assertions sit inside OpenFirstKey.
            OpenFirstKey();
        }

        [Fact]
        public void MemoryReadsBackWhatWasWritten()
        {
            Int64 key = OpenFirstKey();
            Byte[] written = Bytes(16, 1);
            Byte[] read = new Byte[16];

            Assert.Equal(0, Smart1000App.Smart1000WriteMemory(key, written));
            Assert.Equal(0, Smart1000App.Smart1000ReadMemory(key, read));
            Assert.Equal(written, read);
        }

        [Fact]
        public void PageReadsBackWhatWasWritten()
        {
            Int64 key = OpenFirstKey();
            Byte[] written = Bytes(256, 2);
            Byte[] read = new Byte[256];

            Assert.Equal(0, Smart1000App.Smart1000WritePage(key, 1, written));
            Assert.Equal(0, Smart1000App.Smart1000ReadPage(key, 1, read));
            Assert.Equal(written, read);
        }

        [Fact]
        public void FileStorageReadsBackWhatWasWrittenAtAnAddress()
        {
            Int64 key = OpenFirstKey();
            Byte[] written = Bytes(40, 3);
            Byte[] read = new Byte[40];

            Assert.Equal(0, Smart1000App.Smart1000WriteFileStorage(key, 300, written));
            Assert.Equal(0, Smart1000App.Smart1000ReadFileStorage(key, 300, read));
            Assert.Equal(written, read);
        }

        [Fact]
        public void TriDESEncryptsAsOneCbcRunAndDecryptsBack()
        {
            Int64 key = OpenFirstKey();
            Byte[] iv = Bytes(8, 4);
            // 1032 bytes are more than one frame's 522-byte payload and are 129 whole 8-byte
            // blocks, as PaddingMode.None needs.
            Byte[] plain = Bytes(2 * 512 + 8, 5);
            Byte[] data = (Byte[])plain.Clone();
            TripleDES tripleDes = new TripleDESCryptoServiceProvider();
            // TripleDES defaults to CBC, so expected is one unbroken CBC run over all 1032 bytes
            // with iv, even though the data spans frames.
            tripleDes.Padding = PaddingMode.None;
            // the first stand-in key's 3DES key
            Byte[] expected = tripleDes.CreateEncryptor(new Byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0xFE, 0xDC, 0xBA, 0x98, 0x76, 0x54, 0x32, 0x10 }, iv)
                                       .TransformFinalBlock(plain, 0, plain.Length);

            Assert.Equal(0, Smart1000App.Smart1000TriDESCBCEncrypt(key, iv, data));
            Assert.Equal(expected, data);
            Assert.Equal(0, Smart1000App.Smart1000TriDESCBCDecrypt(key, iv, data));
            // Decryption works in place too and must restore plain exactly.
            Assert.Equal(plain, data);
        }

        [Fact]
        public void CloseEndsTheDataCalls()
        {
            Int64 key = OpenFirstKey();

            Assert.Equal(0, Smart1000App.Smart1000Close(key));
            Assert.NotEqual(0, Smart1000App.Smart1000ReadMemory(key, new Byte[16]));
            // Expecting 0x6982 rather than 4 means the handle's level check still passes after
            // Close, and the key itself refuses the read.
            Assert.Equal(SecurityStatus, Smart1000App.Smart1000GetLastError());
        }

        [Fact]
        public void GetLastErrorReportsTheFailingCallAndClearsOnSuccess()
        {
            Int64 key = Find()[0];
            Int32 request = 0;
            String uid = null;

            // The fourth password is 0 and wrong, and the key's refusal status becomes the last
            // error.
            Assert.NotEqual(0, Smart1000App.Smart1000Open(key, 12345678, 23456789, 34567890, 0, ref request));
            Assert.Equal(SecurityStatus, Smart1000App.Smart1000GetLastError());
            Assert.Equal(0, Smart1000App.Smart1000GetUID(key, ref uid));
            // A successful call leaves 0 as the last error.
            Assert.Equal(0, Smart1000App.Smart1000GetLastError());
        }

        [Fact]
        public void VerifyRefusesAnotherNumberAndDataCallsWaitForIt()
        {
            Int64 key = Find()[0];
            Int32 request = 0;

            Assert.Equal(0, Smart1000App.Smart1000Open(key, 12345678, 23456789, 34567890, 45678901, ref request));
            // Open alone leaves the handle below level 4, so the level check refuses the read with
            // 4 and no frame goes out.
            Assert.NotEqual(0, Smart1000App.Smart1000ReadMemory(key, new Byte[16]));
            Assert.Equal(ErrorProtectLevel, Smart1000App.Smart1000GetLastError());
            // A number other than the one Open gave is refused by the key. WritePage then shows
            // that the handle was not raised.
            Assert.NotEqual(0, Smart1000App.Smart1000Verify(key, request + 1));
            Assert.Equal(SecurityStatus, Smart1000App.Smart1000GetLastError());
            Assert.NotEqual(0, Smart1000App.Smart1000WritePage(key, 0, new Byte[256]));
        }

        [Fact]
        public void OversizedBuffersReturnTheirCodesWithErrorParameter()
        {
            Int64 key = OpenFirstKey();
            // GetUID between the cases clears the last error, as a successful call does
            String uid = null;

            // A 257-byte buffer is one byte past a page. ReadMemory with 17 bytes returns 2 while
            // the other three return 1, so each code is pinned for its own call.
            Assert.Equal(1, Smart1000App.Smart1000ReadPage(key, 0, new Byte[257]));
            Assert.Equal(ErrorParameter, Smart1000App.Smart1000GetLastError());
            Smart1000App.Smart1000GetUID(key, ref uid);
            Assert.Equal(1, Smart1000App.Smart1000WritePage(key, 0, new Byte[257]));
            Assert.Equal(ErrorParameter, Smart1000App.Smart1000GetLastError());
            Smart1000App.Smart1000GetUID(key, ref uid);
            Assert.Equal(2, Smart1000App.Smart1000ReadMemory(key, new Byte[17]));
            Assert.Equal(ErrorParameter, Smart1000App.Smart1000GetLastError());
            Smart1000App.Smart1000GetUID(key, ref uid);
            Assert.Equal(1, Smart1000App.Smart1000WriteMemory(key, new Byte[17]));
            Assert.Equal(ErrorParameter, Smart1000App.Smart1000GetLastError());
        }

        [Fact]
        public void PagesPastOneAndFileStoragePast512BytesAreRefused()
        {
            Int64 key = OpenFirstKey();

            // Pages past 1 are refused. Only ReadPage's code is pinned, at 2; the others only need
            // to be nonzero.
            Assert.Equal(2, Smart1000App.Smart1000ReadPage(key, 2, new Byte[256]));
            Assert.NotEqual(0, Smart1000App.Smart1000WritePage(key, 2, new Byte[256]));
            // 500 + 16 = 516 runs past 512 bytes, while 300 + 40 in the earlier test stays inside.
            Assert.NotEqual(0, Smart1000App.Smart1000WriteFileStorage(key, 500, new Byte[16]));
            Assert.NotEqual(0, Smart1000App.Smart1000ReadFileStorage(key, 500, new Byte[16]));
        }

        [Fact]
        public void TriDESRefusesDataThatIsNotWholeBlocks()
        {
            Int64 key = OpenFirstKey();

            // 12 bytes leave 4 over the last whole 8-byte block.
            Assert.Equal(1, Smart1000App.Smart1000TriDESCBCEncrypt(key, new Byte[8], new Byte[12]));
            Assert.Equal(1, Smart1000App.Smart1000TriDESCBCDecrypt(key, new Byte[8], new Byte[12]));
        }

        [Fact]
        public void ReplyFramesWhoseLengthLeavesTheFrameAreRefused()
        {
            // A reply's length, bytes 2-3 high byte first, counts its payload and two trailer
            // bytes, which must stand within the 530-byte frame: 0x0210 runs past it, 0x8010 is
            // negative.
            Type channelType = typeof(Smart1000App).Assembly.GetType("CardProtocol.ApduChannel");
            // ApduChannel and UnwrapReply are internal, so the test reaches them by reflection.
            // CreateInstance with true allows a non-public constructor.
            MethodInfo unwrapReply = channelType.GetMethod("UnwrapReply", BindingFlags.Instance | BindingFlags.NonPublic);
            Byte[] key = Bytes(8, 1);

            foreach (Byte lengthHigh in new Byte[] { 0x02, 0x80 })
            {
                Byte[] frame = new Byte[530];
                // 0x0210 is 528, so the payload from byte 4 would end at 532, past 530. Read as an
                // Int16, 0x8010 is -32752.
                frame[2] = lengthHigh;
                frame[3] = 0x10;
                using (DES des = DES.Create())
                {
                    des.Padding = PaddingMode.None;
                    // Encrypts bytes 2-529, which are 66 whole blocks, in place with DES-CBC and a
                    // zero IV under the key later passed to UnwrapReply, as HidTransport does with
                    // its frames.
                    des.CreateEncryptor(key, new Byte[8]).TransformBlock(frame, 2, 528, frame, 2);
                }
                // Any nonzero result counts as a refusal.
                Assert.NotEqual(0L, unwrapReply.Invoke(Activator.CreateInstance(channelType, true), new Object[] { frame, key }));
            }
        }
    }
}
