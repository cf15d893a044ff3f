/*
 * Registering the terminal's COM library through ComAssemblyManager and PosPaymentManager, on the
 * Kernel32 stand-in and the stand-in ECRcommX.dll that the build puts beside the tests.
 */
using System;
using System.IO;
using DeviceManager;
using PosTerminal;
using Xunit;

namespace Tests
{
    /// <summary>
    /// These tests rely on the library file being in the build folder, and one of them changes the
    /// process working directory, which is only harmless because the assembly turns off parallel
    /// test runs.
    /// </summary>
    public class ComRegistrationTests
    {
        /// <summary>
        /// The base directory is the folder the test assembly was loaded from, so paths built from
        /// it stay valid while the last test moves the working directory.
        /// </summary>
        private static readonly string BuildFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void RegisterAndUnregisterReportTheStatusOfTheLibrarysExports()
        {
            var library = Path.Combine(BuildFolder, "ECRcommX.dll");

            Assert.True(ComAssemblyManager.Register(library));
            // A first Unregister after Register is expected to succeed and a second to fail, which
            // shows the result follows each call's status rather than being a fixed true.
            Assert.True(ComAssemblyManager.Unregister(library));
            // Nothing is registered any more, so the export answers with a nonzero status.
            Assert.False(ComAssemblyManager.Unregister(library));
        }

        [Theory]
        [InlineData("missing.dll")]
        [InlineData("libKernel32.so")]
        public void RegisterFailsWithoutTheLibraryOrItsExport(string file)
        {
            // Each case expects false rather than an exception: a file that does not exist, and a
            // library that loads but does not provide the registration export.
            Assert.False(ComAssemblyManager.Register(Path.Combine(BuildFolder, file)));
        }

        [Fact]
        public void ActivateRegistersTheLibraryOfTheWorkingDirectory()
        {
            // The working directory is saved so the finally block can put it back for later tests.
            var workingDirectory = Directory.GetCurrentDirectory();
            // A new folder named by a fresh GUID is certain to be empty, so the library cannot be
            // found there.
            var emptyDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            using (var payments = Terminals.Payments(new PosIngenico()))
            {
                try
                {
                    Directory.SetCurrentDirectory(BuildFolder);
                    Assert.True(payments.Activate());
                    Assert.True(payments.Deactivate());
                    Directory.SetCurrentDirectory(emptyDirectory);
                    // After Deactivate, the same manager is activated again from the empty folder
                    // and is expected to fail, so the result depends on the directory at the time
                    // of the call.
                    Assert.False(payments.Activate());
                }
                finally
                {
                    // The directory is restored before the delete so the process no longer sits in
                    // the folder being removed; Delete without recursion also needs the folder to
                    // still be empty.
                    Directory.SetCurrentDirectory(workingDirectory);
                    Directory.Delete(emptyDirectory);
                }
            }
        }
    }
}
