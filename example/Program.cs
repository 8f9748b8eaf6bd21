/*
 * Runs each Smart1000App call once against the keys Find returns and prints one line per call.
 * Step and Check share the failures counter: Step counts a nonzero return and prints the last
 * error, and Check counts a false comparison. Find, Open and Verify must succeed, or Main returns
 * 1 at once. The data steps after them only add to the count, and the exit code is 0 only when
 * that count stays at zero.
 */
using Smart.Net.Smart1000;
using System;
using System.Linq;

namespace Example
{
    // Calls each job of Smart1000App in turn and prints its result. Here it runs against the
    // stand-in key in stubs/, whose passwords the README lists.
    class Program
    {
        // your app's ID
        const UInt32 AppId = 2341;

        /// <summary>
        /// Shared by Step, Check and the wrong-password case, and decides the exit code of Main.
        /// </summary>
        static Int32 failures = 0;

        /// <summary>
        /// Treats 0 as success. On any other value it reads the last error right away, before a
        /// later call can replace it, and returns false so the caller can stop.
        /// </summary>
        static Boolean Step(String name, Int64 result, String detail = "")
        {
            if (result == 0)
            {
                Console.WriteLine("{0}: ok {1}", name, detail);
                return true;
            }

            failures++;
            Console.WriteLine("{0}: failed with {1}, last error {2}", name, result, Smart1000App.Smart1000GetLastError());
            return false;
        }

        /// <summary>
        /// Prints MISMATCH and counts a failure when the comparison is false, so a step can return
        /// 0 and still fail here.
        /// </summary>
        static Boolean Check(String name, Boolean same)
        {
            Console.WriteLine("{0}: {1}", name, same ? "ok" : "MISMATCH");
            if (!same)
                failures++;
            return same;
        }

        static Int32 Main()
        {
            Int64[] keys;
            Int64 keyCount = 0;

            if (!Step("Find", Smart1000App.Smart1000Find(AppId, out keys, ref keyCount)))
                return 1;
            Console.WriteLine("{0} key(s) found", keyCount);

            foreach (Int64 key in keys)
            {
                String uid = null, name = null;
                Step("GetUID", Smart1000App.Smart1000GetUID(key, ref uid), uid);
                Step("GetKeyName", Smart1000App.Smart1000GetKeyName(key, ref name), name);
            }

            Int64 first = keys[0];
            Int32 request = 0;

            // This Open is expected to fail, so a zero return counts as a failure. It runs before
            // the real Open, so the printed last error belongs to this call.
            Int64 wrong = Smart1000App.Smart1000Open(first, 1, 2, 3, 4, ref request);
            Console.WriteLine("Open with a wrong password: returns {0}, last error {1}", wrong, Smart1000App.Smart1000GetLastError());
            if (wrong == 0)
                failures++;

            // Verify must get the number that Open wrote into request. The data calls below need
            // the protect level that Verify raises the handle to, so the run stops if either call
            // fails.
            if (!Step("Open", Smart1000App.Smart1000Open(first, 12345678, 23456789, 34567890, 45678901, ref request), "request " + request)
                || !Step("Verify", Smart1000App.Smart1000Verify(first, request)))
                return 1;

            // Holds the 16 bytes 0xA0 to 0xAF; the tests refuse a 17-byte buffer with a parameter
            // error.
            Byte[] memory = Enumerable.Range(0, 16).Select(i => (Byte)(0xA0 + i)).ToArray();
            Byte[] memoryRead = new Byte[16];
            Step("WriteMemory", Smart1000App.Smart1000WriteMemory(first, memory));
            Step("ReadMemory", Smart1000App.Smart1000ReadMemory(first, memoryRead));
            Check("Memory read back", memory.SequenceEqual(memoryRead));

            // Holds the values 255 down to 0, so each byte of page 1 differs from its neighbors;
            // the tests refuse page 2.
            Byte[] page = Enumerable.Range(0, 256).Select(i => (Byte)(255 - i)).ToArray();
            Byte[] pageRead = new Byte[256];
            Step("WritePage 1", Smart1000App.Smart1000WritePage(first, 1, page));
            Step("ReadPage 1", Smart1000App.Smart1000ReadPage(first, 1, pageRead));
            Check("Page read back", page.SequenceEqual(pageRead));

            // (Byte)(i * 7) wraps, so index 37 gives 259 and is stored as 3.
            Byte[] file = Enumerable.Range(0, 100).Select(i => (Byte)(i * 7)).ToArray();
            Byte[] fileRead = new Byte[100];
            // Address 200 goes out as P1 0 and P2 200. The 100 bytes end at 300, inside the 512
            // bytes that the tests accept.
            Step("WriteFileStorage at 200", Smart1000App.Smart1000WriteFileStorage(first, 200, file));
            Step("ReadFileStorage at 200", Smart1000App.Smart1000ReadFileStorage(first, 200, fileRead));
            Check("File storage read back", file.SequenceEqual(fileRead));

            Byte[] iv = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // 1032 bytes are 129 whole 8-byte blocks, and more than the 522-byte payload of one
            // frame. Encryption works in place on data, so plain is kept for both comparisons.
            Byte[] plain = Enumerable.Range(0, 1032).Select(i => (Byte)(i % 251)).ToArray();
            Byte[] data = (Byte[])plain.Clone();
            Step("TriDESCBCEncrypt 1032 bytes", Smart1000App.Smart1000TriDESCBCEncrypt(first, iv, data));
            Check("Ciphertext differs from the input", !plain.SequenceEqual(data));
            Step("TriDESCBCDecrypt 1032 bytes", Smart1000App.Smart1000TriDESCBCDecrypt(first, iv, data));
            Check("Decrypted equals the input", plain.SequenceEqual(data));

            Step("Close", Smart1000App.Smart1000Close(first));

            Console.WriteLine(failures == 0 ? "All steps succeeded" : failures + " step(s) failed");
            // Any counted failure, including a successful wrong-password Open, makes the exit code
            // 1.
            return failures == 0 ? 0 : 1;
        }
    }
}
