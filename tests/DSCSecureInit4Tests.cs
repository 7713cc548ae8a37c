using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace torneTec.Common.DSSecureInit.Tests
{
    /// <summary>
    /// Each job runs through DSCSecureInit4 against the stand-in in stubs/. Its stdout is read
    /// back to see what reached the native side. The tests share one class, so they never run at
    /// the same time while stdout is redirected.
    /// </summary>
    public class DSCSecureInit4Tests
    {
        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int oldfd, int newfd);

        [DllImport("libc")]
        private static extern int close(int fd);

        /// <summary>
        /// Native code writes to file descriptor 1, which Console redirection would not catch, so
        /// the descriptor itself is swapped.
        /// </summary>
        private static string NativeOutput(Action action)
        {
            string path = Path.GetTempFileName();
            try
            {
                using (FileStream file = File.OpenWrite(path))
                {
                    // The real stdout is kept in a duplicate so it can be restored even when the
                    // action throws.
                    int saved = dup(1);
                    dup2((int)file.SafeFileHandle.DangerousGetHandle(), 1);
                    try
                    {
                        action();
                    }
                    finally
                    {
                        dup2(saved, 1);
                        // The duplicate is closed after restoring, or every call would leak a
                        // descriptor.
                        close(saved);
                    }
                }
                // The file is read only after the stream is disposed, once the native writes have
                // gone to it.
                return File.ReadAllText(path);
            }
            finally
            {
                // The temp file is deleted even when an assertion inside the action fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void DisposeTwiceReleasesOnceAndInitBuildsTheServiceAgain()
        {
            DSCSecureInit4 service = new DSCSecureInit4();
            string output = NativeOutput(() =>
            {
                service.Dispose();
                // The second Dispose finds nothing to release.
                service.Dispose();
                // Init after Dispose builds the service again, so the last Dispose shuts down a
                // second time.
                service.DS4656(new List<string> { "one" }, 1);
                Assert.False(service.DS0815());
                service.Dispose();
            });
            // Splitting on the marker gives one more piece than it has occurrences, so two
            // shutdowns give three pieces.
            Assert.Equal(2, output.Split("DS5288: shut down").Length - 1);
            Assert.Contains("ConstructService: constructed", output);
            Assert.Contains("DS6755: refused", output);
        }

        [Fact]
        public void InitPassesEveryStringAndRegnil()
        {
            // Eight strings of different lengths show that each one arrives whole and in order.
            List<string> strings = new List<string> { "a-1", "b-22", "c-333", "d-4444", "e-5", "f-66", "g-777", "h-8888" };
            string output = NativeOutput(() =>
            {
                using (DSCSecureInit4 service = new DSCSecureInit4())
                {
                    service.DS4656(strings, 7);
                    // An empty list still reaches the native side, with a count of zero.
                    service.DS4656(new List<string>(), 3);
                }
            });
            Assert.Contains("DS4552: 8 init strings, iRegnil 7: \"" + string.Join("\" \"", strings) + "\"; refused", output);
            Assert.Contains("DS4552: 0 init strings, iRegnil 3:; refused", output);
        }

        [Fact]
        public void PerIndexReadsAnswerAsUnlicensed()
        {
            string output = NativeOutput(() =>
            {
                using (DSCSecureInit4 service = new DSCSecureInit4())
                {
                    Assert.Equal(0u, service.DS2679(3));
                    Assert.Equal(0, service.DS1943(4));
                    Assert.Equal(DateTime.MinValue, service.DS3574(5));
                }
            });
            Assert.Contains("DS9293(3): refused", output);
            Assert.Contains("DS8475(4): refused", output);
            Assert.Contains("DS7156(5): refused", output);
        }

        [Fact]
        public void ServiceWideReadsAnswerAsUnlicensed()
        {
            using (DSCSecureInit4 service = new DSCSecureInit4())
            {
                Assert.Equal(0u, service.DS5901());
                Assert.Equal("", service.DS0133());
                Assert.False(service.DS0815());
            }
        }

        [Fact]
        public void CallsPassTheirArguments()
        {
            string[] parameters = { "p-1", "p-22", "p-333", "p-4444", "p-5" };
            string output = NativeOutput(() =>
            {
                using (DSCSecureInit4 service = new DSCSecureInit4())
                {
                    service.DS4656(new List<string> { "a", "b", "c", "d", "e", "f", "g", "h" }, 0);
                    service.DS9835();
                    service.DS4711(true);
                    service.DS2958(11, parameters, parameters.Length, 12, 13, "name", "cap", true);
                }
            });
            Assert.Contains("DS0766: refused", output);
            Assert.Contains("DS7374: bDialog 1; refused", output);
            Assert.Contains("DS9016: lMessage 11, lMain 12, lSub 13, Name \"name\", Cap \"cap\", bDialog 1, 5 parameters: \""
                + string.Join("\" \"", parameters) + "\"; refused", output);
        }
    }
}
