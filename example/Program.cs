/*
 * Sets up log4net console logging for ReaderManager's assembly and asks ReaderManager to build a
 * reader with FileReaderFactory from this program's own assembly, using the first argument as the
 * path. It then prints the reader's first line, or a message if no reader comes back.
 */
using log4net;
using log4net.Config;
using System;
using System.IO;

namespace TORTEZA.ReaderManager.Example
{
    // The caller's plug-in: here this program's own assembly holds the base class and the factory.
    public abstract class IReaderFactory
    {
    }

    public class FileReaderFactory : IReaderFactory
    {
        public Object CreateInstance(string p_strPath)
        {
            return new StreamReader(p_strPath);
        }
    }

    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(ReaderManager).Assembly));
            ReaderManager objManager = new ReaderManager();
            // args[0] must exist, or Main throws before GetReader runs; the as-cast turns any
            // result that is not a StreamReader into null, which sends it to the message branch.
            StreamReader objReader = objManager.GetReader(typeof(Program).Assembly.Location, "FileReaderFactory", new Object[] { args[0] }) as StreamReader;
            if (objReader == null)
            {
                Console.WriteLine("No reader came back for " + args[0]);
            }
            else
            {
                Console.WriteLine(objReader.ReadLine());
                objReader.Close();
            }
        }
    }
}
