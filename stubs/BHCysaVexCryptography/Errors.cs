// Stand-in for the native crypto library BHCysaVexCryptography.dll.
// Errors: a failing call returns false and keeps its reason as the calling thread's last error.
// Each distinct message text gets a code of its own; GetBHCysaVexErrorString(code) returns that
// text from memory that is kept for the life of the process (callers never free it).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace BHCysaVexCryptography
{
    internal static unsafe class Errors
    {
        [ThreadStatic] private static List<uint> _last;

        private static readonly Dictionary<string, uint> Codes = new Dictionary<string, uint>();
        private static readonly List<nint> Texts = new List<nint> { 0 };

        public static void Clear() => _last = null;

        public static void Set(string message)
        {
            _last = new List<uint> { Code(message) };
        }

        public static void Add(string message)
        {
            (_last ??= new List<uint>()).Add(Code(message));
        }

        public static IReadOnlyList<uint> Last => _last;

        /// <summary>The code kept for this message text (codes start at 1).</summary>
        public static uint Code(string message)
        {
            if (string.IsNullOrEmpty(message)) message = "unknown error";
            lock (Codes)
            {
                if (Codes.TryGetValue(message, out var code)) return code;
                var bytes = Encoding.UTF8.GetBytes(message);
                var p = (nint)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
                Marshal.Copy(bytes, 0, p, bytes.Length);
                code = (uint)Texts.Count;
                Texts.Add(p);
                Codes[message] = code;
                return code;
            }
        }

        public static nint Text(uint code)
        {
            lock (Codes) return code < Texts.Count ? Texts[(int)code] : 0;
        }

        /// <summary>A readable reason from an exception (BouncyCastle's message, or its type).</summary>
        public static string Reason(Exception ex)
        {
            var message = string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message;
            return ex is StandInException ? message : $"{message} ({ex.GetType().Name})";
        }

        /// <summary>
        /// Runs the body of a bool entry point: clears the last error, turns an exception into the
        /// last error and false (nothing may escape into the native caller).
        /// </summary>
        public static int Run(string entry, Func<bool> body)
        {
            Clear();
            try
            {
                var ok = body();
                if (!ok && _last == null) Set($"{entry}: failed");
                return ok ? 1 : 0;
            }
            catch (Exception ex)
            {
                Set($"{entry}: {Reason(ex)}");
                return 0;
            }
        }
    }

    /// <summary>An error whose message is the whole reason, shown to the user as it is.</summary>
    internal sealed class StandInException : Exception
    {
        public StandInException(string message) : base(message) { }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BhErrorInfo
    {
        public uint systemErrorCode;
        public nint systemErrorText;
        public nint bhCysaVexErrorCode;
        public uint countBHCysaVexError;
    }

    internal static unsafe partial class Exports
    {
        /// <summary>bool GetBHErrorInfo(out BhErrorInfo): a fresh copy of the thread's last error; the
        /// code array (and a system text, never set here) are freed by the caller with FreePtrMemory.</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetBHErrorInfo", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static int GetBHErrorInfo(BhErrorInfo* info)
        {
            if (info == null) return 0;
            *info = default;
            var last = Errors.Last;
            if (last == null || last.Count == 0) return 1;
            var block = new NativeBlock();
            var codes = block.Alloc(last.Count * sizeof(int));
            for (var i = 0; i < last.Count; i++) ((int*)codes)[i] = (int)last[i];
            info->bhCysaVexErrorCode = block.Publish(codes);
            info->countBHCysaVexError = (uint)last.Count;
            return 1;
        }

        /// <summary>IntPtr GetBHCysaVexErrorString(uint): the kept UTF-8 text of a code (never freed).</summary>
        [UnmanagedCallersOnly(EntryPoint = "GetBHCysaVexErrorString", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static nint GetBHCysaVexErrorString(uint code)
        {
            var text = Errors.Text(code);
            return text != 0 ? text : Errors.Text(Errors.Code($"unknown error code {code}"));
        }

        /// <summary>void FreePtrMemory(IntPtr): frees a single result buffer handed out by this library.</summary>
        [UnmanagedCallersOnly(EntryPoint = "FreePtrMemory", CallConvs = new[] { typeof(CallConvCdecl) })]
        public static void FreePtrMemory(nint memory) => NativeBlock.Free(memory);
    }
}
