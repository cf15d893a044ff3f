/*
 * Registers or unregisters a self-registering COM library by loading the DLL into the process,
 * looking up its exported DllRegisterServer or DllUnregisterServer entry point and calling it
 * directly. Register and Unregister only choose the export name. Process does the load, lookup,
 * call and unload, and returns true only when the export returns zero.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace DeviceManager
{
    /// <summary>
    /// Ассистент для регистрации и разрегистрации Com-Dll
    /// </summary>
    public static class ComAssemblyManager
    {
        #region API

        /// <summary>
        /// Загрузить библиотеку
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] String strLibraryName);

        /// <summary>
        /// Выгрузить библиотеку
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "FreeLibrary", CallingConvention = CallingConvention.StdCall)]
        private static extern Int32 FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Получить адрес метода по имени
        /// </summary>
        [DllImport("Kernel32.dll", EntryPoint = "GetProcAddress", CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        /// <summary>
        ///  Fnction pointer delegate for methods DllRegisterServer/DllUnRegisterSever
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate UInt32 DllRegUnRegApi(
         );

        #endregion

        #region API Helpers

        /// <summary>
        ///Зарегистрировать компонент
        /// </summary>
        /// <param name="path">Path of Assembly where Dll** is self registering server</param>
        /// <returns>true:Sccuess/false:Failure</returns>
        public static Boolean Register(string path)
        {
            // Returns false when the library cannot be loaded, when it lacks the export, or when
            // the export returns any nonzero code.
            return Process("DllRegisterServer", path);
        }

        /// <summary>
        ///Удалить регистрацию компонента
        /// </summary>
        /// <param name="path">Path of Assembly where Dll** is self registering server</param>
        /// <returns>true:Sccuess/false:Failure</returns>
        public static Boolean Unregister(string path)
        {
            // Takes the same path as Register, but calls the unregistration export instead.
            return Process("DllUnregisterServer", path);
        }

        /// <summary>
        /// Обработать
        /// </summary>
        static Boolean Process(string procName, string path)
        {
            // Load DLL to the memory
            IntPtr ip_dl = LoadLibrary(path);
            // A zero handle means the library could not be loaded, so nothing has to be freed
            // before returning.
            if (ip_dl == IntPtr.Zero)
            {
                Console.WriteLine("Unable to load DLL : {0:S}.", path);
                return false;
            }
            // Get Proc Address for either
            // DllRegisterServer or DllUnregiseterServer
            IntPtr ip_proc = GetProcAddress(ip_dl, procName);
            if (ip_proc == IntPtr.Zero)
            {
                Console.WriteLine("Unable to get required API from DLL.");
                // The library was loaded, so it is freed here before the method fails.
                FreeLibrary(ip_dl);
                return false;
            }
            // Cast proc address to methodInfo
            DllRegUnRegApi dllregunreg = (DllRegUnRegApi)Marshal.GetDelegateForFunctionPointer(ip_proc, typeof(DllRegUnRegApi));
            // The export takes no arguments and returns a 32-bit status through the StdCall
            // delegate, and the library stays loaded until the call returns.
            UInt32 result = dllregunreg();
            // Cleanup
            FreeLibrary(ip_dl);
            ip_dl = IntPtr.Zero;
            // Only a zero status counts as success, so any other value, positive codes included,
            // makes the method return false.
            return result == 0;
        }

        #endregion
    }
}
