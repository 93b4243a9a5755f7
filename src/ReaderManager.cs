/*
 * Loads an assembly from a file path by reflection and looks for a class with the requested simple
 * name whose ancestors include a base named IReaderFactory or IStorageFactory. It also requires
 * that class's direct base to be abstract. GetReader does the loading and filtering, CheckBaseType
 * walks the inheritance chain, and Process builds an instance with the parameterless constructor
 * and calls its CreateInstance method with the caller's arguments. Failures are logged through the
 * shared logger and come back as a null result rather than being thrown.
 */
using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace TORTEZA.ReaderManager
{
    public class ReaderManager
    {
        /// <summary>
        /// Created in the constructor and used by every method for info and error logging.
        /// </summary>
        public ILog m_objLogFile;

        public ReaderManager()
        {
            m_objLogFile = LogManager.GetLogger("ReaderManager");
            m_objLogFile.Info("ReaderManager() -> ");
        }

        /// <summary>
        /// Only the bases are compared, never p_type itself, and only by simple name, so the
        /// namespace does not matter; for C : A : IReaderFactory, A fails the name test and the
        /// recursion on A finds IReaderFactory and returns true.
        /// </summary>
        private Boolean CheckBaseType(Type p_type)
        {
            if ((p_type != null) && (p_type.BaseType != null))
            {
                // Reaching System.Object, compared case-insensitively, ends the walk with false.
                if (p_type.BaseType.Name.ToLower().CompareTo("object") != 0)
                {
                    if ((p_type.BaseType.Name.CompareTo("IReaderFactory") == 0) || (p_type.BaseType.Name.CompareTo("IStorageFactory") == 0))
                    {
                        return true;
                    }
                    else
                    {
                        return CheckBaseType(p_type.BaseType);
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public Object GetReader(string p_strDLLFullPath, string FactoryClassName, object[] p_objParams)
        {
            m_objLogFile.Info("ReaderManager -> GetReader()");
            if (File.Exists(p_strDLLFullPath) == false)
            {
                return null;
            }
            Assembly objDLL = null;
            Type[] objDLLTypes = null;
            try 
            {
                // If GetTypes fails, objDLLTypes stays null and the method returns null after
                // logging.
                objDLL = Assembly.LoadFile(p_strDLLFullPath);
                objDLLTypes = objDLL.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Every loader exception message is logged, together with its fusion log when one
                // is available.
                StringBuilder sb = new StringBuilder();
                foreach (Exception exSub in ex.LoaderExceptions)
                {
                    sb.AppendLine(exSub.Message);
                    FileNotFoundException exFileNotFound = exSub as FileNotFoundException;
                    if (exFileNotFound != null)
                    {
                        if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                        {
                            sb.AppendLine("Fusion Log:");
                            sb.AppendLine(exFileNotFound.FusionLog);
                        }
                    }
                    sb.AppendLine();
                }
                m_objLogFile.Error(sb.ToString());
            }
            catch(Exception ex)
            {
                m_objLogFile.Error(ex.Message + "\n"+ ex.StackTrace);
            }
            if (objDLLTypes == null)
            {
                return null;
            }
            foreach (Type objType in objDLLTypes)
            {
                try
                {
                    // The match is an exact, case-sensitive test on the simple name, and
                    // candidates are tried in GetTypes order.
                    if (objType.Name.Equals(FactoryClassName))
                    {
                        if (objType.IsInterface == false)
                        {
                            if (objType.IsClass == true)
                            {
                                if (CheckBaseType(objType) == true)
                                {
                                    if (objType.BaseType != null)
                                    {
                                        // The direct base must be abstract, which CheckBaseType
                                        // alone does not require because it accepts deeper
                                        // ancestors.
                                        if (objType.BaseType.IsAbstract == true)
                                        {
                                            // Process catches its own errors and returns null, so
                                            // a failed call here returns null at once and no later
                                            // type is tried.
                                            Object objFactory = this.Process(objType, objType.Name, "CreateInstance", p_objParams);
                                            return objFactory;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_objLogFile.Error(ex.Message + "\n"+ ex.StackTrace);
                }
            }
            return null;
        }
       
        private Object Process(Type p_type, string className, string methodName, object [] parameterForTheMethod)
        {
            m_objLogFile.Info("ReaderManager -> Process()");
            Object objReturn = null;
            MethodInfo theMethod = null;
            ConstructorInfo constructor = null;
            Object classInstance = null;
            Type[] parameters;
            int i = 0;
            try
            {
                // The array is sized to the argument count, since GetUpperBound(0)+1 equals
                // Length; two arguments give two slots.
                parameters = new Type[parameterForTheMethod.GetUpperBound(0) + 1];
                foreach (object p in parameterForTheMethod)
                {
                    if (p != null)
                    {
                        parameters[i] = p.GetType();
                    }
                    i++;
                }

                // ExactBinding asks for parameter types matching the arguments' runtime types, so
                // a method declared with object does not match a string argument.
                theMethod = p_type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.ExactBinding, null, parameters, null);
                constructor = p_type.GetConstructor(System.Type.EmptyTypes);
                // An instance is built even when the found method is static, because Invoke
                // ignores the target for static methods.
                classInstance = constructor.Invoke(null);
                objReturn = theMethod.Invoke(classInstance, parameterForTheMethod);
            }
            catch (Exception ex)
            {
                // A missing method, a missing parameterless constructor or an exception thrown by
                // the invoked code all end here, and null is returned.
                m_objLogFile.Error(ex.Message + "\n"+ ex.StackTrace);
            }
            finally
            {
                //Clean variables...
                theMethod = null;
                constructor = null;
                classInstance = null;
                parameters = null;
            }
            return objReturn;
        }
    }
}
