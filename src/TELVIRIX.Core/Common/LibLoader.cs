/*
 * Loads a .NET assembly from a file, creates one instance of a named type from it, and lets
 * callers run that instance's public methods by name through reflection. The constructor sets
 * Loaded only after the file lookup, assembly load, type lookup and instantiation all succeed. A
 * missing file, an assembly that fails to load or an absent type is logged and leaves Loaded false
 * with no instance. The instance InvokeMethod returns null on failure, and the static overload
 * turns that null into an IntPtr error code.
 */
using System;
using System.IO;
using System.Reflection;
using TELVIRIX.CommonLib;

namespace TELVIRIX.Core.Common
{
    public class LibLoader
    {
        public readonly bool Loaded;
        public readonly string FileName;
        private readonly Type _type;
        private readonly object _instance;

        public LibLoader(string fileName, string typeName, params object[] constructorParams)
        {
            FileName = fileName;
            Loaded = false;
            if (!File.Exists(fileName))
            {
                Logger.Error("Unable to find file: " + fileName);
                return;
            }

            Assembly assembly;

            try
            {
                // The bytes are read first and the assembly is loaded from memory, so the file is
                // closed once ReadAllBytes returns.
                assembly = Assembly.Load(File.ReadAllBytes(fileName));
            }
            catch (Exception e)
            {
                Logger.Error("Failed to load library");
                Logger.Error(e.Message);
                return;
            }

            _type = assembly.GetType(typeName);

            if (_type == null)
            {
                Logger.Error("DLL does not contain " + typeName + " type");
                return;
            }

            // Exceptions thrown while constructing the instance are not caught here and propagate
            // to the caller.
            _instance = Activator.CreateInstance(_type, constructorParams);
            Loaded = true;
            Logger.Info("Library loaded: " + fileName);
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            object result;
            try
            {
                // On a loader that did not load, _type is null and this line throws inside the
                // try, so the call ends in the catch and returns null. GetMethod with a name alone
                // also throws for overloaded names, which lands in the same catch.
                var methodInfo = _type.GetMethod(methodName);

                if (methodInfo == null)
                {
                    Logger.Error($"DLL does not support {methodName} function");
                    return null;
                }

                result = methodInfo.Invoke(_instance, args);
            }
            catch (Exception e)
            {
                Logger.Error("Dll raised exception");
                Logger.Error(e.Message);
                // Invoke wraps exceptions thrown by the target method, so the base exception
                // carries the method's own message.
                Logger.Error(e.GetBaseException().Message);
                return null;
            }

            Logger.Info(result != null ? $"Function exited with {result}" : "Invoke failed");
            return result;
        }

        public static IntPtr InvokeMethod(LibLoader libLoader, string methodName, params object[] args)
        {
            if (args == null)
                args = new object[0];

            // The invoked method must return a boxed IntPtr, or the unboxing cast throws. A null
            // result becomes ReturnCode.UNKNOWN_ERROR.
            return (IntPtr) (libLoader.InvokeMethod(methodName, args) ?? (IntPtr) ReturnCode.UNKNOWN_ERROR);
        }
    }
}
