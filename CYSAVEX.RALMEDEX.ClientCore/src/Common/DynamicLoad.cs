/*
 * Loads a native library from a path given at construction and exposes its IsDataSigned export as
 * a cdecl delegate. The first delegate request loads the library through NATIVE.LoadLibrary and
 * caches the handle for later requests, and Dispose frees it.
 */
using System;
using System.Runtime.InteropServices;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    public class DynamicLoad : IDisposable
    {
        // путь до dll
        private readonly string _dllPath;
        // указатель на библиотеку
        private IntPtr _dllHandle = IntPtr.Zero;
        public DynamicLoad(string path)
        {
            _dllPath = path;
        }

        #region Dynamic Load
        /// <summary>
        /// Throws EntryPointNotFoundException for a null or empty path, a failed load or a missing
        /// export. Loading happens only while the cached handle is zero.
        /// </summary>
        private Delegate GetDelegate(string procName, Type delegateType)
        {

            if (string.IsNullOrEmpty(_dllPath))
            {
                throw new EntryPointNotFoundException($"Невозможно загрузить бибилиотеку по пути: {_dllPath}");
            }
            if (_dllHandle == IntPtr.Zero)
            {
                _dllHandle = NATIVE.LoadLibrary(_dllPath);
                if (_dllHandle == IntPtr.Zero)
                {
                    throw new EntryPointNotFoundException($"Невозможно загрузить бибилиотеку по пути: {_dllPath}");

                }
            }
            var pAddressOfFunctionToCall = NATIVE.GetProcAddress(_dllHandle, procName);
            if (pAddressOfFunctionToCall == IntPtr.Zero)
            {
                throw new EntryPointNotFoundException($"Невозможно получить адрес функции: {procName}");
            }

            return Marshal.GetDelegateForFunctionPointer(pAddressOfFunctionToCall, delegateType);
        }
      
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int IsDataSignedDel(byte[] pbata, uint cbData);

        /// <summary>
        /// Each read resolves the export again through GetDelegate, so the first read also loads
        /// the library.
        /// </summary>
        public IsDataSignedDel IsDataSigned => (IsDataSignedDel)GetDelegate("IsDataSigned", typeof(IsDataSignedDel));
        #endregion

        #region Dispose
        /// <summary>
        /// Frees the handle only if a load succeeded.
        /// </summary>
        public void Dispose()
        {
            if (_dllHandle != IntPtr.Zero)
            {
                NATIVE.FreeLibrary(_dllHandle);
            }
        }
        #endregion
    }
}
