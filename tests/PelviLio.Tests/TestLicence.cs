using System;
using System.IO;
using System.Reflection;
using PelviLio;
using Xunit;

namespace PelviLio.Tests
{
    /// <summary>
    /// Tests begin behind the licence check: QilDll.Open refuses here, so a test that needs a working
    /// tool sets QilDll's private m_bEnable for its own run and resets it after.
    /// </summary>
    public sealed class BehindLicence : IDisposable
    {
        /// <summary>
        /// Looked up once by name. Renaming the field in QilDll makes this null, and every test
        /// then fails in the constructor.
        /// </summary>
        private static readonly FieldInfo Enable = typeof(QilDll).GetField("m_bEnable", BindingFlags.NonPublic | BindingFlags.Static);

        public BehindLicence()
        {
            // The field is static, so SetValue takes a null target. The flag is shared by the
            // whole process.
            Enable.SetValue(null, true);
        }

        public void Dispose()
        {
            // Reset to false so that the next test starts behind the check again.
            Enable.SetValue(null, false);
        }
    }

    /// <summary>
    /// A test class with its own temp folder, made before each test and deleted after it.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        /// <summary>
        /// The Guid in "N" form gives each test its own folder, apart from any left by an earlier
        /// run.
        /// </summary>
        protected readonly string m_strDir = Path.Combine(Path.GetTempPath(), "pelvilio-" + Guid.NewGuid().ToString("N"));

        protected TempFolderTest()
        {
            Directory.CreateDirectory(m_strDir);
        }

        public virtual void Dispose()
        {
            // Recursive delete. It throws if a file inside is still open or the folder is the
            // current directory.
            Directory.Delete(m_strDir, true);
        }
    }

    // every test class that touches QilDll's static state runs in this one collection, one at a time
    [CollectionDefinition("QIL", DisableParallelization = true)]
    public class QilCollection
    {
    }
}
