using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace CYSAVEX.RALMEDEX.ClientCore.Class.Common
{
    /// <summary>
    /// Вспомогательные методы и расширения библиотеки
    /// </summary>
    public static class CORE_Static
    {
        /// <summary>
        /// Строка в неуправляемой памяти (кодировка платформы, как CharSet.Auto); освобождается Marshal.FreeHGlobal.
        /// Буфер вмещает строку и в UTF-16: SlDvcs копирует поверх неё символы строки
        /// </summary>
        public static IntPtr GetPtr(this string value)
        {
            if (value == null)
                return IntPtr.Zero;
            var bytes = (Marshal.SystemDefaultCharSize == 2 ? Encoding.Unicode : Encoding.UTF8).GetBytes(value + "\0");
            var ptr = Marshal.AllocHGlobal(Math.Max(bytes.Length, (value.Length + 1) * 2));
            Marshal.Copy(bytes, 0, ptr, bytes.Length);
            return ptr;
        }

        /// <summary>
        /// ANSI-строка в неуправляемой памяти; освобождается Marshal.FreeHGlobal
        /// </summary>
        public static IntPtr GetPtrAnsi(this string value)
        {
            return Marshal.StringToHGlobalAnsi(value);
        }

        /// <summary>
        /// Строка из неуправляемой памяти (кодировка платформы, как CharSet.Auto)
        /// </summary>
        public static string PtrToStringAuto(this IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? null : Marshal.PtrToStringAuto(ptr);
        }

        /// <summary>
        /// Имя алгоритма или атрибута по его OID; если имя неизвестно, возвращается сам OID
        /// </summary>
        public static string GetNameByOid(this string oid)
        {
            if (string.IsNullOrEmpty(oid))
                return oid;
            try
            {
                var name = NATIVE.GetNameByOID(oid).PtrToStringAuto();
                return string.IsNullOrEmpty(name) ? oid : name;
            }
            catch (Exception)
            {
                return oid;
            }
        }

        /// <summary>
        /// Копия буфера неуправляемой памяти
        /// </summary>
        public static byte[] GetArray(IntPtr ptr, uint size)
        {
            var copy = new byte[size];
            if (size > 0)
                Marshal.Copy(ptr, copy, 0, (int) size);
            return copy;
        }

        /// <summary>
        /// Чтение файла целиком
        /// </summary>
        public static bool ReadFileFull(string fileName, out byte[] buffer)
        {
            try
            {
                buffer = File.ReadAllBytes(fileName);
                return true;
            }
            catch (Exception ex)
            {
                ENGINE.SetLastError(ex);
                buffer = null;
                return false;
            }
        }

        /// <summary>
        /// Запись буфера в файл (отладочная копия: ошибки записи не мешают работе)
        /// </summary>
        public static void WriteAllBytes(byte[] data, string fileName)
        {
            try
            {
                File.WriteAllBytes(fileName, data);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Первые length символов строки
        /// </summary>
        public static string TruncateString(string value, int length)
        {
            return value == null || value.Length <= length ? value : value.Substring(0, length);
        }

        /// <summary>
        /// Версия библиотеки
        /// </summary>
        public static string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Журнал: без имени файла запись идёт в трассировку, с именем дописывается в файл
        /// </summary>
        public static void Logger(object message, string file = null)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
            if (file == null)
            {
                Trace.WriteLine(line);
                return;
            }
            try
            {
                File.AppendAllText(file, line + Environment.NewLine);
            }
            catch (Exception)
            {
            }
        }
    }
}
