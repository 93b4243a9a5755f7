/*
 * Exercises ReaderManager.GetReader against factory classes declared in this test assembly, and
 * captures log4net output in one shared in-memory appender so tests can look for error events. The
 * success cases expect the named factory's CreateInstance result built from the given arguments;
 * the refusal cases expect null, and some also expect a logged error. The last test emits a
 * plug-in assembly whose base type lives in an assembly that is never written to disk.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace TORTEZA.ReaderManager.Tests
{
    // The plug-in under test is this assembly: its own factory base classes and factories.
    public abstract class IReaderFactory { }
    /// <summary>
    /// These bases give the factories below different shapes: ReaderFactory sits two levels under
    /// IReaderFactory, ConcreteFactory derives from a non-abstract base, PlainFactory has no base,
    /// and WideFactory takes Object rather than string.
    /// </summary>
    public abstract class IStorageFactory { }
    public abstract class ReaderFactoryBase : IReaderFactory { }
    public class ConcreteReaderFactory : IReaderFactory { }

    public class ReaderFactory : ReaderFactoryBase
    {
        public Object CreateInstance(string p_strName, int p_intCount)
        {
            return p_strName + ":" + p_intCount;
        }
    }

    public class StorageFactory : IStorageFactory
    {
        public Object CreateInstance(string p_strName)
        {
            return "storage:" + p_strName;
        }
    }

    public class ConcreteFactory : ConcreteReaderFactory
    {
        public Object CreateInstance(string p_strName)
        {
            return p_strName;
        }
    }

    public class PlainFactory
    {
        public Object CreateInstance(string p_strName)
        {
            return p_strName;
        }
    }

    public class WideFactory : IStorageFactory
    {
        public Object CreateInstance(Object p_objName)
        {
            return p_objName;
        }
    }

    public class ReaderManagerTests
    {
        private static readonly MemoryAppender m_objAppender = new MemoryAppender();
        private static readonly string m_strDir = Path.GetDirectoryName(typeof(ReaderFactory).Assembly.Location);

        static ReaderManagerTests()
        {
            // Runs once for the class and points the repository of ReaderManager's assembly at the
            // appender, so its log events can be inspected.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(ReaderManager).Assembly), m_objAppender);
        }

        public ReaderManagerTests()
        {
            // xUnit creates a new instance for every test, so clearing here keeps one test's
            // events out of the next.
            m_objAppender.Clear();
        }

        private static Boolean ErrorLogged(string p_strText)
        {
            return Array.Exists(m_objAppender.GetEvents(), e => e.Level == Level.Error && e.RenderedMessage.Contains(p_strText));
        }

        [Fact]
        public void ReaderFactoryTwoLevelsDownBuildsFromBothArguments()
        {
            Object objResult = new ReaderManager().GetReader(Path.Combine(m_strDir, "ReaderManager.Tests.dll"), "ReaderFactory", new Object[] { "a", 5 });
            Assert.Equal("a:5", objResult);
        }

        [Fact]
        public void StorageFactoryResultComesBack()
        {
            Object objResult = new ReaderManager().GetReader(Path.Combine(m_strDir, "ReaderManager.Tests.dll"), "StorageFactory", new Object[] { "x" });
            Assert.Equal("storage:x", objResult);
        }

        /// <summary>
        /// Every row must give null: a missing file, a JSON file that is not an assembly (the only
        /// row expecting a logged error), a lower-cased class name, and the three factories whose
        /// shape differs from ReaderFactory and StorageFactory.
        /// </summary>
        [Theory]
        [InlineData("Missing.dll", "StorageFactory", false)]
        [InlineData("ReaderManager.Tests.deps.json", "StorageFactory", true)]
        [InlineData("ReaderManager.Tests.dll", "storageFactory", false)]
        [InlineData("ReaderManager.Tests.dll", "ConcreteFactory", false)]
        [InlineData("ReaderManager.Tests.dll", "PlainFactory", false)]
        [InlineData("ReaderManager.Tests.dll", "WideFactory", false)]
        public void RefusalsGiveNull(string p_strFile, string p_strClass, Boolean p_blnErrorLogged)
        {
            Assert.Null(new ReaderManager().GetReader(Path.Combine(m_strDir, p_strFile), p_strClass, new Object[] { "x" }));
            if (p_blnErrorLogged)
            {
                Assert.True(ErrorLogged(""));
            }
        }

        [Fact]
        public void PluginWhoseBaseAssemblyIsMissingGivesNullAndLogsLoaderMessage()
        {
            PersistedAssemblyBuilder objBase = new PersistedAssemblyBuilder(new AssemblyName("MissingFactoryBase"), typeof(Object).Assembly);
            TypeBuilder objBaseType = objBase.DefineDynamicModule("MissingFactoryBase").DefineType("IReaderFactory", TypeAttributes.Public | TypeAttributes.Abstract);
            objBaseType.CreateType();
            // Only this plug-in is saved to disk; its base assembly exists just in memory, so
            // resolving the base type while loading StorageFactory is expected to fail.
            PersistedAssemblyBuilder objPlugin = new PersistedAssemblyBuilder(new AssemblyName("EmittedPlugin"), typeof(Object).Assembly);
            objPlugin.DefineDynamicModule("EmittedPlugin").DefineType("StorageFactory", TypeAttributes.Public, objBaseType).CreateType();
            // A GUID file name keeps runs from colliding in the shared temp folder.
            string strPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            objPlugin.Save(strPath);
            Assert.Null(new ReaderManager().GetReader(strPath, "StorageFactory", new Object[] { "x" }));
            Assert.True(ErrorLogged("Could not load file or assembly"));
        }
    }
}
